/*
 * Pairs a status line's text with its severity level, and exposes one flag per level so a view can
 * pick each line's colour style by binding.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class BmwToolboxLogLine
{
    public string Text { get; }
    public ToolboxLogLevel Level { get; }
    /// <summary>
    /// Exactly one of these four flags is true for the Head, Ok, Warn and Bad levels.
    /// </summary>
    public bool IsHead => Level == ToolboxLogLevel.Head;
    public bool IsOk => Level == ToolboxLogLevel.Ok;
    public bool IsWarn => Level == ToolboxLogLevel.Warn;
    public bool IsBad => Level == ToolboxLogLevel.Bad;
    public BmwToolboxLogLine(string text, ToolboxLogLevel level)
    {
        Text = text;
        Level = level;
    }
}
