/*
 * Builds pieces of the flash customisation screen in code, with one static factory per piece that
 * returns a fresh control tree typed as object. The chip and checkbox pieces bind through compiled
 * property paths to a TuneOptionVm data context, so the selection, applicability and hint text
 * they show all come from that one view model. The two WrapPanel factories return empty panels,
 * and the warning-line factory binds to its data context as a whole. Colours come from fixed
 * brushes or from theme resources looked up by key, and the factories share no state between
 * calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using Avalonia.Styling;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class FlashCustomisationsView : UserControl
{
    private partial class CardBuilders {
        /// <summary>
        /// Returns a new, empty WrapPanel on every call, so no two users share one panel instance;
        /// children are added by whoever receives it.
        /// </summary>
        public static object BuildSettingPresetsPanel(IServiceProvider serviceProvider) {
            return new global::Avalonia.Controls.WrapPanel();
        }

        /// <summary>
        /// Builds one option chip whose look, text and click action all follow a single
        /// TuneOptionVm.
        /// </summary>
        public static object BuildSettingPresetChip(IServiceProvider serviceProvider) {
            // The "chip" class is fixed for styling, while the "accent" class below comes and goes
            // with the option's selection.
            var chipButton = new global::Avalonia.Controls.Button { Classes = { "chip" } };
            // Each ClrPropertyInfo here gets a getter that casts the source to TuneOptionVm and a
            // null setter, so these paths only read from the view model; a data context of another
            // type will not satisfy the cast. BindClass adds "accent" while IsSelected is true and
            // removes it when false.
            chipButton.BindClass("accent", new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("IsSelected", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).IsSelected, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()), null);
            chipButton.Bind(global::Avalonia.Controls.ContentControl.ContentProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Label", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).Label, null, typeof(string)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            // Clicking the chip runs the option's SetCommand; the button's enabled state then
            // follows that command's CanExecute.
            chipButton.Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("SetCommand", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).SetCommand, null, typeof(global::System.Windows.Input.ICommand)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            // Only the right and bottom edges get 6 units, so neighbouring chips in a wrapping row
            // gain a gap without an extra margin at the outer edges.
            chipButton.Margin = new global::Avalonia.Thickness(0d, 0d, 6d, 6d);
            return chipButton;
        }

        /// <summary>
        /// Same as BuildSettingPresetsPanel: each call yields a separate, empty WrapPanel.
        /// </summary>
        public static object BuildMapSetsPanel(IServiceProvider serviceProvider) {
            return new global::Avalonia.Controls.WrapPanel();
        }

        /// <summary>
        /// Builds one option row: a checkbox followed by three badges, laid out left to right in
        /// the order they are added to children.
        /// </summary>
        public static object BuildMapSetRow(IServiceProvider serviceProvider) {
            // The 10-unit right margin keeps rows apart when several sit side by side, and Spacing
            // 2 keeps the badges close to the checkbox.
            var rootInstance = new global::Avalonia.Controls.StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 2d, Margin = new global::Avalonia.Thickness(0d, 0d, 10d, 2d) };
            var children = rootInstance.Children;

            var optionCheckBox = new global::Avalonia.Controls.CheckBox();
            children.Add(optionCheckBox);
            optionCheckBox.Bind(global::Avalonia.Controls.ContentControl.ContentProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Label", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).Label, null, typeof(string)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            // IsChecked mirrors IsSelected, so the tick shows the same selection that gives a chip
            // its "accent" class.
            optionCheckBox.Bind(global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("IsSelected", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).IsSelected, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            // The checkbox is enabled only while CanApply is true, which is the same flag that
            // shows the LIVE badge, so an enabled box always carries that badge.
            optionCheckBox.Bind(global::Avalonia.Input.InputElement.IsEnabledProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CanApply", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).CanApply, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            optionCheckBox.Bind(global::Avalonia.Controls.ToolTip.TipProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Tooltip", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).Tooltip, null, typeof(string)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            // Setting MinWidth to zero overrides any minimum width from the theme, so a short
            // label does not reserve extra space in the row.
            optionCheckBox.MinWidth = 0d;

            var liveBadge = new global::Avalonia.Controls.Border();
            children.Add(liveBadge);
            // Shown only while CanApply is true; when hidden, the StackPanel gives it no space, so
            // the later badges move left.
            liveBadge.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CanApply", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).CanApply, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            // The fill is a fixed brush rather than a theme resource, so it stays the same when
            // the theme changes, unlike the text colour.
            liveBadge.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(775868282u);
            liveBadge.CornerRadius = new global::Avalonia.CornerRadius(4d, 4d, 4d, 4d);
            liveBadge.Padding = new global::Avalonia.Thickness(5d, 1d, 5d, 1d);
            liveBadge.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            var liveText = new global::Avalonia.Controls.TextBlock();
            liveBadge.Child = liveText;
            liveText.Text = "LIVE";
            liveText.FontSize = 9.5d;
            liveText.FontWeight = global::Avalonia.Media.FontWeight.Bold;
            // DynamicResource looks up "AppOkBrush" by key and updates if the resource changes, so
            // the badge text follows the active theme.
            liveText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AppOkBrush"));

            var warnBadge = new global::Avalonia.Controls.Border();
            children.Add(warnBadge);
            // Visibility follows the negation of SafeToApply alone; the text it shows comes from
            // FixHint, so the badge can be visible with empty text if FixHint is empty.
            warnBadge.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Not().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("SafeToApply", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).SafeToApply, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            warnBadge.Background = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(870361406u);
            // The border uses the theme's warning brush, and the text below uses the same key, so
            // the outline and the label always match.
            warnBadge.Bind(global::Avalonia.Controls.Border.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AppWarnBrush"));
            warnBadge.BorderThickness = new global::Avalonia.Thickness(1d, 1d, 1d, 1d);
            warnBadge.CornerRadius = new global::Avalonia.CornerRadius(4d, 4d, 4d, 4d);
            warnBadge.Padding = new global::Avalonia.Thickness(5d, 1d, 5d, 1d);
            warnBadge.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            var warnText = new global::Avalonia.Controls.TextBlock();
            warnBadge.Child = warnText;
            warnText.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("FixHint", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).FixHint, null, typeof(string)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            warnText.FontSize = 9.5d;
            warnText.FontWeight = global::Avalonia.Media.FontWeight.Bold;
            warnText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AppWarnBrush"));

            // A quieter badge: no fill, normal weight and a dim foreground, but the same 1-unit
            // border, corner and padding as the warning badge so the two line up.
            var combinedBadge = new global::Avalonia.Controls.Border();
            children.Add(combinedBadge);
            // Shown while FlagsCombinedCurrently is true, independently of SafeToApply, so both
            // this badge and the warning badge can appear together.
            combinedBadge.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("FlagsCombinedCurrently", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).FlagsCombinedCurrently, null, typeof(bool)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            combinedBadge.Bind(global::Avalonia.Controls.Border.BorderBrushProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AppBorderBrush"));
            combinedBadge.BorderThickness = new global::Avalonia.Thickness(1d, 1d, 1d, 1d);
            combinedBadge.CornerRadius = new global::Avalonia.CornerRadius(4d, 4d, 4d, 4d);
            combinedBadge.Padding = new global::Avalonia.Thickness(5d, 1d, 5d, 1d);
            combinedBadge.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            var combinedText = new global::Avalonia.Controls.TextBlock();
            combinedBadge.Child = combinedText;
            // Binds to the same FixHint text as the warning badge; only the styling differs
            // between the two.
            combinedText.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(new global::Avalonia.Data.Core.ClrPropertyInfo("FixHint", o => ((global::J2534RamLogger.Avalonia.ViewModels.TuneOptionVm)o).FixHint, null, typeof(string)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            combinedText.FontSize = 9.5d;
            combinedText.Bind(global::Avalonia.Controls.TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AppTextDimBrush"));

            return rootInstance;
        }

        /// <summary>
        /// Builds one warning line for a list of messages; the item itself is the bound value, not
        /// a property on it.
        /// </summary>
        public static object BuildMessageLine(IServiceProvider serviceProvider) {
            var rootInstance = new global::Avalonia.Controls.TextBlock();
            // A CompiledBindingExtension with no path binds to the whole data context, and
            // StringFormat puts a warning sign in front of it: for a context of "text X" the block
            // shows "⚠ text X".
            rootInstance.Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension { StringFormat = "⚠ {0}" });
            // The "warn" class lets styles elsewhere set colour and similar looks, while size,
            // wrapping and margin are fixed here.
            rootInstance.Classes.Add("warn");
            rootInstance.FontSize = 11.5d;
            // Wrap lets a long message flow onto more lines instead of widening its container, and
            // the 1-unit top margin separates stacked lines.
            rootInstance.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            rootInstance.Margin = new global::Avalonia.Thickness(0d, 1d, 0d, 0d);
            return rootInstance;
        }
    }
}
