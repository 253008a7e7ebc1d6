/*
 * Appends unhandled and unobserved-task exceptions to a single crash.log once Install has hooked
 * both runtime events. LogCrash builds a key for each exception from its source, its type, the top
 * three stack frames and the inner type. If the key matches the last one within RepeatWindow, it
 * only bumps a counter, and the next distinct entry first records how many repeats were dropped.
 * All this state sits behind one lock, and any failure inside is swallowed. Once the file passes
 * MaxBytes, it is moved aside to crash.log.old.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Catches unexpected exceptions and writes them to a log file a human can attach to a bug
/// report, so there is exactly one log to send.
///
/// Repeats of the same error inside the window are counted rather than re-written, so one
/// stuck bus does not bury every other warning in the file.
/// </summary>
public static class CrashLogService
{
    public const long MaxBytes = 2_000_000L;
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(2);

    /// <summary>When set, writes here instead of the platform log folder — so the crash
    /// screen's copy action can be tested without touching the user's real log.</summary>
    public static string? LogDirectoryOverride;

    // Kept separate from the logger (the diagnostic log) because it has to work when that one
    // has just thrown — it is not guaranteed to be safe to write from inside an exception.
    public static void Install()
    {
        // ExceptionObject is typed object, so anything that is not an Exception is logged as null
        // and keyed as the source plus "|null".
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash(e.ExceptionObject as Exception, "AppDomain");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash(e.Exception, "UnobservedTask");
            // Called only after LogCrash, so the exception is written before it is marked
            // observed.
            e.SetObserved();
        };
    }

    private static string KeyOf(Exception? ex, string source)
    {
        if (ex is null)
            return source + "|null";
        var trace = ex.StackTrace ?? "";
        // Only the first three non-empty trace lines go into the key, so the same fault reached
        // through different outer callers still counts as a repeat.
        var firstFrames = string.Join("\n", trace.Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(3));
        // For an AggregateException, the first wrapped exception's type stands in for
        // InnerException, because task failures arrive wrapped.
        var inner = ex is AggregateException agg && agg.InnerExceptions.Count > 0 ? agg.InnerExceptions[0] : ex.InnerException;
        return source + "|" + ex.GetType().FullName + "|" + firstFrames + "|" + (inner?.GetType().FullName ?? "");
    }

    public static void LogCrash(Exception? ex, string source)
    {
        try
        {
            lock (_lock)
            {
                var now = Now();
                var key = KeyOf(ex, source);
                // The window slides: a repeat also moves _lastAt forward, so an error that recurs
                // every minute stays suppressed for as long as it keeps recurring, given a
                // two-minute RepeatWindow.
                if (key == _lastKey && now - _lastAt < RepeatWindow)
                {
                    _suppressed++;
                    _lastAt = now;
                    return;
                }

                var baseDir = OperatingSystem.IsIOS()
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dir = LogDirectoryOverride ?? Path.Combine(baseDir, "GalsatixLogger");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "crash.log");
                var w = new StringBuilder();
                // For example, three suppressed repeats write "(the previous error repeated 3 more
                // times)" just ahead of the new entry.
                if (_suppressed > 0)
                    w.Append($"{now:yyyy-MM-dd HH:mm:ss}  (the previous error repeated {_suppressed} more time{(_suppressed == 1 ? "" : "s")})")
                        .Append(Environment.NewLine);
                w.Append($"{now:yyyy-MM-dd HH:mm:ss}  [{source}]").Append(Environment.NewLine)
                 .Append(ex).Append(Environment.NewLine)
                 .Append(new string('-', 60)).Append(Environment.NewLine);

                // Rotate rather than append unbounded: a crash log left to grow for a year is
                // its own kind of bug report.
                try
                {
                    var info = new FileInfo(path);
                    // Only one old generation survives, because overwrite replaces any earlier
                    // crash.log.old.
                    if (info.Exists && info.Length > MaxBytes)
                        File.Move(path, path + ".old", overwrite: true);
                }
                catch
                {
                }

                File.AppendAllText(path, w.ToString());
                // Key, time and counter change only after a successful append, so a failed write
                // leaves the previous repeat state in place.
                _lastKey = key;
                _lastAt = now;
                _suppressed = 0;
            }
        }
        catch
        {
            // No-op by design: the last-resort logger must never throw.
        }
    }

    /// <summary>
    /// A replaceable clock, so the repeat-window behaviour can be driven with fixed times.
    /// </summary>
    public static Func<DateTime> Now = () => DateTime.Now;

    private static readonly object _lock = new object();
    private static string _lastKey = "";
    private static DateTime _lastAt;
    private static int _suppressed;

    public static void ResetForTests()
    {
        lock (_lock)
        {
            _lastKey = "";
            _suppressed = 0;
        }
    }
}
