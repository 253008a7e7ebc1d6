/*
 * An immutable log line whose text and level are set once; the four Is flags let a view style it
 * by level.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class BmwFlashLogLine(string text, ToolboxLogLevel level)
{
    public string Text { get; } = text;
    public ToolboxLogLevel Level { get; } = level;
    public bool IsHead => Level == ToolboxLogLevel.Head;
    public bool IsOk => Level == ToolboxLogLevel.Ok;
    public bool IsWarn => Level == ToolboxLogLevel.Warn;
    public bool IsBad => Level == ToolboxLogLevel.Bad;
    /// <summary>
    /// Returns only the text, so any plain-text use of the line drops its level.
    /// </summary>
    public override string ToString() => Text;
}
