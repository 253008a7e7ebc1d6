/*
 * Configs the vendor sent for this licence. They come through the served-data channel: the list is
 * the served file pushed_cfgs.csv (file name, note), and each config is a served file of its own,
 * copied into a local folder when loaded. Without a licensed session nothing is served.
 */
namespace J2534RamLogger.Avalonia.Services;

public sealed record PushedCfg(string FileName, string Note);

public static class PushedCfgService
{
    private const string ListFile = "pushed_cfgs.csv";

    /// <summary>The configs sent, or null with the reason.</summary>
    public static Task<(List<PushedCfg>? items, string error)> ListAsync() => Task.Run(() =>
    {
        var lines = AppData.ReadAllLines(ListFile);
        if (lines.Length == 0) return ((List<PushedCfg>?)null, "No configs have been sent to this licence.");
        return (lines.Skip(1).Select(CsvUtil.Split).Where(f => f[0].Length > 0)
            .Select(f => new PushedCfg(f[0], f.Count > 1 ? f[1] : "")).ToList(), "");
    });

    /// <summary>The config as a local file, or null with the reason; note is "" here.</summary>
    public static Task<(string? path, string reason, string note)> DownloadAsync(PushedCfg cfg) => Task.Run(() =>
    {
        using var s = AppData.OpenData(cfg.FileName);
        if (s == null) return ((string?)null, "it is no longer available.", "");
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsatixLogger", "pushed");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, Path.GetFileName(cfg.FileName));
        using (var f = File.Create(path)) s.CopyTo(f);
        return (path, "", "");
    });
}
