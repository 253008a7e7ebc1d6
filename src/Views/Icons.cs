/*
 * Builds a fixed set of vector icon shapes for the Avalonia views. Each shape is parsed once from
 * an SVG-style path string into a Geometry held in a public static readonly field. Every field
 * goes through the helper P when the class is first used, so views share the same Geometry objects
 * instead of parsing a shape each time it is shown.
 */
using Avalonia.Media;


namespace J2534RamLogger.Avalonia.Views;

/// <summary>
/// The static initializer sets the fields in declaration order. If any path string failed to parse,
/// the exception would surface as a TypeInitializationException, and no icon in the class could be
/// read afterwards.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Parses the path mini-language: uppercase commands take absolute coordinates, and lowercase
    /// ones are relative to the current point.
    /// </summary>
    private static Geometry P(string data) => StreamGeometry.Parse(data);



    public static readonly Geometry ChevronDown  = P(
        "M16.59 8.58998L12 13.17L7.41 8.58998L6 9.99998L12 16L18 9.99998L16.59 8.58998Z");
    public static readonly Geometry ChevronUp    = P(
        "M7.41 15.41L12 10.83L16.59 15.41L18 14L12 8L6 14L7.41 15.41Z");
    public static readonly Geometry ChevronRight = P(
        "M9.86002 18L15.86 12L9.86002 6L8.45003 7.41L13.03 12L8.45003 16.59L9.86002 18Z");
    public static readonly Geometry ChevronLeft  = P(
        "M14.1 7.41L9.51003 12L14.1 16.59L12.69 18L6.69 12L12.69 6L14.1 7.41Z");
    public static readonly Geometry ChevronsLeft = P(
        "M6 18H8V6H6M18 6L9.5 12L18 18V6Z");
    /// <summary>
    /// Relative commands chain from the last point, so "M16 6h2v12h-2" moves to 16,6, then runs to
    /// 18,6, 18,18 and back to 16,18.
    /// </summary>
    public static readonly Geometry ChevronsRight = P(
        "M16 6h2v12h-2m-9-3.5L13.49 12L7 9.5v5z");

    public static readonly Geometry Play = P(
        "M8 5V19L19 12L8 5Z");
    public static readonly Geometry Stop = P(
        "M18 18H6V6H18V18Z");
    public static readonly Geometry Pause = P(
        "M14 19H18V5H14M6 19H10V5H6V19Z");
    public static readonly Geometry Record = P(
        "M12 20C16.42 20 20 16.42 20 12C20 7.58 16.42 4 12 4C7.58 4 4 7.58 4 12C4 16.42 7.58 20 12 20Z");

    /// <summary>
    /// In "a4 4 0 01-4 4", the packed "01" reads as large-arc flag 0 and sweep flag 1, followed by
    /// the relative end point -4,4.
    /// </summary>
    public static readonly Geometry Plug = P(
        "M16 7v4a4 4 0 01-4 4v5M8 7v4a4 4 0 004 4V3M7 7h10");
    public static readonly Geometry Unplug = P(
        "M16 7v4A4 4 0 0112 15m-2 2v6m0-12V3M7 7h10");
    public static readonly Geometry List = P(
        "M3 4h18v2H3zM3 11h18v2H3zM3 18h18v2H3z");
    public static readonly Geometry Grid = P(
        "M3 3h8v8H3zM13 3h8v8h-8zM3 13h8v8H3zM13 13h8v8h-8z");
    public static readonly Geometry Check = P(
        "M20 6L9 17L4 12L5.41 10.59L9 14.17L18.59 4.58L20 6Z");
    public static readonly Geometry Refresh = P(
        "M12 6V2L7 7l5 5V8a3 3 0 110 6 3 3 0 010-6z");
    public static readonly Geometry Folder = P(
        "M10 4L12 6H20C21.1046 6 22 6.89543 22 8V18C22 19.1046 21.1046 20 20 20H4C2.89543 20 2 19.1046 2 18V6C2 4.89543 2.89543 4 4 4H10Z");
    /// <summary>
    /// Replace runs on the literal before parsing, so the parser receives "4.15c" at that spot;
    /// 4.150 and 4.15 denote the same value.
    /// </summary>
    public static readonly Geometry Share = P(
        "M18 16.08c-.76 0-1.44.3-1.96.77L8.91 12.7c.05-.23.09-.46.09-.7s-.04-.47-.09-.7l7.05-4.11A2.99 2.99 0 0018 7a3 3 0 10-3-3c0 .24.04.47.09.7L8.04 8.81A2.99 2.99 0 006 8a3 3 0 000 6c.76 0 1.44-.3 1.96-.77l7.13 4.150c-.05.21-.09.43-.09.66a2.93 2.93 0 102.93-2.92z".Replace("4.150c", "4.15c"));
    public static readonly Geometry Save = P(
        "M5 3h12l2 2v6M3 3v18h7M12 16l5 5-5 5M7 8h8M7 12h8");
    public static readonly Geometry Upload = P(
        "M13 5v7a2 2 0 104 0V5M11 5H6a2 2 0 00-2 2v8a2 2 0 002 2h5m-1-8l-4-4-4 4m4-4v12");
    public static readonly Geometry Sliders = P(
        "M3 6h7m4 0h7m-7 0V4m0 2v2m-7 8h7m4 0h7m-7 0V6m0 2v2m-7 8h7m4 0h7m-7 0v-2m0 2v2");
    public static readonly Geometry Search = P(
        "M21 21l-4.35-4.35M17 10a7 7 0 10-14 0 7 7 0 0014 0z");
    public static readonly Geometry Wifi = P(
        "M8.288 15.038a5.25 5.25 0 017.424 0M5.106 11.856c3.807-3.808 9.98-3.808 13.788 0M1.924 8.674c5.565-5.565 14.587-5.565 20.152 0M12.53 18.22l-.53.53-.53-.53a.75.75 0 011.06 0z");
    public static readonly Geometry Battery = P(
        "M7 4v16M13 0v20M18.5 4v16M20 1.75v20.5");
    public static readonly Geometry Expand = P(
        "M6 3h6v2H8v4H6V3zM18 21h-6v-2h4v-4h2v6z");
    /// <summary>
    /// The newline and spaces only separate tokens, and the second M starts another figure inside
    /// the same Geometry.
    /// </summary>
    public static readonly Geometry Toolbox = P(
        "M 20 3 L 11 12 L 3 20 L 16 19 C 18 19 19 18 19 16 L 20 3 Z\n" +
        "M 15.5 11.5 a 0.75 0.75 0 1 0 1.5 0 a 0.75 0.75 0 1 0 -1.5 0");
    public static readonly Geometry Bolt = P(
        "M13 3L4 14h6l-1 7 9-11h-6z");
    public static readonly Geometry Stethoscope = P(
        "M4.8 2.655A.739.739 0 015.54 2h1.712a.75.75 0 010 1.5H6.25v4.5a3.751 3.751 0 003 3.675V15a4.5 4.5 0 109 0v-.209A3.751 3.751 0 0018.25 11V6.5h-1a.75.75 0 010-1.5h1.712a.739.739 0 01.74.655l1.474 9.566A2.25 2.25 0 0119.763 18h-2.358l-.5-3.5h-1.25l.5 3.5H10.347l-.5-3.5h-1.25l.5 3.5H6.739a2.25 2.25 0 01-2.224-1.88L3.042 2.655zM5 20.25c0 .414.336.75.75.75s.75-.336.75-.75-.336-.75-.75-.75-.75.336-.75.75z");
    /// <summary>
    /// The pieces are joined with no separator. This still parses because each piece opens with its
    /// own M command and so starts a new figure.
    /// </summary>
    public static readonly Geometry Palette = P(
        "M12 22a10 10 0 010-20 9 9 0 019 9c0 1.5 -1 3 -3 3h-2a2 2 0 010 4h1.5c.83 0 1.5 .67 1.5 1.5S11.33 22 12 22z" +
        "M6.5 11.5a1 1 0 100-2 1 1 0 000 2z" +
        "M9.5 7.5a1 1 0 100-2 1 1 0 000 2z" +
        "M14.5 7.5a1 1 0 100-2 1 1 0 000 2z");
    public static readonly Geometry Chip = P(
        "M9 3v1H7l-2 2v2H4v2h1v2H4v2h1v2l2 2h2v1h2v-1h2v1h2v-1h2l2-2v-2h1v-2h-1v-2h1V7l-2-2h-2V3h-2v1h-2V3H9zm1 3h6l1 1v6l-1 1H10l-1-1V7l1-1zm1 1v6h4V7h-4z");
}
