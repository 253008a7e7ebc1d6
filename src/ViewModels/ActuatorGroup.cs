/*
 * Holds one group's rows in an observable list and keeps its own SelectedItem, so switching
 * between groups keeps each group's pick.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>
/// One actuator/adaptation group with its own selection,
/// so each group remembers its own pick.
/// </summary>
public sealed partial class ActuatorGroup : ObservableObject
{
    public string Key { get; init; } = "";
    public string Header { get; set; } = "";
    public ObservableCollection<ActuatorRow> Items { get; } = new();
    [ObservableProperty] private ActuatorRow? _selectedItem;
}
