/*
 * Wraps the three Avalonia storage pickers so that each one opens at a location from
 * LastOpenFolderService and then stores the user's choice for next time. Each method works in the
 * same order: it fills in a missing start location using the optional scope key, shows the picker,
 * then passes the first chosen local path back under that same scope.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using J2534RamLogger.Avalonia.Services;

namespace Avalonia.Platform.Storage
{
    /// <summary>
    /// Extension methods that hydrate <see cref="PickerOptions.SuggestedStartLocation"/>
    /// from <see cref="LastOpenFolderService"/> before delegating to <see cref="IStorageProvider"/>.
    /// </summary>
    public static class StoragePickerMemory
    {
        public static async Task<IReadOnlyList<IStorageFile>> OpenFilePickerRememberedAsync(
            this IStorageProvider sp,
            FilePickerOpenOptions options,
            string? scope = null)
        {
            // A start location set by the caller is kept. Because the assignment writes to the
            // caller's options object, options that are used again keep the looked-up location and
            // skip the lookup.
            if (options.SuggestedStartLocation is null)
            {
                options.SuggestedStartLocation =
                    await LastOpenFolderService.SuggestedStartAsync(sp, scope);
            }
            var result = await sp.OpenFilePickerAsync(options);
            // This runs only when the dialog returns at least one item with a local path.
            // Cancelling or choosing a non-local file stores nothing. For multiple selections,
            // only the first path is remembered.
            if (result.Count > 0 && result[0].TryGetLocalPath() is { } path)
                LastOpenFolderService.Remember(path, scope);
            return result;
        }

        public static async Task<IStorageFile?> SaveFilePickerRememberedAsync(
            this IStorageProvider sp,
            FilePickerSaveOptions options,
            string? scope = null)
        {
            if (options.SuggestedStartLocation is null)
            {
                options.SuggestedStartLocation =
                    await LastOpenFolderService.SuggestedStartAsync(sp, scope);
            }
            var result = await sp.SaveFilePickerAsync(options);
            // A cancelled save returns null, so the null-conditional check skips remembering.
            if (result?.TryGetLocalPath() is { } path)
                LastOpenFolderService.Remember(path, scope);
            return result;
        }

        public static async Task<IReadOnlyList<IStorageFolder>> OpenFolderPickerRememberedAsync(
            this IStorageProvider sp,
            FolderPickerOpenOptions options,
            string? scope = null)
        {
            if (options.SuggestedStartLocation is null)
            {
                options.SuggestedStartLocation =
                    await LastOpenFolderService.SuggestedStartAsync(sp, scope);
            }
            var result = await sp.OpenFolderPickerAsync(options);
            // Uses RememberFolder instead of Remember because the selected path is already a
            // folder rather than a file.
            if (result.Count > 0 && result[0].TryGetLocalPath() is { } path)
                LastOpenFolderService.RememberFolder(path, scope);
            return result;
        }
    }
}
