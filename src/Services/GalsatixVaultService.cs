/*
 * Connects the data access points in AppData to LicenseClient once after start-up, and runs a
 * single background prefetch of the catalogue files the licence allows. Wire installs the
 * served-name set, the load gate, fetch, diagnostic and self-test delegates, and routes client log
 * lines to the app log. StartPrefetch gives LicenseClient a brand filter and a feature check,
 * relays progress to the log and the download status service, and always reports completion. Fetch
 * start and finish events pass through OnDataFetchNotify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace J2534RamLogger.Avalonia.Services;

// GalsatixVaultService.cs: the GUI wiring for the licence server, which serves software downloads and data files.
public static class GalsatixVaultService
{
    /// <summary>True once the licence server has been wired in as the app's data back end.</summary>
    public static bool Wired { get; private set; }

    /// <summary>Points the app's data seams at the licence server. Call once after the GUI boot.</summary>
    public static void Wire()
    {
        // A second call returns without reinstalling the delegates.
        if (Wired) return;
        Wired = true;

        // A case-insensitive copy of the served names, so lookups ignore case.
        AppData.DataSet = new HashSet<string>(LicenseClient.ServedNames, StringComparer.OrdinalIgnoreCase);
        AppData.DataSetPrefixes = LicenseClient.ServedPrefixes;
        AppData.DataGate = LicenseClient.SessionMayLoad;
        AppData.DataBytes = LicenseClient.FetchData;
        AppData.DataFetchNotify = OnDataFetchNotify;
        // The lambda reads LastDataError when it is called, not at wiring time.
        AppData.DataDiag = () => LicenseClient.LastDataError;
        AppData.DataSelfTest = LicenseClient.TestFetch;

        LicenseClient.LogPost = AppLogService.Instance.Post;
        // Stamp the session log so a support file says exactly which build produced it.
        AppLogService.Instance.Post($"GalsatixToolbox {AppData.VersionText}");
    }

    /// <summary>May this brand's catalogues be prefetched right now? The brand must be entitled and, when a platform
    /// has been chosen, must be that platform's brand.</summary>
    public static bool PrefetchBrandAllowed(string brand)
        => FeatureGate.HasBrand(brand) && (!AppPlatform.Chosen || string.Equals(brand, AppPlatform.BrandString, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Stays 0 until the first StartPrefetch; Interlocked.Exchange makes the once-only check atomic
    /// across threads.
    /// </summary>
    private static int _prefetchStarted;

    /// <summary>Warm the cache in the background with every entitled catalogue file. Runs at most once.</summary>
    public static void StartPrefetch()
    {
        // Guard against a second call.
        if (Interlocked.Exchange(ref _prefetchStarted, 1) == 1) return;
        // Runs on the thread pool so the caller returns at once; the finally block reports
        // PrefetchFinished even after an exception.
        Task.Run(() =>
        {
            try
            {
                // i counts from 1, so the start line is posted only together with the first file's
                // progress.
                var n = LicenseClient.PrefetchEntitled(PrefetchBrandAllowed, FeatureGate.Has, (name, i, total) =>
                {
                    if (i == 1)
                        AppLogService.Instance.Post($"⇣ Downloading the {AppPlatform.Label} catalogues in the background ({total} files)…");
                    DownloadStatusService.Instance.PrefetchProgress(name, i, total);
                }, null);
                // Nothing is posted when no files were fetched.
                if (n > 0) AppLogService.Instance.Post($"✓ Catalogues ready ({n} files)");
                // One summary line for all failures; a failed file stays uncached.
                if (LicenseClient.PrefetchFailures > 0)
                    AppLogService.Instance.Post($"⚠ {LicenseClient.PrefetchFailures} catalogue file(s) could not be downloaded; first problem: {LicenseClient.PrefetchFirstError}");
            }
            catch (Exception ex) { AppLogService.Instance.Post($"Catalogue download stopped: {ex.Message}"); }
            finally { DownloadStatusService.Instance.PrefetchFinished(); }
        });
    }

    /// <summary>A file is about to hit the network, or has finished. A starting download is written to the status log
    /// too.</summary>
    private static void OnDataFetchNotify(string name, bool downloading)
    {
        // Only starts are logged, while both starts and finishes reach the status service.
        if (downloading) AppLogService.Instance.Post($"⇣ Fetching {name} from the licence server…");
        DownloadStatusService.Instance.Notify(name, downloading);
    }
}
