/*
 * Holds one grid row whose init-only properties are set once in an object initializer and stay
 * fixed afterward.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>BMW Search tab result grid row.</summary>
public sealed class BmwSearchRow
{
    /// <summary>
    /// Columns default to empty strings, so an unset column shows blank rather than null.
    /// </summary>
    public string Col0 { get; init; } = "";
    public string Col1 { get; init; } = "";
    public string Col2 { get; init; } = "";
    public string Col3 { get; init; } = "";
    public string Col4 { get; init; } = "";
    public string Col5 { get; init; } = "";
    /// <summary>Key used for filtering.</summary>
    public string FilterKey { get; init; } = "";
    /// <summary>
    /// Tag may be null, so check its runtime type before using it.
    /// </summary>
    public object? Tag { get; init; }
}
