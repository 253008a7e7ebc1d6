/*
 * Platform code assigns these delegates so shared update logic can read the installed build and
 * name, find a cache directory, verify and install an APK, and optionally mirror it.
 */
using System;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Android update hooks: installed build and name, cache directory, APK verification, mirror and installer.
/// The update path is ready only when all required hooks are assigned.</summary>
public static class AndroidUpdateHooks
{
    public static Func<int> InstalledBuild;
    public static Func<string> InstalledName;
    public static Func<string> CacheDir;
    public static Func<string, UpdateManifest, string> VerifyApk;
    public static Action<string> Mirror;
    public static Func<string, string> InstallApk;
    /// <summary>
    /// Mirror is the one hook left out of Ready, so an update can proceed without it.
    /// </summary>
    public static bool Ready => InstalledBuild != null && InstalledName != null && CacheDir != null && VerifyApk != null && InstallApk != null;
}
