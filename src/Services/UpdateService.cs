using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Avalonia.Services;

// Checks, verifies and applies the app's own updates.
//
// Three platforms, three mechanisms:
//   - macOS  : download the notarized .app, verify it, replace it through a
//              script, and put the old one back if anything fails;
//   - Windows: download the release zip, verify it, replace the folder through a
//              script, carry the user's files over and start the new app;
//   - Android: download the signed APK, verify it, and hand it to the system
//              installer.
//
// Every failure says where to get the new version by hand. Nothing here is
// allowed to leave the app without its binary.
public static class UpdateService
{
    public const string ExpectedTeamId = "YOUR_TEAM_ID";
    public const string ExpectedWinSignerThumbprint = "";
    public const string WinExeName = "GalsatixLogger.exe";

    static int _started;
    static bool IsDevBuild()
    {
        // A developer machine carries a marker file in the data folder and never
        // looks for updates.
        try { return File.Exists(Path.Combine(AppData.DataDir, "galsatixtoolbox.dev")); }
        catch { return false; }
    }
    public static bool Applicable => !IsDevBuild() && (OperatingSystem.IsAndroid() ? AndroidUpdateHooks.Ready
        : OperatingSystem.IsMacOS() ? BundleOf(AppContext.BaseDirectory) != null
        : OperatingSystem.IsWindows() ? WinInstallDirOf(AppContext.BaseDirectory) != null
        : false);

    // Robust numeric fields: a server answering with a string where a number belongs
    // must parse as "no build", never throw away the whole check.
    public static UpdateManifest? ParseManifest(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            string S(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            long N(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : 0;
            var m = new UpdateManifest
            {
                Version = S("version"), Build = (int)N("build"), File = S("file"),
                Size = N("size"), Sha256 = S("sha256").ToLowerInvariant(), MinOs = S("minOs"),
            };
            if (m.Build <= 0 || m.Size <= 0 || m.Size > 2_000_000_000) return null;
            if (!Regex.IsMatch(m.Version, @"^\d+\.\d+\.\d+$")) return null;
            if (!Regex.IsMatch(m.File, @"^[A-Za-z0-9._-]{1,100}\.zip$")) return null;
            if (!Regex.IsMatch(m.Sha256, "^[0-9a-f]{64}$")) return null;
            return m;
        }
        catch { return null; }   // malformed manifest degrades to "no check", never a crash
    }

    // The build number is the version's three parts packed together:
    // major * 1,000,000 + minor * 1,000 + patch, so 0.1.651 is build 1651.
    // A version that is not three numbers gives 0.
    public static int BuildOf(string version)
    {
        var p = version.Split('.');
        return p.Length == 3 && int.TryParse(p[0], out var a) && int.TryParse(p[1], out var b) && int.TryParse(p[2], out var c)
            ? a * 1_000_000 + b * 1_000 + c : 0;
    }

    public static bool IsNewer(UpdateManifest m, int currentBuild)
        => m.Build > currentBuild && BuildOf(m.Version) == m.Build;

    public static bool Sha256Matches(string path, string hex)
    {
        using var s = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(), hex, StringComparison.OrdinalIgnoreCase);
    }

    public static string? BundleOf(string baseDirectory)
    {
        var dir = baseDirectory.TrimEnd('/');
        while (!string.IsNullOrEmpty(dir))
        {
            if (dir.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) return dir;
            dir = Path.GetDirectoryName(dir);
        }
        return null;
    }

