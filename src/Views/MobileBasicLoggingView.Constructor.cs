/*
 * Code-behind for the logging screen: the constructor only loads the markup, whose bindings take
 * all their data from the data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.Models;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileBasicLoggingView : UserControl
{
    public MobileBasicLoggingView()
    {
        // Builds the controls from the markup, so without this call the view stays empty.
        InitializeComponent();
    }
}
