/*
 * Starts the application and routes it to a first window. Before any window is created, it
 * resolves the data directory, wires trace logging, and applies the saved theme, density and
 * accent. On desktop, startup runs as a chain of windows: activation, then a timed splash, then
 * the platform picker. The picker's choice opens the main window, a log viewer, or shuts the app
 * down. Each window becomes MainWindow before the previous one closes. Single-view lifetimes get a
 * mobile shell and an update check instead.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Avalonia;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Returns the base directory if it holds the catalog. Otherwise it walks up to eight levels,
    /// starting at the base directory itself, and checks each level for a J2534RamLogger subfolder
    /// that holds the catalog. For example, from bin/Debug/net10.0 it finds a sibling
    /// J2534RamLogger folder a few levels up. If nothing matches, it returns the base directory.
    /// </summary>
    static string ResolveDataDir()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        if (File.Exists(Path.Combine(baseDir, "measurement_catalog.csv"))) return baseDir;
        var d = new DirectoryInfo(baseDir);
        for (int i = 0; i < 8 && d != null; i++, d = d.Parent)
        {
            var candidate = Path.Combine(d.FullName, "J2534RamLogger");
            if (File.Exists(Path.Combine(candidate, "measurement_catalog.csv"))) return candidate;
        }
        return baseDir;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Trailing separators are trimmed, so a path with or without its final slash compares
        // equal. DataDir is re-resolved only when it is unset or still points at the base
        // directory.
        var appBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        var currentDir = (AppData.DataDir ?? "").TrimEnd('/', '\\');
        if (string.Equals(currentDir, appBase, StringComparison.Ordinal))
            AppData.DataDir = ResolveDataDir();
        AppLogService.Instance.WireTraceSources();
        ThemeService.Apply(ThemeService.Load());
        DensityService.Apply(DensityService.Load());
        AccentService.Apply(AccentService.Load());

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the activation or splash window must not end the process while the next
            // window is being swapped in.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var activationVm = new ActivationViewModel();
            var activationWin = new ActivationWindow { DataContext = activationVm };
            desktop.MainWindow = activationWin;
            _ = RunActivationThenStartupAsync(desktop, activationVm, activationWin);
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            Styles.Add(new Views.MobileTheme());
            var view = new Views.MobileShellView { DataContext = new MobileShellViewModel() };
            singleView.MainView = view;
            UpdateService.StartBackgroundCheck(view);
        }

        base.OnFrameworkInitializationCompleted();
    }

    static async Task RunActivationThenStartupAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        ActivationViewModel activationVm,
        ActivationWindow activationWin)
    {
        if (!activationVm.Activated)
        {
            // Closing the window after a successful activation does not shut the app down.
            // TrySetResult is used because both the activation event and the close handler may
            // fire.
            var tcs = new TaskCompletionSource();
            activationVm.ActivatedEvent += () => tcs.TrySetResult();
            activationWin.Closed += (_, _) =>
            {
                if (!activationVm.Activated)
                {
                    tcs.TrySetResult();
                    desktop.Shutdown(0);
                }
            };
            activationWin.Show();
            // A silent attempt runs first. The code waits for the user only if that attempt fails.
            await activationVm.TrySilentAsync();
            if (!activationVm.Activated) await tcs.Task;
            // Reached when the window was closed without activating, after Shutdown has already
            // been requested.
            if (!activationVm.Activated) return;
        }

        var splash = new SplashWindow();
        desktop.MainWindow = splash;
        // The splash becomes MainWindow and is shown before the activation window closes, so a
        // window stays open throughout.
        splash.Show();
        activationWin.Close();
        await RunStartupSequenceAsync(desktop, splash);
    }

    static async Task RunStartupSequenceAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        SplashWindow splash)
    {
        // Splash alone for ~1.1 s, then fade out.
        await Task.Delay(1100);
        await splash.FadeOutAsync();

        var pickerVm = new PlatformPickerViewModel();
        var picker = new PlatformPickerWindow { DataContext = pickerVm };
        // The handler is attached before Show. All routing happens once the picker closes.
        picker.Closed += (_, _) =>
        {
            if (pickerVm.LogViewerOnly)
            {
                // Standalone log viewer, opened instead of a specific platform.
                var viewer = new LogViewerWindow
                {
                    DataContext = new LogViewerHostViewModel(),
                };
                desktop.MainWindow = viewer;
                // From here on, closing the chosen window ends the app.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                viewer.Show();
                return;
            }

            // Closing the picker without choosing a make exits the app.
            if (!pickerVm.ChosenMake.HasValue)
            {
                desktop.Shutdown(0);
                return;
            }
            var platformWin = new MainWindow { DataContext = new MainWindowViewModel() };
            desktop.MainWindow = platformWin;
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            platformWin.Show();
            UpdateService.StartBackgroundCheck(platformWin);
        };

        // The picker is made main and shown before the splash is closed.
        desktop.MainWindow = picker;
        picker.Show();
        splash.Close();
    }
}
