/*
 * Wraps a pushed logger config and its pack-fit result for display, merging the fit text and the
 * file's note into a single detail line.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class PushedCfgRow
{
    public PushedCfg Cfg { get; }
    public string Title => Cfg.FileName;
    public string Detail
    {
        get
        {
            string head = LoggerPackService.FitText(Fit);
            // The separator is added only when both parts are non-empty. If both are empty, the
            // result is empty and HasDetail is false.
            return (head is { Length: > 0 } ? head + (Cfg.Note.Length > 0 ? "  ·  " : "") : "") + Cfg.Note;
        }
    }
    public bool HasDetail => Detail.Length > 0;
    public PackFit Fit { get; }

    public PushedCfgRow(PushedCfg cfg, PackFit fit = PackFit.PartOnly)
    {
        Cfg = cfg;
        Fit = fit;
    }
}
