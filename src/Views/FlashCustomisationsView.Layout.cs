/*
 * Builds the whole customisation dialog in code. InitializeComponent registers class styles,
 * per-type row templates and keyed templates, and then builds the layout. Every text, visibility
 * flag and command in that layout is bound by property path to whatever DataContext the control
 * receives. The layout is a card laid over a full-size backdrop. Inside the card are a fixed
 * header, a fixed footer with the warning, status and action buttons, and a scrolling body with
 * notices, grouped rows, advanced and expert sections and messages.
 * BuildLayout fills the shared NameScope and reads the group template from Resources, so styles
 * and resources must be added before it runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    /// <summary>
    /// Runs in a fixed order: styles, type-matched templates and keyed resources first, then the
    /// layout, then the name scope. BuildLayout looks up GroupTemplate in Resources by key, so the
    /// Resources.Add calls have to stay ahead of it.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        AddStyles();

        DataTemplates.Add(new FuncDataTemplate<ParamRowVm>((_, _) => BuildParamRowView()));
        DataTemplates.Add(new FuncDataTemplate<SwitchRowVm>((_, _) => BuildSwitchRowView()));
        DataTemplates.Add(new FuncDataTemplate<MapRowVm>((_, _) => BuildMapRowView()));

        Resources.Add("RowTemplate", BuildRowTemplate());
        Resources.Add("GenericHeaderTemplate", BuildGenericHeaderTemplate());
        Resources.Add("GenericResultTemplate", BuildGenericResultTemplate());
        Resources.Add("GroupTemplate", BuildGroupTemplate());

        Content = BuildLayout(nameScope);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Controls opt in to these styles by carrying the class name, so a class added elsewhere has
    /// no effect unless some selector matches it. Styles apply in the order they are added, so a
    /// narrower selector placed after a broader one overrides the properties they share.
    /// </summary>
    private void AddStyles()
    {
        // Colours go through DynamicResourceExtension, so they are looked up at run time and
        // follow changes to the resource rather than being fixed when the style is created.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("dim"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("warn"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppWarnBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("bad"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppBadBrush")) }
        });

        // Only minimum sizes are set, so a button with longer content still grows wider than these
        // values.
        Styles.Add(new Style(x => x.OfType<Button>().Class("chip"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(Layoutable.MinWidthProperty, 44d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 2, 10, 2)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
            }
        });
        // With no padding and centred content, a single glyph sits in the middle of a button that
        // is at least 40 by 34.
        Styles.Add(new Style(x => x.OfType<Button>().Class("step"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 40d),
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 16d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("seg"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 30d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 2, 12, 2)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
            }
        });
        // The "help" toggle follows the same pattern: no padding, fixed minimums and centred
        // content.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("help"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 28d),
                new Setter(Layoutable.MinHeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // Dims a text box's text; removing the class returns it to the theme's normal foreground.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("untouched"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush")) }
        });

        // Template() reaches inside the Expander's control template and matches only a
        // ToggleButton part named ExpanderHeader, so this applies only while the theme's template
        // uses that name. It flattens the headers of expanders marked "flat", which
        // BuildGroupExpander sets.
        Styles.Add(new Style(x => x.OfType<Expander>().Class("flat").Template().OfType<ToggleButton>().Name("ExpanderHeader"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6)),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            }
        });
        // Same approach for the part named ExpanderContent: no border or fill, and a small top
        // padding that separates the group list from the header.
        Styles.Add(new Style(x => x.OfType<Expander>().Class("flat").Template().OfType<Border>().Name("ExpanderContent"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Decorator.PaddingProperty, new Thickness(0, 4, 0, 0)),
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("badge"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 1, 6, 1)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 4)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppBorderBrush")),
            }
        });
        // Added after the base badge style, so a border that carries both "badge" and "risk" gets
        // the warning brush instead of the neutral border brush.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("risk"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppWarnBrush")) }
        });
        // Descendant() matches every TextBlock anywhere inside a badge, not only its direct child,
        // so nested text also gets the small bold dim look.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 9.5),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush")),
            }
        });
        // The same ordering rule applies to text: the risk colour comes after the neutral one and
        // overrides it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("risk").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppWarnBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("riskbox"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x26E0A93E)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppWarnBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 7, 10, 7)),
            }
        });

        // The right and bottom margins keep an even gap between neighbouring option buttons,
        // including across wrapped lines.
        Styles.Add(new Style(x => x.OfType<Button>().Class("opt"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 104d),
                new Setter(Layoutable.MinHeightProperty, 48d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 4, 12, 4)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 6)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sel"))
        {
            Setters = { new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold) }
        });

        // A fixed 62 by 30 size keeps every cell in a table aligned whatever its content; the
        // 2-unit right and bottom margins form the gaps between cells.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cell"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 62d),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 2, 2)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppBorderBrush")),
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
            }
        });
        // Cell states layer on the base cell style in order: "edited" recolours the border,
        // "changed" also fills it, and "err", added last, thickens the border with the bad brush.
        // A cell with both "changed" and "err" keeps the fill but takes the err border, because
        // the later style wins for BorderBrush.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cell").Class("edited"))
        {
            Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppWarnBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("cell").Class("changed"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppWarnBrush")),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x33E0A93E)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("cell").Class("err"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppBadBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2)),
            }
        });
        // Strips a text box inside a cell down to borderless, transparent and centred, with zero
        // minimum size, so it fits the fixed 30-unit cell height instead of the theme's default
        // minimums.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cell").Descendant().OfType<TextBox>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 0, 2, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TextBox.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // Toggle buttons inside cells get the same treatment and also stretch, so the whole cell
        // area is clickable.
        Styles.Add(new Style(x => x.OfType<Border>().Class("cell").Descendant().OfType<ToggleButton>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 11.5),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
    }

    /// <summary>
    /// Returns the root of the visual tree. No view-model state is read here; every changing value
    /// is a Binding path that resolves against the DataContext later.
    /// </summary>
    private Control BuildLayout(NameScope nameScope)
    {
        // The scrim and the card share the Grid's single cell; the scrim is added first so the
        // card draws on top of it.
        var root = new Grid();

        var scrim = new Border
        {
            Name = "Scrim",
            Background = new ImmutableSolidColorBrush(0x99000000),
        };
        nameScope.Register("Scrim", scrim);
        root.Children.Add(scrim);

        // Stretches to the available space but never beyond 780 by 940; the 12-unit margin keeps
        // it off the edges in small windows.
        var card = new Border
        {
            Name = "Card",
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(12),
            MaxWidth = 780,
            MaxHeight = 940,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        nameScope.Register("Card", card);
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AppSurfaceBrush"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AppBorderBrush"));
        root.Children.Add(card);

        // Header and footer are docked before the scroll viewer is added, and the DockPanel gives
        // its last child the remaining space. The body therefore scrolls while the header and the
        // action buttons stay in view.
        var dock = new DockPanel { Margin = new Thickness(14) };
        card.Child = dock;

        // Header
        var header = new StackPanel { Spacing = 3, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        var title = new TextBlock { FontSize = 17, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        // StringFormat wraps the bound value; for example, a Title of "X" shows as "Customise: X".
        title.Bind(TextBlock.TextProperty, new Binding("Title") { StringFormat = "Customise: {0}" });
        header.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        subtitle.Classes.Add("dim");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        header.Children.Add(subtitle);

        // Footer
        var footer = new StackPanel { Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);

        // Shown only while HasWarning is true; the fill is fixed, but the outline follows the
        // warning brush resource.
        var warningBox = new Border
        {
            Background = new ImmutableSolidColorBrush(0x33E0A93E),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
        };
        warningBox.Bind(Visual.IsVisibleProperty, new Binding("HasAswBanner"));
        warningBox.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AppWarnBrush"));
        footer.Children.Add(warningBox);

        var warningText = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        warningText.Classes.Add("warn");
        warningText.Bind(TextBlock.TextProperty, new Binding("AswBanner"));
        warningBox.Child = warningText;

        var footerNote = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap };
        footerNote.Classes.Add("dim");
        footerNote.Bind(TextBlock.TextProperty, new Binding("FooterText"));
        footer.Children.Add(footerNote);

        var actionBar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 10, 0, 0),
        };
        actionBar.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AppBorderBrush"));
        footer.Children.Add(actionBar);

        var actionStack = new StackPanel { Spacing = 8 };
        actionBar.Child = actionStack;

        var statusText = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        statusText.Classes.Add("dim");
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        actionStack.Children.Add(statusText);

        // Right-aligned and wrapping, so the buttons move to a new line on a narrow card instead
        // of clipping. Each button's left and bottom margin spaces them both across and between
        // lines.
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        actionStack.Children.Add(buttons);

        // Apply and Cancel take their labels from bindings, while the as-supplied button has fixed
        // text.
        var applyButton = new Button { Margin = new Thickness(8, 0, 0, 6) };
        applyButton.Classes.Add("accent");
        applyButton.Bind(ContentControl.ContentProperty, new Binding("ApplyText"));
        applyButton.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        buttons.Children.Add(applyButton);

        var asSuppliedButton = new Button
        {
            Content = "Flash as supplied",
            Margin = new Thickness(8, 0, 0, 6),
        };
        asSuppliedButton.Bind(Button.CommandProperty, new Binding("AsSuppliedCommand"));
        // Hidden unless CanFlashAsSupplied is true, leaving only Apply and Cancel.
        asSuppliedButton.Bind(Visual.IsVisibleProperty, new Binding("IsServedFile"));
        buttons.Children.Add(asSuppliedButton);

        var cancelButton = new Button { Margin = new Thickness(8, 0, 0, 6) };
        cancelButton.Bind(ContentControl.ContentProperty, new Binding("CancelText"));
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        buttons.Children.Add(cancelButton);

        // Body
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        dock.Children.Add(scroll);

        // The right margin keeps content clear of the vertical scroll bar when it appears.
        var body = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 8, 0) };
        scroll.Content = body;

        var introText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        introText.Classes.Add("dim");
        introText.Bind(TextBlock.TextProperty, new Binding("SummaryText"));
        body.Children.Add(introText);

        var noticeText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        noticeText.Classes.Add("warn");
        noticeText.Bind(TextBlock.TextProperty, new Binding("ModeNote"));
        // Notice, info and error lines each collapse through their own Has flag, so an absent
        // message takes no space.
        noticeText.Bind(Visual.IsVisibleProperty, new Binding("HasModeNote"));
        body.Children.Add(noticeText);

        var infoText = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };
        infoText.Bind(TextBlock.TextProperty, new Binding("AddonSummary"));
        infoText.Bind(Visual.IsVisibleProperty, new Binding("HasAddonSummary"));
        body.Children.Add(infoText);

        var errorText = new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        errorText.Classes.Add("bad");
        errorText.Bind(TextBlock.TextProperty, new Binding("FileError"));
        errorText.Bind(Visual.IsVisibleProperty, new Binding("HasFileError"));
        body.Children.Add(errorText);

        // One template instance is shared by the top-level list and both expanders, so groups look
        // the same wherever they appear. The null-forgiving cast relies on InitializeComponent
        // having added the resource before this runs.
        var groupTemplate = (IDataTemplate)Resources["GroupTemplate"]!;

        var groups = new ItemsControl { ItemTemplate = groupTemplate };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
        body.Children.Add(groups);

        // Advanced and expert groups sit in collapsible sections below the main groups; each
        // section takes its open state, visibility, header and items from its own four property
        // names.
        body.Children.Add(BuildGroupExpander("AdvancedExpanded", "HasAdvanced", "AdvancedTitle", "AdvancedGroups", groupTemplate));
        body.Children.Add(BuildGroupExpander("GenericAdvancedExpanded", "HasGenericAdvanced", "GenericAdvancedTitle", "GenericAdvancedGroups", groupTemplate));

        // The message items are plain strings; FuncDataTemplate<string> matches them and builds a
        // new line view for each.
        var messages = new ItemsControl
        {
            Margin = new Thickness(0, 8, 0, 0),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildMessageLine()),
        };
        messages.Bind(ItemsControl.ItemsSourceProperty, new Binding("GlobalWarnings"));
        messages.Bind(Visual.IsVisibleProperty, new Binding("HasGlobalWarnings"));
        body.Children.Add(messages);

        return root;
    }

    /// <summary>
    /// Builds one collapsible group section from four binding paths, so the advanced and expert
    /// sections share one construction. The "flat" class hooks it into the expander template
    /// styles, and the stretch alignments let the group list span the full width.
    /// </summary>
    private static Expander BuildGroupExpander(string expandedPath, string visiblePath, string headerPath, string itemsPath, IDataTemplate groupTemplate)
    {
        var expander = new Expander
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 6, 0, 0),
        };
        expander.Classes.Add("flat");
        // IsExpanded binds two-way by default: opening or closing the section by hand writes back
        // to the bound flag, and changing that flag opens or closes the section.
        expander.Bind(Expander.IsExpandedProperty, new Binding(expandedPath));
        expander.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        // The header is a wrapping TextBlock rather than a plain string, so long headers break
        // across lines.
        var headerText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        headerText.Bind(TextBlock.TextProperty, new Binding(headerPath));
        expander.Header = headerText;

        var items = new ItemsControl { ItemTemplate = groupTemplate };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        expander.Content = items;

        return expander;
    }
}
