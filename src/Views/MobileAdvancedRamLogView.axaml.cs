/*
 * Code-behind for a mobile logging screen that routes button clicks to the view model held in
 * DataContext, and ignores them when DataContext is any other type. Opening a config first asks
 * the view model for ready-made choices and falls back to the file browser when there are none.
 * Channel selection edits a picker created by the view model, which is applied once the sheet
 * returns. Saving and e-mailing the log use the app-wide log lines and need no view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileAdvancedRamLogView : UserControl
{
    public MobileAdvancedRamLogView()
    {
        InitializeComponent();
        // Calls PackPickerHook.Wire with each new data context, so it runs again whenever the view
        // model is swapped.
        DataContextChanged += (_, _) => PackPickerHook.Wire(this, DataContext);
    }

    private async void OnOpenCfgClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AdvancedRamLogViewModel vm)
        {
            return;
        }

        var choices = await vm.CfgChoicesAsync();

        // With no ready-made configs, this goes straight to the file browser and passes it
        // vm.OpenCfgDirect.
        if (choices.Count == 0)
        {
            await ChannelListFileOps.OpenCfgAsync(this, vm.OpenCfgDirect);
            return;
        }

        // A blank or whitespace-only part number counts as not reported.
        var note = string.IsNullOrWhiteSpace(vm.EcuPartNumber)
            ? "Ready-made configs. Connect first to sort this ECU's to the top."
            : "This ECU reported " + vm.EcuPartNumber + " — its configs are listed first.";

        var picked = await PackPickerDialogView.ShowAsync(this, note, choices);
        // A null result opens nothing.
        if (picked != null)
        {
            await vm.OpenPackEntryAsync(picked);
        }
    }

    private async void OnBrowseCfgClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is AdvancedRamLogViewModel vm)
        {
            await ChannelListFileOps.OpenCfgAsync(this, vm.OpenCfgDirect);
        }
    }

    private async void OnBrowseCsvFolderClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is AdvancedRamLogViewModel vm)
        {
            // The chosen folder path is written to vm.CsvPath through the callback.
            await ChannelListFileOps.BrowseFolderAsync(this, p => vm.CsvPath = p);
        }
    }

    private async void OnChannelsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AdvancedRamLogViewModel vm)
        {
            return;
        }

        var picker = vm.CreatePicker();
        await ChannelPickerSheetView.ShowAsync(this, picker);
        // Runs only after ShowAsync completes, so the picker holds the final selection.
        vm.ApplyPickedChannels(picker);
    }

    private async void OnSaveLogClick(object sender, RoutedEventArgs e)
    {
        await LogSaveHelper.SaveLogAsync(this, AppLogService.Instance.AllLines(), "advanced_ram_log.txt");
    }

    private async void OnEmailLogClick(object sender, RoutedEventArgs e)
    {
        await LogSaveHelper.EmailLogAsync(AppLogService.Instance.AllLines(), "J2534RamLogger - Advanced RAM Logging log");
    }
}
