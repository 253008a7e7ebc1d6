/*
 * Hands jobs to the operating system's own programs: showing a file in the file manager
 * (Explorer on Windows, Finder on macOS, the desktop's file manager elsewhere) and sharing a file
 * (a new mail with it attached where the desktop allows it, else Explorer with it selected). The
 * keep-alive, live activity and haptics of a running log are driven by the mobile heads through
 * the Override hooks; the desktop has nothing to drive.
 */
using System.Diagnostics;

namespace J2534RamLogger.Avalonia.Services;

public static class PlatformLauncher
{
    public enum HapticKind { RecordStart, RecordStop }
    public enum LiveActivityOp { Start, Update, End }

    /// <summary>One gauge of the live activity; Spark is the recent history scaled 0..100.</summary>
    public sealed record LiveActivityChannel(string Name, string Value, string Unit, int[] Spark, bool Alert);
    public sealed record LiveActivitySnapshot(bool IsRecording, int Rows, string Status, LiveActivityChannel[] Channels);

    /// <summary>Keeps the app running with the screen locked (mobile head).</summary>
    public static Action<bool>? KeepAliveOverride { get; set; }
    /// <summary>The app state as the platform reports it, for the keep-alive heartbeat.</summary>
    public static Func<string>? AppStateOverride { get; set; }
    public static Action<LiveActivityOp, LiveActivitySnapshot>? LiveActivityOverride { get; set; }

    public static void KeepAlive(bool on) => KeepAliveOverride?.Invoke(on);

    public static void LiveActivity(LiveActivityOp op, LiveActivitySnapshot snapshot) => LiveActivityOverride?.Invoke(op, snapshot);

    /// <summary>Desktops have no haptics.</summary>
    public static void Haptic(HapticKind kind) { }

    /// <summary>Offers the file for sending: a new mail with it attached (macOS Mail, xdg-email),
    /// or on Windows the file selected in Explorer, ready to drag into a mail.</summary>
    public static void ShareFile(string path, string subject)
    {
        try
        {
            if (OperatingSystem.IsWindows()) ShowInFolder(path);
            else Process.Start(OperatingSystem.IsMacOS() ? new ProcessStartInfo("open", ["-a", "Mail", path])
                : new ProcessStartInfo("xdg-email", ["--subject", subject, "--attach", path]))?.Dispose();
        }
        catch (Exception ex) { AppLogService.Instance.PostError("Could not hand " + Path.GetFileName(path) + " to the mail app: " + ex.Message); }
    }

    /// <summary>Opens the folder of <paramref name="path"/>, with the file selected where the system can.</summary>
    public static void ShowInFolder(string path)
    {
        var psi = OperatingSystem.IsWindows() ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }
            : OperatingSystem.IsMacOS() ? new ProcessStartInfo("open", ["-R", path])
            : new ProcessStartInfo("xdg-open", [Path.GetDirectoryName(path) ?? path]);
        Process.Start(psi)?.Dispose();
    }
}
