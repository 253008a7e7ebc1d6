/*
 * Stores calculated-channel definitions as an indented JSON list in the local application-data
 * folder and reads them back, and CalcException attaches a character position to a formula error.
 * Load and Save never throw to their caller: a failed load returns an empty list and a failed save
 * is silently dropped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// A user-defined calculated channel: a name, the unit it is shown in and the formula it is computed from.
/// </summary>
public sealed record CalcDef(string Name, string Unit, string Formula);

public static class CalcChannelStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalsatixLogger", "calc_channels.json");

    public static List<CalcDef> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();     // not there = nothing authored yet, not an error
            var list = JsonSerializer.Deserialize<List<CalcDef>>(File.ReadAllText(FilePath));
            // Entries that are null or have a blank name or formula are dropped, and a JSON null
            // document gives an empty list rather than null.
            return list?.Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Name)
                                    && !string.IsNullOrWhiteSpace(d.Formula)).ToList() ?? new();
        }
        catch { return new(); }                           // a mangled file reads as nothing — no crash on start
    }

    public static void Save(IEnumerable<CalcDef> defs)
    {
        try
        {
            // Creates the folder on the first save; CreateDirectory does nothing if the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new List<CalcDef>(defs),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

/// <summary>
/// Raised for a formula that cannot be evaluated; carries the position in the expression text.
/// </summary>
public sealed class CalcException(string message, int position) : Exception(message)
{
    public int Position { get; } = position;
}
