namespace J2534RamLogger.Avalonia.Services;

/// <summary>Routine activity that belongs in the session file but not in front of the user.</summary>
public static class ActivityQuiet
{
    // Per-file fetch notices: the download bar already shows them, and a prefetch posts one per file.
    private static readonly string[] Prefixes = ["⇣ Fetching "];

    public static bool IsQuiet(string rawLine) => Prefixes.Any(p => rawLine.StartsWith(p, StringComparison.Ordinal));
}
