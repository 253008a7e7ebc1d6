/*
 * Holds one flash-run step's fixed name and its Done and Active flags, which notify bindings when
 * changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class FlashStep(string name) : ObservableObject
{
    public string Name { get; } = name;
    /// <summary>
    /// Nothing here stops Done and Active from both being true.
    /// </summary>
    [ObservableProperty] private bool _done;
    [ObservableProperty] private bool _active;
}
