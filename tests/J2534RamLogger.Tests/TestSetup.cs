using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace J2534RamLogger.Tests;

/// <summary>The program's own App, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<J2534RamLogger.Avalonia.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions())
        .AfterSetup(_ => Logger.Sink = BindingErrors.Sink);
}

/// <summary>Collects the binding errors that Avalonia logs.</summary>
public sealed class BindingErrors : ILogSink
{
    public static readonly BindingErrors Sink = new();
    public readonly List<string> Lines = [];
    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Add(messageTemplate, []);
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] values) => Add(messageTemplate, values);
    private void Add(string t, object?[] v) { lock (Lines) Lines.Add(t + " " + string.Join(" | ", v)); }
}

public static class Env
{
    /// <summary>Keeps every setting, key and log of the tests in a folder of their own.</summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        var home = Path.Combine(Path.GetTempPath(), "j2534rl-tests-" + Environment.ProcessId);
        // GetFolderPath only answers for a folder that exists.
        Directory.CreateDirectory(Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("HOME", home);
        AppLogService.LogDirectoryOverride = Path.Combine(home, "logs");
    }

    /// <summary>Waits up to <paramref name="ms"/> for a condition, letting the UI thread run meanwhile.</summary>
    public static async Task Until(Func<bool> done, int ms = 5000)
    {
        for (int i = 0; i < ms / 25 && !done(); i++)
        {
            await Task.Delay(25);
            global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        }
    }

    private static J2534RamLogger.Avalonia.ViewModels.ConnectionViewModel? _bar;
    /// <summary>The one connection bar, as the main window has: every bar pushes its settings to the shared service.</summary>
    public static J2534RamLogger.Avalonia.ViewModels.ConnectionViewModel Bar => _bar ??= new();

    /// <summary>Aims the one bar at a module of the stand-in over DoIP (127.0.0.1).</summary>
    public static J2534RamLogger.Avalonia.ViewModels.ConnectionViewModel DoIp(string target)
    {
        // Screens of earlier tests that still poll stop, as when another screen takes the bus, and an open
        // connection closes.
        var svc = ConnectionService.Instance;
        RetireOtherBars();
        svc.ClaimLive("tests");
        svc.ReleaseLive("tests");
        global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        if (svc.Client != null) svc.Disconnect();
        global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        AppPlatform.Current = Make.Vag;
        var bar = Bar;
        // Toggled so the bar pushes its settings even when nothing else changes; the first DoIP choice also
        // loads the module list and aims at its default, so the target comes last.
        bar.UseDoIp = false;
        bar.UseDoIp = true;
        bar.DoIpHost = "127.0.0.1";
        bar.DoIpTargetHex = target;
        return bar;
    }

    /// <summary>Aims the one bar at a BMW module of the stand-in over ENET (127.0.0.1), with nothing connected.</summary>
    public static J2534RamLogger.Avalonia.ViewModels.ConnectionViewModel Enet(string target)
    {
        if (ConnectionService.Instance.Client != null) ConnectionService.Instance.Disconnect();
        AppPlatform.Current = Make.Bmw;
        var bar = Bar;
        bar.UseEnet = true;
        bar.EnetHost = "127.0.0.1";
        bar.EnetTargetHex = target;
        return bar;
    }

    /// <summary>Detaches the bars that tests made beside the one bar (main windows') from the shared service, so they
    /// no longer answer the service's changes by pushing their own settings.</summary>
    public static void RetireOtherBars()
    {
        var field = typeof(CommunityToolkit.Mvvm.ComponentModel.ObservableObject)
            .GetField("PropertyChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        var handlers = (System.ComponentModel.PropertyChangedEventHandler?)field.GetValue(ConnectionService.Instance);
        foreach (var h in handlers?.GetInvocationList() ?? [])
            if (h.Target is J2534RamLogger.Avalonia.ViewModels.ConnectionViewModel bar && bar != _bar)
                ConnectionService.Instance.PropertyChanged -= (System.ComponentModel.PropertyChangedEventHandler)h;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts the vendor stand-in (serving <paramref name="folder"/>, if given) and points the licence client at it.</summary>
    public static VendorServer.Server StartVendor(string? folder = null)
    {
        var s = new VendorServer.Server(FreePort(), folder);
        AppSettings.SetString("LicenseServer", s.BaseUrl);
        return s;
    }
}
