/*
 * Starts the desktop app with crash logging installed first, and logs any exception that escapes
 * the Avalonia lifetime before letting it propagate.
 */
using System;
using Avalonia;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        CrashLogService.Install();
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            CrashLogService.LogCrash(ex, "Main");
            // Rethrowing keeps the process failing after the crash has been written.
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
