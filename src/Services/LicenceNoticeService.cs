/*
 * Turns a licence check result into at most one banner notice, and drives the shared banner state
 * the UI binds to. LicenceNotice.Compute maps a LicenseResult and the current UTC time to a level,
 * text, icon and the buttons that apply, without side effects. LicenceNoticeService.Show runs
 * Compute and copies the result into observable properties, hiding the banner when there is
 * nothing to say or when the user already dismissed that same notice. Retry hands off to an
 * injected handler. Watch keeps a UI-thread timer alive only while the licence is allowed but
 * offline, and feeds each fresh result back through Show until the server answers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;
using J2534RamLogger.Core;
using Avalonia.Threading;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>What, if anything, to tell the user about the licence, and how to recover.</summary>
public sealed class LicenceNotice
{
    /// <summary>
    /// Compute only ever sets Blocking or Warn here, and Show hides the banner when the level is
    /// NoticeLevel.None.
    /// </summary>
    public NoticeLevel Level;
    public string Title = "";
    public string Message = "";
    public string Icon = "⚠";
    public bool CanRetry;
    public bool CanDismiss;

    /// <summary>
    /// Both thresholds are inclusive: a grace end exactly 48 hours away, or an expiry exactly 14
    /// days away, already warns.
    /// </summary>
    public const int OfflineWarnHours = 48;
    public const int ExpiryWarnDays = 14;

    /// <summary>
    /// Identity used for dismissal. It leaves out the message, so a countdown that only changes the
    /// time left keeps the same key.
    /// </summary>
    public string Key => ((int)Level) + "|" + Title;

    /// <summary>Work out what to show for the CURRENT licence state. Pure - unit-testable.</summary>
    public static LicenceNotice Compute(LicenseResult r, DateTime nowUtc)
    {
        var n = new LicenceNotice();
        // A null result gives a notice with every field at its default and no buttons.
        if (r == null) return n;

        if (!r.Allowed)
        {
            // Everything that stops the app now - offline with no grace left, a wrong clock, expired,
            // not yet activated - is Blocking and comes with a Retry button.
            var status = r.Status ?? "";
            var msg    = r.Message ?? "";

            if (status == "grace")
            {
                n.Level = NoticeLevel.Blocking; n.CanRetry = true; n.Icon = "📡";
                n.Title   = "Connect to the internet";
                n.Message = "Your licence has been used offline for longer than it allows. Connect to the internet and press Retry to re-validate it.";
            }
            else if (status == "clock")
            {
                n.Level = NoticeLevel.Blocking; n.CanRetry = true; n.Icon = "🕒";
                n.Title   = "Check the date and time";
                n.Message = "This computer's clock looks wrong, so the licence cannot be checked offline. Correct the date and time, or connect to the internet, then press Retry.";
            }
            else if (status == "expired")
            {
                n.Level = NoticeLevel.Blocking; n.CanRetry = true; n.Icon = "⌛";
                n.Title   = "Licence expired";
                // A non-empty server message replaces the stock first sentence, but the renewal
                // hint is always appended on a new line.
                n.Message = (msg.Length > 0 ? msg : "Your licence has expired.") + "\nOnce it is renewed, connect to the internet and press Retry.";
            }
            else if (string.IsNullOrEmpty(status) &&
                     msg.IndexOf("activated online first", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A "must be activated online" result (no status) - can't be activated offline.
                n.Level = NoticeLevel.Blocking; n.CanRetry = true; n.Icon = "📡";
                n.Title   = "Connect to the internet to activate";
                n.Message = "This copy has not been activated yet. Connect to the internet and press Retry.";
            }
            // Every blocked result returns here, so no offline or expiry warning is ever layered
            // on a block. A status not matched above comes back with no title, message or buttons
            // set.
            return n;
        }

        // Dev licences have nothing to warn about.
        if (string.Equals(r.Tier, "dev", StringComparison.OrdinalIgnoreCase)) return n;

        // Offline, and the cached grace window is running out.
        if (r.Offline && r.GraceEndsUtc > new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc))
        {
            // The guard above treats any grace end not after 1 Jan 2000, such as a default
            // DateTime, as unset. Example: a grace end 30 hours from now gives 30 ≤ 48, so the
            // warning shows.
            var leftGrace = r.GraceEndsUtc - nowUtc;
            if (leftGrace.TotalHours <= OfflineWarnHours)
            {
                n.Level = NoticeLevel.Warn; n.CanRetry = true; n.CanDismiss = true; n.Icon = "📡";
                n.Title   = "Connect to the internet soon";
                var when = r.GraceEndsUtc.ToLocalTime().ToString("ddd d MMM, HH:mm");
                n.Message = "You are working offline, and your licence can only be used offline until " + when
                            + " (" + HumanLeft(leftGrace) + " left). Connect to the internet to re-validate it, "
                            + "or the app will stop opening after that.";
                // Returning here gives the grace warning priority: while it shows, an approaching
                // expiry is not mentioned.
                return n;
            }
        }

        // Expiry approaching. Checked on its own, also whilst offline.
        if (r.ExpiryUtc > new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc))
        {
            // Example: an expiry 10 days and 5 hours away gives about 10.2 ≤ 14, so the notice
            // shows "10 days left". It can be dismissed but offers no Retry.
            var left = r.ExpiryUtc - nowUtc;
            if (left.TotalDays <= ExpiryWarnDays)
            {
                n.Level = NoticeLevel.Warn; n.CanDismiss = true; n.Icon = "⌛";
                n.Title   = "Licence expires soon";
                n.Message = "Your licence expires on " + r.ExpiryUtc.ToLocalTime().ToString("d MMM yyyy")
                            + " (" + HumanLeft(left) + " left). Renew it at licence-portal.example to keep working.";
            }
        }
        return n;
    }

    /// <summary>
    /// Counts are truncated, not rounded. 90 minutes gives "1 hour", 47.9 hours gives "47 hours",
    /// and 50 hours gives "2 days". The days branch starts at 48 hours, so it is always at least 2
    /// and plural. A negative span reads "less than a minute".
    /// </summary>
    private static string HumanLeft(TimeSpan t)
    {
        if (t.TotalMinutes < 1)  return "less than a minute";
        if (t.TotalHours < 1)    return ((int)t.TotalMinutes) + " minute" + (((int)t.TotalMinutes) == 1 ? "" : "s");
        if (t.TotalHours < 48)   return ((int)t.TotalHours) + " hour" + (((int)t.TotalHours) == 1 ? "" : "s");
        return ((int)t.TotalDays) + " days";
    }
}

/// <summary>
/// The single place that decides what to tell the user about the licence, and drives the
/// top-of-screen banner. It lets the user press Retry, and stops a warning coming back once dismissed.
/// </summary>
public sealed partial class LicenceNoticeService : ObservableObject
{
    /// <summary>
    /// One shared instance, so the banner, the dismissed key and the watch timer are process-wide.
    /// </summary>
    public static LicenceNoticeService Instance { get; } = new();

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _icon = "⚠";
    [ObservableProperty] private bool _canRetry;
    [ObservableProperty] private bool _canDismiss;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Stub-able clock, so the job can be tested and the offline windows can be replayed.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>Re-runs the licence check.</summary>
    public Func<Task> RetryHandler { get; set; }

    /// <summary>
    /// Kept only in memory, so a dismissal lasts for the life of the process.
    /// </summary>
    private string _dismissedKey = "";     // whatever the user already waved away

    /// <summary>
    /// Recompute the banner from the latest licence result.
    /// A dismissed notice stays dismissed until the situation changes enough to be a different
    /// notice.
    /// </summary>
    public void Show(LicenseResult r)
    {
        var n = LicenceNotice.Compute(r, Now());
        // Blocking notices never set CanDismiss, so a dismissed key can never hide them. A switch
        // from the offline warning to the expiry warning changes the title, and so the key, and
        // shows again.
        if (n.Level == NoticeLevel.None || (n.CanDismiss && n.Key == _dismissedKey))
        {
            IsVisible = false;
            return;
        }
        // The text is set before IsVisible, so a banner that becomes visible already carries its
        // new content.
        Title = n.Title; Message = n.Message; Icon = n.Icon;
        CanRetry = n.CanRetry; CanDismiss = n.CanDismiss;
        IsVisible = true;
    }

    [RelayCommand]
    private void Dismiss()
    {
        if (!CanDismiss) return;
        // Rebuilt from Warn and the shown Title rather than stored from the notice. It still
        // equals LicenceNotice.Key, because Compute only makes Warn notices dismissable.
        _dismissedKey = ((int)NoticeLevel.Warn) + "|" + Title;
        IsVisible = false;
    }

    [RelayCommand]
    private async Task Retry()
    {
        // IsBusy blocks a second Retry while one is running. An exception from the handler is
        // swallowed, and the banner keeps its state until something calls Show again.
        if (IsBusy || RetryHandler == null) return;
        IsBusy = true;
        try { await RetryHandler(); }
        catch { }
        finally { IsBusy = false; }
    }

    // ---- While the licence is only allowed offline, re-check it in the background so it is
    //      re-validated as soon as the server can be reached. ----

    private DispatcherTimer _watch;
    /// <summary>
    /// Only read when a new timer is created.
    /// </summary>
    private int _watchMinutes = 10;

    /// <summary>Re-check on a timer while the last answer was "allowed but offline" - that is the only
    /// state that ever needs to change on its own. When a check comes back online the timer stops.</summary>
    public void Watch(LicenseResult r)
    {
        // A null, blocked or online result stops and drops the timer, so it only lives in the
        // allowed-but-offline state.
        if (r == null || !r.Allowed || !r.Offline) { _watch?.Stop(); _watch = null; return; }
        // An existing timer is left running as it is, so repeated offline results do not restart
        // its countdown.
        if (_watch != null) return;
        _watch = new DispatcherTimer { Interval = TimeSpan.FromMinutes(_watchMinutes) };
        _watch.Tick += async (s, e) =>
        {
            if (ConnectionService.Instance.IsFlashSession || ConnectionService.Instance.IsExclusiveLocked)
                return;                                   // never during a flash / re-key
            LicenseResult next = null;
            // The check runs on a pool thread, so the UI thread is not held during it. A throw or
            // a null result changes nothing until the next tick.
            try { next = await System.Threading.Tasks.Task.Run(() => LicenseClient.Check()); } catch { }
            if (next == null) return;
            // Features are only reconfigured from an allowed result. A blocked result keeps the
            // previous feature set and reaches the user as a Blocking notice through Show.
            if (next.Allowed) FeatureGate.Configure(next.Features, next.Brands, next.Tier == "dev");
            Show(next);
            // Either an online answer or a block ends the watch. A later Watch call with an
            // offline result starts a fresh timer.
            if (!next.Allowed || !next.Offline)
            {
                _watch?.Stop(); _watch = null;
                if (next.Allowed) AppLogService.Instance.Post("✓ Licence re-validated with the server.");
            }
        };
        _watch.Start();
    }
}
