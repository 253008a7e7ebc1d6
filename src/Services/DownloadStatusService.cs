/*
 * Tracks overlapping downloads and prefetch passes, and decides when the shell's busy bar appears
 * and disappears. Begin, End and the prefetch calls can come from any thread, and each one routes
 * its change through the injected post action, so the count, the name list and the timer handles
 * are only touched there. Every change ends in Evaluate. While work is wanted it arms a one-shot
 * show timer, and once work stops it arms a hide timer, cancelling the other one each time. Detail
 * and Counter are the texts the bar displays.
 */
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// App-wide "is something downloading?" indicator. Any component that pulls a file from the
/// internet calls <see cref="Begin"/>/<see cref="End"/> around the download and the shell shows a
/// busy bar naming what is being fetched.
///
/// Refcounted so overlapping downloads don't blink the bar, delayed so a download that lands in
/// milliseconds never flashes a bar in at all, and timed so a download that DOES show stays up
/// long enough to be read. The clock and the scheduler are injected so the timing is testable
/// without real sleeps or real downloads.
/// </summary>
public sealed class DownloadStatusService : ObservableObject
{
    /// <summary>Time a download must run before we say anything; under this it never shows.</summary>
    public const int ShowDelayMs = 250;

    /// <summary>How long to keep the bar after the last download ends.</summary>
    public const int HideDelayMs = 400;

    /// <summary>Once shown, don't bob on and off for back-to-back downloads.</summary>
    public const int MinVisibleMs = 800;

    /// <summary>
    /// Process-wide instance wired to the Avalonia UI dispatcher and the UTC clock; tests build
    /// their own through the public constructor.
    /// </summary>
    public static DownloadStatusService Instance { get; } = new();

    bool _isVisible;
    public bool IsVisible { get => _isVisible; private set => SetProperty(ref _isVisible, value); }

    string _detail = "";

    /// <summary>What is being downloaded right now, plain words. Empty between downloads.</summary>
    public string Detail { get => _detail; private set => SetProperty(ref _detail, value); }

    string _counter = "";

    /// <summary>
    /// "File 3 of 17" for the prefetch, so the user can tell a stalled bar from one still working.
    /// Empty while nothing is being prefetched.
    /// </summary>
    public string Counter { get => _counter; private set { if (SetProperty(ref _counter, value)) OnPropertyChanged(nameof(HasCounter)); } }

    public bool HasCounter => _counter.Length > 0;

    readonly System.Action<System.Action> _post;
    /// <summary>
    /// Takes a delay in milliseconds and a callback, and returns an action that cancels that
    /// pending callback.
    /// </summary>
    readonly System.Func<int, System.Action, System.Action> _schedule;
    readonly System.Func<System.DateTime> _now;
    /// <summary>
    /// Holds one entry per Begin, so two downloads of the same name need two Ends before the name
    /// disappears.
    /// </summary>
    readonly List<string> _names = new();
    int _active;
    bool _prefetch;
    bool _prefetchSawDownload; // a pack really IS being fetched (not all already cached)

    /// <summary>
    /// Each is non-null while its timer is pending, which lets Evaluate avoid arming the same timer
    /// twice.
    /// </summary>
    System.Action? _cancelShow, _cancelHide;
    System.DateTime _shownAt;

    DownloadStatusService() : this(
        a => Dispatcher.UIThread.Post(a),
        DispatcherSchedule,
        () => System.DateTime.UtcNow)
    {
    }

    public DownloadStatusService(
        System.Action<System.Action> post,
        System.Func<int, System.Action, System.Action> schedule,
        System.Func<System.DateTime> now)
    {
        _post = post;
        _schedule = schedule;
        _now = now;
    }

