/*
 * Code-behind for a user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace J2534RamLogger.Avalonia.Views;

public partial class BasicLoggingView : UserControl
{
    public BasicLoggingView()
    {
        // Loads the markup-defined content, so named child controls exist only after this call.
        InitializeComponent();
    }
}
