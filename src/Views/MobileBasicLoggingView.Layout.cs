/*
 * Builds the mobile logging screen entirely in code and binds it to the BasicLoggingViewModel set
 * as DataContext. The constructor first calls InitializeComponent, which fills a DockPanel from four
 * builders: a top area for status, setup and filter, a bottom action bar, an activity drawer above
 * that bar, and a channel area that fills the rest. After that, it adds the local styles that
 * colour the log and headline text and size the bar buttons. Nearly every control is driven by
 * bindings to the page, with a few to the shared chrome and log singletons. Only four buttons use
 * Click handlers (in MobileBasicLoggingView.axaml.cs).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Mobile "Basic Logging" page: compact title row, one-step connect,
/// a simple channel list, then a compact Record/Stop bar and the activity log.
/// </summary>
public partial class MobileBasicLoggingView : UserControl
{
    /// <summary>
    /// The order inside the constructor does not matter for styling, because styles in this Styles
    /// collection apply to matching descendants whenever they enter the tree. The order of the
    /// styles relative to each other does matter, because later styles win over earlier ones for
    /// the same property.
    /// </summary>
    public MobileBasicLoggingView()
    {
        // Hand-written, not loaded from XAML, so the whole visual tree exists before the first
        // style is added.
        InitializeComponent();
        // Gives the activity log ListBox a fixed brush instead of a theme resource, so it does not
        // follow the surface colour used by the surrounding drawer.
        Styles.Add(new Style(sel => sel.OfType<ListBox>().Class("activityLog"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFF)) }
        });
        // Strips the default item padding and minimum height so log lines sit close together, with
        // 1 unit above and below each line.
        Styles.Add(new Style(sel => sel.OfType<ListBox>().Class("activityLog").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 1, 0, 1)),
                new Setter(Layoutable.MinHeightProperty, 0.0)
            }
        });

        // Base colour for every log line; the "good" and "bad" styles below are added after it so
        // that they override it when those classes are present.
        Styles.Add(new Style(sel => sel.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush")) }
        });
        // A log TextBlock carrying both "activityLog" ancestry and the "good" class is drawn with
        // the OK brush instead of the dim one.
        Styles.Add(new Style(sel => sel.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>().Class("good"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppOkBrush")) }
        });
        // Same rule for "bad", using the bad brush; a line with neither class stays dim.
        Styles.Add(new Style(sel => sel.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>().Class("bad"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppBadBrush")) }
        });

        // Colours the collapsed-drawer headline; BuildActivityDrawer toggles "good" and "bad" on
        // it from the log service, and these two later styles then take over from this dim
        // default.
        Styles.Add(new Style(sel => sel.OfType<TextBlock>().Class("headline"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush")) }
        });
        // Applies only when both "headline" and "good" are set, so other "good" text elsewhere is
        // unaffected.
        Styles.Add(new Style(sel => sel.OfType<TextBlock>().Class("headline").Class("good"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppOkBrush")) }
        });
        // Red variant of the headline; if both good and bad were true at once, this style would
        // win because it is added last.
        Styles.Add(new Style(sel => sel.OfType<TextBlock>().Class("headline").Class("bad"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppBadBrush")) }
        });

        // Shared look for the setup-panel buttons: they fill their grid cell, centre their content
        // and never shrink below 38 units high, so a row of three "*" columns gives three
        // equal-width buttons.
        Styles.Add(new Style(sel => sel.OfType<Button>().Class("bar"))
        {
            Setters =
            {
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.MinHeightProperty, 38.0)
            }
        });

        // Small dim caption style for counters and info text. A local Foreground set on a control,
        // such as the red row counter, still overrides it.
        Styles.Add(new Style(sel => sel.OfType<TextBlock>().Class("hdr"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush"))
            }
        });
    }

    /// <summary>
    /// DockPanel lays children out in order: Top first, then the first Bottom child takes the very
    /// bottom (the action bar), the second Bottom child sits above it (the activity drawer), and
    /// the undocked last child fills whatever space is left. Reordering these calls changes the
    /// layout.
    /// </summary>
    private void InitializeComponent()
    {
        Content = new DockPanel
        {
            Margin = new Thickness(0),
            Children =
            {
                BuildTopArea(),
                BuildActionBar(),
                BuildActivityDrawer(),
                BuildChannelArea()
            }
        };
    }

    /// <summary>
    /// Returns a brush whose Color follows a colour resource looked up from the anchor's position
    /// in the tree. The brush therefore updates when the resource changes, for example on a theme
    /// switch, instead of being fixed at creation.
    /// </summary>
    private static SolidColorBrush ResourceBrush(Control anchor, string colorKey)
    {
        // Each call gets its own brush instance, so each dot binds independently.
        var brush = new SolidColorBrush();
        // The observable resolves from the anchor, so the anchor must be the control that will use
        // the brush.
        brush.Bind(SolidColorBrush.ColorProperty, anchor.GetResourceObservable(colorKey));
        return brush;
    }

    /// <summary>
    /// Builds the Dock.Top stack: title row, then the collapsible setup panel, then the channel
    /// filter. The whole stack can be hidden at once through the shared chrome state.
    /// </summary>
    private Control BuildTopArea()
    {
        // Three status dots share one 8×8 cell, and their visibility bindings choose which one
        // shows. With IsRunning=true and IsRecording=false, only the streaming dot shows; with
        // IsRunning=false, the idle dot shows.
        var recordingDot = new Ellipse { [!Visual.IsVisibleProperty] = new Binding("IsRecording"), Classes = { "breathe" } };
        // The fill is set after construction because ResourceBrush needs the ellipse itself as its
        // anchor.
        recordingDot.Fill = ResourceBrush(recordingDot, "AppBadColor");
        // The And converter requires streaming and not recording, so this dot gives way to the
        // recording dot while a recording runs.
        var streamingDot = new Ellipse
        {
            [!Visual.IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings = { new Binding("IsRunning"), new Binding("!IsRecording") }
            }
        };
        // Anchored to this dot for the same reason as the recording dot.
        streamingDot.Fill = ResourceBrush(streamingDot, "AppOkColor");
        // Shown whenever live data is not streaming.
        var idleDot = new Ellipse { [!Visual.IsVisibleProperty] = new Binding("!IsRunning") };
        // Uses the dim text colour for the idle state.
        idleDot.Fill = ResourceBrush(idleDot, "AppTextDimColor");

        // List and dash buttons form a two-segment toggle. Each calls its own command, and the
        // "on" class marks the active segment.
        var listButton = new Button
        {
            Classes = { "seg" },
            [!Button.CommandProperty] = new Binding("ShowListCommand"),
            Content = new Path { Classes = { "ico", "small" }, Data = Icons.List }
        };
        // Bound to the negated DashMode, so exactly one of the two segments carries "on" at any
        // time.
        listButton.BindClass("on", new Binding("!DashMode"), null);
        // Dash segment; it mirrors the list segment with the binding not negated.
        var dashButton = new Button
        {
            Classes = { "seg" },
            [!Button.CommandProperty] = new Binding("ShowDashCommand"),
            Content = new Path { Classes = { "ico", "small" }, Data = Icons.Grid }
        };
        // When DashMode is true, this segment is "on" and the list segment is not.
        dashButton.BindClass("on", new Binding("DashMode"), null);

        // Column layout "Auto,*,Auto,Auto" holds the dot, the flexible text strip, the view toggle
        // and the setup toggle. The star column absorbs width changes, so the buttons keep their
        // size.
        var titleRow = new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 6, 10, 6),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 8,
                Children =
                {
                    new Panel
                    {
                        // Fixed 8×8 cell, so switching between dots never shifts the text beside
                        // it.
                        [Grid.ColumnProperty] = 0,
                        Width = 8,
                        Height = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { recordingDot, streamingDot, idleDot }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        VerticalAlignment = VerticalAlignment.Center,
                        ClipToBounds = true,
                        Children =
                        {
                            new TextBlock
                            {
                                // The text strip clips at its bounds, so a long title or many
                                // counters are cut off rather than pushing the toggle buttons off
                                // screen.
                                [!TextBlock.TextProperty] = new Binding("StatusText"),
                                FontSize = 12.5,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("LoggedCount") { StringFormat = "{0} ticked" },
                                Classes = { "hdr" },
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new TextBlock
                            {
                                Text = "Resolving…",
                                Classes = { "hdr" },
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("IsResolving")
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("RecordedRows") { StringFormat = "{0} rows" },
                                Classes = { "hdr", "num" },
                                VerticalAlignment = VerticalAlignment.Center,
                                [!Visual.IsVisibleProperty] = new Binding("IsRecording"),
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AppBadBrush")
                            }
                        }
                    },
                    new Border
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "segTrack" },
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Children = { listButton, dashButton }
                        }
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 3,
                        [!Button.CommandProperty] = new Binding("ToggleSetupCommand"),
                        Padding = new Thickness(6, 4, 6, 4),
                        MinHeight = 0,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Content = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 4,
                            Children =
                            {
                                new Path { Classes = { "ico", "small", "dim" }, Data = Icons.Sliders },
                                new Path
                                {
                                    Classes = { "ico", "small", "dim" },
                                    Data = Icons.ChevronUp,
                                    [!Visual.IsVisibleProperty] = new Binding("SetupExpanded")
                                },
                                new Path
                                {
                                    Classes = { "ico", "small", "dim" },
                                    Data = Icons.ChevronDown,
                                    [!Visual.IsVisibleProperty] = new Binding("!SetupExpanded")
                                }
                            }
                        }
                    }
                }
            }
        };

        // Kept in a variable so a Click handler can be attached. It is not disabled by any
        // binding, so it also works with no connection.
        var openCfgButton = new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "bar" },
            Content = "Open / Edit cfg…",
            [ToolTip.TipProperty] = "Open, edit and save channel lists (.cfg). Works without a car connected."
        };
        // Routed to OnOpenCfgClick, which opens the channel library in editor mode.
        openCfgButton.Click += OnOpenCfgClick;

        // Disabled while a recording is running, so the output folder cannot change under an
        // active recording.
        var folderButton = new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "bar" },
            [!InputElement.IsEnabledProperty] = new Binding("!IsRecording"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Path { Classes = { "ico" }, Data = Icons.Folder },
                    new TextBlock { Text = "Folder…" }
                }
            }
        };
        // Routed to OnBrowseCsvFolderClick, which stores the picked folder in CsvPath.
        folderButton.Click += OnBrowseCsvFolderClick;

        // Shown only while SetupExpanded is true, which the title-row toggle flips. Its rows are
        // demo, cfg/rescan, folder/share/upload, the unsupported filter, info text, the choice
        // list and family picker.
        var setupPanel = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("SetupExpanded"),
            Padding = new Thickness(10, 8, 10, 8),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new Button
                    {
                        // The demo entry appears only when the page reports ShowDemo.
                        Classes = { "bar" },
                        [!Button.CommandProperty] = new Binding("StartDemoCommand"),
                        [!Visual.IsVisibleProperty] = new Binding("ShowDemo"),
                        Content = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            Children =
                            {
                                new Path { Classes = { "ico" }, Data = Icons.Play },
                                new TextBlock { Text = "Demo (no car): fake values" }
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 6,
                        Children =
                        {
                            openCfgButton,
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "bar" },
                                [!Button.CommandProperty] = new Binding("RescanCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new Path { Classes = { "ico" }, Data = Icons.Refresh },
                                        new TextBlock { Text = "Rescan" }
                                    }
                                }
                            }
                        }
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                        ColumnSpacing = 6,
                        Children =
                        {
                            folderButton,
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "bar" },
                                [!Button.CommandProperty] = new Binding("EmailRecordedLogCommand"),
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new Path { Classes = { "ico" }, Data = Icons.Share },
                                        new TextBlock { Text = "Share CSV…" }
                                    }
                                }
                            },
                            new UploadRecordingButton
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "bar" },
                                Screen = "Basic Logging",
                                Compact = true
                            }
                        }
                    },
                    new CheckBox
                    {
                        Content = "Hide unsupported",
                        [!ToggleButton.IsCheckedProperty] = new Binding("HideUnsupported"),
                        MinHeight = 0
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ChannelSummary"),
                        Classes = { "hdr" },
                        TextWrapping = TextWrapping.Wrap
                    },
                    new Border
                    {
                        [!Visual.IsVisibleProperty] = new Binding("NeedsKwpFamily"),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppWarnBrush"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(10, 8, 10, 8),
                        Child = new StackPanel
                        {
                            Spacing = 6,
                            Children =
                            {
                                new TextBlock
                                {
                                    // The choice box, visible only when NeedsKwpFamily is true, shows
                                    // a prompt above a list. SelectedItem defaults to a two-way
                                    // binding in Avalonia, so tapping an entry writes it back to
                                    // SelectedKwpFamily on the page.
                                    [!TextBlock.TextProperty] = new Binding("KwpFamilyPrompt"),
                                    FontSize = 12,
                                    TextWrapping = TextWrapping.Wrap
                                },
                                new ListBox
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("KwpFamilyChoices"),
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedKwpFamily")
                                }
                            }
                        }
                    },
                    new Button
                    {
                        Classes = { "bar" },
                        Content = "ME7 family…",
                        [!Button.CommandProperty] = new Binding("ChangeKwpFamilyCommand"),
                        [!Visual.IsVisibleProperty] = new Binding("IsKwpFamilySession"),
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    }
                }
            }
        };

        // The filter box shows only when there are channels and the list view is active:
        // HasChannels=true with DashMode=false shows it, and either failing hides it. Typed text
        // goes straight to FilterText.
        var filterBar = new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            [!Visual.IsVisibleProperty] = new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings = { new Binding("HasChannels"), new Binding("!DashMode") }
            },
            Child = new TextBox
            {
                PlaceholderText = "Filter channels",
                [!TextBox.TextProperty] = new Binding("FilterText"),
                MinHeight = 34,
                InnerLeftContent = new Path
                {
                    Classes = { "ico", "small", "dim" },
                    Data = Icons.Search,
                    Margin = new Thickness(10, 0, 0, 0)
                }
            }
        };

        // Bound to MobileChromeState.Instance through an explicit Source, not to DataContext. When
        // Immersive is true, the title, setup and filter disappear together.
        return new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Top,
            [!Visual.IsVisibleProperty] = new Binding("!Immersive") { Source = MobileChromeState.Instance },
            Children = { titleRow, setupPanel, filterBar }
        };
    }

    /// <summary>
    /// Bottom bar with a "*,Auto" grid: the left cell holds one primary action at a time, and the
    /// right cell holds Stop and Disconnect as secondary buttons.
    /// </summary>
    private Control BuildActionBar() => new Border
    {
        [DockPanel.DockProperty] = Dock.Bottom,
        Padding = new Thickness(10, 8, 10, 8),
        [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
        [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
        BorderThickness = new Thickness(0, 1, 0, 0),
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children =
            {
                new Panel
                {
                    // A Panel stacks the four primary choices in the same spot, and their
                    // visibility conditions make them take turns. Not connected shows Connect,
                    // connected but not streaming shows Start live data, streaming but not
                    // recording shows Record, and recording shows Stop recording. With
                    // IsConnected=true, IsRunning=true and IsRecording=false, only Record shows.
                    [Grid.ColumnProperty] = 0,
                    Children =
                    {
                        new Panel
                        {
                            // The Connect group shows whenever the page is not connected.
                            [!Visual.IsVisibleProperty] = new Binding("!IsConnected"),
                            Children =
                            {
                                new Border
                                {
                                    // The halo Border comes before the button in the Panel, so it
                                    // is drawn behind it. It shows only while IsNextStepConnect is
                                    // true, and its 12-unit corner radius matches the button.
                                    Classes = { "pulseHalo" },
                                    CornerRadius = new CornerRadius(12),
                                    [!Visual.IsVisibleProperty] = new Binding("IsNextStepConnect")
                                },
                                new Button
                                {
                                    Classes = { "primary", "accent" },
                                    [!Button.CommandProperty] = new Binding("ConnectCommand"),
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            new Path { Classes = { "ico" }, Data = Icons.Plug },
                                            new TextBlock { Text = "Connect", [!Visual.IsVisibleProperty] = new Binding("!IsConnecting") },
                                            new TextBlock { Text = "Connecting…", [!Visual.IsVisibleProperty] = new Binding("IsConnecting") }
                                        }
                                    }
                                }
                            }
                        },
                        new Button
                        {
                            Classes = { "primary", "accent" },
                            [!Button.CommandProperty] = new Binding("StartCommand"),
                            [!Visual.IsVisibleProperty] = new MultiBinding
                            {
                                Converter = BoolConverters.And,
                                Bindings = { new Binding("IsConnected"), new Binding("!IsRunning") }
                            },
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Path { Classes = { "ico" }, Data = Icons.Play },
                                    new TextBlock { Text = "Start live data" }
                                }
                            }
                        },
                        new Button
                        {
                            Classes = { "primary", "rec" },
                            [!Button.CommandProperty] = new Binding("StartRecordingCommand"),
                            [!Visual.IsVisibleProperty] = new MultiBinding
                            {
                                Converter = BoolConverters.And,
                                Bindings = { new Binding("IsConnected"), new Binding("IsRunning"), new Binding("!IsRecording") }
                            },
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Path { Classes = { "ico" }, Data = Icons.Record },
                                    new TextBlock { Text = "Record" }
                                }
                            }
                        },
                        new Panel
                        {
                            [!Visual.IsVisibleProperty] = new Binding("IsRecording"),
                            Children =
                            {
                                new Border { Classes = { "pulseRecording" }, CornerRadius = new CornerRadius(12) },
                                new Button
                                {
                                    Classes = { "primary", "rec" },
                                    [!Button.CommandProperty] = new Binding("StopRecordingCommand"),
                                    Content = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            new Path { Classes = { "ico" }, Data = Icons.Stop },
                                            new TextBlock { Text = "Stop recording", TextTrimming = TextTrimming.CharacterEllipsis }
                                        }
                                    }
                                }
                            }
                        }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new Button
                        {
                            // Stop live data shows only while streaming and not recording, so live
                            // data cannot be stopped from here during a recording. The recording
                            // must be stopped first. Disconnect shows whenever IsConnected is
                            // true.
                            Classes = { "secondary" },
                            [!Button.CommandProperty] = new Binding("StopCommand"),
                            [ToolTip.TipProperty] = "Stop live data",
                            [!Visual.IsVisibleProperty] = new MultiBinding
                            {
                                Converter = BoolConverters.And,
                                Bindings = { new Binding("IsRunning"), new Binding("!IsRecording") }
                            },
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new Path { Classes = { "ico" }, Data = Icons.Stop },
                                    new TextBlock { Text = "Stop" }
                                }
                            }
                        },
                        new Button
                        {
                            Classes = { "secondary" },
                            [!Button.CommandProperty] = new Binding("DisconnectCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
                            [ToolTip.TipProperty] = "Disconnect",
                            Content = new Path { Classes = { "ico" }, Data = Icons.Unplug }
                        }
                    }
                }
            }
        }
    };

    /// <summary>
    /// Builds the bottom drawer above the action bar. Its height comes from LogPaneHeight on the
    /// page, and it has a collapsed state (headline strip) and an expanded state (grabber, header,
    /// full log list), both toggled by ToggleLogCommand.
    /// </summary>
    private Control BuildActivityDrawer()
    {
        // The headline text and its good/bad classes all come from AppLogService.Instance rather
        // than DataContext, so the strip reflects the shared log whatever page is bound.
        var headline = new TextBlock
        {
            [Grid.ColumnProperty] = 0,
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Headline") { Source = AppLogService.Instance },
            Classes = { "headline" }
        };
        // Adds or removes "good" as HeadlineIsGood changes, and the headline styles in the
        // constructor then recolour the text.
        headline.BindClass("good", new Binding("HeadlineIsGood") { Source = AppLogService.Instance }, null);
        // Same for "bad"; with neither flag set, the text keeps the dim headline colour.
        headline.BindClass("bad", new Binding("HeadlineIsBad") { Source = AppLogService.Instance }, null);

        // IsVisible is read once from AppLogService.PlainTextAllowed when the view is built, not
        // bound, so a later change to that value does not show or hide this button.
        var saveLogButton = new Button
        {
            IsVisible = AppLogService.PlainTextAllowed,
            [Grid.ColumnProperty] = 2,
            Padding = new Thickness(8, 4, 8, 4),
            MinHeight = 0,
            [ToolTip.TipProperty] = "Save log",
            Content = new Path { Classes = { "ico", "small" }, Data = Icons.Save }
        };
        // Saves the shared log lines through OnSaveLogClick.
        saveLogButton.Click += OnSaveLogClick;

        // Same one-time visibility rule as the save button. It sits in column 3 of the header
        // grid.
        var emailLogButton = new Button
        {
            IsVisible = AppLogService.PlainTextAllowed,
            [Grid.ColumnProperty] = 3,
            Padding = new Thickness(8, 4, 8, 4),
            MinHeight = 0,
            [ToolTip.TipProperty] = "Email log",
            Content = new Path { Classes = { "ico", "small" }, Data = Icons.Share }
        };
        // E-mails the shared log lines through OnEmailLogClick.
        emailLogButton.Click += OnEmailLogClick;

        // Entries are the shared activity log (the page's Log). Multiple selection lets several
        // lines be selected at once, and each LogEntry is drawn as the RAM page draws its lines.
        var activityList = new ListBox
        {
            Classes = { "activityLog" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Log"),
            SelectionMode = SelectionMode.Multiple,
            Margin = new Thickness(8, 0, 8, 4),
            ItemTemplate = new FuncDataTemplate<LogEntry>((_, _) => MobileAdvancedRamLogView.BuildLogEntryItem())
        };
        // Turns on the LogDragSelect attached behaviour for this list.
        LogDragSelect.SetEnable(activityList, true);

        // Also hidden with the top area when the chrome state hides chrome. Because the drawer is
        // docked Bottom after the action bar, it sits directly above that bar.
        return new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            [!Layoutable.HeightProperty] = new Binding("LogPaneHeight"),
            [!Visual.IsVisibleProperty] = new Binding("!Immersive") { Source = MobileChromeState.Instance },
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AppSurfaceBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AppBorderBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new Panel
            {
                Children =
                {
                    new Button
                    {
                        // In the collapsed state, the whole strip is one transparent, stretched
                        // button. Tapping anywhere on the headline or chevron expands the drawer.
                        [!Button.CommandProperty] = new Binding("ToggleLogCommand"),
                        [!Visual.IsVisibleProperty] = new Binding("!LogExpanded"),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        CornerRadius = new CornerRadius(0),
                        Padding = new Thickness(12, 0, 12, 0),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Content = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            ColumnSpacing = 8,
                            Children =
                            {
                                headline,
                                new Path { [Grid.ColumnProperty] = 1, Classes = { "ico", "small", "dim" }, Data = Icons.ChevronUp }
                            }
                        }
                    },
                    new DockPanel
                    {
                        [!Visual.IsVisibleProperty] = new Binding("LogExpanded"),
                        Children =
                        {
                            new Button
                            {
                                // In the expanded state, the grabber button at the top collapses
                                // the drawer again, using the same toggle command.
                                [DockPanel.DockProperty] = Dock.Top,
                                [!Button.CommandProperty] = new Binding("ToggleLogCommand"),
                                Background = Brushes.Transparent,
                                BorderThickness = new Thickness(0),
                                CornerRadius = new CornerRadius(0),
                                Padding = new Thickness(0, 6, 0, 2),
                                HorizontalAlignment = HorizontalAlignment.Stretch,
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                MinHeight = 0,
                                Content = new Border { Classes = { "grabber" } }
                            },
                            new Grid
                            {
                                [DockPanel.DockProperty] = Dock.Top,
                                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"),
                                ColumnSpacing = 6,
                                Margin = new Thickness(12, 0, 8, 4),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The header grid uses "*,Auto,Auto,Auto,Auto". The title
                                        // takes the star column, and save, email and upload take
                                        // columns 2, 3 and 4, so they stay right-aligned.
                                        [Grid.ColumnProperty] = 0,
                                        Text = "Activity",
                                        FontSize = 13,
                                        FontWeight = FontWeight.SemiBold,
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    saveLogButton,
                                    emailLogButton,
                                    new UploadLogButton
                                    {
                                        [Grid.ColumnProperty] = 4,
                                        Screen = "Basic Logging",
                                        Compact = true
                                    }
                                }
                            },
                            activityList
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The undocked last child of the DockPanel, so it fills the space between the top area and the
    /// drawer. The dashboard and the scrolling channel list overlap in one Panel, and DashMode
    /// shows exactly one of them.
    /// </summary>
    private Control BuildChannelArea() => new Panel
    {
        Children =
        {
            new LiveDashView
            {
                // The dashboard reads DashRows, while the list below reads ChannelRows. The two
                // views can therefore be fed different collections by the page.
                [!LiveDashView.ItemsProperty] = new Binding("DashRows"),
                [!Visual.IsVisibleProperty] = new Binding("DashMode")
            },
            new ScrollViewer
            {
                [!Visual.IsVisibleProperty] = new Binding("!DashMode"),
                Content = new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("ChannelRows"),
                    ItemsPanel = new FuncTemplate<Panel?>(MobileAdvancedRamLogView.BuildVariablesPanel),
                    ItemTemplate = new FuncDataTemplate<Variable>((_, _) => MobileAdvancedRamLogView.BuildVariableItem())
                }
            }
        }
    };
}
