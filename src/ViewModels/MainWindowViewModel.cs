/*
 * Builds the navigation page list from feature and platform checks, then splits it into the first
 * four pages as the primary set and an overflow set that starts with Identification. Selection
 * goes through OnSelectedNavChanged, which refuses unavailable pages by falling back to the last
 * accepted one and sets the connection bar's screen flags. Changes to the connection bar's KWP
 * settings rerun ApplyInterfaceFilter, which marks pages unavailable and moves off the selected
 * page if needed. Recording and flashing changes on the pages are relayed so the focus properties
 * refresh, and each theme change is applied and saved.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.Views;
using System.Collections.Generic;
using System.Linq;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Its UseKwp and SelectedKwpPreset changes rerun ApplyInterfaceFilter, and its screen flags
    /// are set from whichever page is selected.
    /// </summary>
    public ConnectionViewModel ConnectionBar { get; } = new();
    /// <summary>Fades the tools the selected interface does not suit, and moves off the current page if it became unavailable.</summary>
    private void ApplyInterfaceFilter()
    {
        // Without KWP the preset is passed as null, which NavAvailability treats as every page
        // being available.
        var p = ConnectionBar.UseKwp ? ConnectionBar.SelectedKwpPreset : null;
        foreach (var n in NavItems)
        {
            var (ok, why) = NavAvailability(n.Page, p);
            n.IsAvailable = ok;
            n.UnavailableReason = why;
        }
        if (SelectedNav is not null && !SelectedNav.IsAvailable)
        {
            // Prefers Fault Codes or Basic Logging as the landing page, then any available page
            // that stays in this window; if nothing qualifies, the selection is left as it is.
            var next = NavItems.FirstOrDefault(n => n.IsAvailable && !n.OpensOwnWindow && n.Page is FaultCodesViewModel or BasicLoggingViewModel)
                       ?? NavItems.FirstOrDefault(n => n.IsAvailable && !n.OpensOwnWindow);
            // Assigning through the property runs OnSelectedNavChanged, which records the page as
            // the last accepted one and updates the connection-bar flags.
            if (next is not null) SelectedNav = next;
        }
    }

    /// <summary>
    /// Returns whether a page can be used with the given preset and, if not, the message to show; a
    /// null preset means no restriction.
    /// </summary>
    internal static (bool ok, string why) NavAvailability(ViewModelBase page, KwpPreset? p)
    {
        if (p is null) return (true, "");
        // TP2.0 takes precedence over K-line when both flags are set, and KWP2000 is used when
        // neither is set; for example, Tp20 false and Kline true gives "K-line".
        var mode = p.Tp20 ? "TP2.0" : p.Kline ? "K-line" : "KWP2000";
        switch (page)
        {
            case AdvancedRamLogViewModel:
                return p.SupportsAdvanced
                    ? (true, "")
                    : (false, $"RAM logging is for engine ECUs only. {p.Module} ({mode}) has none: pick an engine ECU.");
            // These page types are refused over any non-null preset, whatever its flags.
            case ActuatorTestsViewModel:
            case DynoViewModel:
            case SoftwareUpdateViewModel:
            case BmwEdc17FlashViewModel:
            case GuidedDiagnosticsViewModel:
            case DsgAdaptationsViewModel:
                return (false, $"Needs a CAN / UDS connection; not available over {mode}.");
            // Every other page, such as CP44 Flash or Flash, stays available over KWP.
            default:
                return (true, "");
        }
    }

    public ObservableCollection<NavPageViewModel> NavItems { get; }
    public ObservableCollection<NavPageViewModel> PrimaryNavItems { get; }
    public ObservableCollection<NavPageViewModel> OverflowNavItems { get; }
    /// <summary>
    /// True when the selected page is in the overflow set rather than the primary four; it is
    /// raised again on each accepted selection.
    /// </summary>
    public bool IsOverflowActive => OverflowNavItems.Contains(SelectedNav);

    [ObservableProperty]
    private bool _showMoreSheet;

    [ObservableProperty]
    private NavPageViewModel _selectedNav;

    /// <summary>
    /// The last selection that passed the availability check; OnSelectedNavChanged falls back to it
    /// when an unavailable page is picked.
    /// </summary>
    private NavPageViewModel? _lastAvailableNav;

    public ThemeMode[] ThemeModes { get; } = { ThemeMode.Light, ThemeMode.Dark, ThemeMode.System };

    /// <summary>
    /// The initializer sets the backing field directly, so the saved mode is loaded but
    /// OnSelectedThemeModeChanged does not run during construction.
    /// </summary>
    [ObservableProperty]
    private ThemeMode _selectedThemeMode = ThemeService.Load();

    public MainWindowViewModel()
    {
        // NavLocked is computed from the shared connection service, so its change events are
        // relayed here to refresh bindings.
        ConnectionService.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ConnectionService.IsExclusiveLocked) or nameof(ConnectionService.IsFlashSession))
                OnPropertyChanged(nameof(NavLocked));
        };

        var nav = new List<NavPageViewModel>();
        NavPageViewModel? identNav = null;
        // Identification is kept in identNav so that it can be skipped for the initial selection
        // and placed first in the overflow set.
        if (FeatureGate.Has(Feature.BasicLogging))
        {
            identNav = new NavPageViewModel("Identification", "🆔", new IdentificationViewModel());
            nav.Add(identNav);
        }
        if (FeatureGate.Has(Feature.BasicLogging)) nav.Add(new NavPageViewModel("Basic Logging", "📊", new BasicLoggingViewModel()));
        if (FeatureGate.Has(Feature.AdvancedLogging)) nav.Add(new NavPageViewModel("Advanced RAM Logging", "🧠", new AdvancedRamLogViewModel()));
        // Live/Log Viewer and Appearance are added without any check, so the list always has at
        // least two entries, which the NavItems[0] fallback below relies on.
        nav.Add(new NavPageViewModel("Live/Log Viewer", "📈", new LogViewerHostViewModel(), opensOwnWindow: true));
        if (FeatureGate.Has(Feature.FaultCodes) && !AppPlatform.IsToyota) nav.Add(new NavPageViewModel("Fault Codes", "⚠️", new FaultCodesViewModel()));
        // This block is skipped on BMW and Toyota; the VAG-only pages inside it also need
        // AppPlatform.IsVag.
        if (!AppPlatform.IsBmw && !AppPlatform.IsToyota)
        {
            if (FeatureGate.Has(Feature.ActuatorTests)) nav.Add(new NavPageViewModel("Actuator Tests", "🔧", new ActuatorTestsViewModel()));
            if (AppPlatform.IsVag && FeatureGate.Has(Feature.Flash)) nav.Add(new NavPageViewModel("DSG Adaptations", "🔄", new DsgAdaptationsViewModel()));
            if (FeatureGate.Has(Feature.Dyno)) nav.Add(new NavPageViewModel("Dyno / Roller Mode", "🏁", new DynoViewModel()));
            if (FeatureGate.Has(Feature.Toolbox)) nav.Add(new NavPageViewModel("Toolbox", "🧰", new ToolboxViewModel()));
            if (FeatureGate.Has(Feature.Flash)) nav.Add(new NavPageViewModel("Custom ECU Flash", "⬆️", new SoftwareUpdateViewModel()));
            if (AppPlatform.IsVag && FeatureGate.Has(Feature.Flash))
                nav.Add(new NavPageViewModel("CP44 Flash", "⚡", new Cp44FlashViewModel()));
            if (AppPlatform.IsVag && LicenseClient.DevBypassActive && FeatureGate.Has(Feature.Flash))
                nav.Add(new NavPageViewModel("SQ7 MDG1 Flash", "⚡", new Sq7Mdg1FlashViewModel()));
        }
        if (AppPlatform.IsBmw && FeatureGate.Has(Feature.BmwEdcFlash)) nav.Add(new NavPageViewModel("BMW EDC17 Flash", "⚡", new BmwEdc17FlashViewModel()));
        if (AppPlatform.IsBmw && FeatureGate.Has(Feature.BmwEdcFlash)) nav.Add(new NavPageViewModel("BMW EGS (Gearbox)", "⚙", new EgsFlashViewModel()));
        if (FeatureGate.Has(Feature.CustomerVehicleFlash) && !AppPlatform.IsToyota) nav.Add(new NavPageViewModel("Flash", "🔑", new FlashViewModel()));
        if (AppPlatform.IsBmw && FeatureGate.Has(Feature.Toolbox)) nav.Add(new NavPageViewModel("psdzdata Family Sizer", "🗂️", new PsdzdataFamilySizerViewModel()));
        if (AppPlatform.IsBmw && FeatureGate.Has(Feature.Toolbox)) nav.Add(new NavPageViewModel("BMW Toolbox", "🧰", new BmwToolboxViewModel()));
        if (AppPlatform.IsPorsche && FeatureGate.Has(Feature.Security)) nav.Add(new NavPageViewModel("Guided Diagnostics", "🩺", new GuidedDiagnosticsViewModel()));
        nav.Add(new NavPageViewModel("Appearance", "🎨", new AppearanceViewModel()));

        NavItems = new ObservableCollection<NavPageViewModel>(nav);
        // Lets other code open a page by its view-model type. The match is on the exact runtime
        // type, an unknown type does nothing, and unavailable targets are still refused by
        // OnSelectedNavChanged.
        AppNavigation.RequestOpen = targetType =>
        {
            var target = NavItems.FirstOrDefault(n => n.Page.GetType() == targetType);
            if (target is not null) SelectedNav = target;
        };

        // The focus properties read page state but have no events of their own, so each logging
        // page's IsRecording and each flash page's IsFlashing changes are relayed as changes to
        // them.
        foreach (var n in NavItems)
        {
            if (n.Page is BasicLoggingViewModel or AdvancedRamLogViewModel)
            {
                n.Page.PropertyChanged += (_, e) =>
                {
                    // The match is by property name only, so the same string serves both
                    // BasicLoggingViewModel and AdvancedRamLogViewModel.
                    if (e.PropertyName == nameof(BasicLoggingViewModel.IsRecording))
                    {
                        OnPropertyChanged(nameof(IsRecordingFocus));
                        OnPropertyChanged(nameof(IsFocusMode));
                    }
                };
            }
            if (n.Page is SoftwareUpdateViewModel or FlashViewModel)
            {
                n.Page.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(SoftwareUpdateViewModel.IsFlashing))
                    {
                        OnPropertyChanged(nameof(IsFlashingFocus));
                        OnPropertyChanged(nameof(IsFocusMode));
                        OnPropertyChanged(nameof(IsFlashInProgress));
                    }
                };
            }
        }
        // Gives the Identification page a callback that checks, each time it is called, whether
        // any logging page is recording.
        if (identNav?.Page is IdentificationViewModel ident)
            ident.RecordingActive = () => NavItems.Any(n => n.Page is BasicLoggingViewModel { IsRecording: true }
                                                               or AdvancedRamLogViewModel { IsRecording: true });
        // Setting the backing field skips the changed handler, so the next three lines repeat its
        // connection-bar updates by hand. With Basic Logging enabled, the first entry after
        // Identification is Basic Logging.
        _selectedNav = NavItems.FirstOrDefault(n => n != identNav) ?? NavItems[0];
        _lastAvailableNav = _selectedNav;
        ConnectionBar.IsAdvancedScreen = _selectedNav.Page is AdvancedRamLogViewModel;
        ConnectionBar.IsEdc17FlashScreen = _selectedNav.Page is BmwEdc17FlashViewModel;
        ConnectionBar.IsCustomerFlashScreen = _selectedNav.Page is FlashViewModel;
        // Subscribed before the first ApplyInterfaceFilter call, so later KWP changes rerun the
        // filter and screen-flag changes refresh ShowConnectionBar.
        ConnectionBar.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ConnectionViewModel.UseKwp) or nameof(ConnectionViewModel.SelectedKwpPreset))
                ApplyInterfaceFilter();
            if (e.PropertyName is nameof(ConnectionViewModel.IsEdc17FlashScreen) or nameof(ConnectionViewModel.IsCustomerFlashScreen))
                OnPropertyChanged(nameof(ShowConnectionBar));
        };
        // Runs the filter once for the starting connection settings; it can move the initial
        // selection if that page is unavailable.
        ApplyInterfaceFilter();
        // For example, eleven pages including Identification leave ten in rest, giving four
        // primary pages and an overflow of Identification plus six.
        var rest = nav.Where(n => n != identNav).ToList();
        PrimaryNavItems = new ObservableCollection<NavPageViewModel>(rest.Take(4));
        OverflowNavItems = new ObservableCollection<NavPageViewModel>((identNav is not null ? new[] { identNav } : System.Array.Empty<NavPageViewModel>()).Concat(rest.Skip(4)));
    }

    /// <summary>
    /// True while the connection service holds an exclusive lock or a flash session; refreshed by
    /// the relay set up in the constructor.
    /// </summary>
    public bool NavLocked => ConnectionService.Instance.IsExclusiveLocked || ConnectionService.Instance.IsFlashSession;

    partial void OnSelectedNavChanged(NavPageViewModel value)
    {
        // An unavailable page is refused by switching back to the last accepted page, which reruns
        // this method and passes. If that last page is the same one, because it became unavailable
        // since, the selection stays and nothing else updates.
        if (value is not null && !value.IsAvailable)
        {
            if (_lastAvailableNav is not null && _lastAvailableNav != value)
                SelectedNav = _lastAvailableNav;
            return;
        }

        // Only accepted pages reach this point; each screen flag is recomputed from the new page,
        // and the derived properties are raised because they read SelectedNav.
        _lastAvailableNav = value;
        ConnectionBar.IsAdvancedScreen = value?.Page is AdvancedRamLogViewModel;
        ConnectionBar.IsEdc17FlashScreen = value?.Page is BmwEdc17FlashViewModel;
        ConnectionBar.IsCustomerFlashScreen = value?.Page is FlashViewModel;
        OnPropertyChanged(nameof(IsOverflowActive));
        OnPropertyChanged(nameof(IsRecordingFocus));
        OnPropertyChanged(nameof(IsFlashingFocus));
        OnPropertyChanged(nameof(IsFocusMode));
    }

    /// <summary>
    /// The connection bar is hidden on Customer Flash and BMW EDC17 Flash, which carry their own tool bars.
    /// </summary>
    public bool ShowConnectionBar => !ConnectionBar.IsEdc17FlashScreen && !ConnectionBar.IsCustomerFlashScreen;

    public bool IsRecordingFocus =>
        SelectedNav?.Page is (BasicLoggingViewModel { IsRecording: true } or AdvancedRamLogViewModel { IsRecording: true });

    /// <summary>
    /// Only SoftwareUpdateViewModel counts here, whereas IsFlashInProgress also counts
    /// FlashViewModel.
    /// </summary>
    public bool IsFlashingFocus =>
        SelectedNav?.Page is SoftwareUpdateViewModel { IsFlashing: true };

    public bool IsFocusMode => IsRecordingFocus || IsFlashingFocus;

    /// <summary>True while any flash session is running (Custom ECU Flash or Customer Flash).</summary>
    public bool IsFlashInProgress =>
        NavItems.Any(n => n.Page is SoftwareUpdateViewModel { IsFlashing: true } or FlashViewModel { IsFlashing: true });

    /// <summary>
    /// The theme is applied at once, and the choice is saved for the next ThemeService.Load.
    /// </summary>
    partial void OnSelectedThemeModeChanged(ThemeMode value)
    {
        ThemeService.Apply(value);
        ThemeService.Save(value);
    }
}
