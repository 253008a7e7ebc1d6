/*
 * Code-behind for the mobile fault-code screen. It handles only the buttons that need a dialog or
 * this control as host: saving the log, uploading the report, and clearing with confirmation.
 * Everything else binds straight to view-model commands. Each handler does nothing unless
 * DataContext is a FaultCodesViewModel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileFaultCodesView : UserControl
{
    public MobileFaultCodesView()
    {
        InitializeComponent();
    }

    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
        => await LogSaveHelper.SaveLogAsync(this, Services.AppLogService.Instance.AllLines(), "fault_codes_log.txt");

    private async void OnUploadDtcsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FaultCodesViewModel vm) return;

        // A null result means no report was built, and the handler stops without uploading.
        var report = await vm.BuildDtcReportAsync("Nothing to upload: read the fault codes first.");
        if (report == null) return;

        // The file name uses local time down to the second, so two uploads in the same second get
        // the same name.
        await Services.LogUploadService.UploadReportAsync(
            this, report.Value.text, report.Value.subject,
            "Fault Codes", "dtc",
            $"FaultCodes_{DateTime.Now:yyyyMMdd_HHmmss}.txt", "fault-code report");
    }

    private async void OnClearDtcsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FaultCodesViewModel vm) return;
        // The view model decides whether to confirm; if the dialog is not confirmed, ClearDtcs is
        // never called.
        if (vm.ClearDtcsNeedsConfirm)
        {
            bool confirmed = await ConfirmDialogView.ShowAsync(
                this, vm.ClearDtcsConfirmTitle, vm.ClearDtcsConfirmBody, "OK", "Cancel");
            if (!confirmed) return;
        }
        await vm.ClearDtcs();
    }

    private async void OnClearAllModulesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FaultCodesViewModel vm) return;
        // This uses the same confirm-then-clear order as the single-module clear, with its own
        // flag and texts.
        if (vm.ClearAllNeedsConfirm)
        {
            bool confirmed = await ConfirmDialogView.ShowAsync(
                this, vm.ClearAllConfirmTitle, vm.ClearAllConfirmBody, "OK", "Cancel");
            if (!confirmed) return;
        }
        await vm.ClearAllModules();
    }
}
