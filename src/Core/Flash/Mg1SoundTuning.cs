/*
 * The MG1 pops-and-crackles table: how long the effect runs, in hundredths of a second, for each
 * engine speed (RpmAxis, ten columns) and gear (GearAxis, ten rows, -1 = reverse). Spec carries the
 * cells the user changed, indexed rpm column × 10 + gear row.
 */
namespace J2534RamLogger;

public static class Mg1SoundTuning
{
    public static readonly int[] RpmAxis = [1000, 1500, 2000, 2500, 3000, 3500, 4000, 4500, 5000, 5500];
    public static readonly int[] GearAxis = [-1, 0, 1, 2, 3, 4, 5, 6, 7, 8];

    /// <summary>A requested table edit: Raw holds hundredths for the changed cells (null = keep as supplied).</summary>
    public sealed class Spec
    {
        /// <summary>Which copies of the table to write.</summary>
        public bool[] SetMask { get; } = new bool[4];
        public int?[] Raw { get; } = new int?[100];
        public bool IsEmpty => Array.TrueForAll(Raw, v => v == null);
    }
}
