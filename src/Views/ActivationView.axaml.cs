/*
 * Turns Enter presses, typed line breaks and focus leaving the key box into one submit path that
 * runs the view model's activate command only when a view model is attached, the key is not blank
 * and no activation is running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class ActivationView : UserControl
{
    public ActivationView()
    {
        InitializeComponent();
    }

    private void OnKeyBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return && e.Key != Key.Enter)
        {
            return;
        }
        TrySubmit();
        e.Handled = true;
    }

    private void OnKeyBoxTextInput(object? sender, TextInputEventArgs e)
    {
        // Catches line breaks that arrive as text input rather than as a key press.
        if (e.Text == null || (!e.Text.Contains('\n') && !e.Text.Contains('\r')))
        {
            return;
        }
        e.Handled = true;
        TrySubmit();
    }

    private void OnKeyBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        TrySubmit();
    }

    private void TrySubmit()
    {
        if (DataContext is not ActivationViewModel vm)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(vm.Key))
        {
            return;
        }
        // Stops a second run, such as focus loss right after Enter.
        if (vm.Busy)
        {
            return;
        }
        if (vm.ActivateCommand.CanExecute(null))
        {
            vm.ActivateCommand.Execute(null);
        }
    }
}
