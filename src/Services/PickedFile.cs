/*
 * ToLocalPathAsync returns the picker's own local path when it has one. Otherwise it copies the
 * file into a new temp subfolder and returns that copy's path, or null on any failure.
 */
using Avalonia.Platform.Storage;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Resolves a picked file to a local path. Where the picker gives no local
/// path, the bytes are copied out through the returned file into a temp
/// folder.
/// </summary>
public static class PickedFile
{
    public static async Task<string?> ToLocalPathAsync(IStorageFile? file)
    {
        if (file == null) return null;
        var direct = file.TryGetLocalPath();
        if (!string.IsNullOrEmpty(direct)) return direct;
        try
        {
            // Clear earlier copies, then copy into a fresh folder.
            var dir = Path.Combine(Path.GetTempPath(), "picked");
            // Deleting the whole folder also removes copies returned by earlier calls, so such a
            // path stays valid only until the next copy; a failed delete is ignored.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            // The "N" format gives 32 hex digits, so each copy gets its own folder even when file
            // names repeat.
            dir = Path.Combine(dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var name = SafeName(file.Name);
            var dest = Path.Combine(dir, name);
            await using var src = await file.OpenReadAsync();
            await using var dst = File.Create(dest);
            await src.CopyToAsync(dst);
            return dest;
        }
        catch { return null; }
    }

    static string SafeName(string n)
    {
        // Only the final name segment is kept and invalid characters become '_'; a blank result
        // falls back to "picked.bin".
        n = Path.GetFileName(n ?? "");
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return string.IsNullOrWhiteSpace(n) ? "picked.bin" : n;
    }
}
