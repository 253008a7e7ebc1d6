/*
 * Handles the screen's button clicks: each one reads the BasicLoggingViewModel from DataContext,
 * opens a channel library dialog and applies it only when confirmed, stores a picked folder in
 * CsvPath, or saves or e-mails the app-wide log lines.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileBasicLoggingView : UserControl
{
    private async void OnOpenCfgClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BasicLoggingViewModel vm) return;
        var lib = vm.CreateChannelLibrary(editor: true);
        if (lib is null) return;
        // A null library or a dialog returning false ends the handler, so ApplyChannelLibrary runs
        // only after the user confirms.
        if (!await ChannelLibraryView.ShowAsync(this, lib)) return;
        vm.ApplyChannelLibrary(lib);
    }

    private async void OnBrowseCsvFolderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BasicLoggingViewModel vm)
            await ChannelListFileOps.BrowseFolderAsync(this, p => vm.CsvPath = p);
    }

    /// <summary>
    /// The log comes from the shared AppLogService instance, so no DataContext check is needed.
    /// </summary>
    private async void OnSaveLogClick(object? sender, RoutedEventArgs e) =>
        await LogSaveHelper.SaveLogAsync(this, AppLogService.Instance.AllLines(), "basic_log.txt");

    private async void OnEmailLogClick(object? sender, RoutedEventArgs e) =>
        await LogSaveHelper.EmailLogAsync(AppLogService.Instance.AllLines(), "J2534RamLogger - Basic Logging log");
}
