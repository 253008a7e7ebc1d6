/*
 * Runs the shared save and email helpers over the whole application log from button clicks, and
 * copies the selected activity-log entries to the clipboard on Ctrl+C.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using System;
using System.Linq;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// DSG Adaptations / basic-settings routine screen. Code-behind only
/// wires routed events to the shared SaveLog/EmailLog/activity-log helpers.
/// </summary>
public partial class DsgAdaptationsView : UserControl
{
    public DsgAdaptationsView() => InitializeComponent();

    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
    {
        // Passes every line from the shared application log instance, with dsg_adaptations_log.txt
        // as the file name.
        await LogSaveHelper.SaveLogAsync(this, AppLogService.Instance.AllLines(), "dsg_adaptations_log.txt");
    }

    private async void OnEmailLogClick(object? sender, RoutedEventArgs e)
    {
        await LogSaveHelper.EmailLogAsync(AppLogService.Instance.AllLines(), "J2534RamLogger - DSG Adaptations log");
    }

    // Ctrl+C copies whatever the user has highlighted/selected in the activity-log list
    // (multi-select) -- Avalonia's ListBox has no such built-in behavior.
    private async void OnActivityLogKeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag also lets Ctrl+Shift+C and other added modifiers through, since only Control has
        // to be held.
        if (e.Key != Key.C || !e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        // With nothing selected, the key event is left unhandled.
        if (sender is not ListBox lb || lb.SelectedItems is null || lb.SelectedItems.Count == 0) return;
        // Cast throws unless every selected item is a LogEntry; the texts are joined one per line.
        var text = string.Join(Environment.NewLine, System.Linq.Enumerable.Select(lb.SelectedItems.Cast<LogEntry>(), x => x.Text));
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // If there is no top level or clipboard, nothing is copied, yet the key is still marked
        // handled below.
        if (clipboard is not null) await clipboard.SetTextAsync(text);
        e.Handled = true;
    }
}
