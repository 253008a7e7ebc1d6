/*
 * Code-behind for the flash tab that links FlashViewModel to dialogs and platform services the
 * view-model cannot reach. The constructor gives the current DataContext a confirm callback and
 * the customisations hook, repeats this whenever DataContext changes, and resizes the
 * firmware-file row as the width changes. Button handlers take the view-model from DataContext,
 * show a dialog and pass the user's answer back. The log handlers send every AppLogService line to
 * LogSaveHelper.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

// Code-behind. Owns platform/UI work the view-model can't:
//   • Back to Stock — calls the ViewModel's factory-FRF lookup and asks the
//     user to confirm the restore.
//   • MG1-control customisations — shows Mg1CustomisationsWindow and hands the
//     result to the ViewModel.
//   • Save / Email log — via LogSaveHelper.
public partial class FlashView : UserControl
{
    public FlashView()
    {
        InitializeComponent();

        // Wire the VM's ConfirmHook (custom in-app confirm dialog). Re-wired on
        // DataContextChanged in case the VM is set after construction.
        if (DataContext is FlashViewModel vm)
        {
            vm.ConfirmHook = (title, message, okText) =>
                ConfirmDialogView.ShowAsync(this, title, message, okText, "Cancel");
        }
        // Called whether or not DataContext is a FlashViewModel, so the hook also receives null or
        // other contexts.
        FlashCustomisationsHook.Wire(this, DataContext);
        DataContextChanged += (_, _) =>
        {
            if (DataContext is FlashViewModel vm2)
            {
                vm2.ConfirmHook = (title, message, okText) =>
                    ConfirmDialogView.ShowAsync(this, title, message, okText, "Cancel");
            }
            FlashCustomisationsHook.Wire(this, DataContext);
        };

        // Adaptive bank-file area: cap its height to a single bank row at
        // narrow window widths so the wrapping per-block cards get their
        // own vertical space below.
        SizeChanged += (_, e) =>
        {
            // RootGrid row 3 is the bank-file area.
            var rows = RootGrid.RowDefinitions;
            // Guards the index so a grid with fewer than four rows is left alone instead of
            // throwing.
            if (rows.Count > 3)
            {
                // The comparison is strict: a width of 480 caps the row at 130, while exactly 600
                // gives 700.
                rows[3].MaxHeight = e.NewSize.Width < 600 ? 130 : 700;
            }
        };
    }

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Let the view-model know the tab is shown.
        if (DataContext is FlashViewModel vm)
        {
            // The returned task is discarded, so attaching to the tree does not wait for it.
            _ = vm.OnTabShownAsync();
        }
    }

    // ---- helpers ---------------------------------------------------------

    private async void OnBackToStockClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not FlashViewModel vm) return;

        (bool ok, string info) = await vm.FindStockFrfAsync();
        // On failure, info holds the message to show, the dialog's answer is ignored and no
        // restore is offered.
        if (!ok)
        {
            await ConfirmDialogView.ShowAsync(this, "Back to Stock", info, "OK", "Cancel");
            return;
        }
        string confirm =
            $"This restores the genuine factory file below to the connected ECU, " +
            $"UNMODIFIED — every block INCLUDING CBOOT, which re-locks the ECU and " +
            $"removes any unlock or tune.\n\n" +
            $"{info}\n\n" +
            "Restores to factory stock and locks ECU.\n\n" +
            $"Proceed with Back to Stock?";
        bool proceed = await ConfirmDialogView.ShowAsync(this,
            "Back to Stock — restore factory FRF (writes CBOOT)",
            confirm, "RESTORE TO STOCK", "Cancel");
        // Only a true result from the dialog starts the restore. Cancel or any other false result
        // skips it.
        if (proceed)
        {
            await vm.BackToStockAsync();
        }
    }

    private async void OnMg1CustomisationsClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not FlashViewModel vm) return;
        // The view-model's current cat choice is passed in so the window opens with it already
        // set.
        var result = await Mg1CustomisationsWindow.ShowAsync(
            this,
            new Mg1CustomisationsInput { AllowLeave = true, Cat = vm.Mg1CatChoice });
        // A null result leaves the view-model unchanged.
        if (result is not null)
        {
            vm.SetMg1Customisation(result.Cat, result.Sound);
        }
    }

    private async void OnSaveLogClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Saves the whole log, not just the lines selected in the list.
        await LogSaveHelper.SaveLogAsync(this,
            AppLogService.Instance.AllLines(), "flash_log.txt");
    }

    private async void OnEmailLogClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        await LogSaveHelper.EmailLogAsync(AppLogService.Instance.AllLines(),
            "J2534RamLogger - Flash log");
    }

    /// <summary>Copies the selected activity-log lines to the clipboard on Ctrl+C.</summary>
    private async void OnActivityLogKeyDown(object? sender, KeyEventArgs e)
    {
        // The bitwise test accepts extra modifiers as well, so Ctrl+Shift+C also copies.
        if (e.Key != Key.C || ((e.KeyModifiers) & KeyModifiers.Control) == 0) return;
        if (sender is not ListBox lb || lb.SelectedItems is null || lb.SelectedItems.Count == 0) return;
        // Selected entries are joined in SelectedItems order with the platform newline, so the
        // entries "a" and "b" become "a\nb" on Linux.
        var text = string.Join(System.Environment.NewLine,
            lb.SelectedItems.Cast<J2534RamLogger.Avalonia.Services.LogEntry>().Select(x => x.Text));
        var cb = global::Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
        if (cb is not null) await cb.SetTextAsync(text);
        // Marked handled even when no clipboard was found, so the key press goes no further.
        e.Handled = true;
    }
}
