/*
 * Code-behind for the actuator tests screen that wires the activity log's save, email and Ctrl+C
 * copy actions. Save and email both take their text from AppLogService.Instance.AllLines().
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

public partial class ActuatorTestsView : UserControl
{
    public ActuatorTestsView() => InitializeComponent();

    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
        => await LogSaveHelper.SaveLogAsync(this, AppLogService.Instance.AllLines(), "actuator_tests_log.txt");

    private async void OnEmailLogClick(object? sender, RoutedEventArgs e)
        => await LogSaveHelper.EmailLogAsync(AppLogService.Instance.AllLines(), "J2534RamLogger - Actuator Tests log");

    /// <summary>
    /// Ctrl+C on the activity log copies the text of the selected lines to the clipboard,
    /// one line per entry. Takes over only when activity lines are selected.
    /// </summary>
    private async void OnActivityLogKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.C || !e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        // Without a selection the key press is left unhandled, so Ctrl+C keeps its default
        // behaviour.
        if (sender is not ListBox box || box.SelectedItems is null || box.SelectedItems.Count == 0) return;
        // The cast expects every selected item to be a LogEntry. For example, two entries with
        // text "A" and "B" become "A", a newline, then "B".
        string text = string.Join(Environment.NewLine, box.SelectedItems.Cast<J2534RamLogger.Avalonia.Services.LogEntry>().Select(x => x.Text));
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(text);
        e.Handled = true;
    }
}
