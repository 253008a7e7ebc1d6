/*
 * The parsed update check result: build number, version, file name, SHA-256, size and minimum OS,
 * with strings defaulting to "" and numbers to zero.
 */
using System;

using System.Text.Json;



namespace J2534RamLogger.Avalonia.Services;



/// <summary>What the update check said, parsed.</summary>
public sealed class UpdateManifest
{
    public int Build { get; init; }
    public string Version { get; init; } = "";
    public string File { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
    public string MinOs { get; init; } = "";
}
