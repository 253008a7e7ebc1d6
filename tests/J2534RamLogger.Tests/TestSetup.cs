using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Themes.Fluent;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace J2534RamLogger.Tests;

public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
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

    private static J2534RamLogger.Avalonia.ViewModels.ConnectionViewModel? _bar;
    /// <summary>The one connection bar, as the main window has: every bar pushes its settings to the shared service.</summary>
    public static J2534RamLogger.Avalonia.ViewModels.ConnectionViewModel Bar => _bar ??= new();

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
