/*
 * The rows that the guided diagnostics page lists: dossiers, detail sections, setpoints, figures and
 * the answers of the decision-tree step on screen. Each wraps its catalog item and shows its fields.
 */
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Core.Diagnostics;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class DossierRow
{
    public required GffDtcEntry Entry { get; init; }
    public string Dtc => Entry.Dtc;
    public string Title => Entry.Dossier?.Title ?? "";
    public string Subtitle => Entry.Dossier?.Platforms ?? "";
    public bool HasTree => Entry.Dossier?.TreeFile.Length > 0;
}

public sealed class DetailSection
{
    public string Header { get; init; } = "";
    public string Body { get; init; } = "";
}

public sealed class SetpointRow
{
    public required Setpoint Setpoint { get; init; }
    public string Name => Setpoint.Name;
    public string Value => Setpoint.Value;
    public string Unit => Setpoint.Unit;
}

public sealed class BoundSetpointRow
{
    public required GffCatalog.BoundSetpoint Bound { get; init; }
    public string Name => Bound.Name;
    public string Spec => Bound.Spec;
    public string Did => Bound.Did;
}

public sealed class FigureRow
{
    public required GffCatalog.GffImage Image { get; init; }
    public string Caption => Image.Caption;
}

public sealed class TreeAnswer
{
    public string Label { get; init; } = "";
    public required RelayCommand SelectCommand { get; init; }
}
