/*
 * Describes the ECU target for a preset, and the list shows it by its label.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>ECU a single preset row is scoped to (platform + optional model name).</summary>
public sealed class ActuatorEcuPreset
{
    public string Label { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Ecu { get; init; } = "";

    /// <summary>Maker of the ECU.</summary>
    public Make Make { get; init; }

    /// <summary>
    /// List controls without a template display Label through ToString.
    /// </summary>
    public override string ToString() => Label;
}
