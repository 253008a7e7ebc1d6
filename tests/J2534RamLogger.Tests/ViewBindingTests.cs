using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;
using J2534RamLogger.Avalonia.Views.MapAnalysis;

namespace J2534RamLogger.Tests;

/// <summary>Opens every view in the build with its real view model; any binding error fails.</summary>
public class ViewBindingTests
{
    public static IEnumerable<Func<Control>> Views() =>
    [
        () => new ActivationWindow { DataContext = new ActivationViewModel() },
        () => new SplashWindow(),
        () => new PlatformPickerWindow { DataContext = new PlatformPickerViewModel() },
        () => new AppearanceView { DataContext = new AppearanceViewModel() },
        () => new ConfirmDialogWindow(),
        () => new ConfirmDialogView(),
        () => new DownloadSplash(),
        () =>
        {
            var vm = new MainWindowViewModel();
            Env.RetireOtherBars();
            return new MainWindow { DataContext = vm };
        },
        () => new EgsFlashView { DataContext = new EgsFlashViewModel() },
        () => new Mg1CustomisationsWindow(new Mg1CustomisationsInput { SoundCurrent = new int[100] }),
        () => new FlashCustomisationsWindow(FlashTests.CustomisationDialog()),
        () => new FlashView { DataContext = new FlashViewModel() },
        () => new SoftwareUpdateView { DataContext = FlashPagesTests.Opened() },
        () => new MobileSoftwareUpdateView { DataContext = FlashPagesTests.Opened() },
        () => new BmwEdc17FlashView { DataContext = FlashPagesTests.Edc17() },
        () => new PlaceholderView { DataContext = new PlaceholderViewModel("Page", "Not in this build.") },
        () => new ConnectionBarView { DataContext = Env.Bar },
        () => new PsdzdataFamilySizerView { DataContext = new PsdzdataFamilySizerViewModel() },
        () => new BmwToolboxView { DataContext = new BmwToolboxViewModel { Search = { KisMode = true } } },
        () => new ToolboxView { DataContext = new ToolboxViewModel() },
        () => new BasicLoggingView { DataContext = LoggingTests.WithPackCfg(new BasicLoggingViewModel()) },
        () => new ChannelLibraryView { DataContext = LoggingTests.Library() },
        () => new ChannelPickerSheetView { DataContext = LoggingTests.Picker() },
        () => new ChannelPickerWindow { DataContext = LoggingTests.Picker() },
        () => new DashboardWindow(new BasicLoggingViewModel(), "Basic Logging"),
        () => new DashboardWindow(RamLogTests.Loaded(), "Advanced RAM Logging"),
        () => new PackPickerDialogView(),
        () => new FaultCodesView { DataContext = new FaultCodesViewModel() },
        () => new MobileFaultCodesView { DataContext = new FaultCodesViewModel() },
        () => new IdentificationView { DataContext = new IdentificationViewModel() },
        () => new ActuatorTestsView { DataContext = new ActuatorTestsViewModel() },
        () => new DsgAdaptationsView { DataContext = new DsgAdaptationsViewModel() },
        () => new DynoView { DataContext = new DynoViewModel() },
        () => new GuidedDiagnosticsView { DataContext = new GuidedDiagnosticsViewModel() },
        () => new AdvancedRamLogView { DataContext = RamLogTests.Loaded() },
        () => new MobileAdvancedRamLogView { DataContext = RamLogTests.Loaded() },
        () => new MobileBasicLoggingView { DataContext = LoggingTests.WithPackCfg(new BasicLoggingViewModel { LogExpanded = true }) },
        () => new LogViewerWindow { DataContext = new LogViewerHostViewModel() },
        () => new LogViewerHostView { DataContext = new LogViewerHostViewModel() },
        () => new LogViewerView { DataContext = new LogViewerViewModel() },
        () => new MobileLogViewerHostView { DataContext = new LogViewerHostViewModel() },
        () => new MobileLogViewerView { DataContext = new LogViewerViewModel() },
        () => new LogChartSheetView { DataContext = new LogViewerViewModel() },
        () => new RecentLogsSheetView { DataContext = new LogViewerViewModel() },
        () => new CalcChannelsView { DataContext = new CalcChannelsViewModel(new LogViewerViewModel()) },
        () => new ScalesDialogWindow(),
        () => new CorrectorWindow("boost", [], [], []),
        () => new FfLearnWindow([], [], []),
        () => new MapPickerWindow(),
    ];

    [AvaloniaFact]
    public void EveryViewBindsCleanly()
    {
        foreach (var make in Views())
        {
            BindingErrors.Sink.Lines.Clear();
            var control = make();
            var win = control as Window ?? new Window { Content = control };
            win.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.True(BindingErrors.Sink.Lines.Count == 0,
                control.GetType().Name + ": " + string.Join("\n", BindingErrors.Sink.Lines));
            win.Close();
        }
    }
}
