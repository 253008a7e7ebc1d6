/*
 * Builds the visual tree of one calibration-edit card in code: a bordered Border holding a
 * vertical StackPanel with a header, notes, a risk box, an editor panel and a result. BuildMapEditCard
 * creates every control through one shared context, brackets each control with BeginInit and
 * EndInit, and keeps a parent stack that its local helpers push and pop in strictly nested order.
 * Nearly every text, visibility flag, enabled state and command comes from compiled bindings on
 * property infos supplied by XamlIlHelpers, so the card only shows and drives view-model state.
 * Repeated parts (operations, presets, map column labels and rows) go to ItemsControls as deferred
 * templates built by BuildOperationsPanel to BuildMapGridRow. The map's Copy and Paste buttons call handlers on the
 * root view.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    private partial class CardBuilders
    {
        /// <summary>
        /// Returns the finished card. It is unsafe only because it takes the addresses of the
        /// static BuildOperationsPanel to BuildMapGridRow methods as function pointers. Every local helper shares the
        /// context created next, so each must leave its parent stack and ProvideTargetProperty as
        /// it found them.
        /// </summary>
        public static unsafe object BuildMapEditCard(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);

            // Resolves a DynamicResource by key and binds it, so the brush follows later changes
            // to that resource instead of being read once.
            void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                var resource = new DynamicResourceExtension(key);
                // ProvideTargetProperty is set only around ProvideValue and cleared straight
                // after, so a later provider call never sees a stale target.
                context.ProvideTargetProperty = property;
                BindingBase binding = resource.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            // Same set-then-clear pattern as BindResource. targetProperty is typed object because
            // the untouched-class binding passes a string target rather than an AvaloniaProperty.
            CompiledBinding Compile(CompiledBindingExtension extension, object targetProperty)
            {
                context.ProvideTargetProperty = targetProperty;
                CompiledBinding binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            // Builds a one-step path that reads source through an INotifyPropertyChanged accessor,
            // so the target updates when the view model raises PropertyChanged. With negate, the
            // Not step is added first, so a false property value reaches the target as true.
            CompiledBindingExtension PathTo(IPropertyInfo source, bool negate = false)
            {
                var builder = new CompiledBindingPathBuilder();
                if (negate)
                    builder = builder.Not();
                return new CompiledBindingExtension(builder.Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            }

            void BindTo(AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source)
            {
                target.Bind(property, (BindingBase)Compile(PathTo(source), property));
            }

            // Binds Content with an empty path, which is the current data context itself, then
            // looks up the template as a StaticResource by key. The caller must already have
            // pushed target so the lookup starts from the right place in the tree.
            void BindTemplatedContent(ContentControl target, string templateKey)
            {
                CompiledBinding contentBinding = Compile(new CompiledBindingExtension(), ContentControl.ContentProperty);
                CompiledAvaloniaXaml.XamlDynamicSetters.nix(target, contentBinding);
                var template = new StaticResourceExtension(templateKey);
                context.ProvideTargetProperty = ContentControl.ContentTemplateProperty;
                object templateValue = template.ProvideValue(context);
                context.ProvideTargetProperty = null;
                CompiledAvaloniaXaml.XamlDynamicSetters.niy(target, templateValue);
            }

            // Starts initialisation and attaches the child without touching the parent stack. A
            // child added this way must be finished with a direct EndInit, not Close, or Close's
            // PopParent would remove the enclosing parent instead.
            T Add<T>(Panel parent, T child) where T : Control
            {
                ((ISupportInitialize)child).BeginInit();
                parent.Children.Add(child);
                return child;
            }

            // Pairs with exactly one later Close. Opens and Closes must nest like brackets, so
            // each control is closed before its parent.
            T Open<T>(Panel parent, T child) where T : Control
            {
                Add(parent, child);
                context.PushParent(child);
                return child;
            }

            void Close(Control element)
            {
                context.PopParent();
                ((ISupportInitialize)element).EndInit();
            }

            // A null visible leaves IsVisible at its default of true, so the note is always shown.
            void AddNote(Panel parent, string style, double fontSize, IPropertyInfo text, IPropertyInfo? visible)
            {
                var note = Open(parent, new TextBlock());
                BindTo(note, TextBlock.TextProperty, text);
                if (visible != null)
                    BindTo(note, Visual.IsVisibleProperty, visible);
                note.Classes.Add(style);
                note.FontSize = fontSize;
                note.TextWrapping = TextWrapping.Wrap;
                Close(note);
            }

            // The factory is deferred, so build runs once for each ItemsControl that needs a panel
            // rather than here.
            ItemsPanelTemplate PanelTemplate(nint build)
            {
                return new ItemsPanelTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(build, context)
                };
            }

            // The template is pushed as parent while its deferred body is captured, and DataType
            // is set before Content so bindings inside the body are compiled against that item
            // type.
            DataTemplate DataTemplateFor(Type dataType, nint build)
            {
                var template = new DataTemplate();
                context.PushParent(template);
                template.DataType = dataType;
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(build, context);
                context.PopParent();
                return template;
            }

            var card = new Border();
            // The card becomes the intermediate root before any child or resource binding is
            // created, and it is pushed as the first parent, which the final PopParent balances.
            context.IntermediateRoot = card;
            ((ISupportInitialize)card).BeginInit();
            context.PushParent(card);
            BindResource(card, Border.BackgroundProperty, "AppSurfaceRaisedBrush");
            BindResource(card, Border.BorderBrushProperty, "AppBorderBrush");
            card.BorderThickness = new Thickness(1, 1, 1, 1);
            card.CornerRadius = new CornerRadius(8, 8, 8, 8);
            card.Padding = new Thickness(12, 10, 12, 10);
            card.Margin = new Thickness(0, 0, 0, 8);

            var content = new StackPanel();
            ((ISupportInitialize)content).BeginInit();
            // content is the Border's single Child rather than a panel child, so it is begun and
            // pushed by hand instead of through Open.
            card.Child = content;
            context.PushParent(content);
            content.Spacing = 7;

            var header = Open(content, new ContentControl());
            BindTemplatedContent(header, "GenericHeaderTemplate");
            Close(header);

            // The summary note passes no visibility source, so it is the one note that is always
            // visible.
            AddNote(content, "dim", 12, CompiledAvaloniaXaml.XamlIlHelpers.lek(), null);
            AddNote(content, "warn", 11.5, CompiledAvaloniaXaml.XamlIlHelpers.leq(), CompiledAvaloniaXaml.XamlIlHelpers.les());
            AddNote(content, "warn", 11.5, CompiledAvaloniaXaml.XamlIlHelpers.lev(), CompiledAvaloniaXaml.XamlIlHelpers.lex());
            AddNote(content, "dim", 11, CompiledAvaloniaXaml.XamlIlHelpers.lgf(), CompiledAvaloniaXaml.XamlIlHelpers.lgh());

            // The risk box is shown or hidden as a whole through lfy, while its text comes
            // separately from lga.
            var riskBox = Open(content, new Border());
            riskBox.Classes.Add("riskbox");
            BindTo(riskBox, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.lfy());
            // Also a single Child, so it is opened by hand; the two Close calls below then pop
            // riskText and riskBox in reverse order.
            var riskText = new TextBlock();
            ((ISupportInitialize)riskText).BeginInit();
            riskBox.Child = riskText;
            context.PushParent(riskText);
            BindTo(riskText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.lga());
            riskText.Classes.Add("warn");
            riskText.FontSize = 11.5;
            riskText.TextWrapping = TextWrapping.Wrap;
            Close(riskText);
            Close(riskBox);

            // Disabling this panel through lfb also disables everything inside it (operations,
            // stepper, presets and map section), because IsEnabled is inherited by descendants.
            var editor = Open(content, new StackPanel());
            editor.Spacing = 7;
            BindTo(editor, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.lfb());

            var operations = Open(editor, new ItemsControl());
            BindTo(operations, ItemsControl.ItemsSourceProperty, CompiledAvaloniaXaml.XamlIlHelpers.lgj());
            BindTo(operations, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.lgl());
            operations.ItemsPanel = PanelTemplate((nint)(delegate*<IServiceProvider, object>)&BuildOperationsPanel);
            // Each MapOpVm item is built from BuildOperationButton, and the items are laid out in the panel
            // from BuildOperationsPanel.
            operations.ItemTemplate = DataTemplateFor(typeof(MapOpVm), (nint)(delegate*<IServiceProvider, object>)&BuildOperationButton);
            Close(operations);

            // Only column 1 is Star. For example, if the stepper is 300 wide, the two step buttons
            // measure 30 each, and the unit label takes its 40 minimum, the three 6-pixel gaps use
            // 18, so the value box gets 300 − 30 − 30 − 40 − 18 = 182.
            var stepper = Open(editor, new Grid());
            var columns = new ColumnDefinitions();
            columns.Add(new ColumnDefinition(GridLength.Auto));
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(GridLength.Auto));
            columns.Add(new ColumnDefinition(GridLength.Auto));
            stepper.ColumnDefinitions = columns;
            stepper.ColumnSpacing = 6;
            BindTo(stepper, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.lgw());

            var stepDown = Open(stepper, new Button());
            Grid.SetColumn(stepDown, 0);
            stepDown.Classes.Add("step");
            stepDown.Content = "−";
            BindTo(stepDown, Button.CommandProperty, CompiledAvaloniaXaml.XamlIlHelpers.lgy());
            ToolTip.SetTip(stepDown, "One step down");
            Close(stepDown);

            var valueBox = Open(stepper, new TextBox());
            Grid.SetColumn(valueBox, 1);
            BindTo(valueBox, TextBox.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.lhb());
            BindTo(valueBox, TextBox.PlaceholderTextProperty, CompiledAvaloniaXaml.XamlIlHelpers.lhe());
            // Negated lgd: while the lgd value is false, the box carries the "untouched" class,
            // and the result section below stays hidden. When the value turns true, the class is
            // removed and the result is shown.
            BindingBase untouched = Compile(PathTo(CompiledAvaloniaXaml.XamlIlHelpers.lgd(), negate: true), "class:untouched");
            StyledElementExtensions.BindClass(valueBox, "untouched", untouched, null);
            valueBox.HorizontalContentAlignment = HorizontalAlignment.Right;
            valueBox.VerticalContentAlignment = VerticalAlignment.Center;
            valueBox.MinHeight = 34;
            Close(valueBox);

            var stepUp = Open(stepper, new Button());
            Grid.SetColumn(stepUp, 2);
            stepUp.Classes.Add("step");
            stepUp.Content = "+";
            BindTo(stepUp, Button.CommandProperty, CompiledAvaloniaXaml.XamlIlHelpers.lhg());
            ToolTip.SetTip(stepUp, "One step up");
            Close(stepUp);

            var unitLabel = Open(stepper, new TextBlock());
            Grid.SetColumn(unitLabel, 3);
            BindTo(unitLabel, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.lhi());
            unitLabel.Classes.Add("dim");
            unitLabel.FontSize = 12;
            unitLabel.VerticalAlignment = VerticalAlignment.Center;
            unitLabel.MinWidth = 40;
            Close(unitLabel);
            Close(stepper);

            var presets = Open(editor, new ItemsControl());
            BindTo(presets, ItemsControl.ItemsSourceProperty, CompiledAvaloniaXaml.XamlIlHelpers.lhk());
            presets.ItemsPanel = PanelTemplate((nint)(delegate*<IServiceProvider, object>)&BuildMapPresetsPanel);
            presets.ItemTemplate = DataTemplateFor(typeof(PresetChip), (nint)(delegate*<IServiceProvider, object>)&BuildMapPresetChip);
            Close(presets);

            var mapSection = Open(editor, new StackPanel());
            mapSection.Spacing = 4;
            BindTo(mapSection, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.lht());
            AddNote(mapSection, "dim", 11, CompiledAvaloniaXaml.XamlIlHelpers.lhv(), CompiledAvaloniaXaml.XamlIlHelpers.lhx());

            // Wide maps scroll sideways inside the card, while vertical scrolling is disabled so
            // every row stays in the card's own height.
            var mapScroller = Open(mapSection, new ScrollViewer());
            mapScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            mapScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            var mapGrid = new StackPanel();
            ((ISupportInitialize)mapGrid).BeginInit();
            mapScroller.Content = mapGrid;
            context.PushParent(mapGrid);
            mapGrid.Margin = new Thickness(0, 0, 0, 6);

            var columnHeader = Open(mapGrid, new StackPanel());
            columnHeader.Orientation = Orientation.Horizontal;
            // The corner's bound width moves the column labels right by that amount before the
            // first label.
            var corner = Open(columnHeader, new Border());
            BindTo(corner, Layoutable.WidthProperty, CompiledAvaloniaXaml.XamlIlHelpers.lhz());
            Close(corner);
            var columnLabels = Open(columnHeader, new ItemsControl());
            BindTo(columnLabels, ItemsControl.ItemsSourceProperty, CompiledAvaloniaXaml.XamlIlHelpers.lic());
            columnLabels.ItemsPanel = PanelTemplate((nint)(delegate*<IServiceProvider, object>)&BuildColumnLabelsPanel);
            columnLabels.ItemTemplate = DataTemplateFor(typeof(string), (nint)(delegate*<IServiceProvider, object>)&BuildColumnLabel);
            Close(columnLabels);
            Close(columnHeader);

            // No ItemsPanel is set here, so rows use the default vertical panel, and each
            // MapGridRowVm is built by BuildMapGridRow.
            var rows = Open(mapGrid, new ItemsControl());
            BindTo(rows, ItemsControl.ItemsSourceProperty, CompiledAvaloniaXaml.XamlIlHelpers.lie());
            rows.ItemTemplate = DataTemplateFor(typeof(MapGridRowVm), (nint)(delegate*<IServiceProvider, object>)&BuildMapGridRow);
            Close(rows);
            Close(mapGrid);
            Close(mapScroller);

            // Both the bar and its Clear button have their own visibility sources, so the text can
            // show while the button is hidden.
            var selectionBar = Open(mapSection, new WrapPanel());
            BindTo(selectionBar, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.ljk());
            var selectionText = Open(selectionBar, new TextBlock());
            BindTo(selectionText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.ljm());
            selectionText.Classes.Add("dim");
            selectionText.FontSize = 11;
            selectionText.TextWrapping = TextWrapping.Wrap;
            selectionText.VerticalAlignment = VerticalAlignment.Center;
            selectionText.Margin = new Thickness(0, 0, 8, 0);
            Close(selectionText);
            var clearSelection = Open(selectionBar, new Button());
            clearSelection.Classes.Add("chip");
            clearSelection.Content = "Clear selection";
            BindTo(clearSelection, Button.CommandProperty, CompiledAvaloniaXaml.XamlIlHelpers.ljo());
            BindTo(clearSelection, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.ljq());
            Close(clearSelection);
            Close(selectionBar);

            var clipboardBar = Open(mapSection, new WrapPanel());
            BindTo(clipboardBar, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.ljs());
            // Copy and Paste are added with Add and finished with a direct EndInit because nothing
            // is pushed for them. Close here would unbalance the stack.
            var copyButton = Add(clipboardBar, new Button());
            copyButton.Classes.Add("chip");
            copyButton.Content = "Copy";
            // The handler sits on the root view, not on the view model. Passing false skips clicks
            // already marked handled, and Direct plus Bubble catches the click raised on the
            // button itself.
            copyButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnMapCopyClick), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            copyButton.Margin = new Thickness(0, 0, 6, 0);
            ToolTip.SetTip(copyButton, "Copy the grid as tab-separated text");
            ((ISupportInitialize)copyButton).EndInit();
            var pasteButton = Add(clipboardBar, new Button());
            pasteButton.Classes.Add("chip");
            pasteButton.Content = "Paste";
            pasteButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(context.RootObject.OnMapPasteClick), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            pasteButton.Margin = new Thickness(0, 0, 6, 0);
            ToolTip.SetTip(pasteButton, "Paste a grid of exactly this size (tab- or semicolon-separated)");
            ((ISupportInitialize)pasteButton).EndInit();
            Close(clipboardBar);

            // This last warning stays inside the map section, so it is hidden whenever lht hides
            // the whole section.
            AddNote(mapSection, "warn", 11.5, CompiledAvaloniaXaml.XamlIlHelpers.ljv(), CompiledAvaloniaXaml.XamlIlHelpers.ljx());
            Close(mapSection);
            Close(editor);

            // Visible only when lgd is true, the inverse of the value box's "untouched" class.
            var result = Open(content, new ContentControl());
            BindTemplatedContent(result, "GenericResultTemplate");
            BindTo(result, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.lgd());
            Close(result);
            Close(content);

            // Pops the card pushed at the start, leaving the context stack as it was before
            // BuildMapEditCard ran.
            context.PopParent();
            ((ISupportInitialize)card).EndInit();
            return card;
        }
    }
}
