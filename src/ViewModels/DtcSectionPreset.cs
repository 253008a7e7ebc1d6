/*
 * Groups trouble codes under a make, label and section, with every property settable only at
 * initialization.
 */
namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>
    /// Quick-fill reference for well-known DTC code ranges.
    /// </summary>
    public sealed class DtcSectionPreset
    {
        public Make Make { get; init; }
        /// <summary>
        /// Text conversion yields the label.
        /// </summary>
        public override string ToString() => Label;

        public string Label { get; init; } = "";
        public string Section { get; init; } = "";
        public string[] Codes { get; init; } = System.Array.Empty<string>();
    }
}
