/*
 * Keeps one last-opened folder per scope in its own small JSON file and turns it into a storage
 * folder for Avalonia file pickers. Remember or RememberFolder writes the folder, and
 * SuggestedStartAsync calls Load and resolves that path through a storage provider, returning null
 * whenever nothing usable is stored. Every read and write swallows errors, so a broken or missing
 * settings file only means the picker opens at its default location.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Remembers the folder of the last successful file open and offers it as the initial
/// location for the next OpenFilePickerAsync. Per scope, not worldwide: a CSV picker must
/// not open in the binary-file folder.
/// </summary>
public static class LastOpenFolderService
{
    private sealed class Saved
    {
        public string Directory { get; set; } = "";
    }

    /// <summary>
    /// When set, replaces the app-data folder as the home of every scope file.
    /// </summary>
    internal static string? DirectoryOverride;

    private static string SettingsDir =>
        DirectoryOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalsatixLogger");

    private static string SettingsPathFor(string? scope)
    {
        // Scope reduced to lower-cased letters and digits, e.g. "CSV-Import" becomes "csvimport"
        // and the file lastopendir_csvimport.json; null, empty or punctuation-only scopes share
        // lastopendir.json, and scopes differing only in case or punctuation share one file.
        var slug = new string((scope ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return Path.Combine(
            SettingsDir,
            slug.Length == 0 ? "lastopendir.json" : $"lastopendir_{slug}.json");
    }

    public static string Load(string? scope = null)
    {
        var path = SettingsPathFor(scope);
        try
        {
            if (File.Exists(path))
            {
                var s = System.Text.Json.JsonSerializer.Deserialize<Saved>(File.ReadAllText(path));
                // A stored folder that no longer exists counts as no entry.
                if (!string.IsNullOrWhiteSpace(s?.Directory) && Directory.Exists(s.Directory))
                    return s.Directory;
            }
        }
        catch
        {
        }
        // Empty string, never null, means no usable folder; the SuggestedStartAsync overloads test
        // Length for this.
        return "";
    }

    public static void Remember(string filePath, string? scope = null)
    {
        try
        {
            var path = SettingsPathFor(scope);
            // A bare file name has no directory part, and then nothing is written.
            var dir = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(dir))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new Saved { Directory = dir }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The folder to open pickers in (OpenFilePickerAsync only accepts an IStorageFolder for
    /// SuggestedStartLocation, not the stored path string).
    /// </summary>
    public static async Task<IStorageFolder?> SuggestedStartAsync(TopLevel? topLevel, string? scope = null)
    {
        var dir = Load(scope);
        if (dir.Length == 0 || topLevel?.StorageProvider is null)
            return null;
        try
        {
            // new Uri throws for a stored path that is not absolute; the catch turns that, and any
            // provider failure, into null.
            return await topLevel.StorageProvider.TryGetFolderFromPathAsync(new Uri(dir));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same folder hop for surfaces that hold an <see cref="IStorageProvider"/>
    /// rather than a <see cref="TopLevel"/>.
    /// </summary>
    public static async Task<IStorageFolder?> SuggestedStartAsync(IStorageProvider? provider, string? scope = null)
    {
        var dir = Load(scope);
        if (dir.Length == 0 || provider is null)
            return null;
        try
        {
            return await provider.TryGetFolderFromPathAsync(new Uri(dir));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Remember-only variant for callers that already know the folder rather than a file path.
    /// </summary>
    public static void RememberFolder(string? folderPath, string? scope = null)
    {
        try
        {
            // Null or whitespace leaves the existing entry for this scope untouched.
            if (string.IsNullOrWhiteSpace(folderPath))
                return;
            var path = SettingsPathFor(scope);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new Saved { Directory = folderPath }));
        }
        catch
        {
        }
    }
}
