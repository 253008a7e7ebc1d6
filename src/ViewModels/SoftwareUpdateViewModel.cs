/*
 * "Custom ECU Flash": opens a local flash file, shows what FlashFileDetector makes of it (headline and
 * candidates), builds the chosen candidate's blocks for review (FlashBlockRow) and writes the ticked
 * blocks through FlashSequence on the connected module, with progress and a log.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using RamLogger;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class SoftwareUpdateViewModel : ViewModelBase
{
    private byte[] _image = [];
    private FlashFileInfo? _info;
    private FlashContainer? _container;

    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private string _headline = "Open a flash file to see what it holds.";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private int _progress;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(FlashCommand))] private bool _isFlashing;
    public ObservableCollection<CandidateChoice> Candidates { get; } = [];
    public ObservableCollection<FlashBlockRow> Blocks { get; } = [];
    public ObservableCollection<string> Log { get; } = [];

    /// <summary>Opens the MG1 customisations dialog before an MG1 file is flashed; the view sets it with Mg1CustomisationsWindow.Wire.</summary>
    public Func<Mg1CustomisationsInput, Task<Mg1CustomisationsResult?>>? Mg1CustomiseHook { get; set; }

    /// <summary>Reads <paramref name="path"/> and detects its family; a single candidate is chosen at once.</summary>
    public void Open(string path)
    {
        _image = File.ReadAllBytes(path);
        FileName = Path.GetFileName(path);
        _info = FlashFileDetector.Detect(_image);
        Headline = _info.Headline;
        Status = "";
        Choose(_info.Best);
    }

    [RelayCommand]
    private void ChooseCandidate(CandidateChoice choice) => Choose(choice.Candidate);

    private void Choose(FlashCandidate? cand)
    {
        Candidates.Clear();
        foreach (var c in _info?.Candidates ?? []) Candidates.Add(new CandidateChoice(c, c == cand));
        Blocks.Clear();
        _container = null;
        if (cand == null) { FlashCommand.NotifyCanExecuteChanged(); return; }
        var built = FlashFileDetector.TryBuild(_image, cand, FileName);
        _container = built.Container;
        if (!built.Ok) Status = built.Error!;
        else
        {
            // Every block is offered ticked; the review unticks what is not to be written.
            int n = 1;
            foreach (var b in _container!.Blocks) { b.ShouldFlash = true; Blocks.Add(new FlashBlockRow(b, n++)); }
            Status = Blocks.Count + " block(s) ready: review them, then flash.";
        }
        FlashCommand.NotifyCanExecuteChanged();
    }

    private bool CanFlash() => !IsFlashing && _container is { Blocks.Count: > 0 };

    [RelayCommand(CanExecute = nameof(CanFlash))]
    private async Task FlashAsync()
    {
        // An MG1 file is offered the MG1 customisations first. No code here writes them into the file,
        // so only "leave as supplied" goes on; Cancel or a change stops before anything is written.
        if (Candidates.FirstOrDefault(c => c.IsSelected)?.Candidate.Family == "mg1" && Mg1CustomiseHook is { } hook)
        {
            var mg1 = await hook(new Mg1CustomisationsInput { AllowLeave = true });
            if (mg1 is not { Cat: 0, Sound: null })
            {
                Status = mg1 == null ? "Flash cancelled; nothing was written." : "Not flashed: the MG1 customisations cannot be written into the file in this build.";
                return;
            }
        }
        IsFlashing = true;
        Log.Clear();
        Progress = 0;
        var ok = await Task.Run(() => RunOnModule(_container!, line => Dispatcher.UIThread.Post(() => Log.Add(line)),
            s => Dispatcher.UIThread.Post(() =>
            {
                Progress = s.OverallPct;
                Status = s.Phase + (s.Block == "" ? "" : " " + s.Block) + " (" + s.OverallPct + "%)";
                foreach (var r in Blocks) if (r.Name == s.Block) r.ProgressText = s.Phase;
            })));
        // The posted progress lines run before this empty job: the last status below is not overwritten.
        await Dispatcher.UIThread.InvokeAsync(() => { });
        IsFlashing = false;
        Status = ok ? "Flash complete." : Log.LastOrDefault(l => l.StartsWith("Not connected")) ?? "Flash failed: see the log.";
    }

    /// <summary>Connects with the last settings when no link is up (its report goes to <paramref name="levelLog"/> at the
    /// phase level 2 when given), then runs the sequence on the worker thread.</summary>
    internal static bool RunOnModule(FlashContainer fc, Action<string> log, Action<FlashStatus> status, Action<string, int>? levelLog = null)
    {
        var svc = ConnectionService.Instance;
        if (svc.Client == null)
        {
            if (!svc.CanConnectWithLastSettings) { log("Not connected: set up the connection in the bar at the top."); return false; }
            try { svc.ConnectWithLastSettings(levelLog == null ? log : l => levelLog(l, 2)); }
            catch (Exception) { }   // ConnectError holds the reason, logged just below
        }
        var client = svc.Client;
        if (client == null) { log("Not connected: " + (svc.ConnectError ?? "no link")); return false; }
        client.MarkFlashWorkerThread(true);
        try
        {
            return FlashSequence.Run(client, fc, 0x11, true, false, levelLog ?? ((l, _) => log(l)), status, () => false,
                false, null, 0, false, true, false);
        }
        catch (IOException ex) { log(ex.Message); return false; }
        finally { client.MarkFlashWorkerThread(false); }
    }
}
