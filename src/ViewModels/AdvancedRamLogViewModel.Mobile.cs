/*
 * The phone page's own state of the Advanced RAM Logging page: channel list or dashboard, the
 * setup block and the activity drawer open or closed (as the Basic Logging page has them).
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class AdvancedRamLogViewModel
{
    [ObservableProperty] private bool _dashMode;
    [ObservableProperty] private bool _setupExpanded = true;
    [ObservableProperty] private bool _logExpanded;

    /// <summary>Height of the activity drawer, collapsed or expanded.</summary>
    public double LogPaneHeight => LogExpanded ? 340 : 38;

    [RelayCommand] private void ShowDash() => DashMode = true;
    [RelayCommand] private void ShowList() => DashMode = false;
    [RelayCommand] private void ToggleSetup() => SetupExpanded = !SetupExpanded;
    [RelayCommand] private void ToggleLog() => LogExpanded = !LogExpanded;

    partial void OnLogExpandedChanged(bool value) => OnPropertyChanged(nameof(LogPaneHeight));
}
