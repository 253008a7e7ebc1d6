/*
 * Wires the download overlay's markup to the shared DownloadStatusService instance, whose
 * IsActive, StatusText, DetailText and HasDetail properties drive what the overlay shows.
 */
using Avalonia.Controls;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Full-screen overlay that shows a pulsing down-arrow glyph, "Downloading from server",
/// an indeterminate progress bar, a status message and an optional detail line.
/// Bound to <see cref="DownloadStatusService.Instance"/>.
/// </summary>
public partial class DownloadSplash : UserControl
{
    public DownloadSplash()
    {
        InitializeComponent();
        // Every splash binds to this one shared instance, so a status change reaches each of them.
        DataContext = DownloadStatusService.Instance;
    }
}
