/*
 * One line of the activity log as the pages show it: the timestamped text and whether it reads as
 * good or bad news.
 */
namespace J2534RamLogger.Avalonia.Services;

public sealed class LogEntry(string text, bool isGood, bool isBad)
{
    public string Text { get; } = text;
    public bool IsGood { get; } = isGood;
    public bool IsBad { get; } = isBad;
    public string DisplayText => Text;
    public override string ToString() => Text;
}
