/*
 * Publishes a small snapshot of live readings to the platform's Live Activity, throttled so the
 * device is asked for as few updates as possible. Features register as owners through Set with a
 * function that builds a snapshot, and the most recently registered owner's source is the one
 * polled. When the owner list fills, Begin sends a Start and runs a UI-thread timer. Its Tick
 * sends an Update only when the rounded text changes or a refresh is due. The last owner leaving
 * triggers End, which sends a final End. Each snapshot also feeds every gauge's reading into a
 * per-variable history that becomes its sparkline, and ReportRate logs how often updates are sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using J2534RamLogger.Core;
using Avalonia.Threading;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Sends the Live Activity snapshots.
///
/// A snapshot is only sent when something on it has changed, or when a refresh is overdue,
/// so the number of updates asked of the device stays low.
/// </summary>
public static class LiveActivityFeed
{
    /// <summary>Number of channels shown on the Live Activity.</summary>
    public const int MaxChannels = 4;
    /// <summary>Hard floor between two sends.</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>Re-send the same numbers at least this often.</summary>
    public static readonly TimeSpan FreshEvery = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Guards only the owner list. The timer and last-sent fields are used from Set, Tick and End,
    /// which all run on the UI thread.
    /// </summary>
    private static readonly object _lk = new();
    private static readonly List<(string Owner, Func<PlatformLauncher.LiveActivitySnapshot> Source)> _owners = new();
    private static DispatcherTimer _timer;
    /// <summary>
    /// Null means nothing has been sent yet, so the next Tick always finds a difference.
    /// </summary>
    private static string _lastKey;
    private static DateTime _lastSentUtc;
    private static PlatformLauncher.LiveActivitySnapshot _lastSnap;

    // --- sparkline support: a rolling sample history per gauge, turned into 0..100 for the device ---

    /// <summary>Number of samples kept per gauge.</summary>
    public const int HistLen = 120;
    /// <summary>
    /// N counts the valid samples, grows up to HistLen and then stays there. Buf runs oldest to
    /// newest from index 0.
    /// </summary>
    private sealed class Hist { public int N; public readonly double[] Buf = new double[HistLen]; }

    /// <summary>Per-gauge history, KEYED BY the Variable object. This is what makes re-pointing a
    /// slot clear its trace: a new gauge is a new object, so it finds no history and starts its
    /// line fresh.</summary>
    private static System.Runtime.CompilerServices.ConditionalWeakTable<Variable, Hist> _hist = new();

    /// <summary>Also reset by Begin(): histories left over from an earlier logging session would
    /// draw a line that falls off the start of the trace.</summary>
    private static void ResetHistory() => _hist = new System.Runtime.CompilerServices.ConditionalWeakTable<Variable, Hist>();

    /// <summary>Append the value just read (one poll = one sample) and return the history
    /// normalised 0..100. Empty until there are at least two samples - the widget then falls
    /// back to its static bar.</summary>
    private static int[] SparkFor(Variable v)
    {
        // Every call appends a sample. A NaN or infinite reading is not stored, but the existing
        // history is still returned.
        var h = _hist.GetOrCreateValue(v);
        double val = v.Cur;
        if (!double.IsNaN(val) && !double.IsInfinity(val))
        {
            // Once full, the buffer shifts left by one and the newest value takes the last slot.
            // This keeps the order oldest to newest at the cost of copying 119 values per sample.
            if (h.N < HistLen) h.Buf[h.N++] = val;
            else { Array.Copy(h.Buf, 1, h.Buf, 0, HistLen - 1); h.Buf[HistLen - 1] = val; }
        }
        if (h.N < 2) return Array.Empty<int>();                          // 1 sample = zero range = a flat line; send the static bar instead
        // Example: samples 10, 20, 15 give lo 10, hi 20 and range 10, so the output is 0, 100, 50.
        // A flat history, with a range of 1e-12 or less, gives 50 everywhere, a line at mid
        // height.
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < h.N; i++) { if (h.Buf[i] < lo) lo = h.Buf[i]; if (h.Buf[i] > hi) hi = h.Buf[i]; }
        double rng = hi - lo;
        var o = new int[h.N];
        for (int i = 0; i < h.N; i++)
            o[i] = rng <= 1e-12 ? 50 : (int)Math.Round((h.Buf[i] - lo) / rng * 100.0);
        return o;
    }

    /// <summary>Is the feed currently published by anything?</summary>
    public static bool Active
    {
        get { lock (_lk) return _owners.Count > 0; }
    }

    /// <summary>Build one snapshot from the first four dash rows. Pure, no UI.</summary>
    public static PlatformLauncher.LiveActivitySnapshot Snapshot(
        IEnumerable<Variable> dashRows, bool isRecording, int rows, string status)
    {
        // MaxChannels rows are taken, and null name, value or unit become
        // empty strings. Each channel's spark is built here, so building a snapshot also records a
        // sample.
        var channels = dashRows.Take(MaxChannels)
            .Select(v => new PlatformLauncher.LiveActivityChannel(
                v.Name ?? "", v.Value ?? "", v.Unit ?? "", SparkFor(v), false))
            .ToArray();
        return new PlatformLauncher.LiveActivitySnapshot(isRecording, rows, status ?? "", channels);
    }

    /// <summary>Start (first owner), refresh (same owner), or end (last owner gone) the feed.</summary>
    public static void Set(string owner, bool running, Func<PlatformLauncher.LiveActivitySnapshot> source)
    {
        // Returns before the owner list is touched, so Active stays false where there is no Live
        // Activity support.
        if (PlatformLauncher.LiveActivityOverride == null) return;      // only on iOS

        // A thread-affine Avalonia control must be polled ON the UI thread, and the end must run
        // there too so it cannot interleave a poll still in flight. Hop rather than throw, and
        // never let a UI error reach the calling code, which may run off the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-enters later on the UI thread with the same arguments, so the change is not
            // applied when this call returns.
            Dispatcher.UIThread.Post(() => Set(owner, running, source));
            return;
        }
        try
        {
            bool start = false, stop = false;
            lock (_lk)
            {
                _owners.RemoveAll(o => o.Owner == owner);       // ensure one entry, and bring it to the top
                if (running)
                {
                    _owners.Add((owner, source));
                    // True whenever this owner is the only one after the call, including a repeat
                    // call from a sole owner, so such a repeat runs Begin again. Another owner
                    // joining only changes which source Take polls.
                    start = _owners.Count == 1;
                }
                else
                {
                    // Stops only if the list is now empty and a feed had been started. Removing an
                    // owner while others remain does nothing.
                    stop = _owners.Count == 0 && _timer != null;
                }
            }
            // The departing owner's source goes to End, so the last numbers sent come from the
            // feature that just stopped.
            if (running && start) Begin();
            else if (!running && stop) End(source);
        }
        catch { }
    }

    private static void Begin()
    {
        // The last-sent state and the history are cleared before the first Take, so any sparkline
        // built during it starts from an empty history.
        _lastKey = null;
        _lastSnap = null;
        _sentSinceReport = 0;
        _lastReportUtc = default;
        ResetHistory();
        var first = Take();
        // If the source throws or returns null, no Start is sent here. The timer still runs, and
        // the first Tick that gets a snapshot sends the Start.
        if (first != null)
        {
            _lastSentUtc = DateTime.UtcNow;
            _lastKey = Key(first);
            _lastSnap = first;
            PlatformLauncher.LiveActivity(PlatformLauncher.LiveActivityOp.Start, first);
        }

        // Any earlier timer is stopped before it is replaced, so a repeated Begin never leaves two
        // timers ticking.
        _timer?.Stop();
        _timer = new DispatcherTimer { Interval = MinInterval };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    /// <summary>
    /// Send only when the numbers changed, or when a refresh is overdue.
    ///
    /// The comparison is on the same rounded strings the device draws, so sub-unit noise is not
    /// mistaken for a change and answered with a send.
    /// </summary>
    private static void Tick()
    {
        try
        {
            if (!Active) return;
            var snap = Take();
            if (snap == null) return;
            // The send-time floor is 0.7 × 500 ms = 350 ms, so a tick landing 400 ms after the
            // last send may still send.
            var now = DateTime.UtcNow;
            // Re-check the floor at send time, not only at the timer: a late Tick can land just
            // inside the floor of the previous send.
            if (now - _lastSentUtc < MinInterval * 0.7) return;
            var key = Key(snap);
            // Example: unchanged text 10 s after the last send is skipped, and at 15 s it is
            // re-sent as a refresh.
            if (key == _lastKey && now - _lastSentUtc < FreshEvery) return;
            bool started = _lastSnap != null;
            _lastKey = key;
            _lastSentUtc = now;
            _lastSnap = snap;
            PlatformLauncher.LiveActivity(started ? PlatformLauncher.LiveActivityOp.Update : PlatformLauncher.LiveActivityOp.Start, snap);
            // Only Update sends are counted, not the Start.
            if (started) ReportRate(now);
        }
        catch { }
    }

    // Running count of update sends, reported as a rate so the log shows how many updates are
    // being asked of the device.
    private static int _sentSinceReport;
    private static DateTime _lastReportUtc;

    private static void ReportRate(DateTime now)
    {
        // A default reference time marks the first send after Begin, which opens the 30-second
        // window. Example: 40 sends over 31 s are logged as 40 updates in 31 s, then the count
        // restarts.
        if (_lastReportUtc == default) _lastReportUtc = now;
        _sentSinceReport++;
        var el = now - _lastReportUtc;
        if (el < TimeSpan.FromSeconds(30)) return;
        AppLogService.Instance.Post(
            "  Live Activity: asked iOS for " + _sentSinceReport + " updates in " + el.TotalSeconds.ToString("F0")
            + " s (interval " + MinInterval.TotalSeconds.ToString("0.0#") + " s, window " + HistLen
            + " samples).");
        _sentSinceReport = 0;
        _lastReportUtc = now;
    }

    /// <summary>
    /// Hand the given owner's snapshot once more, then end, so the last numbers reach the device.
    /// </summary>
    private static void End(Func<PlatformLauncher.LiveActivitySnapshot> lastSource)
    {
        // The timer stops at once, so no Update can follow. The End itself is deferred to a later
        // dispatcher turn.
        _timer?.Stop();
        _timer = null;
        // Re-check on the UI thread: a Start for a new session may have posted while this end was
        // queued, and ending must then do nothing.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (Active) return;                 // a new owner started before this ran
                PlatformLauncher.LiveActivitySnapshot snap = null;
                // If the source throws, the last snapshot sent is used instead. If nothing was
                // ever sent, no End goes out.
                try { snap = lastSource(); } catch { }
                snap ??= _lastSnap;
                if (snap != null)
                    PlatformLauncher.LiveActivity(PlatformLauncher.LiveActivityOp.End, snap);
                // Cleared so a later Begin cannot compare against or fall back to this session's
                // snapshot.
                _lastKey = null;
                _lastSnap = null;
            }
            catch { }
        });
    }

    /// <summary>
    /// The newest owner's source is read under the lock and called outside it, so a slow source
    /// does not hold up Set.
    /// </summary>
    private static PlatformLauncher.LiveActivitySnapshot Take()
    {
        Func<PlatformLauncher.LiveActivitySnapshot> src;
        lock (_lk) { src = _owners.Count > 0 ? _owners[^1].Source : null; }
        if (src == null) return null;
        try { return src(); }
        // A frame may be rebinding right now; the next tick will get the finished tree.
        catch { return null; }
    }

    /// <summary>What the device will actually draw (rounded) - what a send is judged on.</summary>
    private static string Key(PlatformLauncher.LiveActivitySnapshot s)
    {
        var sb = new StringBuilder();
        // Example: a recording snapshot with 120 rows gives a key starting "R|120|", then the
        // status, then one "|Name=ValueUnit" part per channel.
        sb.Append(s.IsRecording ? 'R' : '-').Append('|').Append(s.Rows).Append('|').Append(s.Status);
        foreach (var c in s.Channels) sb.Append('|').Append(c.Name).Append('=').Append(c.Value).Append(c.Unit);
        // NOT the spark: it always ends at this sample, so keying on it would make a changed value
        // count as a changed snapshot twice over. It still rides along in every send that happens.
        return sb.ToString();
    }
}
