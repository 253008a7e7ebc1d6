/*
 * Builds the mobile logging screen in code: InitializeComponent registers class-based styles, then
 * assembles a header, a collapsible setup panel, an action bar, an activity drawer,
 * and a body that switches between the dashboard and the channel list. Bindings without an
 * explicit Source resolve against the DataContext. Bound flags such as IsConnected, IsLogging and
 * IsRecording drive most visibility. The helpers below bind theme resources to properties.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace J2534RamLogger.Avalonia.Views
{
    public partial class MobileAdvancedRamLogView : UserControl
    {
        /// <summary>
        /// The main action buttons share one Panel cell, so which one shows depends only on their
        /// bound visibility conditions.
        /// </summary>
        private void InitializeComponent()
        {
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("activityLog"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) },
            });
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("activityLog").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 1, 0, 1)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                },
            });
            Styles.Add(ForegroundStyle(x => x.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>(), "AppTextDimBrush"));
            Styles.Add(ForegroundStyle(x => x.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>().Class("good"), "AppOkBrush"));
            Styles.Add(ForegroundStyle(x => x.OfType<ListBox>().Class("activityLog").Descendant().OfType<TextBlock>().Class("bad"), "AppBadBrush"));
            Styles.Add(ForegroundStyle(x => x.OfType<TextBlock>().Class("headline"), "AppTextDimBrush"));
            Styles.Add(ForegroundStyle(x => x.OfType<TextBlock>().Class("headline").Class("good"), "AppOkBrush"));
            Styles.Add(ForegroundStyle(x => x.OfType<TextBlock>().Class("headline").Class("bad"), "AppBadBrush"));
            Styles.Add(new Style(x => x.OfType<Button>().Class("bar"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.MinHeightProperty, 38d),
                },
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hdr"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppTextDimBrush")),
                },
            });

            // Header: status dots, status text, list/dashboard switch and setup toggle.
            var recordingDot = new Ellipse
            {
                [!Visual.IsVisibleProperty] = new Binding("IsRecording"),
                Classes = { "breathe" },
            };
            recordingDot.Fill = ResourceBrush(recordingDot, "AppBadColor");

            var loggingDot = new Ellipse
            {
                [!Visual.IsVisibleProperty] = new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings = { new Binding("IsLogging"), new Binding("!IsRecording") },
                },
            };
            loggingDot.Fill = ResourceBrush(loggingDot, "AppOkColor");

            var idleDot = new Ellipse
            {
                [!Visual.IsVisibleProperty] = new Binding("!IsLogging"),
            };
            idleDot.Fill = ResourceBrush(idleDot, "AppTextDimColor");

            var statusDots = new Panel
            {
                [Grid.ColumnProperty] = 0,
                Width = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { recordingDot, loggingDot, idleDot },
            };

            var statusRow = new StackPanel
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
                        [!TextBlock.TextProperty] = new Binding("StatusText"),
                        FontSize = 12.5,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ChannelRows.Count") { StringFormat = "{0} channels" },
                        Classes = { "hdr" },
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };

            var listModeButton = new Button
            {
                Classes = { "seg" },
                [!Button.CommandProperty] = new Binding("ShowListCommand"),
                Content = Icon(Icons.List, "ico", "small"),
            };
            listModeButton.BindClass("on", new Binding("!DashMode"), null);

            var dashboardModeButton = new Button
            {
                Classes = { "seg" },
                [!Button.CommandProperty] = new Binding("ShowDashCommand"),
                Content = Icon(Icons.Grid, "ico", "small"),
            };
            dashboardModeButton.BindClass("on", new Binding("DashMode"), null);

            var modeSwitch = new Border
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "segTrack" },
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { listModeButton, dashboardModeButton },
                },
            };

            var chevronUp = Icon(Icons.ChevronUp, "ico", "small", "dim");
            chevronUp[!Visual.IsVisibleProperty] = new Binding("SetupExpanded");
            var chevronDown = Icon(Icons.ChevronDown, "ico", "small", "dim");
            chevronDown[!Visual.IsVisibleProperty] = new Binding("!SetupExpanded");

            var setupToggle = new Button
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
                    Children = { Icon(Icons.Sliders, "ico", "small", "dim"), chevronUp, chevronDown },
                },
            };

            var header = Surface(new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(10, 6, 10, 6),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    ColumnSpacing = 8,
                    Children = { statusDots, statusRow, modeSwitch, setupToggle },
                },
            });

            // Setup: configuration and CSV output.
            var openCfgButton = new Button
            {
                Classes = { "bar", "accent" },
                Content = "Open cfg...",
            };
            openCfgButton.Click += OnOpenCfgClick;

            var channelsButton = new Button
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "bar" },
                Content = "New / Edit config...",
            };
            channelsButton.Click += OnChannelsClick;

            var browseCfgButton = new Button
            {
                Classes = { "bar" },
                Content = "Browse for a .cfg file...",
                FontSize = 11.5,
            };
            browseCfgButton.Click += OnBrowseCfgClick;

            var csvFolderButton = new Button
            {
                [Grid.ColumnProperty] = 0,
                Classes = { "bar" },
                Content = "Folder...",
                [!InputElement.IsEnabledProperty] = new Binding("!IsRecording"),
            };
            csvFolderButton.Click += OnBrowseCsvFolderClick;

            var setupPanel = Surface(new Border
            {
                [!Visual.IsVisibleProperty] = new Binding("SetupExpanded"),
                Padding = new Thickness(10, 8, 10, 8),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,*"),
                            ColumnSpacing = 6,
                            Children =
                            {
                                new Panel
                                {
                                    [Grid.ColumnProperty] = 0,
                                    Children =
                                    {
                                        new Border
                                        {
                                            Classes = { "pulseHalo" },
                                            CornerRadius = new CornerRadius(6),
                                            [!Visual.IsVisibleProperty] = new Binding("!ChannelRows.Count"),
                                        },
                                        openCfgButton,
                                    },
                                },
                                channelsButton,
                            },
                        },
                        browseCfgButton,
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,*,*,Auto"),
                            ColumnSpacing = 6,
                            [!InputElement.IsEnabledProperty] = new Binding("!!ChannelRows.Count"),
                            Children =
                            {
                                csvFolderButton,
                                new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "bar" },
                                    Content = "Share CSV…",
                                    [!Button.CommandProperty] = new Binding("ShareCsvCommand"),
                                },
                                new UploadRecordingButton
                                {
                                    [Grid.ColumnProperty] = 2,
                                    Classes = { "bar" },
                                    Screen = "Advanced RAM Log",
                                    Compact = true,
                                },
                            },
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("CsvPath"),
                            Classes = { "hdr" },
                            TextWrapping = TextWrapping.Wrap,
                        },
                        WithResource(new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("WarningText"),
                            FontSize = 11,
                            TextWrapping = TextWrapping.Wrap,
                            [!Visual.IsVisibleProperty] = new Binding("WarningText") { Converter = StringConverters.IsNotNullOrEmpty },
                        }, TextBlock.ForegroundProperty, "AppWarnBrush"),
                    },
                },
            });

            var topChrome = new StackPanel
            {
                [DockPanel.DockProperty] = Dock.Top,
                [!Visual.IsVisibleProperty] = new Binding("!Immersive") { Source = MobileChromeState.Instance },
                Children = { header, setupPanel },
            };

            // Action bar: connect, stream, record and stop.
            var connectButton = new Button
            {
                Classes = { "primary", "accent" },
                [!Button.CommandProperty] = new Binding("ConnectCommand"),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        Icon(Icons.Plug, "ico"),
                        new TextBlock { Text = "Connect", [!Visual.IsVisibleProperty] = new Binding("!IsConnecting") },
                        new TextBlock { Text = "Connecting…", [!Visual.IsVisibleProperty] = new Binding("IsConnecting") },
                    },
                },
            };

            var startLoggingButton = new Button
            {
                Classes = { "primary", "accent" },
                [!Button.CommandProperty] = new Binding("StartLoggingCommand"),
                [!Visual.IsVisibleProperty] = new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings = { new Binding("IsConnected"), new Binding("!IsLogging") },
                },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { Icon(Icons.Play, "ico"), new TextBlock { Text = "Start live data" } },
                },
            };

            var recordButton = new Button
            {
                Classes = { "primary", "rec" },
                [!Button.CommandProperty] = new Binding("StartRecordingCommand"),
                [!Visual.IsVisibleProperty] = new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings = { new Binding("IsConnected"), new Binding("IsLogging"), new Binding("!IsRecording") },
                },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { Icon(Icons.Record, "ico"), new TextBlock { Text = "Record" } },
                },
            };

            var stopRecordingButton = new Button
            {
                Classes = { "primary", "rec" },
                [!Button.CommandProperty] = new Binding("StopRecordingCommand"),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        Icon(Icons.Stop, "ico"),
                        new TextBlock { Text = "Stop recording", TextTrimming = TextTrimming.CharacterEllipsis },
                    },
                },
            };

            var stopLoggingButton = new Button
            {
                Classes = { "secondary" },
                [!Button.CommandProperty] = new Binding("StopLoggingCommand"),
                [ToolTip.TipProperty] = "Stop live data",
                [!Visual.IsVisibleProperty] = new MultiBinding
                {
                    Converter = BoolConverters.And,
                    Bindings = { new Binding("IsLogging"), new Binding("!IsRecording") },
                },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { Icon(Icons.Stop, "ico"), new TextBlock { Text = "Stop" } },
                },
            };

            var disconnectButton = new Button
            {
                Classes = { "secondary" },
                [!Button.CommandProperty] = new Binding("DisconnectCommand"),
                [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
                [ToolTip.TipProperty] = "Disconnect",
                Content = Icon(Icons.Unplug, "ico"),
            };

            var actionBar = Surface(new Border
            {
                [DockPanel.DockProperty] = Dock.Bottom,
                Padding = new Thickness(10, 8, 10, 8),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        new Panel
                        {
                            [Grid.ColumnProperty] = 0,
                            Children =
                            {
                                new Panel
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("!IsConnected"),
                                    Children =
                                    {
                                        new Border
                                        {
                                            Classes = { "pulseHalo" },
                                            CornerRadius = new CornerRadius(12),
                                            [!Visual.IsVisibleProperty] = new Binding("!!ChannelRows.Count"),
                                        },
                                        connectButton,
                                    },
                                },
                                startLoggingButton,
                                recordButton,
                                new Panel
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("IsRecording"),
                                    Children =
                                    {
                                        new Border
                                        {
                                            Classes = { "pulseRecording" },
                                            CornerRadius = new CornerRadius(12),
                                        },
                                        stopRecordingButton,
                                    },
                                },
                            },
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children = { stopLoggingButton, disconnectButton },
                        },
                    },
                },
            });

            // Activity drawer: one-line headline when collapsed, full log when expanded.
            var headline = new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Headline") { Source = AppLogService.Instance },
                Classes = { "headline" },
            };
            headline.BindClass("good", new Binding("HeadlineIsGood") { Source = AppLogService.Instance }, null);
            headline.BindClass("bad", new Binding("HeadlineIsBad") { Source = AppLogService.Instance }, null);

            var expandIcon = Icon(Icons.ChevronUp, "ico", "small", "dim");
            Grid.SetColumn(expandIcon, 1);

            var collapsedActivity = new Button
            {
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
                    Children = { headline, expandIcon },
                },
            };

            var saveLogButton = new Button
            {
                IsVisible = AppLogService.PlainTextAllowed,
                [Grid.ColumnProperty] = 2,
                Padding = new Thickness(8, 4, 8, 4),
                MinHeight = 0,
                [ToolTip.TipProperty] = "Save log",
                Content = Icon(Icons.Save, "ico", "small"),
            };
            saveLogButton.Click += OnSaveLogClick;

            var emailLogButton = new Button
            {
                IsVisible = AppLogService.PlainTextAllowed,
                [Grid.ColumnProperty] = 3,
                Padding = new Thickness(8, 4, 8, 4),
                MinHeight = 0,
                [ToolTip.TipProperty] = "Email log",
                Content = Icon(Icons.Share, "ico", "small"),
            };
            emailLogButton.Click += OnEmailLogClick;

            var logList = new ListBox
            {
                Classes = { "activityLog" },
                [!ItemsControl.ItemsSourceProperty] = new Binding("Log"),
                SelectionMode = SelectionMode.Multiple,
                Margin = new Thickness(8, 0, 8, 4),
                ItemTemplate = new FuncDataTemplate<LogEntry>((_, _) => BuildLogEntryItem()),
            };
            LogDragSelect.SetEnable(logList, true);

            var expandedActivity = new DockPanel
            {
                [!Visual.IsVisibleProperty] = new Binding("LogExpanded"),
                Children =
                {
                    new Button
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        [!Button.CommandProperty] = new Binding("ToggleLogCommand"),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        CornerRadius = new CornerRadius(0),
                        Padding = new Thickness(0, 6, 0, 2),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        MinHeight = 0,
                        Content = new Border { Classes = { "grabber" } },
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
                                [Grid.ColumnProperty] = 0,
                                Text = "Activity",
                                FontSize = 13,
                                FontWeight = FontWeight.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            saveLogButton,
                            emailLogButton,
                            new UploadLogButton
                            {
                                [Grid.ColumnProperty] = 4,
                                Screen = "Advanced Ram Log",
                                Compact = true,
                            },
                        },
                    },
                    logList,
                },
            };

            var activityDrawer = Surface(new Border
            {
                [DockPanel.DockProperty] = Dock.Bottom,
                [!Layoutable.HeightProperty] = new Binding("LogPaneHeight"),
                [!Visual.IsVisibleProperty] = new Binding("!Immersive") { Source = MobileChromeState.Instance },
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = new Panel { Children = { collapsedActivity, expandedActivity } },
            });

            // Body: dashboard or channel list.
            var variablesList = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("ChannelRows"),
                ItemsPanel = new FuncTemplate<Panel>(BuildVariablesPanel),
                ItemTemplate = new FuncDataTemplate<Variable>((_, _) => BuildVariableItem()),
            };

            var body = new Panel
            {
                Children =
                {
                    new LiveDashView
                    {
                        [!LiveDashView.ItemsProperty] = new Binding("DashRows"),
                        [!Visual.IsVisibleProperty] = new Binding("DashMode"),
                    },
                    new ScrollViewer
                    {
                        [!Visual.IsVisibleProperty] = new Binding("!DashMode"),
                        Content = variablesList,
                    },
                },
            };

            Content = new DockPanel
            {
                Margin = new Thickness(0),
                Children = { topChrome, actionBar, activityDrawer, body },
            };
        }

        private static Style ForegroundStyle(Func<Selector?, Selector> selector, string brushKey)
        {
            return new Style(selector)
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(brushKey)) },
            };
        }

        private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
        {
            // The property is bound to the resource observable rather than read once, so it
            // updates whenever the resource changes.
            control.Bind(property, control.GetResourceObservable(key));
            return control;
        }

        private static Border Surface(Border border)
        {
            WithResource(border, Border.BackgroundProperty, "AppSurfaceBrush");
            // Background and border both come from the shared theme keys, so every surface changes
            // together.
            return WithResource(border, Border.BorderBrushProperty, "AppBorderBrush");
        }

        private static SolidColorBrush ResourceBrush(Control host, string colorKey)
        {
            var brush = new SolidColorBrush();
            // The brush is created locally and only its Color is bound, because the keys passed
            // here name colors rather than brushes.
            brush.Bind(SolidColorBrush.ColorProperty, host.GetResourceObservable(colorKey));
            return brush;
        }

        private static Path Icon(Geometry data, params string[] classes)
        {
            var path = new Path { Data = data };
            path.Classes.AddRange(classes);
            return path;
        }
    }
}
