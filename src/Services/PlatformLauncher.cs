/*
 * Hands jobs to the operating system's own programs: here, showing a file in the file manager
 * (Explorer on Windows, Finder on macOS, the desktop's file manager elsewhere).
 */
using System.Diagnostics;

namespace J2534RamLogger.Avalonia.Services;

public static class PlatformLauncher
{
    /// <summary>Opens the folder of <paramref name="path"/>, with the file selected where the system can.</summary>
    public static void ShowInFolder(string path)
    {
        var psi = OperatingSystem.IsWindows() ? new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }
            : OperatingSystem.IsMacOS() ? new ProcessStartInfo("open", ["-R", path])
            : new ProcessStartInfo("xdg-open", [Path.GetDirectoryName(path) ?? path]);
        Process.Start(psi)?.Dispose();
    }
}
