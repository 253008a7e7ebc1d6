/*
 * Pairs each preformatted line with a severity level that is fixed at construction.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

/// Log level for the inline result panel.
public enum ToolboxLogLevel { Head, Ok, Warn, Bad }

/// One already-formatted line, ready to bind into an ItemsControl.
public sealed class ToolboxLogLine
{
    public string Text  { get; }
    public ToolboxLogLevel Level { get; }
    /// <summary>
    /// Exactly one of these four flags is true for any defined level, so a binding can select a
    /// style without comparing enum values.
    /// </summary>
    public bool IsHead  => Level == ToolboxLogLevel.Head;
    public bool IsOk    => Level == ToolboxLogLevel.Ok;
    public bool IsWarn  => Level == ToolboxLogLevel.Warn;
    public bool IsBad   => Level == ToolboxLogLevel.Bad;
    public ToolboxLogLine(string text, ToolboxLogLevel level) { Text = text; Level = level; }
}
