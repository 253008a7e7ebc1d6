/*
 * Connects the patch editor screen's buttons to its view model, and reads flash preview entries
 * from patch JSON files. The load and save handlers get a local path from the window's storage
 * provider and pass it to the view model. They do nothing if there is no storage provider or the
 * picker is cancelled. Copy and paste go through a clipboard field that belongs to this control
 * instance. FlashPatchEntriesReader turns a patch file on disk into offset and byte strings and
 * reports failures as a message instead of throwing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.Models;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace J2534RamLogger.Avalonia.Views;

/// <summary>Native file-picker shell for Patch Builder tab.</summary>
public partial class FlashCustomisationsView : UserControl
{
    public FlashCustomisationsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The clicked row's DataContext is read before the await, so any selection change happens
    /// before the picker opens.
    /// </summary>
    public async void OnPickPatchFile(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FlashCustomisationsViewModel vm) return;
        var lb = this.FindControl<ListBox>("PatchList");
        var item = (sender as Control)?.DataContext;
        if (lb != null && item is not J2534RamLogger.Avalonia.ViewModels.PatchVm) lb.SelectedItem = item;
        await vm.PickOffRomAsync();
    }

    public async void OnLoadPatch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FlashCustomisationsViewModel vm) return;
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return;
        var p = await storage.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions { AllowMultiple = false, Title = "Open Patch / Map Definition" });
        // A picked file with no local path is ignored, as is a cancelled picker.
        if (p.Count > 0 && p[0].TryGetLocalPath() is { } path) vm.LoadPatch(path);
    }

    public async void OnSavePatch(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FlashCustomisationsViewModel vm) return;
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage is null) return;
        var p = await storage.SaveFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Save Patch / Map Definition",
            SuggestedFileName = vm.LoadedMapKind == "patch" ? "NewPatch" : "NewMapDef",
            DefaultExtension = "json",
            ShowOverwritePrompt = true
        });
        // A cancelled dialog gives null and an empty path fails the length test, so SavePatch only
        // ever receives a non-empty path.
        if (p?.TryGetLocalPath() is { Length: > 0 } path) vm.SavePatch(path);
    }

    /// <summary>
    /// Holds the last copied customisation. It stays null until OnCopy finds a row, and OnPaste
    /// does nothing while it is null.
    /// </summary>
    private FlashCustomisation? _clipboard;

    public void OnCopy(object? sender, RoutedEventArgs e)
    {
        // Returns without changing the clipboard when there is no view model or the list is empty.
        if ((this.DataContext as FlashCustomisationsViewModel) is not { } vm || (vm.SelectedPatch ?? vm.PatchList.FirstOrDefault()) is not { } row) return;
        _clipboard = new FlashCustomisation
        {
            Name = row.Name + " (Copy)",
            Description = row.Description,
            Patches = System.Linq.Enumerable.ToList(row.Patches),
            OverridePath = row.OverridePath,
            IsOverride = false,
            LoadDefinition = null
        };
        // OffsetText shows the first patch's offset. With no patches it keeps its default.
        if (_clipboard.Patches.Count > 0) _clipboard.OffsetText = _clipboard.Patches[0].OffsetHex;
    }

    public void OnPaste(object? sender, RoutedEventArgs e)
    {
        if ((this.DataContext as FlashCustomisationsViewModel) is not { } vm || _clipboard is null) return;
        // A new object is built on every paste, so each pasted row is independent of the clipboard
        // and of earlier pastes.
        var copy = new FlashCustomisation
        {
            Name = _clipboard.Name,
            Description = _clipboard.Description,
            Patches = System.Linq.Enumerable.ToList(_clipboard.Patches),
            OffsetText = _clipboard.OffsetText,
            OverridePath = _clipboard.OverridePath,
            IsOverride = _clipboard.IsOverride,
            LoadDefinition = _clipboard.LoadDefinition
        };
        if (copy.Patches.Count > 0) copy.OffsetText = copy.Patches[0].OffsetHex;
        // The copy is appended to the end of the list and then selected.
        vm.PatchList.Add(copy);
        vm.SelectedPatch = copy;
    }
}

/// <summary>Reads .bin offset+bytes from a patch JSON file for flash preview.</summary>
internal static class FlashPatchEntriesReader
{
    public sealed class Entry { public string OffsetHex { get; set; } = ""; public string BytesHex { get; set; } = ""; }

    private sealed class WrapV2
    {
        [JsonPropertyName("updates")] public List<Entry> Updates { get; set; } = new();
    }

    private sealed class WrapV1
    {
        [JsonPropertyName("patches")] public List<Entry> Patches { get; set; } = new();
    }

    /// <summary>
    /// Returns the entries with a null error on success, or an empty list with a message on
    /// failure.
    /// </summary>
    public static (IReadOnlyList<Entry> Entries, string? Error) ReadFromJsonFile(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            try
            {
                // The "updates" layout is tried first, and property names match regardless of
                // case.
                var v2 = JsonSerializer.Deserialize<WrapV2>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A layout counts only if it has an entry with an offset. A file using "patches"
                // still deserializes here with an empty Updates list, fails this test and falls
                // through to the next attempt.
                if (v2?.Updates is { Count: > 0 } && v2.Updates.Any(u => u.OffsetHex is { Length: > 0 }))
                    return (v2.Updates, null);
            }
            catch { }
            // Malformed JSON in either attempt is swallowed so the other layout can still be
            // tried. Only errors from reading the file reach the outer catch.
            try
            {
                var v1 = JsonSerializer.Deserialize<WrapV1>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (v1?.Patches is { Count: > 0 } && v1.Patches.Any(u => u.OffsetHex is { Length: > 0 }))
                    return (v1.Patches, null);
            }
            catch { }
            // Reached when neither layout yields an entry with an offset, including valid JSON of
            // some other shape.
            return (Array.Empty<Entry>(), "Not a recognized patch file (need updates[] or patches[])");
        }
        catch (Exception ex)
        {
            return (Array.Empty<Entry>(), ex.Message);
        }
    }

    public static IReadOnlyList<Entry> GetForJson(string? relativePath, string? compiledDir)
    {
        // A missing path or directory gives an empty list without touching the disk.
        if (string.IsNullOrEmpty(relativePath) || string.IsNullOrEmpty(compiledDir)) return Array.Empty<Entry>();
        // Forward slashes in the relative path become the platform separator before the path is
        // combined.
        var full = Path.Combine(compiledDir!, relativePath.Replace('/', Path.DirectorySeparatorChar));
        // The error text is dropped here, so an unreadable file looks the same to the caller as
        // one with no entries.
        return ReadFromJsonFile(full).Entries;
    }
}
