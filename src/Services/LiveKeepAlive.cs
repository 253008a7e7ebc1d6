/*
 * Holds the platform keep-alive on while at least one named owner needs it, and logs a heartbeat
 * showing whether work really kept running. Set records each owner in a set under a lock. The
 * first owner in triggers Begin, which zeroes the counters, asks the platform to keep running and
 * starts a thread-pool timer. The last owner out triggers End, which disposes the timer and
 * releases the request. In between, the session loop bumps lock-free counters through
 * NoteIteration and NoteFrame, and each Beat swaps them to zero and logs them with the app state
 * and any late-heartbeat gap.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Keeps the app running on iOS while a logging session or a flash is in progress, and writes
/// a heartbeat to the log so a stalled session can be diagnosed from the log file alone.
/// </summary>
public static class LiveKeepAlive
{
    /// <summary>
    /// Heartbeat interval.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// 1.5 × 30 s = 45 s. A heartbeat arriving more than 45 s after the previous one is logged as a
    /// gap.
    /// </summary>
    private static readonly TimeSpan GapThreshold = TimeSpan.FromSeconds(Interval.TotalSeconds * 1.5);

    private static readonly object _lk = new();
    private static readonly HashSet<string> _owners = new();
    private static Timer _timer;
    private static DateTime _lastBeatUtc;
    private static DateTime _startedUtc;
    private static int _beatNo;

    // Counted without a lock: a lock on every poll iteration would slow the hot path.
    // Reset by Begin; each heartbeat takes and clears them.
    private static long _iterations;
    private static long _framesOk;
    private static long _framesRecording;

    /// <summary>Whether anything has asked to stay alive.</summary>
    public static bool Active { get { lock (_lk) return _owners.Count > 0; } }

    /// <summary>One poll at the bottom of the session loop (success or failure - either way the
    /// loop ran). Counted, not logged.</summary>
    public static void NoteIteration() => Interlocked.Increment(ref _iterations);

    /// <summary>One completed frame. <paramref name="recording"/> distinguishes "polls work but
    /// nothing was being recorded" from "polling stalled while recording", which look identical
    /// from inside.</summary>
    public static void NoteFrame(bool recording)
    {
        Interlocked.Increment(ref _framesOk);
        if (recording) Interlocked.Increment(ref _framesRecording);
    }

    /// <summary>
    /// Each feature calls this with its own state on every change; the keep-alive runs while at
    /// least one of them is live, so two features cannot release each other's claim on the phone.
    /// </summary>
    public static void Set(string owner, bool running)
    {
        bool begin = false, end = false;
        lock (_lk)
        {
            if (running)
            {
                // Add and Remove return false for an owner already present or already absent, so
                // repeating the same state is a no-op and cannot begin or end twice.
                if (_owners.Add(owner) && _owners.Count == 1) begin = true;
            }
            else
            {
                if (_owners.Remove(owner) && _owners.Count == 0) end = true;
            }
        }
        // Owners are tracked even without platform keep-alive support, so Active still reflects
        // the claims; only Begin and End are skipped.
        if (PlatformLauncher.KeepAliveOverride == null) return;

        // Headless preview render (GALSATIX_UI_PREVIEW): never switch the keep-alive on.
        if (Environment.GetEnvironmentVariable("GALSATIX_UI_PREVIEW") != null) return;
        if (begin) Begin();
        else if (end) End();
    }

    private static void Begin()
    {
        // Session-scoped counters: a leftover from an earlier session would make the first
        // heartbeat report rates it never saw.
        Interlocked.Exchange(ref _iterations, 0);
        Interlocked.Exchange(ref _framesOk, 0);
        Interlocked.Exchange(ref _framesRecording, 0);
        // Both times start equal, so the first heartbeat measures the time since the keep-alive
        // was switched on.
        _startedUtc = _lastBeatUtc = DateTime.UtcNow;
        _beatNo = 0;
        AppLogService.Instance.Post(
            "  Keep-alive ON: asking iOS to keep live logging / a flash running with the screen locked or CarPlay in front (heartbeat every "
            + (int)Interval.TotalSeconds + " s in this log; the next lines say whether it was granted).");
        PlatformLauncher.KeepAlive(true);
        lock (_lk)
        {
            _timer?.Dispose();
            // The timer first fires one interval after start, then every interval, on a pool
            // thread. Beat therefore runs off the UI thread.
            _timer = new Timer(_ => Beat(), null, Interval, Interval);
        }
    }

    private static void End()
    {
        Timer t;
        // The timer is taken out under the lock and disposed outside it. A Beat already in flight
        // may still run, and is stopped by its own Active check.
        lock (_lk) { t = _timer; _timer = null; }
        t?.Dispose();
        PlatformLauncher.KeepAlive(false);
        AppLogService.Instance.Post(
            "  Keep-alive OFF: live polling stopped after " + (int)(DateTime.UtcNow - _startedUtc).TotalSeconds + " s.");
    }

    /// <summary>
    /// Log whether the keep-alive is doing what it claims - and say it when it is NOT.
    ///
    /// Two things are reported: the app state as the platform sees it, and whether the real work
    /// kept completing in the interval. A heartbeat that reports no frames for a whole interval
    /// shows a stalled poll.
    /// </summary>
    private static void Beat()
    {
        try
        {
            if (!Active) return;                                   // timer outlived its owners by a tick
            var now = DateTime.UtcNow;
            var since = now - _lastBeatUtc;
            _lastBeatUtc = now;
            // Exchange reads and zeroes each counter in one step, so increments arriving during
            // the beat count toward the next interval instead of being lost.
            var iters  = Interlocked.Exchange(ref _iterations, 0);
            var frames = Interlocked.Exchange(ref _framesOk, 0);
            var recFrames = Interlocked.Exchange(ref _framesRecording, 0);

            string state;
            // A throwing state probe is reported by its exception type instead of ending the
            // heartbeat.
            try { state = PlatformLauncher.AppStateOverride?.Invoke() ?? "state=unknown"; }
            catch (Exception ex) { state = "state=unreadable (" + ex.GetType().Name + ")"; }

            // Example: a beat 95 s after the previous one logs a gap error, since 95 > 45,
            // followed by the normal heartbeat line showing "+95.0s".
            _beatNo++;
            // A heartbeat arriving much later than expected means the app was not running in between.
            if (since > GapThreshold)
                AppLogService.Instance.PostError(
                    "  KEEP-ALIVE GAP: no heartbeat for " + since.TotalSeconds.ToString("F0") + " s (expected "
                    + (int)Interval.TotalSeconds + " s). The app was suspended or starved of CPU in that window -- polling did NOT run.");
            // Zero frames is flagged even when the loop iterated, which points to polls that ran
            // but did not complete a frame.
            AppLogService.Instance.Post(
                "  Keep-alive heartbeat #" + _beatNo + ": " + state
                + " | +" + since.TotalSeconds.ToString("F1") + "s | poll iterations " + iters
                + ", frames ok " + frames + ", frames while recording " + recFrames
                + (frames == 0 ? "  <-- NO frames completed in this interval" : ""));
        }
        catch { }
    }
}
