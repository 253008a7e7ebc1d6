/*
 * Switches the view between a two-column layout and a single stacked column as its width crosses a
 * fixed breakpoint, and copies the view model's result text to the clipboard. Every size change
 * passes the new width to ApplyLayout. ApplyLayout rearranges the named Body grid and the picker
 * and result cards, and swaps the result list's item template, but only when the mode actually
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views
{
    public partial class IdentificationView : UserControl
    {
        private const double CompactBelow = 720;

        /// <summary>The card stack only reads well when there is room; below this width the two columns
        /// fold into a single stack (picker over results) with shortened result rows. Cached per mode so
        /// resizes do no work except at the breakpoint.</summary>
        private bool? _compact;
        /// <summary>
        /// The list's own markup template, captured once so it can be restored after the compact
        /// template replaces it.
        /// </summary>
        private IDataTemplate? _wideTemplate;

        public IdentificationView() => InitializeComponent();

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            ApplyLayout(e.NewSize.Width);
        }

        /// <summary>Re-folds the body for a measured width: the narrow arrangement, or the two-column wide
        /// one.</summary>
        private void ApplyLayout(double width)
        {
            // A zero width (not yet measured) counts as wide; for example 600 gives compact and
            // 720 gives wide.
            var compact = width > 0 && width < CompactBelow;
            // While _compact is still null the first call always proceeds.
            if (_compact == compact) return;

            var body = this.FindControl<Grid>("Body");
            var picker = this.FindControl<Border>("PickerCard");
            var results = this.FindControl<Border>("ResultCard");
            var list = this.FindControl<ItemsControl>("ResultList");
            // Returning before _compact is set means the next resize tries again.
            if (body is null || picker is null || results is null || list is null) return;

            // This must run before the compact swap, or the compact template would be cached as
            // the wide one.
            _wideTemplate ??= list.ItemTemplate;
            _compact = compact;

            if (compact)
            {
                body.ColumnDefinitions = new ColumnDefinitions("*");
                body.RowDefinitions = new RowDefinitions("Auto,*");
                Grid.SetColumn(picker, 0); Grid.SetRow(picker, 0);
                Grid.SetColumn(results, 0); Grid.SetRow(results, 1);
                // NaN clears the fixed 380 width so the picker stretches across the single column.
                picker.Width = double.NaN;
                picker.Margin = new Thickness(0, 0, 0, 12);
                picker.Padding = new Thickness(14);
                results.Margin = new Thickness(0);
                list.Margin = new Thickness(14, 8, 14, 12);
                if (this.TryFindResource("IdentRowCompact", out var t) && t is IDataTemplate ct)
                    list.ItemTemplate = ct;
            }
            else
            {
                body.ColumnDefinitions = new ColumnDefinitions("Auto,16,*");
                body.RowDefinitions = new RowDefinitions();
                Grid.SetColumn(picker, 0); Grid.SetRow(picker, 0);
                Grid.SetColumn(results, 2); Grid.SetRow(results, 0);
                picker.Width = 380;
                picker.Margin = new Thickness(0);
                picker.Padding = new Thickness(20);
                list.Margin = new Thickness(20, 12, 20, 16);
                if (_wideTemplate is not null) list.ItemTemplate = _wideTemplate;
            }
        }

        private async void OnCopyClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not IdentificationViewModel vm) return;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // With no top level or clipboard, nothing is copied and no error is shown.
            if (clipboard is not null) await clipboard.SetTextAsync(vm.ToText());
        }
    }
}