    // Can the running app be replaced where it stands? Not when it is mounted from
    // a disk image or translocated by the system, and not when its folder cannot
    // be written by the user.
    public static bool CanReplace(string bundle)
    {
        try
        {
            var parent = Path.GetDirectoryName(bundle.TrimEnd('/')) ?? "";
            if (parent.Length == 0 || parent.StartsWith("/Volumes/", StringComparison.Ordinal) || parent.Contains("/AppTranslocation/"))
                return false;
            var probe = Path.Combine(parent, ".galsatix-update-probe-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(probe, "x"); File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    // The platform's name in the download URLs.
    static string Plat => OperatingSystem.IsAndroid() ? "android" : OperatingSystem.IsWindows() ? "win" : "mac";

    public static string ManifestUrl(string baseUrl, string plat)
        => baseUrl.TrimEnd('/') + (plat == "win" ? "/download/win/latest.json"
            : plat == "android" ? "/download/android/latest.json" : "/download/latest.json");

    // The Android manifest differs in two places: the version may carry a suffix
    // after the three numbers, and the file is an APK. Robust numeric fields, as
    // everywhere else here.
    public static UpdateManifest? ParseAndroidManifest(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            string S(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            long N(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : 0;
            var m = new UpdateManifest
            {
                Version = S("version"), Build = (int)Math.Min(N("build"), int.MaxValue), File = S("file"),
                Size = N("size"), Sha256 = S("sha256").ToLowerInvariant(), MinOs = S("minOs"),
            };
            if (m.Build <= 0 || m.Size <= 0 || m.Size > 500_000_000) return null;
            if (!Regex.IsMatch(m.Version, @"^\d+\.\d+\.\d+(-[A-Za-z0-9.]{1,20})?$")) return null;
            if (!Regex.IsMatch(m.File, @"^[A-Za-z0-9._-]{1,100}\.apk$")) return null;
            if (!Regex.IsMatch(m.Sha256, "^[0-9a-f]{64}$")) return null;
            return m;
        }
        catch { return null; }
    }

    // On Android the build is the APK's version code, so "newer" is a plain
    // comparison with the installed code.
    public static bool IsNewerAndroid(UpdateManifest m, int installedVersionCode)
        => m.Build > installedVersionCode;

    // What is said about a downloaded APK before Android is asked to install it.
    // Every one of these would otherwise surface as the system installer's own
    // words, which do not say that it is a version or a different developer.
    public static string? VerifyAndroidApk(UpdateManifest m, string ownPackage, string? apkPackage,
        long apkVersionCode, bool? sameSigner, int installedVersionCode)
    {
        if (apkPackage == null) return "the downloaded file is not a readable Android app";
        if (apkPackage != ownPackage) return "the downloaded app is '" + apkPackage + "', not '" + ownPackage + "'";
        // The code the installer will read must be the one the manifest announced,
        // or a replaced file under the right name installs a different version.
        if (apkVersionCode != m.Build)
            return "the downloaded app is build " + apkVersionCode + ", not the announced " + m.Build;
        if (apkVersionCode <= installedVersionCode)
            return "the downloaded app is not newer than the installed one";
        if (sameSigner == null) return "could not check who signed the downloaded app";
        if (sameSigner == false)
            return "the downloaded app is signed with a different key than the installed one, " +
                "so Android would refuse the update. Uninstall the app and install the new " +
                "version by hand (this erases its data)";
        return null;
    }

    public static string FileUrl(string baseUrl, string plat, string file)
        => baseUrl.TrimEnd('/') + "/download/" + plat + "/" + Uri.EscapeDataString(file);

    static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

    // The replacement script is written to the work folder. It waits for this
    // process to exit, moves the running app aside, copies the new app in, and
    // puts the old one back if ANYTHING fails on the way - it never leaves the
    // app without its binary.
    public static string BuildInstallScript(int pid, string newBundle, string targetBundle, string workDir, string logPath, string fallbackUrl)
    {
        var old = targetBundle + ".old-update";
        var sb = new StringBuilder();
        sb.Append("#!/bin/bash\n");
        sb.Append("PID=").Append(pid).Append('\n');
        sb.Append("OPEN=\"${GALSATIX_UPDATE_OPEN:-open}\"\nWAITS=\"${GALSATIX_UPDATE_WAIT:-120}\"\n");
        sb.Append("NEW=").Append(Q(newBundle)).Append('\n');
        sb.Append("TARGET=").Append(Q(targetBundle)).Append('\n');
        sb.Append("OLD=").Append(Q(old)).Append('\n');
        sb.Append("WORK=").Append(Q(workDir)).Append('\n');
        sb.Append("exec >>").Append(Q(logPath)).Append(" 2>&1\n");
        sb.Append("echo \"=== update $(date) pid $PID\"\n");
        sb.Append("fail() { echo \"FAILED: $1\"; if [ -d \"$OLD\" ] && [ ! -d \"$TARGET\" ]; then mv \"$OLD\" \"$TARGET\"; fi; ")
          .Append("$OPEN \"$TARGET\"; $OPEN ").Append(Q(fallbackUrl)).Append("; exit 1; }\n");
        sb.Append("for i in $(seq 1 $WAITS); do kill -0 $PID 2>/dev/null || break; sleep 0.5; done\n");
        sb.Append("kill -0 $PID 2>/dev/null && fail \"the app did not quit\"\n");
        sb.Append("[ -d \"$NEW\" ] || fail \"the new app is missing\"\n");
        sb.Append("rm -rf \"$OLD\"\n");
        sb.Append("mv \"$TARGET\" \"$OLD\" || fail \"cannot move the old app aside\"\n");
        sb.Append("ditto \"$NEW\" \"$TARGET\" || { rm -rf \"$TARGET\"; fail \"copy failed\"; }\n");
        sb.Append("xattr -dr com.apple.quarantine \"$TARGET\" 2>/dev/null\n");
        sb.Append("/usr/bin/codesign --verify --deep --strict \"$TARGET\" || { rm -rf \"$TARGET\"; fail \"the copied app did not verify\"; }\n");
        sb.Append("rm -rf \"$OLD\" \"$WORK\"\n");
        sb.Append("echo \"updated OK\"\n");
        sb.Append("$OPEN \"$TARGET\"\n");
        return sb.ToString();
    }

    // The folder the running app lives in on Windows: the base directory, when it
    // holds the app's exe. Returns null when it cannot safely tell, which is
    // "no in-place update", never a wrong folder.
    public static string? WinInstallDirOf(string baseDirectory)
    {
        try
        {
            var dir = baseDirectory.TrimEnd('\\', '/');
            return dir.Length > 0 && File.Exists(Path.Combine(dir, WinExeName)) ? dir : null;
        }
        catch { return null; }
    }

    // Can the folder be replaced where it stands? Folders under Program Files are
    // write-protected for the logged-in user, so the update refuses up front and
    // says where the new version can be had instead, rather than failing half way.
    public static bool CanReplaceWinDir(string installDir)
    {
        try
        {
            var parent = Path.GetDirectoryName(installDir.TrimEnd('\\', '/')) ?? "";
            if (parent.Length == 0) return false;
            var probe = Path.Combine(parent, ".galsatix-update-probe-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(probe, "x"); File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    // A path that goes into the replacement batch file. Quotes would end the
    // quoted run, and CR/LF would end the line, so a path that carries either is
    // refused up front (the caller then says "no in-place update") rather than
    // being written into a script that behaves differently to what it looks like.
    // cmd would also take a % in a path for the start of a variable reference,
    // which only exists in a batch file: a user folder under such a name would
    // make the script copy the wrong tree or start the wrong program. Doubling
    // every % keeps it literal in both cases; it changes nothing for a normal path.
    static string? BQ(string path) => path.Contains('"') || path.Contains('\n') || path.Contains('\r') ? null : path.Replace("%", "%%");

    // The Windows replacement script is a .cmd: it runs after this process has
    // exited, waits for it, keeps the user's own files (license included), and
    // puts the old folder back if anything fails on the way. Whatever happens it
    // starts a program - the new one on success, the old one on failure - so a
    // bad update can never end with the user's app gone.
    //
    // Two test hooks, absent in production: GALSATIX_UPDATE_START replaces
    // "start \"\"" so a test never opens a window, and GALSATIX_UPDATE_WAIT caps
    // the wait for this process in seconds (default 120).
    public static string BuildWinInstallScript(int pid, string newDir, string targetDir, string workDir, string logPath, string fallbackUrl)
    {
        var nd = BQ(newDir); var td = BQ(targetDir.TrimEnd('\\', '/')); var wd = BQ(workDir); var lp = BQ(logPath); var fb = BQ(fallbackUrl);
        if (nd == null || td == null || wd == null || lp == null || fb == null)
            throw new ArgumentException("a path contains a character a batch file cannot carry safely");
        var sb = new StringBuilder();
        void L(string line) { sb.Append(line).Append("\r\n"); }   // CRLF: cmd reads these lines one at a time

        L("@echo off");
        L("setlocal");
        L("set \"PID=" + pid + "\"");
        L("if not defined GALSATIX_UPDATE_WAIT set \"GALSATIX_UPDATE_WAIT=120\"");
        L("if not defined GALSATIX_UPDATE_START set \"GALSATIX_UPDATE_START=start \"\"\"");
        L("set \"NEW=" + nd + "\"");
        L("set \"TARGET=" + td + "\"");
        L("set \"OLD=" + td + ".old-update\"");
        L("set \"WORK=" + wd + "\"");
        L("set \"EXE=" + WinExeName + "\"");
        L("call :main >> \"" + lp + "\" 2>&1");
        L("(goto) 2>nul & cd /d \"%TEMP%\" & rd /s /q \"%WORK%\" & exit /b %RC%"); // after the log is closed, always
        L(":main");
        L("set \"RC=0\"");
        L("echo === update %DATE% %TIME% pid %PID%");
        // 1. wait for the running app to let go of its files
        L("set /a N=0");
        L(":wait");
        L("set \"ALIVE=\"");
        L("for /f \"tokens=2 delims=,\" %%a in ('tasklist /FI \"PID eq %PID%\" /NH /FO CSV 2^>nul') do if \"%%~a\"==\"%PID%\" set \"ALIVE=1\"");
        L("if not defined ALIVE goto :quit");
        L("set /a N+=1");
        L("if %N% GEQ %GALSATIX_UPDATE_WAIT% goto :stillrunning");
        L("ping -n 2 127.0.0.1 >nul");
        L("goto :wait");
        L(":stillrunning");
        L("set \"WHY=the app did not quit\"");
        L("goto :fail");
        L(":quit");
        L("if not exist \"%NEW%\\%EXE%\" ( set \"WHY=the new app is missing\" & goto :fail )");
        // 2. move the running folder aside
        L("if exist \"%OLD%\" rd /s /q \"%OLD%\"");
        L("set /a M=0");
        L(":aside");
        L("move \"%TARGET%\" \"%OLD%\" >nul 2>&1");
        L("if not exist \"%TARGET%\" goto :placed");
        L("set /a M+=1");
        L("if %M% GEQ 20 ( set \"WHY=cannot move the old app aside\" & goto :fail )");
        L("ping -n 2 127.0.0.1 >nul");
        L("goto :aside");
        // 3. put the new one in its place
        L(":placed");
        L("move \"%NEW%\" \"%TARGET%\" >nul 2>&1");
        L("if not exist \"%TARGET%\\%EXE%\" ( set \"WHY=cannot put the new app in place\" & goto :rollback )");
        // 4. keep what the user owns: logs, saved data, the license
        L("robocopy \"%OLD%\" \"%TARGET%\" /E /XC /XN /XO /R:1 /W:1 /NFL /NDL /NJH /NJS /NP >nul");
        L("if errorlevel 8 ( set \"WHY=could not carry the user's files over\" & goto :rollback )");
        L("");
        // 5. success: start it
        L("echo updated OK");
        L("cd /d \"%TARGET%\"");
        L("call %GALSATIX_UPDATE_START% \"%TARGET%\\%EXE%\"");
        L("goto :eof");
        // failure: put the old folder back, then start something that runs
        L(":rollback");
        L("if exist \"%TARGET%\" rd /s /q \"%TARGET%\"");
        L("if exist \"%OLD%\" move \"%OLD%\" \"%TARGET%\" >nul 2>&1");
        L(":fail");
        L("set \"RC=1\"");
        L("echo FAILED: %WHY%");
        L("if exist \"%OLD%\" if not exist \"%TARGET%\" move \"%OLD%\" \"%TARGET%\" >nul 2>&1");
        L("cd /d \"%TARGET%\" 2>nul");
        L("call %GALSATIX_UPDATE_START% \"%TARGET%\\%EXE%\"");
        L("call %GALSATIX_UPDATE_START% \"" + fb + "\"");  // if the app still cannot start, a page that says where to get it
        L("goto :eof");
        return sb.ToString();
    }

    // How the replacement script is started, detached, so it goes on running
    // after this process exits. The script is chosen by the caller (a fixed name
    // in a directory of ours), but it is still checked so a space in it can never
    // turn into a second command.
    public static ProcessStartInfo WinScriptStartInfo(string script)
    {
        var name = Path.GetFileName(script);
        if (name.IndexOfAny(new[] { ' ', '&', '(', ')', '^', '%', '"', '<', '>', '|', ',', ';', '=' }) >= 0)
            throw new ArgumentException("the script name must be plain");
        return new ProcessStartInfo("cmd.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(script) ?? "",
            // A relative .\ name is never taken from a PATH entry - only a bare
            // name is looked up there.
            Arguments = "/d /c .\\" + name,
        };
    }

    // The folder an unpacked release holds the app in: the unzipped root when the
    // exe is at the top, or the one folder an Explorer-made zip wraps it in.
    // Null when neither fits.
    public static string? FindWinAppDir(string extractedRoot)
    {
        if (File.Exists(Path.Combine(extractedRoot, WinExeName))) return extractedRoot;
        var dirs = Directory.Exists(extractedRoot) ? Directory.GetDirectories(extractedRoot) : Array.Empty<string>();
        return dirs.Length == 1 && File.Exists(Path.Combine(dirs[0], WinExeName)) ? dirs[0] : null;
    }

    // Refuse an app that is not the one this update announced: a different
    // version, not there at all, or something an update has no business carrying.
    public static string? VerifyWinApp(string appDir, string expectedVersion, string signerThumbprint = "")
    {
        if (!Directory.Exists(appDir)) return "the downloaded app is missing";
        if (!File.Exists(Path.Combine(appDir, WinExeName))) return "the downloaded app has no " + WinExeName;
        // release.json in the app folder says which version it is: its "version"
        // is compared as text, so "0.1.651-beta2" never passes for "0.1.651".
        var releaseJson = Path.Combine(appDir, "release.json");
        if (!File.Exists(releaseJson)) return "the downloaded app does not say which version it is";
        string have;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(releaseJson));
            have = doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
        }
        catch { return "the downloaded app's release.json is not readable"; }
        if (have != expectedVersion)
            return "the downloaded app is version '" + have + "', not the announced " + expectedVersion;
        foreach (var f in WinForbidden)
            if (Directory.EnumerateFiles(appDir, f, SearchOption.AllDirectories).Any())
                return "the downloaded app contains '" + f + "', which a release must never carry";
        if (signerThumbprint.Length > 0)
        {
            var ps = Run("powershell.exe", "-NoProfile", "-NonInteractive", "-Command",
                "$s = Get-AuthenticodeSignature -LiteralPath '" + Path.Combine(appDir, WinExeName).Replace("'", "''") + "'; " +
                "if ($s.Status -eq 'Valid') { $s.SignerCertificate.Thumbprint } else { 'INVALID:' + $s.Status }");
            if (ps.code != 0 || !string.Equals(ps.output.Trim(), signerThumbprint, StringComparison.OrdinalIgnoreCase))
                return "the downloaded app is not signed by Galsatix Motor Developments (" + ps.output.Trim() + ")";
        }
        return null;
    }

    // One command, output captured. Arguments go through separately so no path is
    // ever re-parsed, and a hung tool is not waited for forever.
    static (int code, string output) Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(120_000);
        return (p.ExitCode, output);
    }

    // Refuse a bundle that is not the announced version, whose signature does not
    // verify, that is signed by another team, or that macOS does not accept as
    // notarized.
    public static string? VerifyBundle(string app, string expectedVersion, string teamId = ExpectedTeamId)
    {
        if (!Directory.Exists(app)) return "the downloaded app is missing";
        var plist = Path.Combine(app, "Contents", "Info.plist");
        if (!File.Exists(plist)) return "the downloaded app has no Info.plist";
        var ver = Run("/usr/libexec/PlistBuddy", "-c", "Print :CFBundleShortVersionString", plist);
        if (ver.code != 0 || ver.output.Trim() != expectedVersion)
            return "the downloaded app is version '" + ver.output.Trim() + "', not the announced " + expectedVersion;
        if (Run("/usr/bin/codesign", "--verify", "--deep", "--strict", app).code != 0)
            return "the downloaded app's signature is not valid";
        if (!Run("/usr/bin/codesign", "-dvv", app).output.Contains("TeamIdentifier=" + teamId))
            return "the downloaded app is not signed by Galsatix Motor Developments";
        var gate = Run("/usr/sbin/spctl", "-a", "-vv", "-t", "exec", app);
        if (gate.code != 0 || !gate.output.Contains("Notarized Developer ID"))
            return "macOS does not accept the downloaded app as notarized";
        return null;
    }

    // The update server: the license server unless the environment names another.
    static string BaseUrl()
    {
        var env = Environment.GetEnvironmentVariable("GALSATIX_UPDATE_BASE");
        return env != null && env.Length > 0 ? env.TrimEnd('/') : LicenseClient.ServerBase;
    }

    static UpdateManifest? ParseHere(string json)
        => OperatingSystem.IsAndroid() ? ParseAndroidManifest(json) : ParseManifest(json);

    static bool NewerHere(UpdateManifest m)
        => OperatingSystem.IsAndroid() ? IsNewerAndroid(m, AndroidUpdateHooks.InstalledBuild()) : IsNewer(m, AppData.Build);

    static string CurrentVersionText => OperatingSystem.IsAndroid() ? AndroidUpdateHooks.InstalledName() : AppData.VersionText;

    // The user asked about updates from the menu: say what was found, and never
    // swap the app out from under a connection.
    public static async Task<string> ManualCheckAsync(global::Avalonia.Visual owner)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            string json;
            try { json = await http.GetStringAsync(ManifestUrl(BaseUrl(), Plat)); }
            catch { AppLogService.Instance.PostError("⚠ Could not reach the update server."); return "Server unreachable"; }
            var m = ParseHere(json);
            if (m == null) return "No release information";
            if (!NewerHere(m)) { AppLogService.Instance.PostGood("✓ You have the latest version (" + CurrentVersionText + ")."); return "Up to date ✓"; }
            if (ConnectionService.Instance.IsConnected)
            {
                AppLogService.Instance.Post("Version " + m.Version + " is available. Disconnect from the ECU first, then check again.");
                return "Disconnect first";
            }
            await CheckOnceAsync(owner, false);
            return "Check for updates";
        }
        catch (Exception ex)
        {
            AppLogService.Instance.PostError("⚠ Update check failed: " + ex.Message);
            return "Check failed";
        }
    }

    public static void StartBackgroundCheck(global::Avalonia.Visual owner)
    {
        if (!Applicable || Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(8));          // not while the app is still opening
            // Up to forty tries, five minutes apart, while an update has to wait
            // for the connection to close.
            for (int attempt = 0; attempt < 40; attempt++)
            {
                try
                {
                    // Forcing the offer is a test switch only.
                    if (await CheckOnceAsync(owner, Environment.GetEnvironmentVariable("GALSATIX_UPDATE_FORCE") == "1")) break; // true: nothing more to do
                }
                catch (Exception ex)
                {
                    AppLogService.Instance.Post("Update check failed: " + ex.Message);
                    break;
                }
                await Task.Delay(TimeSpan.FromMinutes(5));
            }
        });
    }

