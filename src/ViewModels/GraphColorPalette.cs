/*
 * The trace colours of the log viewer: a named palette for the swatch flyout, with "Auto" (0) first,
 * and the order in which plotted channels without a chosen colour take the others. Colours are
 * 0xAARRGGBB ints, as ChannelAssignmentRow and the chart hold them; templates store the name.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>One entry of the colour flyout.</summary>
public sealed record GraphColorChoice(string Name, int Argb)
{
    public IBrush Brush => GraphColorPalette.BrushFromArgb(Argb);
}

public static class GraphColorPalette
{
    public static readonly GraphColorChoice[] Choices =
    [
        new("Auto", 0),
        new("Blue", unchecked((int)0xFF3E9FE0)), new("Orange", unchecked((int)0xFFFF9F1C)),
        new("Green", unchecked((int)0xFF3ECF7A)), new("Red", unchecked((int)0xFFE05A5A)),
        new("Purple", unchecked((int)0xFFB07CE8)), new("Yellow", unchecked((int)0xFFF2D04B)),
        new("Cyan", unchecked((int)0xFF2EC4C6)), new("Pink", unchecked((int)0xFFF06EAA)),
        new("Brown", unchecked((int)0xFFB07A4A)), new("White", unchecked((int)0xFFE8E8E8)),
    ];

    /// <summary>The colours plotted channels take in turn when none is chosen.</summary>
    public static readonly int[] AutoOrderArgb = Choices.Skip(1).Select(c => c.Argb).ToArray();

    /// <summary>0 (auto) for "Auto" or an unknown name.</summary>
    public static int ArgbFromName(string name) =>
        Choices.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))?.Argb ?? 0;

    public static string NameFromArgb(int argb) => Choices.FirstOrDefault(c => c.Argb == argb)?.Name ?? "Auto";

    public static IBrush BrushFromArgb(int argb) => new ImmutableSolidColorBrush(Color.FromUInt32(unchecked((uint)argb)));
}
