/*
 * The live dashboard: one large tile per channel in Items, with its name, current value, unit and
 * trend. DrivesPhoneChrome is for the phone head, where a dash may hide the app's chrome; the
 * desktop window shows its own.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Views;

public sealed class LiveDashView : UserControl
{
    public static readonly StyledProperty<IEnumerable?> ItemsProperty =
        AvaloniaProperty.Register<LiveDashView, IEnumerable?>(nameof(Items));

    public static readonly StyledProperty<bool> DrivesPhoneChromeProperty =
        AvaloniaProperty.Register<LiveDashView, bool>(nameof(DrivesPhoneChrome));

    public IEnumerable? Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public bool DrivesPhoneChrome
    {
        get => GetValue(DrivesPhoneChromeProperty);
        set => SetValue(DrivesPhoneChromeProperty, value);
    }

    public LiveDashView()
    {
        var tiles = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<Variable>((_, _) => Tile()),
        };
        tiles.Bind(ItemsControl.ItemsSourceProperty, this.GetObservable(ItemsProperty));
        Content = new ScrollViewer { Content = tiles };
    }

    private static Control Tile()
    {
        TextBlock Text(string path, double size, FontWeight weight = FontWeight.Normal) =>
            new TextBlock { FontSize = size, FontWeight = weight, [!TextBlock.TextProperty] = new Binding(path) };
        var value = Text(nameof(Variable.Value), 40, FontWeight.SemiBold);
        var unit = Text(nameof(Variable.Unit), 14);
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        return new Border
        {
            Width = 230, Margin = new Thickness(6), Padding = new Thickness(14, 10), CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    Text(nameof(Variable.Name), 13),
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { value, unit } },
                    new SparklineControl { Height = 28, [!SparklineControl.SourceProperty] = new Binding() },
                },
            },
        };
    }
}
