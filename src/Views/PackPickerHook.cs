/*
 * Installs two delegates on an AdvancedRamLogViewModel so it can await dialog answers shown over
 * the given owner. The picker hook passes its arguments straight through. The RAM hook turns a
 * chain of yes/no dialogs into one RamChoice. Any other data context is ignored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Connects the view model's UI hooks to Avalonia dialogs. The first opens the logger-pack
/// picker. The second asks how to handle RAM channels: retry reading the software list,
/// load the channels as unverified, or fall back to DID-only logging.
/// </summary>
public static class PackPickerHook
{
    /// <summary>
    /// Hooks are set only on the current view model, so a later data context gets none unless Wire
    /// runs again.
    /// </summary>
    public static void Wire(Visual owner, object? dataContext)
    {
        if (dataContext is not AdvancedRamLogViewModel vm)
            return;

        vm.PickConfigHook = (subtitle, entries) =>
            PackPickerDialogView.ShowAsync(owner, subtitle, entries);

        // Order matters: the retry question comes first when allowed. Declining it falls through
        // to the unverified or DID-only question.
        vm.ConfirmRamHook = async p =>
        {
            if (p.AllowRetry)
            {
                var retry = await ConfirmDialogView.ShowAsync(
                    owner, p.Title, p.Body + "\n\nRead the ECU's software list again first?",
                    "Retry reading", "Continue");
                if (retry)
                    return RamChoice.Retry;
            }
            if (!p.AllowUnverified)
            {
                // This dialog's answer is discarded, so either button ends in DidOnly.
                await ConfirmDialogView.ShowAsync(owner, p.Title, p.Body, p.DidOnlyText, "Close");
                return RamChoice.DidOnly;
            }
            // Only the first button gives LoadUnverified. The DidOnlyText button, or any other
            // false result, gives DidOnly.
            return await ConfirmDialogView.ShowAsync(
                owner, p.Title, p.Body, "Load RAM channels as UNVERIFIED", p.DidOnlyText)
                ? RamChoice.LoadUnverified
                : RamChoice.DidOnly;
        };
    }
}
