/*
 * Builds the whole flash screen in code rather than markup. InitializeComponent makes a four-row
 * grid, fills it from the Build methods, and registers the grid in a name scope. Row 0 is the car
 * banner. Row 1 stacks the progress card, the server-wait dialog and the setup card on one cell,
 * and view-model flags decide which of them shows. Row 2 is a drag splitter and row 3 the activity
 * log. Live values reach the controls only through bindings by property name against the inherited
 * DataContext, and colours through dynamic resources, so the view itself holds only RootGrid and
 * its click and key handlers.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using J2534RamLogger.Avalonia.Components;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashView : UserControl
{
    /// <summary>
    /// Set once by InitializeComponent. The null! start value means it is only usable after that
    /// call has run.
    /// </summary>
    internal Grid RootGrid = null!;

    /// <summary>
    /// The order of steps matters here. Styles go in first, UpdateTheme and then this view's own,
    /// so every child added afterwards is matched against them. Rows are Auto for the banner, a
    /// star row with a 160 floor for the main content, Auto for the splitter, and a 120-pixel log
    /// row that can shrink to 60 or grow to 700. Because the tree is built by hand, the Name
    /// property alone does not make RootGrid findable by name. It also has to be registered in a
    /// NameScope attached to this control. Complete() then closes the scope to further
    /// registration.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new UpdateTheme());
        AddStyles();

        RootGrid = new Grid
        {
            Name = "RootGrid",
            RowSpacing = 0,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(1, GridUnitType.Star) { MinHeight = 160 },
                new RowDefinition(GridLength.Auto),
                new RowDefinition(120, GridUnitType.Pixel) { MinHeight = 60, MaxHeight = 700 }
            }
        };
        Content = RootGrid;

        RootGrid.Children.Add(BuildCarBanner());
        RootGrid.Children.Add(BuildProgressCard());
        RootGrid.Children.Add(BuildServerDialog());
        RootGrid.Children.Add(BuildMainCard());
        RootGrid.Children.Add(BuildSplitter());
        RootGrid.Children.Add(BuildActivityPanel());

        var nameScope = new NameScope();
        nameScope.Register("RootGrid", RootGrid);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds view-local styles to this control's Styles. Each entry applies only to controls inside
    /// this view that carry the matching class. Selectors with extra classes or template parts are
    /// more specific, so they override the plainer entries for the same property.
    /// </summary>
    private void AddStyles()
    {
        // Any Button given the "pulse" class runs this animation while the class is present. It is
        // used on the Connect button.
        var pulse = new Style(x => x.OfType<Button>().Class("pulse"));
        // One 1200 ms cycle fades opacity from 1 to 0.4 at the halfway cue and back to 1. The sine
        // easing smooths both turns, and IterationCount.Infinite repeats it for as long as the
        // style matches.
        pulse.Animations.Add(new Animation
        {
            Duration = TimeSpan.FromMilliseconds(1200),
            IterationCount = IterationCount.Infinite,
            Easing = new SineEaseInOut(),
            Children =
            {
                new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                new KeyFrame { Cue = new Cue(0.5), Setters = { new Setter(Visual.OpacityProperty, 0.4) } },
                new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } }
            }
        });
        // The animation belongs to the Style, not to the button. It therefore starts when the
        // "pulse" class is added and stops when the class is removed.
        Styles.Add(pulse);

        // These are the outer look of a "flashRed" button: text colour, weight and padding. The
        // fill is set separately on the template's presenter below, because that is where the
        // button's background is painted.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flashRed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(18, 9, 18, 9))
            }
        });
        // This reaches into the button's template for the ContentPresenter named
        // PART_ContentPresenter, and gives it a fixed red fill, no border and 10-pixel corners.
        // These brushes are fixed, not theme resources, so they stay the same in every theme.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flashRed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFD32F2F)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(10))
            }
        });
        // This is the hover state for flashRed. It repeats the presenter-level selector with
        // :pointerover so it outranks the theme's own hover fill on the same part.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flashRed").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE53935)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))
            }
        });
        // This is the pressed state. It uses the same presenter selector with :pressed and a
        // darker fixed fill.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flashRed").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFB71C1C)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))
            }
        });
        // A disabled flashRed button fades to 40 % opacity as a whole. This is how it shows that
        // its command cannot run.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flashRed").Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.4)
            }
        });
        // When disabled, the presenter keeps the normal red fill instead of the theme's disabled
        // fill. Together with the opacity above, a disabled Flash button looks like a faded red
        // button.
        Styles.Add(new Style(x => x.OfType<Button>().Class("flashRed").Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFD32F2F)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))
            }
        });

        // This is the base look for a Border with the "moduleBadge" class: a thin rounded outline
        // in the theme border brush, tight padding, and vertical centring in its row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("moduleBadge"))
        {
            Setters =
            {
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 1, 6, 1)),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppBorderBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Adding the "tcu" class to a moduleBadge swaps its outline to the warning brush. Because
        // this selector has two classes, it wins over the plain badge border.
        Styles.Add(new Style(x => x.OfType<Border>().Class("moduleBadge").Class("tcu"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AppWarnBrush"))
            }
        });
        // Text anywhere inside a moduleBadge is drawn small, bold and in the dim text brush.
        Styles.Add(new Style(x => x.OfType<Border>().Class("moduleBadge").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush"))
            }
        });
        // Inside a tcu badge the text takes the warning brush too, so outline and label match.
        Styles.Add(new Style(x => x.OfType<Border>().Class("moduleBadge").Class("tcu").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppWarnBrush"))
            }
        });

        // The activity ListBox gets a fixed background brush instead of the theme's list
        // background.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("activityLog"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF))
            }
        });
        // Log rows get 1-pixel vertical padding, and MinHeight is set to 0 so the theme's minimum
        // item height cannot spread short lines apart.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("activityLog").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 1, 0, 1)),
                new Setter(Layoutable.MinHeightProperty, 0d)
            }
        });
        // By default, log text uses the dim text brush.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush"))
            }
        });
        // A log TextBlock carrying the "good" class switches to the OK brush. The extra class
        // makes this selector more specific than the dim default above.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>().Class("good"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppOkBrush"))
            }
        });
        // A log TextBlock carrying the "bad" class switches to the bad brush. It follows the same
        // specificity rule as "good".
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>().Class("bad"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppBadBrush"))
            }
        });
    }

    /// <summary>
    /// Static, because it needs no handlers. Its bindings resolve against whatever DataContext the
    /// banner inherits from this view.
    /// </summary>
    private static Border BuildCarBanner()
    {
        // The banner sits in row 0, which is Auto. When ShowCarBanner is false it is invisible and
        // takes no height, and row 1 moves up. The fill and text brushes are fixed, so the banner
        // ignores theme changes.
        return new Border
        {
            [Grid.RowProperty] = 0,
            [!Visual.IsVisibleProperty] = new Binding("ShowCarBanner"),
            Background = new ImmutableSolidColorBrush(0xFFB71C1C),
            CornerRadius = new CornerRadius(10, 10, 10, 10),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 16),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        // CarName is the headline and CarSubtitle the line under it. Both wrap so
                        // long names grow the banner downward instead of clipping.
                        [!TextBlock.TextProperty] = new Binding("CarName"),
                        FontSize = 17,
                        FontWeight = FontWeight.Bold,
                        Foreground = new ImmutableSolidColorBrush(4294967295),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("CarSubtitle"),
                        FontSize = 13.5,
                        Foreground = new ImmutableSolidColorBrush(4294967295),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds the card shown while IsFlashing is true. It shares grid row 1 with the setup card and
    /// the server dialog.
    /// </summary>
    private static Border BuildProgressCard()
    {
        // The outcome text is built outside the object initializer. That way classes can be bound
        // to it before it is placed in the card's StackPanel.
        var outcome = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("FlashStatusText"),
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // BindClass adds "flashBad" while FlashStatusIsError is true and removes it when the value
        // becomes false. The line below does the same for "flashGood" with FlashStatusIsDone.
        outcome.BindClass("flashBad", new Binding("FlashStatusIsError"), null!);
        outcome.BindClass("flashGood", new Binding("FlashStatusIsDone"), null!);

        // The card is visible only while IsFlashing. It has a warning row, a big percentage that
        // hides during indeterminate progress, the outcome text, a GlowProgressBar and the current
        // step. The bar reads ProgressPct and IsIndeterminate and uses the two outcome flags as
        // its done and error states. The percentage uses StringFormat "{0}%", so a ProgressPct
        // of 42 shows as "42%". The step line is hidden whenever FlashPhaseText is null or empty, and
        // the ETA is shown in a monospace font. The box shadow string reads as x offset 0, y
        // offset 10, blur 32, spread 0, then the colour.
        return new Border
        {
            [Grid.RowProperty] = 1,
            [!Visual.IsVisibleProperty] = new Binding("IsFlashing"),
            Classes = { "soft" },
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(20, 18, 20, 18),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("UpdAccentBrush"),
            BorderThickness = new Thickness(1.5, 1.5, 1.5, 1.5),
            BoxShadow = BoxShadows.Parse("0 10 32 0 #444B6BE0"),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new WrapPanel
                        {
                            // The dot and the warning text wrap together. On a narrow card the
                            // text drops under the dot instead of being cut off.
                            Orientation = Orientation.Horizontal,
                            ItemSpacing = 9,
                            LineSpacing = 9,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children =
                            {
                                new Ellipse
                                {
                                    // The "livePulse" class is not styled in this view, so its
                                    // look comes from the added theme. The fill uses the bad brush
                                    // to match the warning text.
                                    Classes = { "livePulse" },
                                    Width = 10,
                                    Height = 10,
                                    [!Shape.FillProperty] = new DynamicResourceExtension("AppBadBrush"),
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                new TextBlock
                                {
                                    Text = "WRITING TO THE ECU — DO NOT DISCONNECT OR CLOSE THIS APP",
                                    FontSize = 12.5,
                                    FontWeight = FontWeight.Bold,
                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppBadBrush"),
                                    TextWrapping = TextWrapping.Wrap,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ProgressPct") { StringFormat = "{0}%" },
                            Classes = { "bigPct" },
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!Visual.IsVisibleProperty] = new Binding("!IsIndeterminate")
                        },
                        outcome,
                        new GlowProgressBar
                        {
                            [!GlowProgressBar.ValueProperty] = new Binding("ProgressPct"),
                            [!GlowProgressBar.IsIndeterminateProperty] = new Binding("IsIndeterminate"),
                            Height = 20,
                            Margin = new Thickness(0, 8, 0, 8),
                            [!GlowProgressBar.IsDoneProperty] = new Binding("FlashStatusIsDone"),
                            [!GlowProgressBar.IsErrorProperty] = new Binding("FlashStatusIsError")
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("FlashPhaseText"),
                            FontSize = 16,
                            FontWeight = FontWeight.SemiBold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!Visual.IsVisibleProperty] = new Binding("FlashPhaseText")
                            {
                                Converter = StringConverters.IsNotNullOrEmpty
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("EtaText"),
                            FontSize = 13,
                            FontFamily = new FontFamily("Cascadia Code,Consolas,monospace"),
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppTextDimBrush")
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Static overlay for server round-trips. It shows while IsServerDialogOpen is true and sits in
    /// the same row 1 cell as the two cards.
    /// </summary>
    private static Border BuildServerDialog()
    {
        // This Border is added to the grid before the setup card. ZIndex 10 lifts it above the
        // setup card anyway. Centre alignment makes it wrap its content instead of stretching
        // across the row. Its background and text brushes are fixed, not theme resources.
        return new Border
        {
            [Grid.RowProperty] = 1,
            [!Visual.IsVisibleProperty] = new Binding("IsServerDialogOpen"),
            Background = new ImmutableSolidColorBrush(3422552064),
            CornerRadius = new CornerRadius(16, 16, 16, 16),
            Padding = new Thickness(28, 22, 28, 22),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 10 32 0 #66000000"),
            ZIndex = 10,
            Child = new StackPanel
            {
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new Ellipse
                    {
                        // A pulsing dot in the accent brush marks that the wait is still in
                        // progress.
                        Classes = { "livePulse" },
                        Width = 16,
                        Height = 16,
                        [!Shape.FillProperty] = new DynamicResourceExtension("UpdAccentBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "Talking to the server…",
                        FontSize = 16,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = new ImmutableSolidColorBrush(4294967295),
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("StatusText"),
                        FontSize = 12.5,
                        Foreground = new ImmutableSolidColorBrush(3439329279),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        MaxWidth = 320,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };
    }

    /// <summary>
    /// This one is an instance method, unlike the other builders, because it wires click handlers
    /// of this view. It shows while IsFlashing is false.
    /// </summary>
    private Border BuildMainCard()
    {
        // The Connect button hides once IsConnected is true. Until then, the binding on the next
        // lines adds "pulse" so the button keeps fading in and out to draw attention.
        var connect = new Button
        {
            Content = "Connect",
            [!Button.CommandProperty] = new Binding("ConnectCommand"),
            [!Visual.IsVisibleProperty] = new Binding("!IsConnected")
        };
        // The "!IsConnected" path negates the bool. The class is therefore present exactly while
        // the button is visible.
        connect.BindClass("pulse", new Binding("!IsConnected"), null!);

        // Customisations appears only when HasCustomisations is true, and is disabled while
        // IsBusy. It runs a click handler instead of a command.
        var customisations = new Button
        {
            Content = "Customisations",
            [!Visual.IsVisibleProperty] = new Binding("HasCustomisations"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy")
        };
        // The click goes to OnMg1CustomisationsClick on this view, not to a view-model command.
        // Whatever it opens is handled in view code.
        customisations.Click += OnMg1CustomisationsClick;

        // Back to Stock shows only when IsConnected is true, is disabled while IsBusy, and
        // carries the "danger" class. Its look comes from the added theme.
        var backToStock = new Button
        {
            Content = "Back to Stock",
            [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
            Classes = { "danger" }
        };
        // Like Customisations, this is a view click handler, not a bound command.
        backToStock.Click += OnBackToStockClick;

        // The setup card lays out five Auto rows with 12 pixels of spacing. The rows are:
        // connection and ECU info, the reconnect prompt, the file list, vendor costs, and the
        // action buttons. Its ScrollViewer scrolls only vertically, so when row 1 is short the
        // whole card scrolls instead of squeezing its contents.
        return new Border
        {
            [Grid.RowProperty] = 1,
            [!Visual.IsVisibleProperty] = new Binding("!IsFlashing"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
            BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(10, 10, 10, 10),
            Padding = new Thickness(20, 20, 20, 20),
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                    RowSpacing = 12,
                    Children =
                    {
                        new WrapPanel
                        {
                            // The first row holds Connect, the file request button, the
                            // StatusText line and an ECU badge. The StatusText line is
                            // capped at 500 pixels so it wraps. The ECU badge appears only when
                            // HasEcuInfo is true, shows EcuInfoText in monospace, and uses
                            // EcuInfoTooltip as its tooltip. The request button is visible only
                            // when CanRequestFile is true. Its tooltip is a fixed string, not
                            // bound.
                            [Grid.RowProperty] = 0,
                            Orientation = Orientation.Horizontal,
                            ItemSpacing = 10,
                            LineSpacing = 10,
                            Children =
                            {
                                connect,
                                new Button
                                {
                                    Content = "Request a file for this car",
                                    [!Button.CommandProperty] = new Binding("RequestFileCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("CanRequestFile"),
                                    [ToolTip.TipProperty] = "Tell your vendor which file this car needs. You see exactly what is sent before it goes."
                                },
                                new TextBlock
                                {
                                    VerticalAlignment = VerticalAlignment.Center,
                                    FontSize = 13,
                                    TextWrapping = TextWrapping.Wrap,
                                    MaxWidth = 500,
                                    [!TextBlock.TextProperty] = new Binding("StatusText")
                                },
                                new Border
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("HasEcuInfo"),
                                    [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
                                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
                                    BorderThickness = new Thickness(1, 1, 1, 1),
                                    CornerRadius = new CornerRadius(8, 8, 8, 8),
                                    Padding = new Thickness(10, 4, 10, 4),
                                    [!ToolTip.TipProperty] = new Binding("EcuInfoTooltip"),
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("EcuInfoText"),
                                        FontSize = 12,
                                        FontFamily = new FontFamily("Cascadia Code,Consolas,Menlo,monospace"),
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            }
                        },
                        new Border
                        {
                            [Grid.RowProperty] = 1,
                            [!Visual.IsVisibleProperty] = new Binding("NeedsReconnect"),
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
                            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppWarnBrush"),
                            BorderThickness = new Thickness(1, 1, 1, 1),
                            CornerRadius = new CornerRadius(8, 8, 8, 8),
                            Padding = new Thickness(12, 12, 12, 12),
                            Child = new StackPanel
                            {
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // This prompt is visible only when NeedsReconnect is true.
                                        // It shows ReconnectHelpText, and its Continue button runs
                                        // ContinueAfterReconnectCommand using the flashRed look.
                                        [!TextBlock.TextProperty] = new Binding("ReconnectHelpText"),
                                        FontSize = 13,
                                        TextWrapping = TextWrapping.Wrap
                                    },
                                    new Button
                                    {
                                        Content = "Continue",
                                        [!Button.CommandProperty] = new Binding("ContinueAfterReconnectCommand"),
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                        Classes = { "flashRed" }
                                    }
                                }
                            }
                        },
                        new ListBox
                        {
                            [Grid.RowProperty] = 2,
                            [!ItemsControl.ItemsSourceProperty] = new Binding("BuildChoices"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedFile"),
                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                            ItemTemplate = new FuncDataTemplate<FlashFileRow>((_, _) => new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("FileName")
                            })
                        },
                        new Border
                        {
                            [Grid.RowProperty] = 3,
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
                            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
                            BorderThickness = new Thickness(1, 1, 1, 1),
                            CornerRadius = new CornerRadius(8, 8, 8, 8),
                            Padding = new Thickness(12, 12, 12, 12),
                            Child = new StackPanel
                            {
                                Spacing = 6,
                                Children =
                                {
                                    new WrapPanel
                                    {
                                        // Credit figures flow left to right and wrap on narrow
                                        // widths. Exactly one of the two VIN lines shows at a
                                        // time, because both are bound to VinAlreadyUsed,
                                        // one of them negated. The first-flash and unlock-only
                                        // notes are bound to their own flags. Under the WrapPanel,
                                        // VendorHint is shown only when it is not null or empty.
                                        Orientation = Orientation.Horizontal,
                                        ItemSpacing = 16,
                                        LineSpacing = 16,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // StringFormat wraps the raw value in a label. A
                                                // Credits of 12 shows "Credits: 12". The flash
                                                // and VIN cost lines follow the same pattern.
                                                FontSize = 12,
                                                [!TextBlock.TextProperty] = new Binding("Credits") { StringFormat = "Credits: {0}" }
                                            },
                                            new TextBlock
                                            {
                                                FontSize = 12,
                                                [!TextBlock.TextProperty] = new Binding("FlashCost") { StringFormat = "Flash cost: {0}" }
                                            },
                                            new TextBlock
                                            {
                                                FontSize = 12,
                                                [!TextBlock.TextProperty] = new Binding("VinCost") { StringFormat = "VIN cost: {0}" },
                                                [!Visual.IsVisibleProperty] = new Binding("!VinAlreadyUsed")
                                            },
                                            new TextBlock
                                            {
                                                FontSize = 12,
                                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppOkBrush"),
                                                Text = "VIN already charged -- no extra VIN cost this time",
                                                [!Visual.IsVisibleProperty] = new Binding("VinAlreadyUsed")
                                            },
                                            new TextBlock
                                            {
                                                FontSize = 12,
                                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppWarnBrush"),
                                                Text = "First flash for this car: includes a one-time unlock",
                                                [!Visual.IsVisibleProperty] = new Binding("WillFullUnlock")
                                            },
                                            new TextBlock
                                            {
                                                FontSize = 12,
                                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppOkBrush"),
                                                Text = "Your vendor has marked this ECU as already unlocked: no unlock will run",
                                                [!Visual.IsVisibleProperty] = new Binding("VendorSkipsUnlock")
                                            }
                                        }
                                    },
                                    new TextBlock
                                    {
                                        FontSize = 12,
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppOkBrush"),
                                        [!TextBlock.TextProperty] = new Binding("VendorHint"),
                                        [!Visual.IsVisibleProperty] = new Binding("VendorHint")
                                        {
                                            Converter = StringConverters.IsNotNullOrEmpty
                                        }
                                    }
                                }
                            }
                        },
                        new WrapPanel
                        {
                            [Grid.RowProperty] = 4,
                            Orientation = Orientation.Horizontal,
                            ItemSpacing = 10,
                            LineSpacing = 10,
                            Children =
                            {
                                new Button
                                {
                                    // Flash runs StartCommand. The command's ability to run also
                                    // drives the flashRed disabled look. ShowOnDisabled keeps the
                                    // FlashHint text reachable while the button is disabled, so
                                    // it can explain why the flash cannot start.
                                    Content = "Flash",
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    FontWeight = FontWeight.SemiBold,
                                    Classes = { "flashRed" },
                                    [!Button.CommandProperty] = new Binding("FlashCommand"),
                                    [!ToolTip.TipProperty] = new Binding("FlashHint"),
                                    [ToolTip.ShowOnDisabledProperty] = true
                                },
                                customisations,
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = new Binding("CustomisationsSummary"),
                                    [!Visual.IsVisibleProperty] = new Binding("HasCustomisations"),
                                    VerticalAlignment = VerticalAlignment.Center,
                                    FontSize = 12,
                                    Opacity = 0.8,
                                    TextWrapping = TextWrapping.Wrap
                                },
                                backToStock
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Sits in Auto row 2, between the star content row and the pixel log row. Dragging it moves
    /// height between those two rows. The log row stays within 60 to 700 pixels and the content row
    /// stays at 160 or more.
    /// </summary>
    private static GridSplitter BuildSplitter()
    {
        // ResizeDirection Rows and the north-south cursor limit dragging to vertical. The 6-pixel
        // height is the grab area.
        var splitter = new GridSplitter
        {
            [Grid.RowProperty] = 2,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Rows,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            [!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("AppBorderBrush")
        };
        // Turns on SplitterMemory's Remember attached flag for this splitter before it is returned
        // to the grid.
        SplitterMemory.SetRemember(splitter, true);
        return splitter;
    }

    /// <summary>
    /// Instance method because it hooks the save, email and key handlers of this view. The panel
    /// fills grid row 3.
    /// </summary>
    private Border BuildActivityPanel()
    {
        // Visibility is read from AppLogService.PlainTextAllowed once, when the button is built.
        // It is not a binding, so a later change to that flag does not show or hide the button.
        var saveLog = new Button
        {
            IsVisible = AppLogService.PlainTextAllowed,
            Content = "Save log..."
        };
        saveLog.Click += OnSaveLogClick;

        // Same one-time rule as Save log: the Email log button's visibility is fixed at build
        // time.
        var emailLog = new Button
        {
            IsVisible = AppLogService.PlainTextAllowed,
            Content = "Email log..."
        };
        emailLog.Click += OnEmailLogClick;

        // Multiple selection lets a range of log lines be picked together. The item template binds
        // the LogEntry itself with an empty Binding, so each row shows the entry converted to
        // text.
        var activityLog = new ListBox
        {
            Classes = { "activityLog" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Log"),
            SelectionMode = SelectionMode.Multiple,
            Margin = new Thickness(16, 0, 16, 12),
            ItemTemplate = new FuncDataTemplate<LogEntry>((_, _) => new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding()
            })
        };
        // The LogDragSelect Enable flag is set on the list. KeyDown is then sent to
        // OnActivityLogKeyDown, so key handling for the selected lines lives in this view.
        LogDragSelect.SetEnable(activityLog, true);
        activityLog.KeyDown += OnActivityLogKeyDown;

        // A DockPanel fills the last child into the space left over. The header bar is docked on
        // top, and the log list takes the rest of the row's height, which the splitter controls.
        return new Border
        {
            [Grid.RowProperty] = 3,
            Margin = new Thickness(0, 8, 0, 0),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
            BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(10, 10, 10, 10),
            Padding = new Thickness(0, 0, 0, 0),
            Child = new DockPanel
            {
                Children =
                {
                    new WrapPanel
                    {
                        // The header wraps its buttons under the title when the panel is narrow,
                        // using 6-pixel line spacing.
                        [DockPanel.DockProperty] = Dock.Top,
                        Orientation = Orientation.Horizontal,
                        ItemSpacing = 10,
                        LineSpacing = 6,
                        Margin = new Thickness(16, 12, 16, 8),
                        Children =
                        {
                            new TextBlock
                            {
                                // UploadLogButton is given Screen "Flash" so it knows which screen
                                // the upload comes from.
                                Text = "Activity",
                                FontSize = 13,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            saveLog,
                            emailLog,
                            new UploadLogButton { Screen = "Flash" }
                        }
                    },
                    activityLog
                }
            }
        };
    }
}
