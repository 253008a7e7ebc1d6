/*
 * Decide turns whether a config exists, its hash and the manifest's pinned hash into Place, Keep
 * or Refresh, and Sha256Hex produces the file hash that is compared.
 */
using System.Security.Cryptography;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>What to do with a possibly-stale logging config after a data-pack
/// update.</summary>
public enum PackEcuAction
{
    /// <summary>No config here yet — place the manifest's one.</summary>
    Place,
    /// <summary>Present and matching the manifest — leave it alone.</summary>
    Keep,
    /// <summary>Present, but its hash differs from the manifest's — overwrite it.</summary>
    Refresh
}

/// <summary>Pure logic for picking up a refreshed logging config off a data
/// pack, unit-testable without disk.</summary>
public static class PackEcuFreshness
{
    /// <summary>Decide what to do with the live config whose hash is
    /// <paramref name="fileSha"/> (or nothing yet, when <paramref name="fileExists"/>
    /// is false) given the hash the manifest pins (<paramref name="manifestSha"/>).</summary>
    public static PackEcuAction Decide(bool fileExists, string? fileSha, string? manifestSha)
    {
        // A missing file is always placed, whatever the hashes are.
        if (!fileExists) return PackEcuAction.Place;
        if (string.IsNullOrWhiteSpace(manifestSha)) return PackEcuAction.Keep;   // nothing pinned to refresh towards
        // The comparison trims and ignores case, so an upper-case manifest hash matches
        // Sha256Hex's lower-case output. A null fileSha, or the "" from an unreadable file,
        // differs from any pinned hash and gives Refresh.
        return string.Equals((fileSha ?? "").Trim(), manifestSha.Trim(), StringComparison.OrdinalIgnoreCase)
            ? PackEcuAction.Keep
            : PackEcuAction.Refresh;
    }

    /// <summary>SHA-256 of a file's bytes, lower-case hex. <c>""</c> if the file
    /// can't be read.</summary>
    public static string Sha256Hex(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // The hash is computed from the open stream rather than from a byte array of the whole
            // file.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch { return ""; }
    }
}
