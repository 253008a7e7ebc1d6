/*
 * Presents the startup brand choice. Each Choose command checks the licence gate before recording
 * a brand, so a locked tile does nothing even if its command runs. Choosing sets the shared
 * AppPlatform state, saves it, raises ChosenMake for the view, and only then starts the prefetch.
 * Log-viewer-only mode is a separate flag that skips platform selection.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Core.Protocol;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class PlatformPickerViewModel : ViewModelBase
{
    /// <summary>
    /// Read once when the view model is created. Choosing a brand saves a new value but never
    /// updates this property, so the IsLast flags and hint always reflect startup.
    /// </summary>
    public Make? LastMake { get; } = AppPlatform.LoadLast();
    [ObservableProperty] private Make? _chosenMake;

    // "Log viewer" exit: set instead of choosing a platform.
    [ObservableProperty] private bool _logViewerOnly;

    // "Last used" reflects the platform loaded at startup.
    public bool IsLastBmw => LastMake == Make.Bmw;
    public bool IsLastPorsche => LastMake == Make.Porsche;
    public bool IsLastVag => LastMake == Make.Vag;
    public bool IsLastToyota => LastMake == Make.Toyota;
    public string LastMakeHint => LastMake is null
        ? "First launch -- pick a platform to continue."
        : $"Last used: {AppPlatform.LabelOf(LastMake.Value)}";

    // Brand gating: a tile for an un-licensed brand cannot be entered. Separate from
    // LastMake — the last-used platform stays remembered even if the licence later lapses.
    public bool CanBmw => FeatureGate.HasBrand("bmw");
    public bool CanPorsche => FeatureGate.HasBrand("porsche");
    public bool CanVag => FeatureGate.HasBrand("vag");
    public bool AnyBrandLocked => !CanBmw || !CanPorsche || !CanVag;
    public string BrandLockHint => AnyBrandLocked
        ? "Some brands are not included in your licence — add them at dortador.app."
        : "";
    public bool CanToyota => FeatureGate.HasBrand("toyota");

    /// <summary>Raises the brand gates again, for a picker made before the licence was read (the phone's).</summary>
    public void RefreshBrands() => OnPropertyChanged(string.Empty);

    [RelayCommand]
    private void ChooseBmw() { if (CanBmw) Choose(Make.Bmw); }
    [RelayCommand]
    private void ChoosePorsche() { if (CanPorsche) Choose(Make.Porsche); }
    [RelayCommand]
    private void ChooseVag() { if (CanVag) Choose(Make.Vag); }
    [RelayCommand]
    private void ChooseToyota() { if (CanToyota) Choose(Make.Toyota); }

    [RelayCommand]
    private void ChooseLogViewerOnly() => LogViewerOnly = true;

    private void Choose(Make m)
    {
        // Current and Chosen are set before ChosenMake changes, so anything reacting to that
        // property change already sees the new platform.
        AppPlatform.Current = m;
        AppPlatform.Chosen = true;
        AppPlatform.Save(m);
        ChosenMake = m;
        GalsatixVaultService.StartPrefetch();
    }
}