    // True when there is nothing more to do; false only when an update has to
    // wait for the connection to close, so the background loop tries again later.
    public static async Task<bool> CheckOnceAsync(global::Avalonia.Visual owner, bool forced)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        string json;
        try { json = await http.GetStringAsync(ManifestUrl(BaseUrl(), Plat)); }
        catch { return true; }                                   // no network: nothing to report, and nothing lost

        var m = ParseHere(json);
        if (m == null)
        {
            AppLogService.Instance.Post("Update check: the server's release information was not understood; ignoring it.");
            return true;
        }
        if (!forced && !NewerHere(m)) return true;
        if (!IsVersionSupportedHere(m)) return true;
        if (ConnectionService.Instance.IsConnected) return false;   // never while a tune might be in flight

        bool android = OperatingSystem.IsAndroid();
        var install = await Dispatcher.UIThread.InvokeAsync(() =>
            ConfirmDialogView.ShowAsync(owner, "Update available",
                "Version " + m.Version + " is available (you have " + CurrentVersionText + ").\n\n" +
                (android
                    ? "It downloads (" + (m.Size / (1024 * 1024)) + " MB) and is checked against " +
                      "its published checksum and the app's own signature. Android then asks " +
                      "you to confirm the install.\n\nDownload now?"
                    : "It downloads (" + (m.Size / (1024 * 1024)) + " MB), is checked" +
                      (OperatingSystem.IsWindows() ? " against its published checksum" : " against the Galsatix Motor Developments signature") +
                      ", then the app restarts.\n\nInstall now?"),
                android ? "Download and install" : "Install and restart", "Later"));
        if (!install) return true;

