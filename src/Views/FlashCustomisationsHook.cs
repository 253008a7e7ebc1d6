/*
 * Attaches the customisation dialog to any view-model that exposes a hook, so the dialog opens
 * each time the hook runs.
 */
using Avalonia;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Wires a view-model's <see cref="ICustomisationHost.CustomiseHook"/> to the
/// <see cref="FlashCustomisationsView"/> dialog.
/// </summary>
public static class FlashCustomisationsHook
{
    /// <summary>
    /// Installs the dialog on the view-model interface for a flash tab. If <paramref name="dataContext"/>
    /// doesn't implement <see cref="ICustomisationHost"/> this is a silent no-op, so callers can invoke
    /// this unconditionally.
    /// </summary>
    public static void Wire(Visual? owner, object? dataContext)
    {
        // A null data context also fails this type test and returns early.
        if (dataContext is not ICustomisationHost host) return;
        // Assigning replaces any earlier hook, and the captured owner is passed to every dialog
        // this hook opens.
        host.CustomiseHook = offer => FlashCustomisationsView.ShowAsync(owner, offer);
    }
}
