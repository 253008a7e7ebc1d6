/*
 * The row builders the code-built customisation dialog calls: the card of a plain value row
 * (ParamRowVm), of a switch row (SwitchRowVm) and of a map row (MapRowVm), the shared header and
 * result templates of the generic rows, the group content and the message line. Every value is a
 * binding by name against the row the card is shown for. Scrim and Card are the two named borders
 * BuildLayout registers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    Border Scrim => this.FindControl<Border>("Scrim")!;
    Border Card => this.FindControl<Border>("Card")!;

    static T Bound<T>(T c, AvaloniaProperty p, string path) where T : Control { c.Bind(p, new Binding(path)); return c; }

    static T Shown<T>(T c, string? visible) where T : Control => visible == null ? c : Bound(c, Visual.IsVisibleProperty, visible);

    static TextBlock Line(string path, string? cls = null, double size = 12, string? visible = null)
    {
        var t = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap };
        if (cls != null) t.Classes.Add(cls);
        return Shown(Bound(t, TextBlock.TextProperty, path), visible);
    }

    static Button Btn(string cls, string content, string command)
    {
        var b = new Button { Content = content, Margin = new Thickness(0, 0, 6, 6) };
        b.Classes.Add(cls);
        return Bound(b, Button.CommandProperty, command);
    }

    /// <summary>A wrapping list of buttons, one per item: its label, command and the accent class while active.</summary>
    static ItemsControl Buttons(string items, string cls, string label, string command, string active, string? visible = null) =>
        Shown(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding(items),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                var b = Bound(Btn(cls, "", command), ContentControl.ContentProperty, label);
                b.BindClass("accent", new Binding(active), null);
                return b;
            }),
        }, visible);

    static ItemsControl Warnings() => new()
    {
        [!ItemsControl.ItemsSourceProperty] = new Binding("Warnings"),
        [!Visual.IsVisibleProperty] = new Binding("HasWarnings"),
        ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildWarningLine()),
    };

    /// <summary>Value box between − and + with the unit after it; dim while the row is untouched.</summary>
    static Grid Stepper(string unit, string? visible)
    {
        var box = Bound(Bound(new TextBox { MinHeight = 34, HorizontalContentAlignment = HorizontalAlignment.Right }, TextBox.TextProperty, "Text"),
            TextBox.PlaceholderTextProperty, "Placeholder");
        box.BindClass("untouched", new Binding("!Touched"), null);
        var down = Btn("step", "−", "NudgeDownCommand");
        var up = Btn("step", "+", "NudgeUpCommand");
        var u = Line(unit, "dim");
        u.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(box, 1); Grid.SetColumn(up, 2); Grid.SetColumn(u, 3);
        return Shown(new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 6, Children = { down, box, up, u } }, visible);
    }

    static Border RowCard(params Control[] children)
    {
        var stack = new StackPanel { Spacing = 7 };
        stack.Children.AddRange(children);
        var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10), Margin = new Thickness(0, 0, 0, 8), Child = stack };
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AppSurfaceRaisedBrush"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AppBorderBrush"));
        return card;
    }

    static Grid Title(string? helpVisible)
    {
        var title = Line("Label", size: 13.5);
        title.FontWeight = FontWeight.SemiBold;
        var help = Shown(Bound(new ToggleButton { Content = "?" }, ToggleButton.IsCheckedProperty, "ShowHelp"), helpVisible);
        help.Classes.Add("help");
        Grid.SetColumn(help, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { title, help } };
    }

    static Border Badge(string text, string visible, bool risk)
    {
        var b = Shown(new Border { Child = Line(text) }, visible);
        b.Classes.Add("badge");
        if (risk) b.Classes.Add("risk");
        return b;
    }

    static Border RiskBox(string text, string visible)
    {
        var b = Shown(new Border { Child = Line(text, "warn", 11.5) }, visible);
        b.Classes.Add("riskbox");
        return b;
    }

    static Control Result() => new StackPanel
    {
        Spacing = 3,
        Children = { Line("Error", "bad", 12, "HasError"), Line("WriteText", null, 12, "HasWriteText"), Line("EffectText", "dim", 11.5),
            Line("NoteText", "dim", 11.5, "HasNoteText"), Warnings() },
    };

    /// <summary>The card of a plain value row: title, file value, Set/Shift, stepper, presets, map sets, preview.</summary>
    static Control BuildParamRow()
    {
        var mapSets = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("MapSets"),
            [!Visual.IsVisibleProperty] = new Binding("HasMapSets"),
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<MapSetVm>((_, _) => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 10, 4),
                Children =
                {
                    Bound(Bound(Bound(Bound(new CheckBox(), ToggleButton.IsCheckedProperty, "IsChecked"), ContentControl.ContentProperty, "Title"),
                        InputElement.IsEnabledProperty, "Available"), ToolTip.TipProperty, "Tooltip"),
                    Line("NotLiveText", "warn", 10.5, "NotLive"),
                },
            }),
        };
        var modes = Shown(new WrapPanel { Children = { Btn("seg", "Set", "UseSetCommand"), Btn("seg", "Shift", "UseShiftCommand") } }, "CanShift");
        ((Button)modes.Children[0]).BindClass("accent", new Binding("!IsShift"), null);
        ((Button)modes.Children[1]).BindClass("accent", new Binding("IsShift"), null);
        return RowCard(Title(null), Line("Help", "dim", 11.5, "ShowHelp"), Line("InFileText", "dim"), Line("FileNote", "dim", 11.5, "HasFileNote"),
            Line("InertText", "warn", 11.5, "ShowInert"), Line("CloneNote", "warn", 11.5, "HasCloneSets"),
            new WrapPanel { Children = { Badge("CloneRiskBadge", "HasCloneRiskText", true), Badge("CloneUnverifiedBadge", "HasCloneRiskText", false) } },
            RiskBox("CloneRiskText", "HasCloneRiskText"), modes, Stepper("Unit", null),
            Buttons("Chips", "chip", "Label", "Command", "IsActive"), mapSets, Line("MapSetReasons", "dim", 11, "HasMapSetReasons"), Result());
    }

    private Control BuildParamRowView() => BuildParamRow();

    private object? BuildRowTemplate() => BuildParamRowTemplate();

    private object? BuildGroupTemplate() => BuildParamGroupTemplate();

    private Control BuildMessageLine() => BuildWarningLine();

    /// <summary>A group: its name, the notices anchored to it and its rows (each shown by the view's row templates).</summary>
    static Control BuildParamGroupContent()
    {
        var name = Line("Name", size: 14);
        name.FontWeight = FontWeight.SemiBold;
        return new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                name,
                new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Notices"), ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildWarningLine()) },
                new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("Items") },
            },
        };
    }

    /// <summary>Title, help, badges, file value and availability of a switch or map row.</summary>
    private object? BuildGenericHeaderTemplate() => new FuncDataTemplate<GenericRowVm>((_, _) => new StackPanel
    {
        Spacing = 5,
        Children =
        {
            Title("HasHelpLong"),
            new WrapPanel { Children = { Badge("RiskBadge", "HasRiskBadge", true), Badge("UnverifiedText", "ShowUnverified", false) } },
            Line("HelpShort", "dim", 11.5), Line("HelpLong", "dim", 11.5, "ShowHelp"), Line("InFileText", "dim"),
            Line("FileNote", "dim", 11.5, "HasFileNote"), Line("UnavailableText", "warn", 11.5, "IsUnavailable"), RiskBox("RiskText", "HasRiskText"),
        },
    });

    private object? BuildGenericResultTemplate() => new FuncDataTemplate<GenericRowVm>((_, _) => Result());

    ContentControl Templated(string key, string? visible = null) =>
        Shown(new ContentControl { [!ContentControl.ContentProperty] = new Binding("."), ContentTemplate = (IDataTemplate)Resources[key]! }, visible);

    private Control BuildSwitchRowView() => RowCard(Templated("GenericHeaderTemplate"), Line("ScopeText", "dim", 11),
        Bound(Buttons("Options", "opt", "ValuesLine", "Command", "IsSelected"), InputElement.IsEnabledProperty, "IsEnabled"),
        Line("SelectedHelp", "dim", 11.5, "HasSelectedHelp"), Shown(Btn("chip", "Keep the file's setting", "ResetToFileCommand"), "HasSelected"),
        Templated("GenericResultTemplate", "Touched"));

    /// <summary>The card of a map row: operations, the value stepper and chips, the cell grid with its selection and clipboard bars.</summary>
    private Control BuildMapRowView()
    {
        Control CellView()
        {
            var cell = new Border();
            cell.Classes.Add("cell");
            cell.BindClass("changed", new Binding("IsChanged"), null);
            cell.BindClass("edited", new Binding("IsEdited"), null);
            cell.BindClass("err", new Binding("HasError"), null);
            cell.Child = new Grid
            {
                Children =
                {
                    Shown(Bound(new TextBox(), TextBox.TextProperty, "Text"), "Row.ShowCellEditor"),
                    Shown(Bound(Bound(new ToggleButton(), ToggleButton.IsCheckedProperty, "IsSelected"), ContentControl.ContentProperty, "Shown"), "Row.ShowCellSelect"),
                    Shown(new TextBlock { [!TextBlock.TextProperty] = new Binding("Shown"), FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, "Row.ShowCellReadOnly"),
                },
            };
            return cell;
        }
        static ItemsControl Across(string items, IDataTemplate template) => new()
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding(items),
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = template,
        };
        var grid = new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { Bound(new Border(), WidthProperty, "RowHeaderWidth"), Across("ColumnHeaders", new FuncDataTemplate<string>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("."), Width = 62, FontSize = 10.5, TextAlignment = TextAlignment.Center, Classes = { "dim" } })) } },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("GridRows"),
                    ItemTemplate = new FuncDataTemplate<MapGridRowVm>((_, _) => new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children = { Bound(Line("Header", "dim", 10.5), WidthProperty, "HeaderWidth"), Across("Cells", new FuncDataTemplate<MapCellVm>((_, _) => CellView())) },
                    }),
                },
            },
        };
        var copy = new Button { Content = "Copy", Margin = new Thickness(0, 0, 6, 0) };
        copy.Classes.Add("chip");
        copy.Click += OnMapCopyClick;
        var paste = new Button { Content = "Paste" };
        paste.Classes.Add("chip");
        paste.Click += OnMapPasteClick;
        var map = Shown(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Line("AxisTitle", "dim", 11, "HasAxisTitle"),
                new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = grid },
                Shown(new WrapPanel { Children = { Line("MaskHint", "dim", 11), Shown(Btn("chip", "Clear selection", "ClearSelectionCommand"), "HasSelection") } }, "ShowMaskHint"),
                Shown(new WrapPanel { Children = { copy, paste } }, "ShowGridTools"),
                Line("GridMessage", "warn", 11.5, "HasGridMessage"),
            },
        }, "HasGrid");
        var editor = Bound(new StackPanel
        {
            Spacing = 7,
            Children = { Buttons("Ops", "seg", "Label", "Command", "IsActive", "HasSeveralOps"), Stepper("ValueUnit", "ShowScalarEditor"),
                Buttons("Chips", "chip", "Label", "Command", "IsActive"), map },
        }, InputElement.IsEnabledProperty, "IsEnabled");
        return RowCard(Templated("GenericHeaderTemplate"), Line("ShapeText", "dim", 11), Line("OrientationNote", "warn", 11.5, "HasOrientationNote"),
            editor, Templated("GenericResultTemplate", "Touched"));
    }
}
