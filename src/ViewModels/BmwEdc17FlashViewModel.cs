/*
 * "BMW EDC17 Flash": opens a flash file, offers the options of what to write, and flashes it over the
 * BMW route (ENET/HSFZ to the DME) through FlashSequence. The sequence's log and phases are mirrored
 * into the page's status lines (and the shared log) and into its five-step bar.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;
using RamLogger;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>One choice of what to write; CalOnly ticks only the CAL block.</summary>
public sealed record Edc17FlashOption(string Description, bool CalOnly);

public sealed partial class BmwEdc17FlashViewModel : ViewModelBase
{
    private FlashContainer? _container;
    public Edc17FlashOption[] Options { get; } = [new("Calibration only (CAL)", true), new("Every block in the file", false)];
    [ObservableProperty] private Edc17FlashOption _selectedOption;
    [ObservableProperty] private string _fileName = "No file opened.";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(FlashCommand))] private bool _isFlashing;
    public FlashStep[] Steps { get; } = [new("Session"), new("Erase"), new("Write"), new("Check"), new("Reset")];
    public ObservableCollection<BmwFlashLogLine> StatusLines { get; } = [];

    public BmwEdc17FlashViewModel() => _selectedOption = Options[0];

    /// <summary>Reads and builds <paramref name="path"/>; a file of no known family gets the detector's headline as a Bad line.</summary>
    public void Open(string path)
    {
        var image = File.ReadAllBytes(path);
        FileName = Path.GetFileName(path);
        var info = FlashFileDetector.Detect(image);
        var built = info.Best == null ? null : FlashFileDetector.TryBuild(image, info.Best, FileName);
        _container = built?.Container;
        AddLine(info.Headline, _container == null ? ToolboxLogLevel.Bad : ToolboxLogLevel.Head);
        if (built is { Ok: false }) AddLine(built.Error!, ToolboxLogLevel.Bad);
        FlashCommand.NotifyCanExecuteChanged();
    }

    private bool CanFlash() => !IsFlashing && _container != null;

    [RelayCommand(CanExecute = nameof(CanFlash))]
    private async Task FlashAsync()
    {
        foreach (var b in _container!.Blocks) b.ShouldFlash = !SelectedOption.CalOnly || b.ShortName == "CAL";
        foreach (var s in Steps) s.Done = s.Active = false;
        IsFlashing = true;
        AddLine("Flashing " + FileName + ": " + SelectedOption.Description, ToolboxLogLevel.Head);
        await Task.Run(() => SoftwareUpdateViewModel.RunOnModule(_container, l => Dispatcher.UIThread.Post(() => OnLog(l, 3)),
            s => Dispatcher.UIThread.Post(() => OnStatus(s)), (l, lv) => Dispatcher.UIThread.Post(() => OnLog(l, lv))));
        IsFlashing = false;
    }

    /// <summary>Mirrors one sequence log line: per-chunk lines (level 1) are left out, phase lines are Ok, failures Bad.</summary>
    public void OnLog(string line, int level)
    {
        if (level >= 2) AddLine(line, level >= 3 ? ToolboxLogLevel.Bad : ToolboxLogLevel.Ok);
    }

    /// <summary>Moves the step bar to the phase's step: the steps before it are done; "done" completes every step.</summary>
    public void OnStatus(FlashStatus s)
    {
        int at = s.Phase switch { "open" => 0, "erase" => 1, "write" or "exit" => 2, "check" => 3, "reset" => 4, "done" => 5, _ => -1 };
        if (at < 0) return;
        for (int i = 0; i < Steps.Length; i++) { Steps[i].Done = i < at; Steps[i].Active = i == at; }
    }

    private void AddLine(string text, ToolboxLogLevel level)
    {
        StatusLines.Add(new BmwFlashLogLine(text, level));
        BmwFlashLogMirror.ToSharedLog(text, level);
    }
}
