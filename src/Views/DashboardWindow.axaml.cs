/*
 * Shows one logging screen's view model in its own window, with at most one window per screen.
 * OpenFor either activates the already registered window or creates, registers and shows a new
 * one; the constructor binds the data context, titles and dash rows.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class DashboardWindow : Window
{
    private static readonly Dictionary<ViewModelBase, DashboardWindow> Open = new();

    public DashboardWindow()
    {
        InitializeComponent();
    }

    // One dashboard per screen instance: reopening focuses the existing
    // window instead of stacking duplicates. The panel shows that
    // screen's own rows.
    public static void OpenFor(ViewModelBase screen, string screenTitle)
    {
        if (Open.TryGetValue(screen, out var w))
        {
            w.Activate();
            return;
        }
        var win = new DashboardWindow(screen, screenTitle);
        Open[screen] = win;
        // Dropping the entry on close lets a later OpenFor create a fresh window rather than
        // activate a closed one.
        win.Closed += (_, _) => Open.Remove(screen);
        win.Show();
    }

    public DashboardWindow(ViewModelBase screen, string screenTitle) : this()
    {
        DataContext = screen;
        ScreenTitle.Text = screenTitle;
        Title = "Live dashboard — " + screenTitle;
        // A screen that is no live chart source gets null Items, so the dash shows no rows.
        Dash.Items = (screen as ILiveChartSource)?.DashRows;
    }

    private void OnTopChanged(object? sender, RoutedEventArgs e)
        => Topmost = OnTop.IsChecked == true;
}
