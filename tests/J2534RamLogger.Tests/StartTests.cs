/*
 * These tests start the program's own App on the headless platform and check what it builds. Host
 * plants a lifetime in the running App by reflection, and then OnFrameworkInitializationCompleted
 * builds the activation window (desktop) or the mobile shell (phone). The other tests build
 * MainWindowViewModel directly under a chosen platform and FeatureGate. FeatureGate,
 * AppPlatform.Current, the ConnectionService singleton, App.Styles and the App's lifetime are
 * shared between tests, so each test that changes them puts them back in its finally block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Tests;

/// <summary>The start of the program, the main window's pages, and the single-view (phone) shell.</summary>
public class StartTests
{
    /// <summary>
    /// TestApp configures the headless session with this App type, so the cast holds.
    /// </summary>
    static App App => (App)Application.Current!;

    /// <summary>Hands the running App a lifetime, as a host does before it initialises the App (the test session has
    /// initialised it already, and Avalonia then refuses the property).</summary>
    static void Host(IApplicationLifetime? lifetime)
        => typeof(Application).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(IApplicationLifetime)).SetValue(App, lifetime);

    /// <summary>What a phone host hands the App: one view. Avalonia lets no source code implement its lifetimes,
    /// so this one is made at run time.</summary>
    public class Phone : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// The control the App set as MainView, read back by the test.
        /// </summary>
        public Control? View;

        /// <summary>
        /// DispatchProxy routes every member of the proxied interface here; only the MainView
        /// getter and setter do anything.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? m, object?[]? args)
        {
            if (m!.Name == "set_MainView") View = (Control?)args![0];
            return m.Name == "get_MainView" ? View : null;
        }
    }

    [AvaloniaFact]
    public async Task DesktopStartShowsActivationAndStaysWhenTheKeyIsRefused()
    {
        using var vendor = Env.StartVendor();
        var keyFile = Path.Combine(AppContext.BaseDirectory, "dortador.lic");
        File.WriteAllText(keyFile, "ABCD-1234-EFGH");
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        // The lifetime must be in place before startup, since the App builds its first window or
        // view for it.
        Host(desktop);
        try
        {
            App.OnFrameworkInitializationCompleted();
            var win = Assert.IsType<ActivationWindow>(desktop.MainWindow);
            var vm = (ActivationViewModel)win.DataContext!;
            // The key check answers asynchronously; Until polls for up to 5 s, running UI jobs,
            // and the assertions below fail if no message arrives.
            await Env.Until(() => vm.ErrorMessage != null);
            Assert.Contains("POST /api/licence/check", vendor.Requests);
            Assert.Equal("This licence key is not valid.", vm.ErrorMessage);
            Assert.False(vm.Activated);
            Assert.True(win.IsVisible);
            Assert.Same(win, desktop.MainWindow);
        }
        finally
        {
            File.Delete(keyFile);
            // Clears the lifetime so later tests don't start the App as a desktop.
            Host(null);
        }
    }

    /// <summary>
    /// The expected navigation titles for each make, in order: Assert.Equal compares the sequences
    /// item by item.
    /// </summary>
    static readonly Dictionary<Make, string[]> Pages = new()
    {
        [Make.Bmw] = ["Identification", "Basic Logging", "Advanced RAM Logging", "Live/Log Viewer", "Fault Codes", "BMW EDC17 Flash",
                      "BMW EGS (Gearbox)", "Flash", "psdzdata Family Sizer", "BMW Toolbox", "Appearance"],
        [Make.Porsche] = ["Identification", "Basic Logging", "Advanced RAM Logging", "Live/Log Viewer", "Fault Codes", "Actuator Tests",
                          "Dyno / Roller Mode", "Toolbox", "Custom ECU Flash", "Flash", "Guided Diagnostics", "Appearance"],
        [Make.Vag] = ["Identification", "Basic Logging", "Advanced RAM Logging", "Live/Log Viewer", "Fault Codes", "Actuator Tests",
                      "DSG Adaptations", "Dyno / Roller Mode", "Toolbox", "Custom ECU Flash", "CP44 Flash", "Flash", "Appearance"],
        [Make.Toyota] = ["Identification", "Basic Logging", "Advanced RAM Logging", "Live/Log Viewer", "Appearance"],
    };

    [AvaloniaFact]
    public void EachPlatformListsItsPagesAndEveryPageHasAView()
    {
        // Opens every Feature name and all four makes, so no page is held back by the gate.
        FeatureGate.Configure(string.Join(",", Enum.GetNames<Feature>()), "bmw,porsche,vag,toyota", false);
        try
        {
            foreach (var (make, titles) in Pages)
            {
                AppPlatform.Current = make;
                var vm = new MainWindowViewModel();
                // Detaches connection bars of earlier view models from the shared service.
                Env.RetireOtherBars();
                Assert.Equal(titles, vm.NavItems.Select(n => n.Title));
                foreach (var n in vm.NavItems)
                    Assert.IsNotType<TextBlock>(new ViewLocator().Build(n.Page));
            }
        }
        finally
        {
            FeatureGate.Configure("", "", false);
            // Puts back VAG, the platform other tests expect.
            AppPlatform.Current = Make.Vag;
        }
    }

    [AvaloniaFact]
    public void KwpPresetFadesCanOnlyPagesAndAFlashLocksNavigation()
    {
        FeatureGate.Configure("BasicLogging,FaultCodes,ActuatorTests,Dyno,CustomerVehicleFlash", "vag", false);
        AppPlatform.Current = Make.Vag;
        try
        {
            var vm = new MainWindowViewModel();
            Env.RetireOtherBars();
            vm.ConnectionBar.SelectedKwpPreset = KwpPreset.VagMe7Kline;
            vm.ConnectionBar.UseKwp = true;
            var actuators = vm.NavItems.Single(n => n.Page is ActuatorTestsViewModel);
            // A K-line KWP preset marks the actuator page unavailable and draws it at 0.4 opacity.
            Assert.Equal((false, 0.4), (actuators.IsAvailable, actuators.NavOpacity));
            Assert.True(vm.NavItems.Single(n => n.Page is FaultCodesViewModel).IsAvailable);
            vm.SelectedNav = actuators;
            // Choosing an unavailable page is refused: the selection stays on another page.
            Assert.NotSame(actuators, vm.SelectedNav);

            Assert.True(AppNavigation.TryOpen(typeof(FaultCodesViewModel)));
            Assert.IsType<FaultCodesViewModel>(vm.SelectedNav.Page);

            // Setting a flash session on the shared service locks navigation; it is reset at once
            // so later tests aren't locked.
            ConnectionService.Instance.IsFlashSession = true;
            Assert.True(vm.NavLocked);
            ConnectionService.Instance.IsFlashSession = false;
            var flash = vm.NavItems.Select(n => n.Page).OfType<FlashViewModel>().Single();
            // A flash starting on the flash page must reach the main view model as a change of
            // IsFlashInProgress.
            Assert.PropertyChanged(vm, nameof(vm.IsFlashInProgress), () => flash.IsFlashing = true);
            flash.IsFlashing = false;

            vm.SelectedThemeMode = ThemeMode.Light;
            Assert.Equal(ThemeVariant.Light, App.RequestedThemeVariant);
            // Switched back because the bar pushes its settings to the shared service.
            vm.ConnectionBar.UseKwp = false;
        }
        finally
        {
            FeatureGate.Configure("", "", false);
        }
    }

    [AvaloniaFact]
    public async Task PhoneShellStaysOnActivationThenEntersMainBehindTheGate()
    {
        using var vendor = Env.StartVendor();
        var lifetime = System.Reflection.DispatchProxy.Create<ISingleViewApplicationLifetime, Phone>();
        // The proxy object is also a Phone, which is how the test reads back the view.
        var phone = (Phone)(object)lifetime;
        Host(lifetime);
        // Startup on a phone adds styles to the App; the count lets finally remove just those.
        var styles = App.Styles.Count;
        try
        {
            App.OnFrameworkInitializationCompleted();
            var shell = Assert.IsType<MobileShellView>(phone.View);
            var vm = (MobileShellViewModel)shell.DataContext!;
            // Shown in a window so the visual tree exists and IsEffectivelyVisible is computed.
            var win = new Window { Content = shell };
            win.Show();
            await Env.Until(() => vm.Activation.ErrorMessage != null);
            Assert.True(vm.ShowActivation);
            Assert.Null(vm.Main);
            var vag = shell.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.Picker.ChooseVagCommand);
            Assert.False(vag.IsEffectivelyVisible);

            // Behind the gate: the test opens it itself, and tells the shell as an allowed answer does.
            FeatureGate.Configure("BasicLogging,FaultCodes", "vag", false);
            // Raises the private ActivatedEvent through reflection, after setting Activated, as an
            // allowed answer would.
            vm.Activation.Activated = true;
            ((Action)typeof(ActivationViewModel).GetField("ActivatedEvent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .GetValue(vm.Activation)!)();
            // Runs the queued UI work so the picker's visibility is updated before it is checked.
            global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.True(vag.IsEffectivelyVisible && vag.IsEffectivelyEnabled);
            vag.Command!.Execute(null);
            Assert.True(vm.ShowMain);
            Env.RetireOtherBars();
            global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            Assert.False(vag.IsEffectivelyVisible);
            var tabs = shell.GetVisualDescendants().OfType<Button>().Where(b => b.Tag is NavPageViewModel).ToList();
            // Picks a tab other than the selected one, so the click must change the selection.
            var target = tabs.First(b => b.Tag != vm.Main!.SelectedNav);
            target.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Same(target.Tag, vm.Main!.SelectedNav);
            // Exactly the clicked tab carries the selected-tab class.
            Assert.Equal([target], tabs.Where(b => b.Classes.Contains("navTabSelected")));
            win.Close();
        }
        finally
        {
            FeatureGate.Configure("", "", false);
            while (App.Styles.Count > styles) App.Styles.RemoveAt(App.Styles.Count - 1);
            Host(null);
        }
    }
}
