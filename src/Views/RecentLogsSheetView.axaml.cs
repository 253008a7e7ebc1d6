/*
 * Shows the saved recordings as a sheet over a visual and turns the user's choice into an
 * awaitable result. ShowAsync refreshes the view model's list, builds the sheet with a fresh
 * completion source, presents it and awaits that source. The two click handlers are the only code
 * that completes it, with a path or with null.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Bottom sheet listing the recorded logs. Tapping a card hands its absolute
/// path back to the caller. Shown through <see cref="OverlaySheet.Present"/>;
/// callers resolve through the static <see cref="ShowAsync"/> wrapper, which
/// wires up the completion source.
/// </summary>
public partial class RecentLogsSheetView : UserControl
{
    /// <summary>
    /// Set only by ShowAsync; because handlers use TrySetResult, any click after the first
    /// completion changes nothing.
    /// </summary>
    private TaskCompletionSource<string?>? _result;

    public RecentLogsSheetView() => InitializeComponent();

    private void OnCloseClick(object? sender, RoutedEventArgs e) => _result?.TrySetResult(null);

    private void OnPickClick(object? sender, RoutedEventArgs e)
    {
        // Each card's Tag is bound to its RecentLog item; any other sender leaves the sheet open.
        if (sender is Button b && b.Tag is LogViewerViewModel.RecentLog log)
            _result?.TrySetResult(log.Path);
    }

    /// <summary>
    /// Refreshes the recordings list, shows the sheet over <paramref name="owner"/>,
    /// and resolves with the picked file's absolute path — null when dismissed
    /// (Close) or when <paramref name="owner"/> isn't in a visual
    /// tree, which lets the caller fall straight through to its own file picker
    /// rather than awaiting a sheet that could never be shown.
    /// </summary>
    public static async Task<string?> ShowAsync(Visual owner, LogViewerViewModel vm, string subtitle)
    {
        if (OverlayLayer.GetOverlayLayer(owner) == null) return null;

        vm.RefreshRecent();
        var sheet = new RecentLogsSheetView
        {
            DataContext = vm,
            _result = new TaskCompletionSource<string?>(),
        };
        sheet.SubtitleText.Text = subtitle;

        var presented = OverlaySheet.Present(owner, sheet);
        // The finally removes the presented sheet as soon as a click completes the task.
        try { return await sheet._result.Task; }
        finally { presented?.Dispose(); }
    }
}
