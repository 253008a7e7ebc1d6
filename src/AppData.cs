/*
 * Where the app's data files live, and the one way to open them. A file that the vendor serves
 * (named in DataSet or under one of DataSetPrefixes) is fetched through DataBytes while DataGate
 * allows it; every other file, and a served one that could not be fetched, is read from DataDir.
 * GalsatixVaultService.Wire installs the served-data seams.
 */
namespace J2534RamLogger.Avalonia;

public static class AppData
{
    /// <summary>The version's three parts packed as UpdateService.BuildOf packs them: 0.1.651 is 1651.</summary>
    public const int Build = 1651;
    public static string VersionText => "0.1.651";

    /// <summary>The data folder; App re-resolves it at start while it is still the base folder.</summary>
    public static string DataDir { get; set; } = AppContext.BaseDirectory;

    public static HashSet<string> DataSet { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public static string[] DataSetPrefixes { get; set; } = [];
    /// <summary>May served data be loaded in this session?</summary>
    public static Func<bool>? DataGate { get; set; }
    /// <summary>Fetches a served file's bytes, or null when it can't.</summary>
    public static Func<string, byte[]?>? DataBytes { get; set; }
    /// <summary>A served file starts (true) or ends (false) downloading.</summary>
    public static Action<string, bool>? DataFetchNotify { get; set; }
    /// <summary>The last data fetch problem, for support.</summary>
    public static Func<string?>? DataDiag { get; set; }
    /// <summary>A one-line self-test of the data back end, for support.</summary>
    public static Func<string>? DataSelfTest { get; set; }

    static bool IsServed(string name)
        => DataSet.Contains(name) || DataSetPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    public static Stream? OpenData(string fileName)
    {
        if (IsServed(fileName) && DataBytes != null && DataGate?.Invoke() == true)
        {
            DataFetchNotify?.Invoke(fileName, true);
            byte[]? bytes;
            try { bytes = DataBytes(fileName); }
            finally { DataFetchNotify?.Invoke(fileName, false); }
            if (bytes != null) return new MemoryStream(bytes, writable: false);
        }
        var path = Path.Combine(DataDir, fileName);
        return File.Exists(path) ? File.OpenRead(path) : null;
    }

    public static string[] ReadAllLines(string file)
    {
        using var s = OpenData(file);
        if (s == null) return [];
        using var r = new StreamReader(s);
        var lines = new List<string>();
        while (r.ReadLine() is { } l) lines.Add(l);
        return lines.ToArray();
    }
}