    /// <summary>
    /// A one-shot timer: the tick stops it before running the callback, and the returned action
    /// stops it early to cancel.
    /// </summary>
    static System.Action DispatcherSchedule(int ms, System.Action act)
    {
        var t = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); act(); };
        t.Start();
        return () => t.Stop();
    }

    /// <summary>Convenience pair for call sites that already wrap their own try/finally.</summary>
    public void Notify(string name, bool downloading)
    {
        if (downloading) Begin(name); else End(name);
    }

    public void Begin(string name)
    {
        _post(() =>
        {
            _active++;
            // A null name is stored as empty, so End(null) still finds and removes it.
            _names.Add(name ?? "");
            if (_prefetch) _prefetchSawDownload = true;
            RefreshDetail();
            Evaluate();
        });
    }

    public void End(string name)
    {
        _post(() =>
        {
            // The count never drops below zero, so an unmatched End cannot push it negative.
            if (_active > 0) _active--;
            // List.Remove takes the first matching entry and does nothing when the name is absent.
            _names.Remove(name ?? "");
            RefreshDetail();
            Evaluate();
        });
    }

    /// <summary>A prefetch pass reporting file <paramref name="index"/> of <paramref name="total"/>.</summary>
    public void PrefetchProgress(string name, int index, int total)
    {
        _post(() =>
        {
            // The first progress report of a pass clears the flag, so a pass whose files were all
            // cached never shows the bar.
            if (!_prefetch) { _prefetch = true; _prefetchSawDownload = false; }
            Counter = $"File {index} of {total}";
            Evaluate();
        });
    }

    public void PrefetchFinished()
    {
        _post(() =>
        {
            _prefetch = false;
            _prefetchSawDownload = false;
            Counter = "";
            Evaluate();
        });
    }

    /// <summary>
    /// A prefetch keeps the bar wanted only after a real Begin happened during that pass. The flag
    /// stays set until PrefetchFinished, so the bar does not drop out between files.
    /// </summary>
    bool Wanted => _active > 0 || (_prefetch && _prefetchSawDownload);

    void RefreshDetail()
    {
        // Shows the newest name plus a count of the others, e.g. three active names give "Newest
        // (+2 more)". With no names left the last text is kept, so a bar still up during the hide
        // delay keeps naming what it fetched until the hide callback clears it.
        Detail = _names.Count == 0
            ? (Detail.Length > 0 ? Detail : "")
            : _names.Count == 1
                ? FriendlyName(_names[0])
                : FriendlyName(_names[^1]) + $"  (+{_names.Count - 1} more)";
    }

    void Evaluate()
    {
        if (Wanted)
        {
            _cancelHide?.Invoke(); _cancelHide = null;
            // The show callback re-checks Wanted, so a download that ends within ShowDelayMs is
            // either cancelled or ignored and never displayed.
            if (!IsVisible && _cancelShow is null)
            {
                _cancelShow = _schedule(ShowDelayMs, () =>
                {
                    _cancelShow = null;
                    if (Wanted && !IsVisible) { _shownAt = _now(); IsVisible = true; }
                });
            }
        }
        else
        {
            _cancelShow?.Invoke(); _cancelShow = null;
            if (IsVisible && _cancelHide is null)
            {
                var shown = (int)(_now() - _shownAt).TotalMilliseconds;
                // Waits at least HideDelayMs, and longer if the bar has not yet been up for
                // MinVisibleMs. Shown 300 ms ago gives max(400, 500) = 500; shown 1000 ms ago
                // gives max(400, -200) = 400.
                var wait = System.Math.Max(HideDelayMs, MinVisibleMs - shown);
                _cancelHide = _schedule(wait, () =>
                {
                    _cancelHide = null;
                    // Re-checked because a Begin may have arrived since the timer was armed.
                    if (!Wanted) { IsVisible = false; Detail = ""; }
                });
            }
        }
    }

    /// <summary>
    /// "flash/Taycan_2026__25939623.csv.gz" → "Taycan 2026 - 25939623".
    /// The known extension is dropped, underscores become spaces, and the part after "__" is
    /// appended after a dash.
    /// </summary>
    public static string FriendlyName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var file = System.IO.Path.GetFileName(name);
        var ext = "";
        // Checked in order and the first match wins, so ".csv.gz" and ".pack.gz" are stripped
        // whole before ".gz" can match.
        foreach (var e in new[] { ".pack.gz", ".csv.gz", ".csv", ".txt", ".frf", ".gz", ".bin", ".enc" })
        {
            if (file.EndsWith(e, System.StringComparison.OrdinalIgnoreCase))
            {
                ext = e;
                file = file[..^e.Length];
                break;
            }
        }

        var pack = "";
        var sep = file.IndexOf("__", System.StringComparison.Ordinal);
        // Requiring sep > 0 means a leading "__" is not a separator. For "Taycan_2026__25939623",
        // sep is 11, which gives stem "Taycan_2026" and pack "25939623".
        if (sep > 0)
        {
            pack = file[(sep + 2)..].Replace('_', ' ').Trim();
            file = file[..sep];
        }

        // Dots left after the extension is stripped also become spaces; only the first letter is
        // upper-cased and the rest keeps its case.
        var stem = file.Replace('_', ' ').Replace('.', ' ').Trim();
        if (ext.Equals(".frf", System.StringComparison.OrdinalIgnoreCase)) stem = "Flash container " + stem;
        if (stem.Length > 0) stem = char.ToUpperInvariant(stem[0]) + stem[1..];
        return pack.Length > 0 ? $"{stem} - {pack}" : stem;
    }
}
