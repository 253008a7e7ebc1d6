/*
 * A Styles collection that fills itself from its paired markup when constructed, so one instance
 * supplies all its brushes and control looks.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace J2534RamLogger.Avalonia.Views;

public class UpdateTheme : Styles
{
    public UpdateTheme()
    {
        // Without this load the collection stays empty and none of its styles or resources apply.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
