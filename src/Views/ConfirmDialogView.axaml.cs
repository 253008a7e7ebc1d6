/*
 * Asks the user to confirm and returns true only for OK. It uses a modal ConfirmDialogWindow when
 * the owner sits in a Window, or else shows this view through OverlaySheet, whose buttons complete
 * a TaskCompletionSource.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace J2534RamLogger.Avalonia.Views;

public partial class ConfirmDialogView : UserControl
{
    /// <summary>
    /// Set only by ShowAsync and null in any other instance, so the buttons then do nothing.
    /// </summary>
    private TaskCompletionSource<bool>? _result;

    public ConfirmDialogView()
    {
        InitializeComponent();
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        // TrySetResult keeps the first answer and ignores later clicks.
        _result?.TrySetResult(true);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        _result?.TrySetResult(false);
    }

    public static async Task<bool> ShowAsync(Visual owner, string title, string message,
        string okText = "OK", string cancelText = "Cancel")
    {
        if (TopLevel.GetTopLevel(owner) is Window ownerWindow)
        {
            var dlg = new ConfirmDialogWindow(title, message, okText, cancelText);
            await dlg.ShowDialog(ownerWindow);
            return dlg.Confirmed;
        }

        // With no overlay layer nothing is shown, and the answer is false.
        if (global::Avalonia.Controls.Primitives.OverlayLayer.GetOverlayLayer(owner) == null)
            return false;

        var view = new ConfirmDialogView
        {
            _result = new TaskCompletionSource<bool>()
        };
        view.TitleText.Text = title;
        view.MessageText.Text = message;
        view.OkButton.Content = okText;
        view.CancelButton.Content = cancelText;

        // The presented sheet is disposed when the method returns, after the answer arrives.
        using var _ = OverlaySheet.Present(owner, view);
        return await view._result.Task;
    }
}
