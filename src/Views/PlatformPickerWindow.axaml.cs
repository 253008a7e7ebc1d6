/*
 * Focuses the button for the last-used make once the window loads, and closes the window as soon
 * as the view model reports either a chosen make or the view-only choice.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Avalonia.Views;

public partial class PlatformPickerWindow : Window
{
    public PlatformPickerWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is PlatformPickerViewModel vm)
                vm.PropertyChanged += OnViewModelPropertyChanged;
        };
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PlatformPickerViewModel vm)
            return;

        // Toyota is focused only when CanToyota is true, because its button is hidden otherwise;
        // any other make, including Toyota without CanToyota, falls back to VagButton.
        var target = vm.LastMake switch
        {
            Make.Bmw => (Control?)BmwButton,
            Make.Porsche => PorscheButton,
            Make.Toyota when vm.CanToyota => ToyotaButton,
            _ => VagButton
        };
        target?.Focus();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The cast holds because this handler is only ever attached to a PlatformPickerViewModel.
        var vm = (PlatformPickerViewModel)sender!;
        if (e.PropertyName == nameof(PlatformPickerViewModel.ChosenMake) && vm.ChosenMake != null)
        {
            Close();
            return;
        }

        if (e.PropertyName == nameof(PlatformPickerViewModel.LogViewerOnly) &&
            vm.LogViewerOnly)
            Close();
    }
}
