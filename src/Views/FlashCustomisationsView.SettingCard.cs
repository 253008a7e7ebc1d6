/*
 * Builds the control tree for one setting card in code: a rounded Border around a vertical
 * StackPanel. From top to bottom, the stack holds a title with a help toggle, help and description
 * text, warnings, a set/shift mode switch, a step editor, preset chips, a map-set section with
 * risk badges, an error line and a preview block. Every changing value is a Binding with only a
 * path, so text, visibility, style classes and commands all resolve against whatever DataContext
 * the card later receives. Nothing is read from that context while building. Rows appear in the
 * order of the Children.Add calls on content, so moving a call moves that row on the card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using System;
using Avalonia.Metadata;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Avalonia.Views
{
    public partial class FlashCustomisationsView : UserControl
    {
        private partial class CardBuilders
        {
            /// <summary>
            /// Each call returns a new, independent card, so every bound item gets its own
            /// controls. serviceProvider is not used directly here; it is captured by the templates
            /// that call BuildSettingPresetsPanel to BuildMessageLine.
            /// </summary>
            public static object BuildSettingCard(IServiceProvider serviceProvider)
            {
                var card = new Border
                {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(8, 8, 8, 8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0, 0, 0, 8)
                };
                // The brushes are bound to resource observables rather than looked up once, so the
                // card picks up later changes to AppSurfaceRaisedBrush and AppBorderBrush without
                // being rebuilt.
                card.Bind(Border.BackgroundProperty, card.GetResourceObservable("AppSurfaceRaisedBrush"));
                card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("AppBorderBrush"));

                var content = new StackPanel { Spacing = 7 };
                card.Child = content;

                // With "*,Auto", the title takes all remaining width and wraps, while the help
                // button keeps its natural size at the right edge.
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8
                };
                content.Children.Add(header);

                var title = new TextBlock
                {
                    FontSize = 13.5,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                header.Children.Add(title);

                var helpToggle = new ToggleButton { Content = "?" };
                Grid.SetColumn(helpToggle, 1);
                helpToggle.Classes.Add("help");
                // Because the same IsHelpOpen flag also drives helpText visibility below, the
                // toggle and the help paragraph stay in step with no event handler.
                helpToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsHelpOpen"));
                ToolTip.SetTip(helpToggle, "What does this do?");
                header.Children.Add(helpToggle);

                var helpText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
                helpText.Bind(TextBlock.TextProperty, new Binding("HelpText"));
                helpText.Bind(Visual.IsVisibleProperty, new Binding("IsHelpOpen"));
                helpText.Classes.Add("dim");
                content.Children.Add(helpText);

                var description = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                description.Classes.Add("dim");
                content.Children.Add(description);

                var caution = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
                caution.Bind(TextBlock.TextProperty, new Binding("CautionText"));
                // Each warning line pairs its text with its own Has* flag, so the view-model
                // decides visibility. If a flag is true while its text is empty, a blank row plus
                // the panel's spacing still shows.
                caution.Bind(Visual.IsVisibleProperty, new Binding("HasCaution"));
                caution.Classes.Add("warn");
                content.Children.Add(caution);

                var limitWarning = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
                limitWarning.Bind(TextBlock.TextProperty, new Binding("LimitWarning"));
                limitWarning.Bind(Visual.IsVisibleProperty, new Binding("HasLimitWarning"));
                limitWarning.Classes.Add("warn");
                content.Children.Add(limitWarning);

                var modeSwitch = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
                // When CanShift is false, the whole switch is hidden, and SetModeCommand and
                // ShiftModeCommand cannot be reached from this card.
                modeSwitch.Bind(Visual.IsVisibleProperty, new Binding("CanShift"));
                content.Children.Add(modeSwitch);

                // Only the outer corners are rounded (6,0,0,6 here and 0,6,6,0 on the shift
                // button), and Spacing is 0, so the two buttons read as one segmented control.
                var setButton = new Button { Content = "Set value", CornerRadius = new CornerRadius(6, 0, 0, 6) };
                setButton.Classes.Add("seg");
                // The "!" negates IsShiftMode, so exactly one of the two segments carries the
                // accent class at any time. When IsShiftMode is true, only shiftButton is
                // accented.
                setButton.BindClass("accent", new Binding("!IsShiftMode"), null);
                setButton.Bind(Button.CommandProperty, new Binding("SetModeCommand"));
                modeSwitch.Children.Add(setButton);

                var shiftButton = new Button { Content = "Shift whole map", CornerRadius = new CornerRadius(0, 6, 6, 0) };
                shiftButton.Classes.Add("seg");
                shiftButton.BindClass("accent", new Binding("IsShiftMode"), null);
                shiftButton.Bind(Button.CommandProperty, new Binding("ShiftModeCommand"));
                modeSwitch.Children.Add(shiftButton);

                // The columns hold, in order: the minus button, the value box (which takes the
                // spare width), the plus button and the unit label.
                var editor = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    ColumnSpacing = 6
                };
                content.Children.Add(editor);

                var stepDown = new Button { Content = "−" };
                Grid.SetColumn(stepDown, 0);
                stepDown.Classes.Add("step");
                stepDown.Bind(Button.CommandProperty, new Binding("StepDownCommand"));
                ToolTip.SetTip(stepDown, "One step down");
                editor.Children.Add(stepDown);

                var valueBox = new TextBox
                {
                    HorizontalContentAlignment = HorizontalAlignment.Right,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    MinHeight = 34
                };
                Grid.SetColumn(valueBox, 1);
                // Typed text goes straight to ValueText, while the step buttons change the value
                // only through their commands. The view-model must therefore keep ValueText in
                // step with both paths.
                valueBox.Bind(TextBox.TextProperty, new Binding("ValueText"));
                valueBox.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
                // The untouched class is present while IsModified is false, which lets styles mark
                // a value that has not been edited.
                valueBox.BindClass("untouched", new Binding("!IsModified"), null);
                editor.Children.Add(valueBox);

                var stepUp = new Button { Content = "+" };
                Grid.SetColumn(stepUp, 2);
                stepUp.Classes.Add("step");
                stepUp.Bind(Button.CommandProperty, new Binding("StepUpCommand"));
                ToolTip.SetTip(stepUp, "One step up");
                editor.Children.Add(stepUp);

                var unit = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    MinWidth = 40
                };
                // MinWidth 40 on the unit label keeps the value box from resizing when the unit
                // text changes length.
                Grid.SetColumn(unit, 3);
                unit.Bind(TextBlock.TextProperty, new Binding("Unit"));
                unit.Classes.Add("dim");
                editor.Children.Add(unit);

                // BuildSettingPresetsPanel supplies the panel that lays out the chips, and BuildSettingPresetChip builds one
                // chip per item. The template ignores its arguments, so each chip gets its data
                // only through the DataContext of its item container.
                var presets = new ItemsControl
                {
                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildSettingPresetsPanel(serviceProvider)),
                    ItemTemplate = new FuncDataTemplate<PresetChip>((_, _) => (Control)BuildSettingPresetChip(serviceProvider))
                };
                presets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Presets"));
                content.Children.Add(presets);

                var mapSetsSection = new StackPanel { Spacing = 3 };
                // HasMapSets hides the whole section, including the label, list, hint and risk
                // panel. Risk information can therefore never show while this flag is false, even
                // if HasRiskInfo is true.
                mapSetsSection.Bind(Visual.IsVisibleProperty, new Binding("HasMapSets"));
                content.Children.Add(mapSetsSection);

                var mapSetsLabel = new TextBlock { Text = "Map sets to change", FontSize = 11.5 };
                mapSetsLabel.Classes.Add("dim");
                mapSetsSection.Children.Add(mapSetsLabel);

                // Same pattern as the presets, with BuildMapSetsPanel laying out the map sets and BuildMapSetRow
                // building one row per MapSetVm.
                var mapSets = new ItemsControl
                {
                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildMapSetsPanel(serviceProvider)),
                    ItemTemplate = new FuncDataTemplate<MapSetVm>((_, _) => (Control)BuildMapSetRow(serviceProvider))
                };
                mapSets.Bind(ItemsControl.ItemsSourceProperty, new Binding("MapSets"));
                mapSetsSection.Children.Add(mapSets);

                var mapSetHint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
                mapSetHint.Bind(TextBlock.TextProperty, new Binding("MapSetHint"));
                mapSetHint.Bind(Visual.IsVisibleProperty, new Binding("HasMapSetHint"));
                mapSetHint.Classes.Add("dim");
                mapSetsSection.Children.Add(mapSetHint);

                var riskPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 0) };
                riskPanel.Bind(Visual.IsVisibleProperty, new Binding("HasRiskInfo"));
                mapSetsSection.Children.Add(riskPanel);

                var badges = new WrapPanel();
                riskPanel.Children.Add(badges);

                // The risk badge carries both badge and risk classes, while the scope badge has
                // only badge. This lets styles colour the risk badge apart from the scope badge.
                var riskBadge = new Border();
                riskBadge.Classes.Add("badge");
                riskBadge.Classes.Add("risk");
                var riskLabel = new TextBlock();
                riskLabel.Bind(TextBlock.TextProperty, new Binding("RiskLabel"));
                riskBadge.Child = riskLabel;
                // Neither badge has a visibility binding of its own; both appear whenever
                // riskPanel is visible, even if RiskLabel or ScopeLabel is empty.
                badges.Children.Add(riskBadge);

                var scopeBadge = new Border();
                scopeBadge.Classes.Add("badge");
                var scopeLabel = new TextBlock();
                scopeLabel.Bind(TextBlock.TextProperty, new Binding("ScopeLabel"));
                scopeBadge.Child = scopeLabel;
                badges.Children.Add(scopeBadge);

                // RiskText has no flag of its own and always shows with the panel, unlike
                // conflictText, which also needs HasConflict.
                var riskText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
                riskText.Bind(TextBlock.TextProperty, new Binding("RiskText"));
                riskText.Classes.Add("warn");
                riskPanel.Children.Add(riskText);

                var conflictText = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
                conflictText.Bind(TextBlock.TextProperty, new Binding("ConflictText"));
                conflictText.Bind(Visual.IsVisibleProperty, new Binding("HasConflict"));
                conflictText.Classes.Add("warn");
                riskPanel.Children.Add(conflictText);

                // The error line uses the bad class instead of warn, so styles can set it apart
                // from the cautions above.
                var error = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
                error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
                error.Classes.Add("bad");
                content.Children.Add(error);

                var preview = new TextBlock
                {
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                preview.Bind(TextBlock.TextProperty, new Binding("PreviewText"));
                preview.Bind(Visual.IsVisibleProperty, new Binding("HasPreview"));
                content.Children.Add(preview);

                // previewDetail shares HasPreview with the preview headline, so the two always
                // appear and disappear together.
                var previewDetail = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
                previewDetail.Bind(TextBlock.TextProperty, new Binding("PreviewDetail"));
                previewDetail.Bind(Visual.IsVisibleProperty, new Binding("HasPreview"));
                previewDetail.Classes.Add("dim");
                content.Children.Add(previewDetail);

                var previewWarning = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
                previewWarning.Bind(TextBlock.TextProperty, new Binding("PreviewWarning"));
                previewWarning.Bind(Visual.IsVisibleProperty, new Binding("HasPreviewWarning"));
                previewWarning.Classes.Add("warn");
                content.Children.Add(previewWarning);

                // No ItemsPanel is set here, so the default vertical stack is used, and BuildMessageLine
                // builds one control per string in PreviewLines.
                var previewLines = new ItemsControl
                {
                    ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)BuildMessageLine(serviceProvider))
                };
                previewLines.Bind(ItemsControl.ItemsSourceProperty, new Binding("PreviewLines"));
                // Visibility follows HasPreviewLines rather than HasPreview, so these lines can
                // show without the preview headline.
                previewLines.Bind(Visual.IsVisibleProperty, new Binding("HasPreviewLines"));
                content.Children.Add(previewLines);

                // The Border is the single root. Everything above hangs below it through Child and
                // the nested Children collections.
                return card;
            }
        }
    }
}
