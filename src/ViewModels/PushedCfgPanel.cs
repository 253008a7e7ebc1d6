/*
 * The "Configs sent to you" panel: lists the configs the vendor sent for this licence, filters each
 * through the optional FitOf gate, and shows the survivors as rows; loading downloads the selected
 * one and passes the local path to the open callback. IsBusy guards both commands, so a refresh and
 * a load never run together. The list rebuild and its status text go through the onUi callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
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