        await InstallAsync(m, http);
        return true;
    }

    // Refuses a release that needs a newer major OS version than this one.
    // Android releases are not checked here.
    static bool IsVersionSupportedHere(UpdateManifest m)
    {
        if (OperatingSystem.IsAndroid()) return true;
        if (string.IsNullOrEmpty(m.MinOs)) return true;
        if (Version.TryParse(m.MinOs, out var min) && Environment.OSVersion.Version < min
            && Environment.OSVersion.Version.Major < min.Major) // only the major line can be "newer"
            return false;
        return true;
    }

    // Download the announced build and check it completely, before anything is
    // replaced. Nothing is unpacked until the size and checksum have matched.
    public static async Task<string> DownloadAndVerifyAsync(UpdateManifest m, string baseUrl, string work, Action<string>? say = null)
    {
        Directory.CreateDirectory(work);
        var zip = Path.Combine(work, m.File);
        using (var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
        using (var resp = await dl.GetAsync(FileUrl(baseUrl, Plat, m.File), HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(zip);
            await src.CopyToAsync(dst);
        }
        var size = new FileInfo(zip).Length;
        if (size != m.Size) throw new InvalidDataException("the download is " + size + " bytes, expected " + m.Size);
        if (!Sha256Matches(zip, m.Sha256))
            throw new InvalidDataException("the download's checksum does not match the published one");

        say?.Invoke("Checking the downloaded update…");
        var unz = Path.Combine(work, "unz");
        if (OperatingSystem.IsWindows())
        {
            await Task.Run(() =>
            {
                try { System.IO.Compression.ZipFile.ExtractToDirectory(zip, unz); }
                catch (Exception ex) when (ex is InvalidDataException or IOException)
                { throw new InvalidDataException("could not unpack the download"); }
            });
            var wapp = FindWinAppDir(unz) ?? throw new InvalidDataException("the download contains no app");
            var wbad = await Task.Run(() => VerifyWinApp(wapp, m.Version));
            if (wbad != null) throw new InvalidDataException(wbad);
            return wapp;
        }
        var (uc, _) = await Task.Run(() => Run("/usr/bin/ditto", "-x", "-k", zip, unz));
        if (uc != 0) throw new InvalidDataException("could not unpack the download");
        var app = Directory.Exists(unz) ? Directory.GetDirectories(unz, "*.app").FirstOrDefault() : null;
        if (app == null) throw new InvalidDataException("the download contains no app");
        var bad = await Task.Run(() => VerifyBundle(app, m.Version, ExpectedTeamId));
        if (bad != null) throw new InvalidDataException(bad);
        return app;
    }

    // Windows update: the release zip holds the RELEASE FOLDER (GalsatixLogger.exe
    // and the native files), so the rule is still "never leave the user without a
    // program": the new folder is verified first, the old one is moved aside, the
    // new one put in place, the user's own files carried over, and a replacement
    // script starts the app. Any failure puts the old folder back and says where
    // the new version can be had.
    // InstallWindowsAsync: every outcome is logged here, none fails silently. On
    // success the script runs on after this process exits, so success is reported
    // as "restarting to install" before exit.
    static async Task InstallWindowsAsync(UpdateManifest m)
    {
        var log = AppLogService.Instance;
        var dir = WinInstallDirOf(AppContext.BaseDirectory);
        var manual = BaseUrl() + "/download";
        if (dir == null) { log.PostError("⚠ Cannot update: the app is not running from an installed folder."); return; }
        if (!CanReplaceWinDir(dir))
        {
            log.PostError("⚠ Cannot update in place: the app is in a folder that cannot be changed (" +
                Path.GetDirectoryName(dir) + "), for example Program Files. Move it to a folder you can write to, " +
                "or download the new version by hand: " + manual);
            return;
        }

        // The work folder sits beside the install, so moving between the two
        // stays on one volume and is a rename rather than a copy.
        var work = Path.Combine(Path.GetDirectoryName(dir)!, ".galsatix-update-" + Guid.NewGuid().ToString("N")[..8]);
        var ds = DownloadStatusService.Instance;
        try
        {
            log.Post("⇣ Downloading version " + m.Version + " (" + (m.Size / (1024 * 1024)) + " MB)…");
            ds.Begin("Galsatix Toolbox " + m.Version);
            string newApp;
            try { newApp = await DownloadAndVerifyAsync(m, BaseUrl(), work, s => log.Post(s)); }
            finally { ds.End("Galsatix Toolbox " + m.Version); }

            var script = Path.Combine(work, "install.cmd");
            var upLog = Path.Combine(Path.GetTempPath(), "GalsatixToolboxUpdate.log");
            File.WriteAllText(script, BuildWinInstallScript(Environment.ProcessId, newApp, dir, work, upLog, manual),
                new UTF8Encoding(false));

            log.PostGood("✓ Update verified. Restarting to install version " + m.Version + "…");
            Process.Start(WinScriptStartInfo(script));
            await Task.Delay(800);   // let the line and the dialog settle before going away
            Dispatcher.UIThread.Post(() =>
            {
                if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt)
                    lt.Shutdown(0);
                else Environment.Exit(0);
            });
            // Only reached if shutdown cannot be posted; the script is already doing the work.
            await Task.Delay(4000);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            log.PostError("⚠ The update was NOT installed: " + ex.Message +
                ". The app is unchanged. You can download the new version by hand: " + manual);
            try { Directory.Delete(work, true); } catch { }
        }
    }

    // What a release must never carry.
    static readonly string[] WinForbidden = { "galsatixtoolbox.dev", "bridetia.dev", "galsatixtoolbox.lic",
        "mg1cs002_sa2_script.bin", "mg1cs002_flash_aes_key.bin", "mg1_fbl_patch_regions.bin", "frf_aes_keys.bin",
        "al552_sa2_script.bin", "al552_family_key.bin", "cp44_sa2_script.bin", "edc17_cp45_obd_patch.bin",
        "med171_fbl_patch_regions.bin", "cp44_fbl_patch_regions.bin" };

    // Android update: download the APK to the cache, check its size, its SHA-256,
    // its package name, version code and who signed it, then hand it to the
    // system installer. Android's own dialog asks the user to confirm.
    static async Task InstallAndroidAsync(UpdateManifest m)
    {
        var log = AppLogService.Instance;
        var manual = BaseUrl() + "/download";
        var dir = Path.Combine(AndroidUpdateHooks.CacheDir(), "updates");
        var ds = DownloadStatusService.Instance;
        try
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            Directory.CreateDirectory(dir);
            var apk = Path.Combine(dir, m.File);
            log.Post("⇣ Downloading version " + m.Version + " (" + (m.Size / (1024 * 1024)) + " MB)…");
            MirrorProgress("update: downloading " + m.File);
            ds.Begin("Galsatix Toolbox " + m.Version);
            try
            {
                using (var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
                using (var resp = await dl.GetAsync(FileUrl(BaseUrl(), "android", m.File), HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    await using var src = await resp.Content.ReadAsStreamAsync();
                    await using var dst = File.Create(apk);
                    await src.CopyToAsync(dst);
                }
            }
            finally { ds.End("Galsatix Toolbox " + m.Version); }
            MirrorProgress("update: downloaded, checking size and checksum");

            var size = new FileInfo(apk).Length;
            if (size != m.Size) throw new InvalidDataException("the download is " + size + " bytes, expected " + m.Size);
            if (!Sha256Matches(apk, m.Sha256))
                throw new InvalidDataException("the download's checksum does not match the published one");

            // Package, version code and signer are checked by the Android side.
            var why = AndroidUpdateHooks.VerifyApk(apk, m);
            if (why != null) throw new InvalidDataException(why);

            MirrorProgress("update: verified OK, handing to the system installer");
            log.PostGood("✓ Update verified. Android will now ask you to install version " + m.Version + ".");

            // InstallApk hands the file to the system installer; what it returns
            // is said to the user.
            var note = AndroidUpdateHooks.InstallApk(apk);
            if (!string.IsNullOrEmpty(note)) { log.Post(note); MirrorProgress("update: " + note); }  // it says itself what happens next
        }
        catch (Exception ex)
        {
            MirrorProgress("update: NOT installed: " + ex.Message);
            log.PostError("⚠ The update was NOT installed: " + ex.Message +
                ". The app is unchanged. You can download the new version by hand: " + manual);
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    static async Task InstallAsync(UpdateManifest m, HttpClient http)
    {
        if (OperatingSystem.IsAndroid()) { await InstallAndroidAsync(m); return; }
        if (OperatingSystem.IsWindows()) { await InstallWindowsAsync(m); return; }
        var log = AppLogService.Instance;
        var bundle = BundleOf(AppContext.BaseDirectory);
        if (bundle == null) { log.PostError("⚠ Cannot update: the app is not running from an application bundle."); return; }
        var manual = BaseUrl() + "/download";

        if (!CanReplace(bundle))
        {
            log.PostError("⚠ Cannot update in place: the app is in a folder that cannot be changed (" +
                Path.GetDirectoryName(bundle) + "). Move it to Applications, or download the new version by hand: " + manual);
            return;
        }

        var work = Path.Combine(Path.GetTempPath(), "GalsatixToolboxUpdate-" + Guid.NewGuid().ToString("N")[..8]);
        var ds = DownloadStatusService.Instance;
        try
        {
            log.Post("⇣ Downloading version " + m.Version + " (" + (m.Size / (1024 * 1024)) + " MB)…");
            ds.Begin("Galsatix Toolbox " + m.Version);
            string newBundle;
            try { newBundle = await DownloadAndVerifyAsync(m, BaseUrl(), work, s => log.Post(s)); }
            finally { ds.End("Galsatix Toolbox " + m.Version); }

            var script = Path.Combine(work, "install.sh");
            var upLog = Path.Combine(Path.GetTempPath(), "GalsatixToolboxUpdate.log");
            File.WriteAllText(script, BuildInstallScript(Environment.ProcessId, newBundle, bundle, work, upLog, manual),
                new UTF8Encoding(false));
            log.PostGood("✓ Update verified. Restarting to install version " + m.Version + "…");
            var psi = new ProcessStartInfo("/bin/bash") { UseShellExecute = false };
            psi.ArgumentList.Add("-c"); psi.ArgumentList.Add("nohup /bin/bash " + Q(script) + " >/dev/null 2>&1 &");
            Process.Start(psi)?.WaitForExit(3000);
            await Task.Delay(800);   // let the line and the dialog settle before going away
            Dispatcher.UIThread.Post(() =>
            {
                if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt)
                    lt.Shutdown(0);
                else Environment.Exit(0);
            });
            // Only reached if shutdown cannot be posted; the script is already doing the work.
            await Task.Delay(4000);
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            log.PostError("⚠ The update was NOT installed: " + ex.Message +
                ". The app is unchanged. You can download the new version by hand: " + manual);
            try { Directory.Delete(work, true); } catch { }
        }
    }

    // Progress lines passed on to the Android side when it listens; nothing otherwise.
    internal static void MirrorProgress(string t)
    {
        try
        {
            AndroidUpdateHooks.Mirror?.Invoke(t);
        }
        catch { }
    }
}
