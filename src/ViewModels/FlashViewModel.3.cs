/*
 * Lists the configs sent to the user's licence, filters each through the optional FitOf gate, and
 * shows the survivors as rows; loading downloads the selected one and passes the local path to the
 * open callback. IsBusy guards both commands, so a refresh and a load never run together. The list
 * rebuild and its status text go through the onUi callback. FlashBlockRow turns a FlashBlock into
 * display strings and writes its checkbox back to the block, and CandidateChoice wraps a candidate
 * for the picker.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml.Templates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>The "Configs sent to you" panel: the list of configs with a Refresh command;
/// <see cref="RefreshAsync"/> (quiet or with error banner), <see cref="LoadAsync"/> (Load
/// selected → download, then hand the local file back to be opened).</summary>
public sealed partial class PushedCfgPanel : ObservableObject
{
    private readonly Action<string> _open;
    private readonly Action<string> _post;
    private readonly Action<Action> _onUi;
    public System.Collections.ObjectModel.ObservableCollection<PushedCfgRow> Items { get; } = new();
    /// <summary>The Compatibility-gate fit of a listed config (<see cref="PackFit"/>) for the
    /// <b>connected</b> tool, or null to leave the gate fully permissive.</summary>
    public Func<PushedCfg, PackFit?>? FitOf { get; set; }
    [ObservableProperty] private bool _hasItems;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshClickCommand))]
    private bool _isBusy;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadCommand))]
    private PushedCfgRow? _selected;

    /// <summary>
    /// open receives the downloaded file path and post receives user-facing messages. onUi is
    /// handed the block that rewrites Items and the status, so the caller decides where that block
    /// runs.
    /// </summary>
    public PushedCfgPanel(Action<string> open, Action<string> post, Action<Action> onUi)
    {
        _open = open; _post = post; _onUi = onUi;
    }

    /// <summary>Refresh the list. quiet=true → no error banner.</summary>
    public async Task RefreshAsync(bool quiet)
    {
        // A refresh requested while busy, including during a load, is dropped rather than queued.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var (items, error) = await PushedCfgService.ListAsync();
            _onUi(() =>
            {
                // When listing fails, the current rows stay in place; quiet suppresses both the
                // status text and the posted message.
                if (items is null) { if (!quiet) { StatusText = error; _post("Configs from your vendor: " + error); } return; }
                Items.Clear();
                foreach (var c in items)
                {
                    // Compatibility gate: hide a config that isn't for THIS tool's part.
                    PackFit? fit = PackFit.PartOnly;
                    // Without FitOf, every config counts as PartOnly. If FitOf throws, the config
                    // is still shown as NotStated; only a null fit hides it.
                    try { if (FitOf != null) fit = FitOf(c); } catch { fit = PackFit.NotStated; }
                    if (fit is null) continue;            // no fit → hidden
                    Items.Add(new PushedCfgRow(c, fit.Value));
                }
                HasItems = Items.Count > 0;
                // Auto-selects only when exactly one row remains and its fit is PartOnly or the
                // enum's default value. A single row with any other fit is left for the user to
                // pick.
                Selected = (Items.Count == 1 && (Items[0].Fit == default(PackFit) || Items[0].Fit == PackFit.PartOnly)) ? Items[0] : null;
                // For example, three rows give "3 config(s) sent to your licence…", while an empty
                // list clears the status and posts nothing.
                StatusText = Items.Count == 0 ? "" : Items.Count + " config(s) sent to your licence. Pick one and press Load.";
                if (Items.Count > 0) _post(Items.Count + " config(s) from your vendor are available (see \"Configs sent to you\").");
            });
        }
        finally { IsBusy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))] private Task RefreshClickAsync() => RefreshAsync(quiet: false);
    private bool CanRefresh => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync()
    {
        // Selected is read once, so changing the selection during the download does not change
        // which config is opened.
        var row = Selected; if (row is null) return;
        IsBusy = true;
        try
        {
            StatusText = "Downloading " + row.Title + "...";
            var (path, reason, note) = await PushedCfgService.DownloadAsync(row.Cfg);
            // On failure, the reason is shown and posted, and open is not called.
            if (path is null) { StatusText = reason; _post("Config " + row.Title + ": " + reason); return; }
            StatusText = "";
            // A non-empty note from the download is posted before the loading message.
            if (note.Length > 0) _post(note);
            _post("Loading " + row.Title + " (sent by your vendor).");
            _open(path);
        }
        catch (Exception e) { StatusText = "Could not load the config: " + e.Message; _post(StatusText); }
        finally { IsBusy = false; }
    }
    private bool CanLoad => !IsBusy && Selected is not null;

}

/// <summary>One *.flash block row for the candidate review, with the edited checkbox and the
/// row-level progress text as observable state.</summary>
public sealed partial class FlashBlockRow : ObservableObject
{
    public FlashBlock Block { get; }
    public int Number { get; }
    public string Name { get; }
    public int BlockId { get; }
    public string AddressText { get; }
    public string MemSizeText { get; }
    public string PayloadText { get; }
    public string EraseText { get; }
    public bool HasChecksum { get; }
    public string ChecksumText { get; }
    public string PreflightText { get; }
    public bool PreflightIsBad { get; }
    [ObservableProperty] private bool _shouldFlash;
    [ObservableProperty] private string _progressText = "";

    // The per-block checkbox drives the model's ShouldFlash directly.
    partial void OnShouldFlashChanged(bool value) => Block.ShouldFlash = value;

    /// <summary>
    /// Every display string is computed once here; only ShouldFlash and ProgressText change
    /// afterwards.
    /// </summary>
    public FlashBlockRow(FlashBlock b, int number)
    {
        Block = b; Number = number;
        Name = string.IsNullOrEmpty(b.Name) ? "block " + b.BlockId : b.Name;
        BlockId = b.BlockId;
        AddressText = string.IsNullOrEmpty(b.AddrText) ? "?" : b.AddrText;
        // Sizes are shown in KB with at most one decimal, so 1536 bytes shows as "1.5 KB" and 2048
        // bytes as "2 KB".
        MemSizeText = (b.MemSize / 1024.0).ToString("0.#") + " KB";
        PayloadText = (b.DataLen / 1024.0).ToString("0.#") + " KB";
        EraseText = b.ShouldErase ? "yes" : "no";
        HasChecksum = b.Checksum != null;
        ChecksumText = HasChecksum ? b.ChecksumHex : "(none in file)";
        // A null PreflightOk means no encoder check applies, so the row is never flagged as bad.
        if (b.PreflightOk.HasValue) { PreflightIsBad = !b.PreflightOk.Value; PreflightText = b.PreflightOk.Value ? "encoder OK" : "ENCODER FAIL"; }
        else { PreflightIsBad = false; PreflightText = "n/a (factory FRF/ODX)"; }
        // Assigning the field bypasses OnShouldFlashChanged, so building the row never writes back
        // to the block.
        _shouldFlash = b.ShouldFlash;
    }
}

/// <summary>One combo entry of the ambiguous-candidate picker (Label = the dropdown text,
/// Detail = confidence + evidence).</summary>
public sealed class CandidateChoice
{
    public FlashCandidate Candidate { get; }
    public string Label => Candidate.Label;
    /// <summary>
    /// The evidence and its dash separator are added only when Evidence is non-empty.
    /// </summary>
    public string Detail => Candidate.Confidence + (string.IsNullOrEmpty(Candidate.Evidence) ? "" : " — " + Candidate.Evidence);
    public bool IsSelected { get; }
    /// <summary>
    /// A selected entry shows a check mark before its label; the others offer "Treat as" that
    /// label.
    /// </summary>
    public string ButtonText => IsSelected ? "✓ " + Candidate.Label : "Treat as " + Candidate.Label;
    public CandidateChoice(FlashCandidate c, bool selected) { Candidate = c; IsSelected = selected; }
}
