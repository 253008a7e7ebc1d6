/*
 * Keeps one process-wide session log. Every posted line gets a timestamp, goes into a bounded
 * in-memory buffer and is appended to one session file. Unless the line is file-only or hidden by
 * Verbose, it is also inserted at the top of the UI collection on the UI thread. Post marks lines
 * good or bad by keyword search, while the other Post methods set the marking or verbosity
 * directly. The session file is opened on the first write: plain text when PlainTextAllowed is
 * true, otherwise a sealed .ulog, after which older sealed logs are pruned. Toggling Verbose
 * rebuilds the UI list from the buffer, so nothing already logged is lost.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Session log buffer (verbose filter, good/bad marking) plus
/// file output. Without an active license the on-disk log is written
/// sealed (.ulog via SealedLogWriter).</summary>
public sealed partial class AppLogService : ObservableObject
{
    /// <summary>
    /// The private constructor makes this the only instance, so every caller shares one buffer, one
    /// UI list and one session file.
    /// </summary>
    public static AppLogService Instance { get; } = new();

    private AppLogService() { }

    /// <summary>Lines shown in the UI, newest first.</summary>
    public ObservableCollection<LogEntry> Log { get; } = new();

    /// <summary>
    /// Changing this runs OnVerboseChanged, which logs the change and refilters the whole UI list
    /// from the buffer.
    /// </summary>
    [ObservableProperty] private bool _verbose;
    /// <summary>
    /// Holds the raw text, without the timestamp, of the latest line that passed the headline gate;
    /// it is set only on the UI thread inside Add.
    /// </summary>
    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private bool _headlineIsGood;
    [ObservableProperty] private bool _headlineIsBad;
    /// <summary>(raw line with timestamp, isVerbose, isGood, isBad,
    /// fileOnly). fileOnly = session record only, never shown in the UI.</summary>
    private readonly List<(string Raw, bool Verbose, bool Good, bool Bad, bool FileOnly)> _all = new();

    // plain-text session log while the license is good, else sealed
    // .ulog (see WriteToFile).
    /// <summary>Override the directory session logs are written to.
    /// Process-wide. Default = the platform log folder.</summary>
    public static string? LogDirectoryOverride;

    /// <summary>Override the plain-text gate: null follows
    /// LicenseClient.DevBypassActive; true/false forces a tier.</summary>
    public static bool? PlainTextAllowedOverride;

    /// <summary>Override the built-in public key used for sealed logs.
    /// Process-wide. Null in any real run. See
    /// <see cref="ResetFileForTests"/>.</summary>
    public static string? PublicKeyPemOverride;

    /// <summary>
    /// This is the key handed to SealedLogWriter whenever PublicKeyPemOverride is null.
    /// </summary>
    internal const string SealedLogPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA0imH7fsI9IOGQ/i/6IkG\ngUJRwvm0QGqN+4/5jh24KKt+K3pD8VX/CGldtIYkE3zTCJjCZpkum0XNXtdcyn68\nXYmxftJMivLacyOMiMCwtyun8ngzsjinzxtoahvNgKmhxY82P+2MslEaJd1EDp5Y\nSrbfCx8EhZdZfgg27KYSWe9Ur24OZAEPx96g5ziy35Hi1DrKNKFKGMTB4DtRvAyB\nDwOwH/qYeGZWJasZqGhyiB8fkc5WDuygy4yzs51/9nMhK4j5Fgs8QMzw0rZ1tnNw\ntKZe2jv81I64eA/hwwtmCG9aUC+zIHIHpSY6xwj68EnQTY8HTp5XHmAGyqEnY0zT\ngBaycqjf6gwU5pJkkQ0x4+5h70TvikZCwJZcYRGavMIKqQNlXqlfEaraey7GR9Jc\nNv1D7iH0KN9rJqBPdOS8wh3xOS1XXGgQlJVZ4b8QiAAUVva5UzTOAOPManVOKSrc\n409uANFFrY0k9jh6YBpTh3ukx1P9ornR8Kb50PSqOWiNAgMBAAE=\n-----END PUBLIC KEY-----\n";

    // ---- format / write ----
    private void Add(string rawLine, bool isVerbose, bool isGood, bool isBad, bool fileOnly = false)
    {
        // Null or empty lines are dropped completely: they are not buffered, not written to the
        // file and not shown.
        if (string.IsNullOrEmpty(rawLine)) return;

        // Routine activity is demoted to verbose: still written to the
        // file, hidden from the UI unless Verbose is on.
        if (!isVerbose && !fileOnly && ActivityQuiet.IsQuiet(rawLine))
            isVerbose = true;

        // Timestamp recorded when the line is logged.
        string line;
        // A line logged at 12:03:07.045 is stored as "12:03:07.045  " followed by the raw text; if
        // formatting throws, the raw text is stored alone.
        try { line = DateTime.Now.ToString("HH:mm:ss.fff") + "  " + rawLine; }
        catch { line = rawLine; }

        // Add can run on any thread; RebuildDisplay and AllLines take the same lock to copy the
        // buffer.
        lock (_all)
        {
            // The buffer keeps verbose and file-only lines as well, so that turning Verbose on
            // later can reveal the verbose ones.
            _all.Add((line, isVerbose, isGood, isBad, fileOnly));
            // Bounded buffer for RebuildDisplay: past 100K lines the
            // oldest 10K are evicted at once.
            if (_all.Count > 100000) _all.RemoveRange(0, 10000);
        }

        // The write happens before any filtering, so the file receives verbose and file-only lines
        // too; it runs under its own _fileLk, outside the buffer lock.
        WriteToFile(line); // the file always gets verbose lines

        // fileOnly is the session record alone
        if (fileOnly) return;
        // Verbose is read at post time; a line hidden here appears only when RebuildDisplay runs
        // after Verbose is turned on.
        if (isVerbose && !Verbose) return; // hidden by the Verbose setting

        var entry = new LogEntry(line, isGood, isBad);
        // only non-verbose, non-indented lines become the headline
        var headline = !isVerbose && IsHeadline(rawLine);
        // Log and the headline properties are bound to the UI, so this runs directly on the UI
        // thread and is posted to it from any other thread.
        void Apply()
        {
            Log.Insert(0, entry);
            if (headline)
            {
                // The headline shows rawLine, not the timestamped line placed in the list.
                Headline = rawLine;
                HeadlineIsGood = isGood;
                HeadlineIsBad = isBad;
            }
        }
        if (Dispatcher.UIThread.CheckAccess()) Apply();
        else Dispatcher.UIThread.Post(Apply);
    }

    /// <summary>Headline gate: not indented (' ' or tab) and not a block
    /// member (→/← prefix)</summary>
    private static bool IsHeadline(string raw) =>
        !raw.StartsWith(' ') && !raw.StartsWith('\t') && !raw.StartsWith('→') && !raw.StartsWith('←');

    // Rebuilds the UI list from the buffer, newest first, filtered by Verbose
    private void RebuildDisplay()
    {
        (string Raw, bool V, bool G, bool B, bool F)[] snapshot;
        // The buffer is copied under the lock so the UI-thread loop works on a fixed array and
        // never holds the lock while it fills the list.
        lock (_all) snapshot = _all.ToArray();

        void Apply()
        {
            Log.Clear();
            // Walking the snapshot from its end gives the same newest-first order that Add
            // produces with Insert(0, ...).
            for (int i = snapshot.Length - 1; i >= 0; i--) // newest first
            {
                var e = snapshot[i];
                if (e.F) continue; // file-only record, never the UI
                if (e.V && !Verbose) continue;
                Log.Add(new LogEntry(e.Raw, e.G, e.B));
            }
        }
        if (Dispatcher.UIThread.CheckAccess()) Apply();
        else Dispatcher.UIThread.Post(Apply);
    }

    /// <summary>Every buffered line, oldest first.</summary>
    public string[] AllLines()
    {
        // Returns the timestamped text, including verbose and file-only lines, but only as far
        // back as buffer eviction has left.
        lock (_all) return _all.Select(e => e.Raw).ToArray();
    }

    /// <summary>
    /// Post adds the status line to the buffer before RebuildDisplay copies it, so the rebuilt list
    /// includes that line.
    /// </summary>
    partial void OnVerboseChanged(bool value)
    {
        Post("Verbose comms trace " + (value ? "ON" : "OFF"));
        RebuildDisplay();
    }

    // ---------------- classification ----------------
    private static readonly string[] BadWords =
        { "failed", "fail", "error", "✕", "denied", "timeout", "no response", "does not match",
          "not connected", "nrc", "refused", "can't", "cannot", "couldn't", "brick", "invalid" };
    /// <summary>
    /// GoodWords are checked only after no BadWords entry has matched, so a line that contains
    /// words from both lists is marked bad.
    /// </summary>
    private static readonly string[] GoodWords =
        { "connected: connected", "granted", "confirmed", "succeeded", "recovered", "✔", "saved to" };

    /// <summary>
    /// The search is a case-insensitive substring match. For example, "Security access GRANTED"
    /// contains "granted" and is marked good, "Key denied, then granted" contains "denied" and is
    /// marked bad, and a line with no listed word is left unmarked.
    /// </summary>
    private static (bool good, bool bad) ClassifyHeuristic(string line)
    {
        string l = line.ToLowerInvariant();
        foreach (var w in BadWords) if (l.Contains(w)) return (false, true);
        foreach (var w in GoodWords) if (l.Contains(w)) return (true, false);
        return (false, false);
    }

    /// <summary>
    /// Post is the only path that runs the keyword classifier; the other Post methods set the
    /// marking themselves.
    /// </summary>
    public void Post(string line)
    {
        var (g, b) = ClassifyHeuristic(line);
        Add(line, false, g, b);
    }
    public void PostGood(string line) => Add(line, false, true, false);
    public void PostError(string line) => Add(line, false, false, true);
    /// <summary>Posts a line with an explicit good/bad marking</summary>
    public void PostMarked(string line, bool good, bool bad) => Add(line, false, good, bad);
    /// <summary>
    /// Verbose lines are never marked, so their colour never depends on their wording.
    /// </summary>
    public void PostVerbose(string line) => Add(line, true, false, false);
    /// <summary>archive-only record: file only, never the UI</summary>
    public void PostArchive(string line) => Add(line, true, false, false, fileOnly: true);

    // ---------------- file ----------------
    private StreamWriter? _file;       // plain .log (good license)
    /// <summary>
    /// At most one of _file and _sealed is non-null; WriteToFile picks _file when both could apply.
    /// </summary>
    private SealedLogWriter? _sealed;  // sealed .ulog (no license)
    /// <summary>
    /// This is set before the open attempt, so a failed open is not retried on every line; the
    /// session stays without a file until ResetFileForTests clears the flag.
    /// </summary>
    private bool _fileTried;            // one open attempt per session

    /// <summary>Whether the session log may be written as plain text:
    /// the override if set, else LicenseClient.DevBypassActive.</summary>
    public static bool PlainTextAllowed =>
        PlainTextAllowedOverride ?? LicenseClient.DevBypassActive;

    /// <summary>Closes the log file and clears the writers, so the next
    /// write opens a fresh file (e.g. after changing
    /// <see cref="LogDirectoryOverride"/> or the license gate). Test seam
    /// only.</summary>
    public void ResetFileForTests()
    {
        // Takes the same lock as WriteToFile, so a reset cannot interleave with a write in
        // progress.
        lock (_fileLk)
        {
            try { _file?.Dispose(); } catch { }
            try { _sealed?.Dispose(); } catch { }
            _file = null;
            _sealed = null;
            _fileTried = false;
        }
    }

    /// <summary>Session-log directory, overridable for tests.</summary>
    private static string LogDirectory =>
        LogDirectoryOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "J2534RamLogger", "logs");

    /// <summary>
    /// Kept separate from the _all lock, so slow file I/O never blocks buffering or a UI rebuild.
    /// </summary>
    private readonly object _fileLk = new();
    private void WriteToFile(string line)
    {
        lock (_fileLk)
        {
            // The file is opened on the first line logged; the header is written before that line.
            if (!_fileTried)
            {
                _fileTried = true;
                try
                {
                    string dir = LogDirectory;
                    Directory.CreateDirectory(dir);
                    // The file name carries a stamp to the second. The plain writer opens with
                    // append:true, so a name reused in the same second gets appended to; CreateNew
                    // for the sealed file throws in that case, and the outer catch leaves the
                    // session without a file.
                    string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string header = "# " + AppData.VersionText + " session log -- "
                        + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    if (PlainTextAllowed)
                    {
                        // AutoFlush pushes every line to disk as soon as it is written.
                        _file = new StreamWriter(Path.Combine(dir, "avalonia_session_" + ts + ".log"),
                            append: true, System.Text.Encoding.UTF8) { AutoFlush = true };
                        _file.WriteLine(header);
                    }
                    else
                    {
                        // no valid license: a sealed session log (.ulog)
                        string path = Path.Combine(dir, "avalonia_session_" + ts + ".ulog");
                        // FileShare.Read lets other processes read the file while it is being
                        // written.
                        var fs = new FileStream(path,
                            FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                        // If creating the writer or appending the header fails, the stream is
                        // closed and the partial file is deleted before rethrowing, so no unusable
                        // .ulog remains.
                        try { _sealed = new SealedLogWriter(fs, PublicKeyPemOverride ?? SealedLogPublicKeyPem); _sealed.Append(header); }
                        catch
                        {
                            fs.Dispose();
                            try { File.Delete(path); } catch { }
                            throw;
                        }
                        // Pruning runs only after the new sealed log is open, so the new file
                        // counts among the ones kept.
                        PruneSealedLogs(dir);
                    }
                }
                catch { _file = null; _sealed = null; } // no file isn't fatal
            }
            try
            {
                // Write errors are swallowed, so logging never throws into the caller of Post.
                if (_file != null) _file.WriteLine(line);
                else _sealed?.Append(line);
            }
            catch { }
        }
    }

    /// <summary>Number of sealed session logs kept; older ones are
    /// deleted, best-effort.</summary>
    public const int KeepSealedLogs = 50;
    /// <summary>
    /// Names share the avalonia_session_yyyyMMdd_HHmmss pattern, so an ordinal descending sort
    /// lists the newest first. Everything after the first KeepSealedLogs is deleted; with 53 files,
    /// the 3 oldest go.
    /// </summary>
    private static void PruneSealedLogs(string dir)
    {
        try
        {
            foreach (var f in new DirectoryInfo(dir).GetFiles("avalonia_session_*.ulog")
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .Skip(KeepSealedLogs))
                try { f.Delete(); } catch { }
        }
        catch { }
    }

    /// <summary>Routes the LogPatchClient trace through this log.
    /// <c>level</c> is the trace severity: 6 and above → archive-only
    /// (file-only), 4 and above → verbose, anything else → the user log.</summary>
    public void WireTraceSources()
    {
        // Assigning OnTrace replaces any earlier handler, so wiring twice does not log each trace
        // twice; lines below level 4 go through Post and get keyword marking.
        LogPatchClient.OnTrace = (msg, level) =>
        {
            if (level >= 6) PostArchive(msg);
            else if (level >= 4) PostVerbose(msg);
            else Post(msg);
        };
    }
}
