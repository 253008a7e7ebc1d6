/*
 * Drives a three-stage view flow. ShowActivation is true until activation succeeds, then the
 * picker shows until Main is built. The activation event refreshes the picker's brands and raises
 * all three visibility flags. Choosing a make, or switching to log-viewer-only, builds the main
 * shell. The constructor starts a silent activation without awaiting it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>Mobile shell: activation → platform picker → the chosen platform's shell (built on entry).</summary>
public sealed partial class MobileShellViewModel : ViewModelBase
{
    public ActivationViewModel Activation { get; } = new();
    public PlatformPickerViewModel Picker { get; } = new();

    /// <summary>The resolved platform's shell; null while activating or on the picker.</summary>
    [ObservableProperty] private MainWindowViewModel? _main;

    public bool ShowActivation => !Activation.Activated;
    public bool ShowPicker => Activation.Activated && Main is null;
    public bool ShowMain => Activation.Activated && Main is not null;

    public MobileShellViewModel()
    {
        Activation.ActivatedEvent += () =>
        {
            Picker.RefreshBrands();
            OnPropertyChanged(nameof(ShowActivation));
            OnPropertyChanged(nameof(ShowPicker));
            OnPropertyChanged(nameof(ShowMain));
        };
        Picker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PlatformPickerViewModel.ChosenMake) && Picker.ChosenMake is not null) EnterMain();
            else if (e.PropertyName == nameof(PlatformPickerViewModel.LogViewerOnly) && Picker.LogViewerOnly) EnterMain();
        };
        // Try a silent activation on start.
        Activation.TrySilentAsync();
    }

    private void EnterMain()
    {
        // A new shell is built on each entry, so its constructor's FeatureGate and AppPlatform
        // checks run now, after the picker change. ShowActivation is not raised because activation
        // is unchanged.
        Main = new MainWindowViewModel();
        OnPropertyChanged(nameof(ShowPicker));
        OnPropertyChanged(nameof(ShowMain));
    }
}
