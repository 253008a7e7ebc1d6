using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>Shared immersive state for the phone/tablet chrome.</summary>
public sealed partial class MobileChromeState : ObservableObject
{
    public static MobileChromeState Instance { get; } = new();
    private MobileChromeState() { }

    /// <summary>True while the chrome is hidden so a detail view gets the full usable height.</summary>
    [ObservableProperty] private bool _immersive;
}
