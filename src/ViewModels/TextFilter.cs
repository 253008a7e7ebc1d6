/*
 * The filter box of the channel lists: the text splits into words, and a row matches when every
 * word appears, ignoring case, in at least one of its fields.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

public static class TextFilter
{
    public static string[] Terms(string? filterText) =>
        (filterText ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    public static bool Matches(string[] terms, params string?[] fields) =>
        terms.All(t => fields.Any(f => f != null && f.Contains(t, StringComparison.OrdinalIgnoreCase)));
}
