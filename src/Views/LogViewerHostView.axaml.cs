/*
 * Routes clicks from the tab strip's header and close buttons to the host view model, where each
 * button's Tag holds its tab's view model to select or close.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace J2534RamLogger.Avalonia.Views;

public partial class LogViewerHostView : UserControl
{
    public LogViewerHostView()
    {
        InitializeComponent();
    }

    private void OnTabHeaderClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.LogViewerHostViewModel host)
            return;
        // Buttons whose Tag is not a tab view model are ignored.
        if (sender is Button { Tag: ViewModels.LogViewerViewModel tab })
            host.SelectedTab = tab;
    }

    private void OnTabCloseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.LogViewerHostViewModel host)
            return;
        if (sender is Button { Tag: ViewModels.LogViewerViewModel tab })
            host.CloseTabCommand.Execute(tab);
    }
}
