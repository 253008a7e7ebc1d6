/*
 * Pairs a status line's text with its severity level, and exposes one flag per level so a view can
 * pick each line's colour style by binding.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Models;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class BmwToolboxLogLine
{
    public string Text { get; }
    public BmwToolboxLogLevel Level { get; }
    /// <summary>
    /// Exactly one of these four flags is true for the Head, Ok, Warn and Bad levels.
    /// </summary>
    public bool IsHead => Level == BmwToolboxLogLevel.Head;
    public bool IsOk => Level == BmwToolboxLogLevel.Ok;
    public bool IsWarn => Level == BmwToolboxLogLevel.Warn;
    public bool IsBad => Level == BmwToolboxLogLevel.Bad;
    public BmwToolboxLogLine(string text, BmwToolboxLogLevel level)
    {
        Text = text;
        Level = level;
    }
}
