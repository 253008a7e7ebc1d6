/*
 * Code-behind for the activation window; its constructor only loads the window's XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views;

public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
    }
}
