/*
 * Handles the screen's events that need the control itself: saving files, uploading, confirmation
 * dialogs and the clipboard. Export and upload ask the bound FaultCodesViewModel for the same
 * report, and both stop when it returns null. The two clear actions show a dialog first only when
 * the view model sets its confirm flag.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FaultCodesView : UserControl
{
    public FaultCodesView()
    {
        InitializeComponent();
    }

    // Saves the whole activity log to a text file.
    private async void OnSaveLogClick(object? sender, RoutedEventArgs e)
    {
        await LogSaveHelper.SaveLogAsync(this, AppLogService.Instance.AllLines(), "fault_codes_log.txt");
    }

    // Saves a report of the ALREADY-READ fault codes (no car needed to save).
    private async void OnExportDtcsClick(object? sender, RoutedEventArgs e)
    {
        // If the view is not bound to a FaultCodesViewModel, the click does nothing.
        if (DataContext is not FaultCodesViewModel m) return;
        var report = await m.BuildDtcReportAsync("Nothing to export: read the fault codes first.");
        // A null report ends the handler, and the message passed in is given to the view model for
        // that case.
        if (report is null) return;

        // An empty subject leaves out its segment, so "ABC" gives
        // "FaultCodes_ABC_yyyyMMdd_HHmmss.txt" and "" gives "FaultCodes_yyyyMMdd_HHmmss.txt".
        string veh = report.Value.subject.Length > 0 ? report.Value.subject + "_" : "";
        string name = "FaultCodes_" + veh + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
        await LogSaveHelper.SaveTextAsync(this, new[] { report.Value.text }, name);
        AppLogService.Instance.Post("Fault-code report exported as " + name);
    }

    // Sends a copy of the same report to support via LogUploadService.
    private async void OnUploadDtcsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FaultCodesViewModel m) return;
        var report = await m.BuildDtcReportAsync("Nothing to upload: read the fault codes first.");
        if (report is null) return;

        // The stamp follows the export name pattern but never includes the subject.
        await LogUploadService.UploadReportAsync(this, report.Value.text, report.Value.subject,
            screen: "Fault Codes",
            kind: "dtc",
            fileName: "FaultCodes_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt",
            what: "fault-code report");
    }

    // Clear all DTCs, gated on explicit confirmation when the ViewModel asks for it.
    private async void OnClearDtcsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FaultCodesViewModel vm) return;
        // Because of the short-circuit, the dialog opens only when confirmation is required, and
        // any result other than true returns before clearing.
        if (vm.ClearDtcsNeedsConfirm && !await ConfirmDialogView.ShowAsync(this, vm.ClearDtcsConfirmTitle, vm.ClearDtcsConfirmBody,
                "OK", "Cancel")) return;
        await vm.ClearDtcs();
    }

    private async void OnClearAllModulesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FaultCodesViewModel vm) return;
        if (vm.ClearAllNeedsConfirm && !await ConfirmDialogView.ShowAsync(this, vm.ClearAllConfirmTitle, vm.ClearAllConfirmBody,
                "OK", "Cancel")) return;
        await vm.ClearAllModules();
    }

    // Ctrl+C inside the activity log copies only the highlighted lines.
    private async void OnActivityLogKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.C || !e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        // A sender that is not a ListBox, or has nothing selected, returns with the key left
        // unhandled.
        if (sender is not ListBox { SelectedItems: { Count: > 0 } items }) return;
        string text = string.Join(Environment.NewLine, items.Cast<LogEntry>().Select(x => x.Text));
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip != null) await clip.SetTextAsync(text);
        // The key is marked handled only after a copy attempt.
        e.Handled = true;
    }
}
