/*
 * Indexes a folder of ECU reads for the BMW Toolbox search. Every file below the folder becomes a
 * FileRec whose columns come from the words of its subfolders and file name: an R-code (R and
 * three or more digits), a model (335i, M340i, M3, X5), a chassis (E90, F30, G20), an engine (N55,
 * B58, S55), a DME type (MEVD17.2.4, MSD80, MG1) and an 8-hex-digit software (SGBM) ID. The kind
 * is the file's extension.
 */
using System.Text.RegularExpressions;

namespace J2534RamLogger.BmwTools;

/// <summary>One indexed file; a column its name says nothing about stays empty.</summary>
public sealed class FileRec
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    public string Kind { get; init; } = "";
    public string RCode { get; init; } = "";
    public string Model { get; init; } = "";
    public string Chassis { get; init; } = "";
    public string Engine { get; init; } = "";
    public string Dme { get; init; } = "";
    public string Sw { get; init; } = "";
}

public static class FileIndex
{
    /// <summary>Makes a pattern match only a whole word (letters and digits on neither side).</summary>
    private static Regex Word(string p) => new("(?<![A-Za-z0-9])(?:" + p + ")(?![A-Za-z0-9])", RegexOptions.IgnoreCase);

    private static readonly Regex RCodeRe = Word(@"R\d{3,}"), ModelRe = Word(@"M?\d{3}[id]|[MXZ]\d"),
        ChassisRe = Word(@"[EFGU]\d{2}"), EngineRe = Word(@"[BNS]\d{2}"), SwRe = Word("[0-9A-F]{8}"),
        DmeRe = Word(@"(?:MEVD|MEV|MED|MSD|MSV|MSS|MG|MD|EDC|DDE|DME)\d[0-9A-Z]*(?:\.[0-9A-Z]+)*");

    /// <summary>Every file below <paramref name="folderPath"/> (subfolders included), by path.</summary>
    public static List<FileRec> Scan(string folderPath) =>
        Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
            .Select(f => Describe(f, folderPath)).OrderBy(r => r.Path, StringComparer.Ordinal).ToList();

    /// <summary>One file's record, read from its name and its subfolders below <paramref name="root"/>.</summary>
    public static FileRec Describe(string path, string root)
    {
        string folder = Path.GetDirectoryName(path) ?? "";
        string words = Path.GetRelativePath(root, folder) + "/" + Path.GetFileNameWithoutExtension(path);
        string Find(Regex re) => re.Match(words) is { Success: true } m ? m.Value : "";
        return new FileRec
        {
            Path = path, Name = Path.GetFileName(path), Folder = folder,
            Kind = Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
            RCode = Find(RCodeRe), Model = Find(ModelRe), Chassis = Find(ChassisRe),
            Engine = Find(EngineRe), Dme = Find(DmeRe), Sw = Find(SwRe),
        };
    }
}
