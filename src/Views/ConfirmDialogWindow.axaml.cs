/*
 * Modal confirmation window: OK sets Confirmed and closes, while Cancel or any other close leaves
 * it false for the caller to read after ShowDialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace J2534RamLogger.Avalonia.Views;

public partial class ConfirmDialogWindow : Window
{
    public bool Confirmed { get; private set; }

    public ConfirmDialogWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the named controls exist before their texts are set.
    /// </summary>
    public ConfirmDialogWindow(string title, string message, string okText = "OK", string cancelText = "Cancel") : this()
    {
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        OkButton.Content = okText;
        CancelButton.Content = cancelText;
    }

    private void OnOkClick(object? sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
