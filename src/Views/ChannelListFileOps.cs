/*
 * Wraps the platform storage pickers for three operator actions: opening a channel-selection .cfg,
 * choosing where to save one, and choosing a recordings folder. Each method finds the window
 * hosting the given visual and shows a picker through StoragePickerMemory. It turns the pick into
 * a local path and passes that path to the caller's callback. Opening also prefetches the file,
 * and optionally its master ECU file, before the callback runs. Cancellation, picker errors and
 * picks with no local path all end quietly, without calling back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// File-picker seams for the channel list — read .cfg, write .cfg, browse for a save folder.
/// </summary>
public static class ChannelListFileOps
{
    /// <summary>
    /// Picks a .cfg, prefetches it (and, when <paramref name="needsMasterEcu"/> is set, the master
    /// ECU file it resolves to), then hands the local path to <paramref name="onPathChosen"/>. The
    /// prefetch goes through CloudFileService. Does nothing when the picker is canceled.
    /// </summary>
    public static async Task OpenCfgAsync(Visual owner, Action<string> onPathChosen, bool needsMasterEcu = false)
    {
        TopLevel? top = TopLevel.GetTopLevel(owner);
        // With no top-level window or storage provider there is nothing to show a picker on, so
        // the method returns without calling back.
        if (top?.StorageProvider is null) return;
        IReadOnlyList<IStorageFile> files;
        try
        {
            // Remembering open, so the picker opens wherever the operator's files live
            // instead of reset to my-documents on each use.
            files = await StoragePickerMemory.OpenFilePickerRememberedAsync(top.StorageProvider, new FilePickerOpenOptions
            {
                Title = "Open a log selection (.cfg)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Log selection (*.cfg)") { Patterns = new[] { "*.cfg" } },
                    FilePickerFileTypes.All,
                },
            });
        }
        catch { return; }
        // An empty list means the operator canceled; any picker exception has already ended the
        // method above.
        if (files.Count == 0) return;
        // Copy the picked item to a local path so it can be read/written as a plain file downstream.
        string path = await PickedFile.ToLocalPathAsync(files[0]);
        // An empty path means the pick could not be made local, so the callback is skipped.
        if (string.IsNullOrEmpty(path)) return;
        // The prefetch finishes before the callback, so the caller gets a file that is already
        // local; progress messages go to AppLogService.
        await CloudFileService.PrefetchAsync(path, AppLogService.Instance.Post);
        // Only the master ECU prefetch is guarded, so a failure to resolve or fetch it is ignored
        // and the callback still runs.
        if (needsMasterEcu)
        {
            // Best-effort: also prefetch the master ECU file the picked cfg resolves to.
            try { await CloudFileService.PrefetchAsync(ProfileIo.ResolveCfgEcu(path, out _), AppLogService.Instance.Post); } catch { }
        }
        onPathChosen(path);
    }

    /// <summary>Saves the current selection to a .cfg, then hands the chosen path to
    /// <paramref name="onPathChosen"/> (so the caller can mark it the last-opened profile).</summary>
    public static async Task SaveCfgAsync(Visual owner, Action<string> onPathChosen)
    {
        TopLevel? top = TopLevel.GetTopLevel(owner);
        if (top?.StorageProvider is null) return;
        IStorageFile? file;
        try
        {
            // The dialog is unavoidable — it is how the operator names this save.
            file = await StoragePickerMemory.SaveFilePickerRememberedAsync(top.StorageProvider, new FilePickerSaveOptions
            {
                Title = "Save channel selection",
                SuggestedFileName = "selection.cfg",
                DefaultExtension = "cfg",
                FileTypeChoices = new[] { new FilePickerFileType("Log selection (*.cfg)") { Patterns = new[] { "*.cfg" } } },
            });
        }
        catch { return; }
        // The method writes nothing itself and only yields a path. A canceled dialog gives null
        // and a non-local location gives no path, and either way the callback is skipped.
        string? path = file?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) onPathChosen(path);
    }

    /// <summary>Picks a folder and hands the chosen local path to <paramref name="onPathChosen"/>.</summary>
    public static async Task BrowseFolderAsync(Visual owner, Action<string> onPathChosen)
    {
        TopLevel? top = TopLevel.GetTopLevel(owner);
        if (top?.StorageProvider is null) return;
        IReadOnlyList<IStorageFolder> folders;
        try
        {
            folders = await StoragePickerMemory.OpenFolderPickerRememberedAsync(top.StorageProvider, new FolderPickerOpenOptions
            {
                Title = "Choose a folder to save recordings into",
                AllowMultiple = false,
            });
        }
        catch { return; }
        // Cancel handling matches the .cfg picker, and only the first folder is used.
        if (folders.Count == 0) return;
        string? path = folders[0].TryGetLocalPath();
        if (!string.IsNullOrEmpty(path)) onPathChosen(path);
    }
}
