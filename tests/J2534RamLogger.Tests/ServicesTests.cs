using System.Buffers.Binary;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Tests;

/// <summary>Software update, support upload, the sealed session log and the crash log.</summary>
public class ServicesTests
{
    sealed class Recording(string path) : IRecordingSource { public string LastRecordingPath => path; }

    /// <summary>Checks the header SealedLogWriter states and returns the record lengths, which must fill the file.</summary>
    static List<int> Records(byte[] b)
    {
        Assert.Equal("ULOG"u8.ToArray(), b[..4]);
        Assert.Equal(SealedLogWriter.Version, b[4]);
        Assert.Equal(384, BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(5)));   // RSA-3072 OAEP
        var lens = new List<int>();
        for (int at = 7 + 384; at < b.Length; at += 12 + 4 + lens[^1] + 16)
            lens.Add(BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(at + 12)));
        Assert.Equal(b.Length, 7 + 384 + lens.Sum(n => 12 + 4 + n + 16));
        return lens;
    }

    static void Press(Window win, Button b) { b.Focus(); win.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None); }

    static async Task Consent(Window win)
    {
        await Env.Until(() => win.OwnedWindows.Count > 0);
        var dlg = (ConfirmDialogWindow)win.OwnedWindows[0];
        dlg.OkButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task UpdateOffersOnlyANewerBuildAndRefusesAWrongChecksum()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var server = Env.StartVendor(dir);
        var win = new Window();
        win.Show();
        string Release(string v, int build, string sha)
        {
            var json = $$"""{"version":"{{v}}","build":{{build}},"file":"app.zip","size":4,"sha256":"{{sha}}"}""";
            File.WriteAllText(Path.Combine(dir, "latest.json"), json);
            return json;
        }

        // What the check answered, and the offer its dialog made (closed with "Later").
        async Task<(string, string?)> Check()
        {
            var t = UpdateService.ManualCheckAsync(win);
            await Env.Until(() => t.IsCompleted || win.OwnedWindows.Count > 0);
            var dlg = win.OwnedWindows.OfType<ConfirmDialogWindow>().FirstOrDefault();
            dlg?.Close();
            return (await t, dlg?.MessageText.Text);
        }

        Release("0.1.651", 1651, new string('a', 64));
        Assert.Equal(("Up to date ✓", null), await Check());
        var json = Release("0.1.652", 1652, Convert.ToHexString(SHA256.HashData("good"u8)));
        ConnectionService.Instance.IsConnected = true;
        Assert.Equal(("Disconnect first", null), await Check());
        ConnectionService.Instance.IsConnected = false;
        var (said, offer) = await Check();
        Assert.Equal("Check for updates", said);
        Assert.StartsWith("Version 0.1.652 is available (you have 0.1.651)", offer);
        win.Close();

        Directory.CreateDirectory(Path.Combine(dir, "mac"));
        File.WriteAllText(Path.Combine(dir, "mac", "app.zip"), "evil");
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateService.DownloadAndVerifyAsync(UpdateService.ParseManifest(json)!, server.BaseUrl, Path.Combine(dir, "work")));
        Assert.Equal("the download's checksum does not match the published one", ex.Message);
    }

    [AvaloniaFact]
    public async Task LogUploadSendsTheSealedLogAndShowsTheReference()
    {
        using var server = Env.StartVendor();
        var log = AppLogService.Instance;
        log.Post("Found vehicle: WBA0000000T123456");
        var btn = new UploadLogButton { Screen = "Toolbox" };
        var win = new Window { Content = btn };
        win.Show();
        Press(win, btn);
        await Consent(win);
        await Env.Until(() => log.Log[0].Text.Contains("Reference"));

        var up = Assert.Single(server.Uploads);
        Assert.Equal(("log", "Toolbox"), (up.Kind, up.Screen));
        Assert.Single(Records(up.Data));
        Assert.EndsWith("✓ Log sent to support. Reference " + up.Ref + " (quote this if you contact us).", log.Log[0].Text);
        win.Close();
    }

    [AvaloniaFact]
    public async Task RecordingUploadKeepsTheCapAndSendsTheGzippedFile()
    {
        using var server = Env.StartVendor();
        var csv = Path.GetTempFileName();
        using (var f = File.Create(csv)) f.SetLength(LogUploadService.MaxCsvBytes + 1);
        var btn = new UploadRecordingButton { DataContext = new Recording(csv) };
        var win = new Window { Content = btn };
        win.Show();
        Press(win, btn);
        Assert.EndsWith("⚠ The recording is too large to upload (114 MB).", AppLogService.Instance.Log[0].Text);
        Assert.Empty(win.OwnedWindows);

        File.WriteAllText(csv, string.Concat(Enumerable.Repeat("t,rpm\n0.1,800\n", 500)));
        Press(win, btn);
        await Consent(win);
        await Env.Until(() => AppLogService.Instance.Log[0].Text.Contains("Recording sent"));   // the upload has ended
        var up = Assert.Single(server.Uploads);
        Assert.Equal(("csv", "(unknown screen)"), (up.Kind, up.Screen));
        Assert.Equal([LogUploadService.Gzip(File.ReadAllBytes(csv)).Length], Records(up.Data));
        win.Close();
    }

    [AvaloniaFact]
    public void SessionLogIsSealedAndFiftyAreKept()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        for (int i = 0; i < 52; i++) File.WriteAllBytes(Path.Combine(dir, $"avalonia_session_20000101_0000{i:D2}.ulog"), []);
        var was = AppLogService.LogDirectoryOverride;
        AppLogService.LogDirectoryOverride = dir;
        AppLogService.Instance.ResetFileForTests();
        AppLogService.Instance.Post("VIN WBA0000000T123456 read");
        AppLogService.Instance.ResetFileForTests();
        AppLogService.LogDirectoryOverride = was;

        var files = Directory.GetFiles(dir, "*.ulog").Order().ToArray();
        Assert.Equal(50, files.Length);
        var b = File.ReadAllBytes(files[^1]);
        Assert.DoesNotContain("WBA0000000T123456", Encoding.Latin1.GetString(b));
        var header = "# 0.1.651 session log -- 2000-01-01 00:00:00".Length;
        Assert.Equal([header, "00:00:00.000  VIN WBA0000000T123456 read".Length], Records(b).Take(2));
    }

    [Fact]
    public void CrashLogRotatesAndFoldsRepeats()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "crash.log");
        File.WriteAllBytes(path, new byte[CrashLogService.MaxBytes + 1]);
        var t = new DateTime(2026, 1, 1, 12, 0, 0);
        CrashLogService.LogDirectoryOverride = dir;
        CrashLogService.Now = () => t;
        CrashLogService.ResetForTests();
        var boom = new InvalidOperationException("boom");
        for (int i = 0; i < 3; i++, t = t.AddMinutes(1)) CrashLogService.LogCrash(boom, "Test");
        CrashLogService.LogCrash(new TimeoutException(), "Test");
        CrashLogService.Now = () => DateTime.Now;
        CrashLogService.LogDirectoryOverride = null;

        Assert.Equal(CrashLogService.MaxBytes + 1, new FileInfo(path + ".old").Length);
        var text = File.ReadAllText(path);
        Assert.Single(text.Split("boom")[1..]);
        Assert.Contains("2026-01-01 12:03:00  (the previous error repeated 2 more times)", text);
        Assert.Contains("System.TimeoutException", text);
    }

    [AvaloniaFact]
    public async Task RefusedRecheckIsNotReportedAsRevalidated()
    {
        var notices = LicenceNoticeService.Instance;
        var minutes = typeof(LicenceNoticeService).GetField("_watchMinutes", BindingFlags.NonPublic | BindingFlags.Instance)!;
        minutes.SetValue(notices, 0);   // the re-check is due at once
        notices.Show(new LicenseResult { Allowed = true });
        notices.Watch(new LicenseResult { Allowed = true, Offline = true });
        var watch = typeof(LicenceNoticeService).GetField("_watch", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await Env.Until(() => watch.GetValue(notices) == null);   // the refused re-check ended the watch
        minutes.SetValue(notices, 10);
        Assert.Null(watch.GetValue(notices));
        Assert.DoesNotContain(AppLogService.Instance.AllLines(), l => l.Contains("re-validated"));
    }
}
