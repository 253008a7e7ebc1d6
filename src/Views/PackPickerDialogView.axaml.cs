/*
 * Shows the pack's entries in a modal list over the owner's overlay layer and waits for the user's
 * choice. ShowAsync builds the view with its own completion source, fills the list and presents
 * it, then awaits that source. The Load, Skip and double-tap handlers complete it. The result is
 * null if there are no entries, no overlay layer, or the user skips.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>Overlay listing the .ecu files in a shared ECU Pack before one gets loaded.</summary>
public partial class PackPickerDialogView : UserControl
{
    /// <summary>
    /// Shared by ShowAsync and the handlers; TrySetResult lets only the first choice count.
    /// </summary>
    private TaskCompletionSource<LoggerPackService.Entry?>? _result;

    public PackPickerDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With nothing selected, Load resolves null, the same as Skip.
    /// </summary>
    private void OnLoadClick(object? sender, RoutedEventArgs e)
        => _result?.TrySetResult(ConfigList.SelectedItem as LoggerPackService.Entry);

    private void OnCancelClick(object? sender, RoutedEventArgs e)
        => _result?.TrySetResult(null);

    private void OnListDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ConfigList.SelectedItem is LoggerPackService.Entry entry)
        {
            _result?.TrySetResult(entry);
        }
    }

    /// <summary>Shows the picker; resolves with the chosen entry, or null if dismissed.</summary>
    public static async Task<LoggerPackService.Entry?> ShowAsync(
        Visual owner,
        string subtitle,
        IReadOnlyList<LoggerPackService.Entry> entries)
    {
        if (entries == null || entries.Count == 0)
        {
            return null;
        }

        var overlayLayer = OverlayLayer.GetOverlayLayer(owner);
        if (overlayLayer is null)
        {
            return null;
        }

        var view = new PackPickerDialogView
        {
            _result = new TaskCompletionSource<LoggerPackService.Entry?>()
        };
        view.SubtitleText.Text = subtitle;
        view.ConfigList.ItemsSource = entries;
        // With the first entry preselected, Load works without a click.
        view.ConfigList.SelectedIndex = 0;

        // The sheet is disposed only after the awaited choice resolves.
        using var _sheet = OverlaySheet.Present(owner, view);

        return await view._result.Task;
    }
}
