/*
 * Code-behind for the dyno screen: the Save and Email buttons pass every line from the shared
 * AppLogService instance to LogSaveHelper with a fixed file name or subject, and Ctrl+C in the
 * activity list copies the selected entries to the clipboard.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

// Code-behind: there is no Platform picker (platform is detected from the
// connected ECU's own identity).
public partial class DynoView : UserControl
{
    public DynoView() => InitializeComponent();

    // Dyno mode already had verbose log capture via the Activity log; these
    // buttons let the dyno operator save or email that log for a dealer/tuner
    // session review without scripting.
    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
    {
        await LogSaveHelper.SaveLogAsync(this,
            AppLogService.Instance.AllLines(),
            "dyno_log.txt");
    }

    private async void OnEmailLogClick(object? sender, RoutedEventArgs e)
    {
        await LogSaveHelper.EmailLogAsync(
            AppLogService.Instance.AllLines(),
            "J2534RamLogger - Dyno log");
    }

    private async void OnActivityLogKeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag only checks that Control is among the held modifiers, so Ctrl+Shift+C also
        // copies.
        if (e.Key != Key.C || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;
        if (sender is not ListBox listBox || listBox.SelectedItems is not { Count: > 0 })
            return;

        // Entries are joined with the platform line break, so selecting "A" and "B" yields "A", a
        // newline, then "B".
        var text = string.Join(Environment.NewLine,
            listBox.SelectedItems.Cast<LogEntry>().Select(x => x.Text));
        // With no TopLevel or clipboard the copy is skipped, yet the key is still marked handled
        // below.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
            await clipboard.SetTextAsync(text);
        e.Handled = true;
    }
}
