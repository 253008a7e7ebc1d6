/*
 * FlashBlockRow turns a FlashBlock into display strings and writes its checkbox back to the block,
 * and CandidateChoice wraps a candidate for the picker. (The "Configs sent to you" panel is in
 * PushedCfgPanel.cs.)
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
