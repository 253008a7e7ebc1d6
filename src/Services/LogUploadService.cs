/*
 * Three upload paths (the in-app activity log, a report's text and a recorded CSV) each show a
 * consent dialog first. Each then gzips and seals the bytes on a worker thread, passes them to
 * LicenseClient.UploadLog and posts the outcome to AppLogService. The static _busy flag is shared
 * by all three: it is checked on entry, set only after the user agrees, and cleared in finally.
 * FindVin supplies the VIN that is shown in the dialog and sent with the upload. For the activity
 * log, BuildPlain adds a header and drops the oldest lines past MaxRawBytes, and BuildSealed then
 * compresses and seals the result; exceptions raised after consent are caught and posted as
 * errors.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using J2534RamLogger.Avalonia.Views;
using Avalonia;
using Avalonia.Media;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Sends the log, a report or a recording to support, gzipped and
/// sealed on this device first.</summary>
public static class LogUploadService
{
    /// <summary>
    /// While any upload is between consent and its finally block, calls to all three upload methods
    /// return at once with no message.
    /// </summary>
    static bool _busy;

    /// <summary>The last VIN found in the log; lines that mention the gateway are skipped.</summary>
    public static string FindVin(IEnumerable<string> lines)
    {
        // Empty means no VIN was found, and callers test Length > 0 to show a fallback text
        // instead.
        var vin = "";
        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line) || line.IndexOf("gateway", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            var m = VinRx.Match(line);
            // A later match overwrites an earlier one, so the last VIN in the log wins; group 1
            // holds the 17 characters, which are upper-cased here.
            if (m.Success) vin = m.Groups[1].Value.ToUpperInvariant();
        }
        return vin;
    }

    /// <summary>The log as a readable header + the lines, newest kept if oversized.</summary>
    public static byte[] BuildPlain(IEnumerable<string> lines, string screen,
        string make, string vin, string version, string os, DateTime nowUtc)
    {
        var sb = new StringBuilder();
        sb.Append("Brightline Toolbox support log").Append('\n')
          .Append("app ").Append(version).Append("  |  ").Append(os)
          .Append("  |  make ").Append(make).Append("  |  screen ").Append(screen).Append('\n')
          .Append("VIN ").Append(vin.Length > 0 ? vin : "(none in the log)")
          .Append("  |  uploaded ").Append(nowUtc.ToString("yyyy-MM-dd HH:mm:ss")).Append(" UTC").Append('\n')
          .Append(new string('=', 60)).Append('\n');
        // An array or list is used as it is; any other sequence is copied once so it can be
        // indexed from the end.
        var all = lines as IList<string> ?? lines.ToList();
        // Keep the newest lines up to MaxRawBytes; only an oversized log is
        // trimmed — oldest lines first.
        long bytes = 0; int start = all.Count;
        // Walks from the newest line back, counting each line's characters plus one for its
        // newline. With 100-character lines each line costs 101, so 247,524 lines fit (24,999,924)
        // and the next one would pass 25,000,000.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            bytes += (all[i]?.Length ?? 0) + 1;
            // Stopping at the first overflow keeps the kept range contiguous. If the newest line
            // alone exceeds the cap, start stays at Count and no lines are written.
            if (bytes > MaxRawBytes) break;
            start = i;
        }
        // start equals the number of dropped lines, because indices 0 to start-1 are left out; an
        // empty log gives start = 0 and no note.
        if (start > 0) sb.Append("(").Append(start).Append(" older lines left out to keep the upload small)").Append('\n');
        for (int i = start; i < all.Count; i++) sb.Append(all[i]).Append('\n');
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// BuildPlain compares this with summed line lengths plus newlines; the header is outside this
    /// budget.
    /// </summary>
    public const int MaxRawBytes = 25_000_000;

    /// <summary>Gzip at the smallest compression size.</summary>
    public static byte[] Gzip(byte[] plain)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the GZipStream is disposed. The inner block must close
        // first so the gzip trailer is flushed before ToArray.
        using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(plain, 0, plain.Length);
        return ms.ToArray();
    }

    public static byte[] BuildSealed(IEnumerable<string> lines, string screen,
        string make, string vin, string version, string os, DateTime nowUtc,
        string publicKeyPem = null!)
    {
        var gz = Gzip(BuildPlain(lines, screen, make, vin, version, os, nowUtc));
        // A null key, which is the default, uses LogCrypt.Seal's one-argument overload; a given
        // PEM is passed through.
        return publicKeyPem == null ? LogCrypt.Seal(gz) : LogCrypt.Seal(gz, publicKeyPem);
    }

    /// <summary>The clear consent dialog — nothing is sent before the tech agrees,
    /// and they see exactly what is included.</summary>
    public static string Confirmation(int lineCount, string vin, string version)
        => "Send this activity log to Brightline Tuning Co. support?\n\n"
         + "What is sent:\n"
         + "  • the log (" + lineCount.ToString("N0") + " lines)\n"
         + "  • your licence key and the email address it is registered to\n"
         + "  • the app version (" + version + ")\n"
         + "  • the car's VIN (" + (vin.Length > 0 ? vin : "none found in this log") + ")\n\n"
         + "The log is encrypted on this device before it is sent. Only Brightline Tuning Co. can read it.";

    /// <summary>Encrypt + send the log. Confirms first, never throws into the UI.</summary>
    public static async System.Threading.Tasks.Task UploadAsync(global::Avalonia.Visual owner, string screen)
    {
        if (_busy) return;
        var log = AppLogService.Instance;
        // One snapshot of the lines feeds the VIN search, the count shown in the dialog and the
        // sealed payload, so what the user agrees to matches what is sent.
        var lines = log.AllLines();
        var vin = FindVin(lines);
        if (lines.Length == 0) { log.Post("⚠ Nothing to upload yet: the log is empty."); return; }
        var yes = await ConfirmDialogView.ShowAsync(owner, "Upload log to server",
            Confirmation(lines.Length, vin, AppData.VersionText), "Upload", "Cancel");
        if (!yes) return;
        // The flag is set only after consent, so a cancelled dialog never leaves it set.
        _busy = true;
        try
        {
            log.Post("⇡ Uploading the log to the server…");
            var os = global::System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            // All three paths cut the OS description to 40 characters before sending it.
            if (os.Length > 40) os = os.Substring(0, 40);
            // Gzip + seal off the UI thread — on an oversized log this is real work.
            var sealed_ = await System.Threading.Tasks.Task.Run(() => BuildSealed(
                lines, screen, AppPlatform.Chosen ? AppPlatform.Label : "", vin, AppData.VersionText, os,
                DateTime.UtcNow));
            // The network call also runs on the thread pool, and its result is read for Ok, Ref
            // and Error.
            var r = await System.Threading.Tasks.Task.Run(() => LicenseClient.UploadLog(
                sealed_, AppData.VersionText, vin, AppPlatform.Chosen ? AppPlatform.Label : "", screen, os));
            if (r.Ok) log.PostGood("✓ Log sent to support. Reference " + r.Ref + " (quote this if you contact us).");
            else log.PostError("⚠ Could not upload the log: " + r.Error);
        }
        catch (Exception e) { log.PostError("⚠ Could not upload the log: " + e.Message); }
        finally { _busy = false; }
    }

    /// <summary>Upload a report's text, gzipped and sealed. Confirms first.</summary>
    public static async System.Threading.Tasks.Task UploadReportAsync(global::Avalonia.Visual owner,
        string text, string vin, string screen, string kind, string fileName, string what)
    {
        var log = AppLogService.Instance;
        if (_busy) return;
        var yes = await ConfirmDialogView.ShowAsync(owner, "Upload " + what + " to server",
            "Send this " + what + " to Brightline Tuning Co. support?\n\n"
            + "Vehicle VIN: " + (vin.Length > 0 ? vin : "not found") + "\n"
            + "Also sent: your licence key, the email it is registered to, software version "
            + AppData.VersionText + ".\n\n"
            + "It is compressed and encrypted on this device before it is sent. "
            + "Only Brightline Tuning Co. can read it.",
            "Upload", "Cancel");
        if (!yes) return;
        _busy = true;
        try
        {
            log.Post("⇡ Uploading the " + what + " to the server…");
            var os = global::System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            if (os.Length > 40) os = os.Substring(0, 40);
            var make = AppPlatform.Chosen ? AppPlatform.Label : "";
            // Report text is gzipped and sealed as it is, with no header or line trimming, and
            // always with LogCrypt.Seal's default key.
            var sealed_ = await System.Threading.Tasks.Task.Run(
                () => LogCrypt.Seal(Gzip(System.Text.Encoding.UTF8.GetBytes(text))));
            // Unlike the log upload, this call passes an empty seventh argument plus kind and
            // fileName.
            var r = await System.Threading.Tasks.Task.Run(() => LicenseClient.UploadLog(
                sealed_, AppData.VersionText, vin, make, screen, os, "", kind, fileName));
            // Capitalises the first letter of what for the message. An empty what makes what[0]
            // throw, and the catch turns that into an error post.
            if (r.Ok) log.PostGood("✓ " + char.ToUpper(what[0]) + what.Substring(1)
                + " sent to support. Reference " + r.Ref + " (quote this if you contact us).");
            else log.PostError("⚠ Could not upload the " + what + ": " + r.Error);
        }
        catch (Exception e) { log.PostError("⚠ Could not upload the " + what + ": " + e.Message); }
        finally { _busy = false; }
    }

    /// <summary>The largest recording accepted for upload.</summary>
    public const long MaxCsvBytes = 120_000_000;

    /// <summary>
    /// Size is shown in whole KB by integer division: 1,500 bytes shows 1 KB, and anything under
    /// 1,024 shows 0 KB.
    /// </summary>
    public static string CsvConfirmation(string path, long bytes, string vin, string version)
        => "Send this recorded log to Brightline Tuning Co. support?\n\n"
         + "File: " + Path.GetFileName(path) + " (" + (bytes / 1024) + " KB)\n"
         + "Vehicle VIN: " + (vin.Length > 0 ? vin : "not found in this session") + "\n"
         + "Also sent: your licence key, the email it is registered to, software version " + version + ".\n\n"
         + "The file is compressed and encrypted on this device before it is sent. "
         + "Only Brightline Tuning Co. can read it.";

    /// <summary>Upload a recorded CSV log, gzipped and sealed. Confirms first.</summary>
    public static async System.Threading.Tasks.Task UploadCsvAsync(global::Avalonia.Visual owner,
        string path, string screen)
    {
        var log = AppLogService.Instance;
        if (_busy) return;
        // The file checks run before the dialog and before _busy is set, so a rejected file never
        // reaches the user or blocks other uploads.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) { log.PostError("⚠ Nothing to upload: record a log first."); return; }
        long bytes = new FileInfo(path).Length;
        if (bytes == 0) { log.PostError("⚠ The recording is empty, nothing to upload."); return; }
        // The cap is in bytes but the message is in MiB by integer division, so 130,000,000 bytes
        // reports 123 MB.
        if (bytes > MaxCsvBytes) { log.PostError("⚠ The recording is too large to upload (" + (bytes / 1048576) + " MB)."); return; }
        // The VIN comes from the app's activity log, not from the recording itself.
        var vin = FindVin(log.AllLines());
        var yes = await ConfirmDialogView.ShowAsync(owner, "Upload recording to server",
            CsvConfirmation(path, bytes, vin, AppData.VersionText), "Upload", "Cancel");
        if (!yes) return;
        _busy = true;
        try
        {
            log.Post("⇡ Uploading " + Path.GetFileName(path) + " to the server…");
            var os = global::System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            if (os.Length > 40) os = os.Substring(0, 40);
            var make = AppPlatform.Chosen ? AppPlatform.Label : "";
            // The whole file is read into memory; the entry check against MaxCsvBytes bounds that
            // to 120,000,000 bytes.
            var sealed_ = await System.Threading.Tasks.Task.Run(() => LogCrypt.Seal(Gzip(File.ReadAllBytes(path))));
            var r = await System.Threading.Tasks.Task.Run(() => LicenseClient.UploadLog(
                sealed_, AppData.VersionText, vin, make, screen, os, "", "csv", Path.GetFileName(path)));
            if (r.Ok) log.PostGood("✓ Recording sent to support. Reference " + r.Ref + " (quote this if you contact us).");
            else log.PostError("⚠ Could not upload the recording: " + r.Error);
        }
        catch (Exception e) { log.PostError("⚠ Could not upload the recording: " + e.Message); }
        finally { _busy = false; }
    }

    // A 17-char VIN after a "vin" label or "Found vehicle:"; gateway lines
    // are skipped in FindVin.
    static readonly Regex VinRx = new(@"(?:\bvin\b\s*[:=]?\s*|Found vehicle:\s*)([A-HJ-NPR-Z0-9]{17})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
