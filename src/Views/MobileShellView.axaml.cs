/*
 * Code-behind handlers that turn tab, overflow and scrim input into changes on the main view
 * model, reached through the shell's DataContext, by setting the selected page and closing the
 * more sheet. A primary tab click gives the navTabSelected class only to the clicked button among
 * its panel siblings. An overflow pick removes that class throughout the PrimaryTabsHost visual
 * tree, so no primary tab stays lit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class MobileShellView : UserControl
{
    public MobileShellView()
    {
        InitializeComponent();
        PrimaryTabs.DataContextChanged += (_, _) =>
        {
            PrimaryTabs.Children.Clear();
            if (PrimaryTabs.DataContext is not MainWindowViewModel main) return;
            foreach (var nav in main.PrimaryNavItems)
            {
                var tab = BuildPrimaryTabButton();
                tab.DataContext = nav;
                PrimaryTabs.Children.Add(tab);
            }
        };
        OverflowHost.ItemTemplate = new global::Avalonia.Controls.Templates.FuncDataTemplate<NavPageViewModel>((_, _) => BuildOverflowItem());
    }

    private void OnPrimaryTabClick(object? sender, RoutedEventArgs e)
    {
        // A handler does nothing when the sender's Tag is not a page or the shell has no Main view
        // model.
        if (sender is not Button button || button.Tag is not NavPageViewModel nav) return;
        if (DataContext is not MobileShellViewModel vm || vm.Main is not { } main) return;

        main.SelectedNav = nav;
        main.ShowMoreSheet = false;

        // The highlight works only when the tabs share one Panel parent; every other button
        // sibling loses the class.
        if (button.Parent is Panel host)
        {
            foreach (var child in host.Children)
            {
                if (child is Button b) b.Classes.Set("navTabSelected", ReferenceEquals(b, button));
            }
        }
    }

    private void OnMoreTabClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MobileShellViewModel vm || vm.Main is not { } main) return;
        main.ShowMoreSheet = !main.ShowMoreSheet;
    }

    private void OnMoreScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MobileShellViewModel vm || vm.Main is not { } main) return;
        main.ShowMoreSheet = false;
    }

    private void OnOverflowItemClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not NavPageViewModel nav) return;
        if (DataContext is not MobileShellViewModel vm || vm.Main is not { } main) return;

        main.SelectedNav = nav;
        main.ShowMoreSheet = false;

        if (this.FindControl<ItemsControl>("PrimaryTabsHost") is { } host)
            ClearPrimaryHighlight(host);
    }

    /// <summary>
    /// Recurses through every visual descendant, so buttons nested at any depth lose the class.
    /// </summary>
    private static void ClearPrimaryHighlight(Visual root)
    {
        foreach (var child in root.GetVisualChildren())
        {
            if (child is Button button) button.Classes.Set("navTabSelected", false);
            ClearPrimaryHighlight(child);
        }
    }
}
