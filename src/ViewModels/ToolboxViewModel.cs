/*
 * The Toolbox page: offline tools on a flash file. Open reads the file and shows the family
 * FlashFileDetector finds; the patch and checksum tools act only on a file of a recognised family
 * (FlashImageTools holds the routines) and never change the source: each result is a fresh Save As.
 * A PIWIS .pdx (zip of .odx) or .odx is extracted block by block to .bin beside the source; a VAG
 * .frf is encrypted with a key the vendor keeps secret, so its extraction reports the key missing.
 * ToolboxLogLine pairs each preformatted log line with a severity level fixed at construction.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using RamLogger;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class ToolboxViewModel : ViewModelBase
{
    public ObservableCollection<ToolboxLogLine> Log { get; } = [];

    [ObservableProperty] private string _filePath = "";
    [ObservableProperty] private string _familyStatus = "Open a flash file to see its family.";
    [ObservableProperty] private bool _isFamilyOk;
    [ObservableProperty] private bool _isFamilyWarn;
    /// <summary>False while a file is being read; the header shows "Working…" meanwhile.</summary>
    [ObservableProperty] private bool _canOpen = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasToolWarning))] private string _toolWarning = "";
    [ObservableProperty] private bool _noChecksum;
    [ObservableProperty] private bool _isNoChecksumAllowed;
    [ObservableProperty] private bool _isContainer;
    [ObservableProperty] private bool _isVagContainer;
    public bool HasToolWarning => ToolWarning.Length > 0;

    /// <summary>Asks for a path: (title, suggested name to save as, or null to open) → path, null when cancelled.</summary>
    public Func<string, string?, Task<string?>> PickPath { get; set; } = PickWithStorageAsync;

    byte[]? _image;
    FlashFileInfo? _info;

    void Add(string text, ToolboxLogLevel level) => Log.Add(new ToolboxLogLine(text, level));

    [RelayCommand]
    private async Task OpenAsync()
    {
        if (await PickPath("Open flash file", null) is not { } path) return;
        CanOpen = false;
        try
        {
            var (image, info) = await Task.Run(() => { var b = File.ReadAllBytes(path); return (b, FlashFileDetector.Detect(b)); });
            (_image, _info, FilePath) = (image, info, path);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            IsContainer = ext is ".pdx" or ".odx";
            IsVagContainer = ext == ".frf";
            IsFamilyOk = info.Best != null;
            IsFamilyWarn = !IsFamilyOk;
            IsNoChecksumAllowed = IsFamilyOk;
            FamilyStatus = info.Best is { } b ? $"Family: {b.Label} ({b.Confidence}) — {info.Headline}" : "Family not recognised — " + info.Headline;
            ToolWarning = IsFamilyOk ? "" : "The patch and checksum tools refuse a file whose family is not recognised.";
            Add($"Opened {Path.GetFileName(path)} ({image.Length:N0} bytes)", ToolboxLogLevel.Head);
            Add(FamilyStatus, IsFamilyOk ? ToolboxLogLevel.Ok : ToolboxLogLevel.Warn);
        }
        catch (Exception ex) { Add("Open failed: " + ex.Message, ToolboxLogLevel.Bad); }
        finally { CanOpen = true; }
    }

    /// <summary>A fresh container of the open file, or null (logged) when there is no file or its family is unknown.</summary>
    FlashContainer? Container()
    {
        if (_image == null || _info == null) { Add("Open a flash file first.", ToolboxLogLevel.Warn); return null; }
        if (_info.Best == null) { Add("Refused: the file's family is not recognised.", ToolboxLogLevel.Bad); return null; }
        var built = FlashFileDetector.TryBuild(_image, _info.Best, Path.GetFileName(FilePath));
        if (built.Container == null) Add("Refused: " + built.Error, ToolboxLogLevel.Bad);
        return built.Container;
    }

    async Task SaveAsAsync(FlashContainer fc, string suffix)
    {
        var name = Path.GetFileNameWithoutExtension(FilePath) + suffix + Path.GetExtension(FilePath);
        if (await PickPath("Save As", name) is not { } path) { Add("Not saved.", ToolboxLogLevel.Warn); return; }
        File.WriteAllBytes(path, FlashImageTools.WriteOdx(_image!, fc));
        Add("Saved " + path, ToolboxLogLevel.Ok);
    }

    [RelayCommand]
    private async Task AddPatchAsync()
    {
        if (Container() is not { } fc) return;
        var patch = FlashImageTools.ReadPatch(Path.Combine(AppData.DataDir, "ramlog_patch.json"));
        if (FlashImageTools.ApplyPatch(fc, patch) is { } why) { Add("Patch refused: " + why, ToolboxLogLevel.Bad); return; }
        if (!NoChecksum) FlashImageTools.FixChecksums(fc);
        Add($"RAM-logging patch: {patch.Count} change(s) applied" + (NoChecksum ? ", checksums left untouched (NOCKSUM)" : ", checksums updated"), ToolboxLogLevel.Head);
        await SaveAsAsync(fc, NoChecksum ? "_ramlog_nocksum" : "_ramlog");
    }

    /// <summary>Logs each block's stored and computed CRC-32; returns how many differ.</summary>
    int AuditChecksums(FlashContainer fc)
    {
        int bad = 0;
        foreach (var b in fc.Blocks)
        {
            var crc = Convert.ToHexString(FlashImageTools.Be(FlashImageTools.Crc32(b.Data)));
            bool ok = b.ChecksumHex == crc;
            if (!ok) bad++;
            Add($"{b.ShortName}: stored {(b.Checksum == null ? "none" : b.ChecksumHex)}, computed {crc}", ok ? ToolboxLogLevel.Ok : ToolboxLogLevel.Bad);
        }
        return bad;
    }

    [RelayCommand]
    private void CheckChecksum()
    {
        if (Container() is not { } fc) return;
        Add("Checksums", ToolboxLogLevel.Head);
        int bad = AuditChecksums(fc);
        Add(bad == 0 ? "All checksums correct." : $"{bad} checksum(s) wrong.", bad == 0 ? ToolboxLogLevel.Ok : ToolboxLogLevel.Bad);
    }

    [RelayCommand]
    private async Task FixChecksumAsync()
    {
        if (Container() is not { } fc) return;
        Add("Fix checksums", ToolboxLogLevel.Head);
        if (AuditChecksums(fc) == 0) { Add("All checksums already correct; nothing to save.", ToolboxLogLevel.Ok); return; }
        FlashImageTools.FixChecksums(fc);
        await SaveAsAsync(fc, "_cksum");
    }

    /// <summary>Logs each recognised descriptor; returns how many are wrong, or -1 when none is recognised.</summary>
    int AuditDescriptors(FlashContainer fc)
    {
        var ds = FlashImageTools.Descriptors(fc);
        if (ds.Count == 0) { Add("No ASW or CAL descriptor record recognised.", ToolboxLogLevel.Warn); return -1; }
        foreach (var d in ds)
            Add($"{d.Block.ShortName} descriptor: stored {d.Stored:X8}, computed {d.Computed:X8}", d.Ok ? ToolboxLogLevel.Ok : ToolboxLogLevel.Bad);
        return ds.Count(d => !d.Ok);
    }

    [RelayCommand]
    private void CheckDescriptorChecksums()
    {
        if (Container() is not { } fc) return;
        Add("ASW + CAL descriptor checksums", ToolboxLogLevel.Head);
        if (AuditDescriptors(fc) is > 0 and var bad) Add($"{bad} descriptor checksum(s) wrong.", ToolboxLogLevel.Bad);
    }

    [RelayCommand]
    private async Task CorrectDescriptorChecksumsAsync()
    {
        if (Container() is not { } fc) return;
        Add("Correct ASW + CAL descriptor checksums", ToolboxLogLevel.Head);
        if (FlashImageTools.Descriptors(fc).Count == 0) { Add("No ASW or CAL descriptor record recognised.", ToolboxLogLevel.Warn); return; }
        int n = FlashImageTools.CorrectDescriptors(fc);
        if (n == 0) { Add("All descriptor checksums already correct; nothing to save.", ToolboxLogLevel.Ok); return; }
        Add($"{n} descriptor checksum(s) corrected; re-audit:", ToolboxLogLevel.Ok);
        if (AuditDescriptors(fc) != 0) { Add("Re-audit failed; not saved.", ToolboxLogLevel.Bad); return; }
        FlashImageTools.FixChecksums(fc);
        await SaveAsAsync(fc, "_desc");
    }

    [RelayCommand]
    private void ExtractPiwis()
    {
        if (_image == null) { Add("Open a flash file first.", ToolboxLogLevel.Warn); return; }
        Add("Extract PIWIS container", ToolboxLogLevel.Head);
        var odxs = new List<(string Name, byte[] Bytes)>();
        if (Path.GetExtension(FilePath).Equals(".pdx", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var zip = new ZipArchive(new MemoryStream(_image));
                foreach (var e in zip.Entries.Where(e => e.Name.EndsWith(".odx", StringComparison.OrdinalIgnoreCase)))
                {
                    using var s = e.Open();
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    odxs.Add((e.Name, ms.ToArray()));
                }
            }
            catch (InvalidDataException ex) { Add($"{Path.GetFileName(FilePath)} is not a PIWIS container: {ex.Message}", ToolboxLogLevel.Bad); return; }
        }
        else odxs.Add((Path.GetFileName(FilePath), _image));
        if (odxs.Count == 0) Add("No .odx inside the container.", ToolboxLogLevel.Bad);
        var dir = Path.GetDirectoryName(FilePath)!;
        foreach (var (name, bytes) in odxs)
        {
            var built = FlashFileDetector.TryBuild(bytes, new FlashCandidate { Label = "ODX", CanBuild = true }, name);
            if (built.Container == null)
            {
                Add($"{name}: {built.Error}" + (built.Error?.Contains("encrypted") == true
                    ? " — decrypting it needs the vendor's key, which is not in this build." : ""), ToolboxLogLevel.Bad);
                continue;
            }
            foreach (var b in built.Container.Blocks)
            {
                var path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)}_{b.ShortName}.bin");
                File.WriteAllBytes(path, b.Data);
                Add($"{b.ShortName} ({b.Data.Length:N0} bytes at {b.AddrText}) → {path}", ToolboxLogLevel.Ok);
            }
        }
    }

    [RelayCommand]
    private void ExtractVag()
    {
        Add("Extract VAG container", ToolboxLogLevel.Head);
        Add("A .frf is encrypted: its key (frf_aes_keys.bin) is the vendor's secret and is not in this build, so it cannot be extracted here.", ToolboxLogLevel.Bad);
    }

    static async Task<string?> PickWithStorageAsync(string title, string? saveName)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow.StorageProvider: { } sp }) return null;
        if (saveName != null)
            return (await sp.SaveFilePickerRememberedAsync(new FilePickerSaveOptions { Title = title, SuggestedFileName = saveName, ShowOverwritePrompt = true }))?.TryGetLocalPath();
        var picked = await sp.OpenFilePickerRememberedAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = false });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }
}

/// Log level for the inline result panel.
public enum ToolboxLogLevel { Head, Ok, Warn, Bad }

/// One already-formatted line, ready to bind into an ItemsControl.
public sealed class ToolboxLogLine
{
    public string Text  { get; }
    public ToolboxLogLevel Level { get; }
    /// <summary>
    /// Exactly one of these four flags is true for any defined level, so a binding can select a
    /// style without comparing enum values.
    /// </summary>
    public bool IsHead  => Level == ToolboxLogLevel.Head;
    public bool IsOk    => Level == ToolboxLogLevel.Ok;
    public bool IsWarn  => Level == ToolboxLogLevel.Warn;
    public bool IsBad   => Level == ToolboxLogLevel.Bad;
    public ToolboxLogLine(string text, ToolboxLogLevel level) { Text = text; Level = level; }
}
