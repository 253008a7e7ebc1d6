/*
 * An immutable log line whose text and level are set once; the four Is flags let a view style it
 * by level.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class BmwFlashLogLine(string text, BmwFlashLogLevel level)
{
    public string Text { get; } = text;
    public BmwFlashLogLevel Level { get; } = level;
    public bool IsHead => Level == BmwFlashLogLevel.Head;
    public bool IsOk => Level == BmwFlashLogLevel.Ok;
    public bool IsWarn => Level == BmwFlashLogLevel.Warn;
    public bool IsBad => Level == BmwFlashLogLevel.Bad;
    /// <summary>
    /// Returns only the text, so any plain-text use of the line drops its level.
    /// </summary>
    public override string ToString() => Text;
}
