/*
 * Shows the customisation editor as a modal window or an overlay sheet and returns the user's
 * outcome. ShowAsync builds the view model from the offer and opens a dialog window when the owner
 * sits in a Window. Otherwise it falls back to ShowOverlayAsync, which waits for the view model's
 * Finished event. A text box losing focus commits its row, and the copy and paste buttons move a
 * map's text through the clipboard.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    public FlashCustomisationsView()
    {
        InitializeComponent();
        // Handling both Direct and Bubble at the root catches LostFocus from any text box inside,
        // so rows need no handlers of their own.
        AddHandler(LostFocusEvent, OnAnyLostFocus,
            global::Avalonia.Interactivity.RoutingStrategies.Direct | global::Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    public FlashCustomisationsView(FlashCustomisationsViewModel vm) : this()
    {
        DataContext = vm;
    }

    public FlashCustomisationsViewModel? ViewModel => DataContext as FlashCustomisationsViewModel;

    public void UseWindowChrome()
    {
        // Removes the overlay scrim and the card's margin, corners, border and size caps so the
        // card fills a host window.
        Scrim.IsVisible = false;
        Card.Margin = new global::Avalonia.Thickness(0);
        Card.CornerRadius = new global::Avalonia.CornerRadius(0);
        Card.BorderThickness = new global::Avalonia.Thickness(0);
        Card.MaxWidth = double.PositiveInfinity;
        Card.MaxHeight = double.PositiveInfinity;
    }

    // Commits the value of any editable field (params, maps, map cells)
    // as soon as its text box loses focus.
    private void OnAnyLostFocus(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (e.Source is not TextBox tb) return;
        // Only the first matching row type commits; text boxes bound to anything else are ignored.
        if (tb.DataContext is ParamRowVm p) p.Commit();
        else if (tb.DataContext is MapRowVm mp) mp.Commit();
        else if (tb.DataContext is MapCellVm mc) mc.Commit();
    }

    private async void OnMapCopyClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not MapRowVm map) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // With no top level or clipboard, the copy does nothing.
        if (clipboard != null) await clipboard.SetTextAsync(map.CopyText());
    }

    private async void OnMapPasteClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not MapRowVm map) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard == null) return;
        var txt = await clipboard.TryGetTextAsync();
        // The clipboard text goes to PasteText unchecked, so the row must handle whatever arrives.
        map.PasteText(txt);
    }

    /// <summary>Hosts this view in a dialog window when the owner belongs to a
    /// Window, otherwise in an overlay sheet. Returns the chosen outcome, or
    /// Cancelled if the view model cannot be built.</summary>
    public static async Task<FlashCustomisationsOutcome> ShowAsync(Visual owner, FlashCustomisationsOffer offer)
    {
        FlashCustomisationsViewModel vm;
        // Any failure while building the view model becomes a cancel instead of an exception.
        try { vm = new FlashCustomisationsViewModel(offer); }
        catch { return FlashCustomisationsOutcome.Cancelled; }

        if (TopLevel.GetTopLevel(owner) is Window parent)
        {
            await new FlashCustomisationsWindow(vm).ShowDialog(parent);
            // If the window closes with Result unset, the outcome is Cancelled.
            return vm.Result ?? FlashCustomisationsOutcome.Cancelled;
        }

        return await ShowOverlayAsync(owner, vm);
    }

    public static async Task<FlashCustomisationsOutcome> ShowOverlayAsync(Visual owner,
        FlashCustomisationsViewModel vm)
    {
        // Without an overlay layer there is nowhere to draw the sheet, so it cancels at once.
        if (global::Avalonia.Controls.Primitives.OverlayLayer.GetOverlayLayer(owner) == null)
            return FlashCustomisationsOutcome.Cancelled;

        var tcs = new TaskCompletionSource<FlashCustomisationsOutcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps only the first Finished outcome and ignores any later ones.
        vm.Finished += o => tcs.TrySetResult(o);

        var view = new FlashCustomisationsView(vm);
        // The sheet is disposed once the awaited outcome returns.
        using var sheet = OverlaySheet.Present(owner, view);
        if (sheet == null) return FlashCustomisationsOutcome.Cancelled;
        return await tcs.Task;
    }
}
