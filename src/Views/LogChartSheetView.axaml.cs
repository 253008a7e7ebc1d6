/*
 * Shows the log chart as a modal sheet in the owner's overlay layer and finishes when Done is
 * clicked. Zoom buttons call the strip chart directly, while data and playback come through
 * bindings to the view model.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Full-screen chart of in-memory log channels as stacked per-channel strips sharing a
/// time cursor. Thin by design: the channels are already plotted as
/// <see cref="ChartStaticSeries"/> on the view model, so this is just chrome
/// (Done/playback/zoom) over the chart (see <see cref="LogViewerViewModel"/>).
/// </summary>
public partial class LogChartSheetView : UserControl
{
    /// <summary>
    /// Set only by ShowAsync and completed by Done. On an instance built any other way it stays
    /// null, so Done does nothing.
    /// </summary>
    private TaskCompletionSource<bool>? _done;

    public LogChartSheetView() => InitializeComponent();

    /// <summary>
    /// TrySetResult ignores repeat clicks instead of throwing on an already completed task.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e) => _done?.TrySetResult(true);

    private void OnZoomInClick(object? sender, RoutedEventArgs e) => Chart.ZoomIn();

    private void OnZoomOutClick(object? sender, RoutedEventArgs e) => Chart.ZoomOut();

    private void OnZoomResetClick(object? sender, RoutedEventArgs e) => Chart.ZoomReset();

    /// <summary>Shows the in-memory log as a modal full-screen chart sheet, over <paramref name="owner"/>; returns when Done is tapped.</summary>
    public static async Task ShowAsync(Visual owner, LogViewerViewModel vm)
    {
        if (OverlayLayer.GetOverlayLayer(owner) is not { } overlay)
        {
            return; // no overlay layer (e.g. host without one): skip rather than crash
        }

        var sheet = new LogChartSheetView
        {
            DataContext = vm,
            _done = new TaskCompletionSource<bool>(),
        };

        // The handle is disposed only after the await below returns, so it spans exactly until
        // Done completes the task.
        using var _ = OverlaySheet.Present(owner, sheet);
        await sheet._done.Task;
    }
}
