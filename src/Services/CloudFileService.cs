/*
 * Makes sure a possibly cloud-held file is fully on disk by reading it whole, and reports download
 * progress while that read runs. PrefetchAsync skips files that stat already shows as fully local,
 * then starts the read and hands the running task to AwaitFileRead. AwaitFileRead polls LocalBytes
 * once a second, posts progress through the caller's callback, and throws TimeoutException when
 * progress stalls or cannot be measured for too long. PrefetchAsync turns that exception into a
 * posted message and swallows any other failure.
 */
using System.Diagnostics;
using System.Globalization;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// Makes sure a local file is actually <i>local</i> before relying on it, and surfaces honest progress when it isn't.
/// A file a cloud-storage provider has left online-only can block a plain read for a long time. The read is what asks the
/// provider to download it. This service performs that read itself. While the read runs, it watches the locally allocated
/// bytes (macOS <c>stat</c> 512-byte blocks, not the logical size) climb toward the logical size. The UI then shows real
/// progress instead of an indeterminate spinner. Failure modes (process-start failure, non-numeric output, a process that
/// doesn't exit in time, non-macOS) fall back to <c>null</c> (indeterminate) rather than throwing.
/// </summary>
public static class CloudFileService
{
    /// <summary>
    /// (local_allocated_bytes, logical_size_bytes) for <paramref name="path"/> via macOS's <c>/usr/bin/stat -f "%b %z" path</c>.
    /// <c>%b</c> is the allocated 512-byte block count, which reads 0 for an online-only cloud file. <c>%z</c> is the logical
    /// size. Returns <c>null</c> on non-macOS, a process-start failure, output that isn't two numbers, or a process that hasn't
    /// exited within 5 s. Never throws.
    /// </summary>
    public static (long local, long total)? LocalBytes(string path)
    {
        if (!OperatingSystem.IsMacOS()) return null;
        try
        {
            // ArgumentList passes the path as its own argument, so spaces or quotes in it need no
            // escaping.
            using var process = Process.Start(new ProcessStartInfo("/usr/bin/stat")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                ArgumentList = { "-f", "%b %z", path },
            });
            if (process == null) return null;
            // Reading stdout to the end before waiting keeps stat from blocking on a full output
            // pipe.
            var output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(5000)) return null;
            // Output looks like "0 1048576" for an online-only 1 MiB file, giving blocks 0 and
            // total 1048576.
            var fields = output.Trim().Split(' ');
            if (fields.Length != 2) return null;
            if (!long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var blocks)) return null;
            if (!long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total)) return null;
            // Allocation is rounded up to whole blocks, so it can exceed the logical size: 2049
            // blocks × 512 = 1049088 > 1048576.
            var local = blocks * 512L;
            // Clamping to total lets a fully local file read as local == total, which the checks
            // in PrefetchAsync and AwaitFileRead rely on.
            return (local > total ? total : local, total);
        }
        catch
        {
            // stat missing, file vanished mid-call, or any OS-level error — caller falls back to indeterminate, never crashes
            return null;
        }
    }

    /// <summary>
    /// Brings <paramref name="path"/> local now by reading it whole. Meanwhile it watches the local byte count climb toward
    /// the logical size and posts a progress line every few seconds, so the user sees real progress instead of a silent stall.
    /// </summary>
    public static async Task PrefetchAsync(string path, Action<string> post)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (!File.Exists(path)) return;
            var initial = LocalBytes(path);
            // A null result from LocalBytes falls through to the read, so off macOS the file is
            // still read and waited on.
            if (initial is { } z && z.local >= z.total) return; // already fully local — nothing to fetch, nothing to announce
            // Reading the whole file here is what makes the provider download it. AwaitFileRead reports progress on that read
            // and detects a stall.
            await AwaitFileRead(Task.Run(() => File.ReadAllBytes(path).Length), path, post);
        }
        catch (TimeoutException ex) { post(ex.Message); }
        catch { /* best effort — the caller's own read will still surface any real failure with its own message */ }
    }

    /// <summary>
    /// Awaits <paramref name="work"/> (the caller's already-running read of <paramref name="path"/>) while polling and posting
    /// progress. It throws <see cref="TimeoutException"/> in two cases. One is when the local byte count has stopped changing
    /// for <paramref name="stallSeconds"/>. The other is when no progress can be measured at all for
    /// <paramref name="unknownProgressCapSeconds"/>, so a wait without a progress measure still ends instead of spinning forever.
    /// The caller owns the read; this method only watches it.
    /// </summary>
    public static async Task<T> AwaitFileRead<T>(Task<T> work, string path, Action<string> post,
        int stallSeconds = 60, int unknownProgressCapSeconds = 300)
    {
        var started = DateTime.UtcNow;
        var lastChange = started;
        // Starting at -1 makes the first measured sample count as a change, even when it is 0.
        long lastLocal = -1;
        var announced = false;
        // Starting at the current time delays the first progress line until about 3 s into the
        // download.
        var lastPost = DateTime.UtcNow;
        // Each pass waits up to 1 s. The loop ends as soon as the read completes, whether it
        // succeeds or fails.
        while (await Task.WhenAny(work, Task.Delay(1000)) != work)
        {
            var s = LocalBytes(path);
            // Samples that show the file fully local or empty match neither branch, so no timeout
            // can fire while such a read continues.
            if (s is { } stat && stat.total > 0 && stat.local < stat.total)
            {
                if (!announced)
                {
                    announced = true;
                    post($"'{Path.GetFileName(path)}' is an online-only cloud file — downloading it now (the read itself is what asks Dropbox/iCloud for it).");
                }

                // Any change in the local byte count restarts the stall timer.
                if (stat.local != lastLocal) { lastLocal = stat.local; lastChange = DateTime.UtcNow; }
                if ((DateTime.UtcNow - lastPost).TotalSeconds >= 3)
                {
                    lastPost = DateTime.UtcNow;
                    // Bytes are divided by 1024 and shown with group separators, so 1536000 bytes
                    // reads as 1,500 KB.
                    post($"Downloading from cloud: {stat.local / 1024.0:N0} of {stat.total / 1024.0:N0} KB…");
                }

                // With the default of 60, a count that stays the same across about 60 one-second
                // polls ends the wait.
                if ((DateTime.UtcNow - lastChange).TotalSeconds >= stallSeconds)
                    throw new TimeoutException(
                        $"'{Path.GetFileName(path)}' is stored online-only and the download stalled at {stat.local / 1024.0:N0} of {stat.total / 1024.0:N0} KB. In Finder, right-click the file " +
                        "(or its folder) and choose \"Make available offline\", then try again — also check the cloud app isn't paused or reporting a sync error.");
            }
            else if (s == null && (DateTime.UtcNow - started).TotalSeconds >= unknownProgressCapSeconds)
                throw new TimeoutException(
                    $"Gave up reading '{Path.GetFileName(path)}' after {unknownProgressCapSeconds} s. If it lives " +
                    "in a cloud-synced folder, make it available offline first.");
        }
        // Awaiting the finished task returns its result or rethrows the read's own exception.
        return await work;
    }
}
