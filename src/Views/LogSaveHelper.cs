/*
 * Writes activity-log lines out as plain text, either to a file the user picks or to a temp file
 * handed to the platform share pipeline. SaveLogAsync and EmailLogAsync first call Refuse, which
 * checks AppLogService.PlainTextAllowed. When that flag is off, Refuse posts the upload notice to
 * the app log and the operation stops. SaveTextAsync does no such check itself. Dialog, write and
 * share failures are swallowed, so callers always get a completed task and no exception.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// Save-as / email helpers for the in-app log readers (viewer + App Log).
/// </summary>
public static class LogSaveHelper
{
    /// <summary>Shown whenever saving or emailing is refused. Client builds turn the feature OFF: the log is
    /// sensitive, and the supported way to get one is "Upload to server".</summary>
    public const string UploadOnlyNotice =
        "Saving or emailing the activity log as a file is only available in developer builds. " +
        "Use \"Upload to server\": the log is encrypted on this device and only Northwind Tuning " +
        "support can read it.";

    /// <summary>Refuse on client builds, pointing the user at the Upload button. True means "abort".</summary>
    private static bool Refuse()
    {
        if (AppLogService.PlainTextAllowed)
        {
            return false;
        }
        // The refusal is reported through the app log rather than a dialog.
        AppLogService.Instance.Post(UploadOnlyNotice);
        return true;
    }

    /// <summary>Save the lines to a file the user picks, unless refused on this build.</summary>
    public static Task SaveLogAsync(Visual owner, IEnumerable<string> lines, string suggestedName)
    {
        if (Refuse())
        {
            return Task.CompletedTask;
        }
        return SaveTextAsync(owner, lines, suggestedName);
    }

    public static async Task SaveTextAsync(Visual owner, IEnumerable<string> lines, string suggestedName)
    {
        var top = TopLevel.GetTopLevel(owner);
        // With no window or storage provider for the owner, nothing happens and no message is
        // shown.
        if (top?.StorageProvider == null)
        {
            return;
        }

        IStorageFile? file;
        try
        {
            file = await StoragePickerMemory.SaveFilePickerRememberedAsync(top.StorageProvider, new FilePickerSaveOptions
            {
                Title = "Save log",
                SuggestedFileName = suggestedName,
                DefaultExtension = "txt",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Text log (*.txt)") { Patterns = new[] { "*.txt" } },
                    FilePickerFileTypes.All,
                },
            }, null);
        }
        catch
        {
            return; // unsupported backend / dialog cancelled
        }
        // A null result means the picker closed without a choice.
        if (file == null)
        {
            return;
        }

        try
        {
            // The await using declarations dispose in reverse order, so the writer flushes its
            // buffer into the stream before the stream closes.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            // The lines are enumerated only here, after a file is chosen, so a lazily built
            // sequence is not read on cancel.
            foreach (var line in lines)
            {
                await writer.WriteLineAsync(line);
            }
        }
        catch
        {
            // no file system / read-only: nothing to do
        }
    }

    /// <summary>Write the lines to a session temp file, then hand it to the platform share pipeline
    /// (mailto has no attachment support on any platform).</summary>
    public static Task EmailLogAsync(IEnumerable<string> lines, string subject)
    {
        // Writing the file and launching it are each an exfiltration route: both are refused.
        if (Refuse())
        {
            return Task.CompletedTask;
        }
        // The name is the sanitized subject plus a local "yyyyMMdd_HHmmss" stamp; for example "App
        // log" becomes "App log_<stamp>.txt" in the temp folder.
        var tmp = Path.Combine(Path.GetTempPath(),
            SanitizeFileName(subject) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        try
        {
            // With append set to false, a file of the same name from the same second is
            // overwritten.
            using var writer = new StreamWriter(tmp, append: false);
            foreach (var line in lines)
            {
                writer.WriteLine(line);
            }
        }
        catch
        {
            // If writing fails, nothing is shared.
            return Task.CompletedTask;
        }
        // The writer has been disposed by this point, so the shared file is complete.
        PlatformLauncher.ShareFile(tmp, subject);
        return Task.CompletedTask;
    }

    private static string SanitizeFileName(string s)
    {
        // The invalid set depends on the platform. For example, on Unix it holds only '/' and
        // '\0', so "Log 1/2" becomes "Log 1_2", while on Windows a ':' is also replaced.
        var invalid = Path.GetInvalidFileNameChars();
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }
        return new string(chars);
    }
}
