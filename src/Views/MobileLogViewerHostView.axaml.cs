/*
 * Code-behind for a compact log-tab host, whose XAML top bar binds to LogViewerHostViewModel and
 * routes its Logs button here. Each tap builds a modal sheet in code: a header, rows read from the
 * view model's Tabs, and a Done button, all laid over a backdrop and handed to
 * OverlaySheet.Present. The handler then awaits a TaskCompletionSource that a row tap or Done
 * completes. Closing a tab only rebuilds the rows, so the sheet stays up.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Tablet/handheld variant of the LogViewer tab host — view-level only, same VM (LogViewerHostViewModel).
/// The tab strip is replaced by a compact switcher button that opens the standard <see cref="OverlaySheet"/>
/// with one row per open tab (tap to switch, Close per row), plus a New-tab button and Logs button in the
/// top bar row.
/// </summary>
public partial class MobileLogViewerHostView : UserControl
{
    public MobileLogViewerHostView()
    {
        InitializeComponent();
    }

    private async void OnTabsClick(object? sender, RoutedEventArgs e)
    {
        // Both guards run before anything is built, so a missing view model or overlay host makes
        // the button do nothing instead of throwing.
        if (DataContext is not LogViewerHostViewModel vm) return;
        if (OverlayLayer.GetOverlayLayer(this) is null) return;   // no overlay host: no-op
        // A row tap or Done completes this. TrySetResult is used so that a second completion, such
        // as a double tap, is ignored rather than throwing.
        var done = new System.Threading.Tasks.TaskCompletionSource<bool>();
        var list = new StackPanel { Spacing = 4 };

        // One row per open tab: a wide tap target (switch tabs) + a Close button. Tab-list changes
        // (open/close) are infrequent, so the sheet rebuilds its rows from vm.Tabs on each open —
        // closing a tab while it's open redraws it via the rebuild below.
        void Rebuild()
        {
            list.Children.Clear();
            foreach (var tab in vm.Tabs)
            {
                var captured = tab;
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
                var select = new Button
                {
                    Content = string.IsNullOrEmpty(captured.LogName) ? "New tab" : captured.LogName,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                    MinHeight = 44,
                    Padding = new global::Avalonia.Thickness(12, 8),
                    Background = global::Avalonia.Media.Brushes.Transparent,
                };
                // Selecting a row completes the wait, which lets the method return and dispose the
                // presented sheet.
                select.Click += (_, _) => { vm.SelectedTab = captured; done.TrySetResult(true); };
                Grid.SetColumn(select, 0);
                var close = new Button
                {
                    Content = "Close",
                    MinHeight = 44,
                    Padding = new global::Avalonia.Thickness(12, 8),
                    FontSize = 11,
                };
                // After the command runs, Rebuild reads vm.Tabs again, so the list shows whatever
                // the command changed while the sheet stays open.
                close.Click += (_, _) => { vm.CloseTabCommand.Execute(captured); Rebuild(); };
                Grid.SetColumn(close, 1);
                row.Children.Add(select);
                row.Children.Add(close);
                list.Children.Add(row);
            }
        }
        Rebuild();

        var done_button = new Button
        {
            Content = "Done",
            MinHeight = 34,
            Padding = new global::Avalonia.Thickness(14, 0),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
        };
        done_button.Click += (_, _) => done.TrySetResult(true);
        var panel = new DockPanel { Margin = new global::Avalonia.Thickness(14) };
        var sheet_header_text = new TextBlock { Text = "Open logs", FontSize = 16, FontWeight = global::Avalonia.Media.FontWeight.SemiBold, Margin = new global::Avalonia.Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(sheet_header_text, Dock.Top);
        DockPanel.SetDock(done_button, Dock.Bottom);
        panel.Children.Add(sheet_header_text);
        panel.Children.Add(done_button);
        // This is added last so the DockPanel gives the scrolling list the height left between the
        // header and Done. That keeps Done reachable under the 520 MaxHeight.
        panel.Children.Add(new ScrollViewer { Content = list });
        var sheet = new Border
        {
            Background = this.FindResource("AppSurfaceBrush") as global::Avalonia.Media.IBrush,
            BorderBrush = this.FindResource("AppBorderBrush") as global::Avalonia.Media.IBrush,
            BorderThickness = new global::Avalonia.Thickness(1),
            CornerRadius = new global::Avalonia.CornerRadius(12),
            Margin = new global::Avalonia.Thickness(16),
            MaxHeight = 520,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Child = panel,
        };
        // Both children share one cell, and the backdrop is added first so it lies beneath the
        // sheet. The backdrop has no handler, so tapping outside the sheet does not dismiss it.
        var sheetGroup = new Grid
        {
            Children =
            {
                new Border { Background = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#99000000")) },
                sheet,
            },
        };
        // The handle is kept until the await below finishes, and the using then disposes it as the
        // method returns.
        using var _sheet = OverlaySheet.Present(this, sheetGroup);
        await done.Task;
    }
}
