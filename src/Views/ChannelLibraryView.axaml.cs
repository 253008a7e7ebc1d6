/*
 * Shows the channel-selection sheet as an overlay and turns its footer buttons into an awaitable
 * true or false answer. ShowAsync builds the view with the view model as DataContext and a fresh
 * TaskCompletionSource, then awaits it. Apply completes it with true and Cancel with false. Header
 * clicks and the file buttons hand their work to the view model, and the view model is detached
 * whenever the sheet ends.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class ChannelLibraryView : UserControl
{
    /// <summary>
    /// Set only by ShowAsync; TrySetResult lets the first Apply or Cancel decide, and any later
    /// click is ignored.
    /// </summary>
    private TaskCompletionSource<bool> _result = null!;

    public ChannelLibraryView()
    {
        InitializeComponent();
    }

    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Each header TextBlock carries its column key in Tag, such as "Name" or "Unit", and that
        // key is passed to SortBy.
        if (sender is Control c && c.Tag is string column &&
            DataContext is ChannelLibraryViewModel vm)
            vm.SortBy(column);
    }

    /// <summary>
    /// The footer's Apply button.
    /// </summary>
    private void OnApplyClick(object? sender, RoutedEventArgs e) => _result?.TrySetResult(true);

    /// <summary>
    /// The footer's Cancel button.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e) => _result?.TrySetResult(false);

    private async void OnOpenCfgClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as ChannelLibraryViewModel;
        if (vm is null) return;
        await ChannelListFileOps.OpenCfgAsync(this, async path =>
        {
            vm.FileStatus = $"Opening {System.IO.Path.GetFileName(path)}...";
            // The catalog is made ready before LoadCfg runs, and a failure in either step is shown
            // in FileStatus so it does not escape this async void handler.
            try
            {
                await vm.EnsureCatalogAsync();
                vm.LoadCfg(path);
            }
            catch (System.Exception ex)
            {
                vm.FileStatus = $"Couldn't open that .cfg: {ex.Message}";
            }
        }, false);
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Overwrites the .cfg the user loaded, under that exact name -- no
        // dialog, no confirmation.
        if (DataContext is ChannelLibraryViewModel vm && vm.CfgPath is not null)
            vm.SaveCfg(vm.CfgPath);
    }

    private async void OnSaveAsClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as ChannelLibraryViewModel;
        if (vm is null) return;
        await ChannelListFileOps.SaveCfgAsync(this, path => vm.SaveCfg(path));
    }

    /// <summary>
    /// Returns true for Apply, or false for Cancel or when the owner has no overlay layer.
    /// </summary>
    public static async Task<bool> ShowAsync(Visual owner, ChannelLibraryViewModel vm)
    {
        if (OverlayLayer.GetOverlayLayer(owner) is null)
        {
            // No overlay layer means nothing will ever answer the question.
            vm.Detach();
            return false;
        }

        var view = new ChannelLibraryView
        {
            DataContext = vm,
            _result = new TaskCompletionSource<bool>()
        };

        var _sheet = OverlaySheet.Present(owner, view);

        try
        {
            // The await completes only when Apply or Cancel sets the result; the finally block
            // then disposes the sheet and detaches the view model.
            return await view._result.Task;
        }
        finally
        {
            _sheet?.Dispose();
            vm.Detach();
        }
    }
}
