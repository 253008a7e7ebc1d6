/*
 * Adaptation-reset routines of the DSG gearbox. Every reset runs the same steps on the aimed module:
 * the extended session (10 03), then RoutineControl start (31 01) with the reset's routine id.
 * Messages go to the caller's log with a level; 3 marks a failure.
 */
namespace J2534RamLogger.Core.Managers;

public static class DsgAdaptationReset
{
    /// <summary>The reset routines and their routine ids.</summary>
    public enum Rid : ushort
    {
        ClutchAdaptation = 0x0216,
        GearSelectorAdaptation = 0x0217,
        AllAdaptations = 0x0218,
    }

    public static IReadOnlyList<Rid> AllKnown { get; } = Enum.GetValues<Rid>();

    public static string Name(Rid rid) => rid switch
    {
        Rid.ClutchAdaptation => "Reset clutch adaptation (K1/K2)",
        Rid.GearSelectorAdaptation => "Reset gear selector adaptation",
        Rid.AllAdaptations => "Reset all adaptation values",
        _ => rid.ToString(),
    };

    /// <summary>Runs the reset; true when the gearbox accepted the routine start.
    /// <paramref name="timeoutMs"/> below zero waits the default 5 s for the answer.</summary>
    public static bool Run(LogPatchClient client, Rid rid, Action<string, int> log, int timeoutMs)
    {
        ushort id = (ushort)rid;
        log($"{Name(rid)}: 10 03, then 31 01 {id:X4}", 1);
        var s = client.Transact([0x10, 0x03], 1000);
        if (s is not [0x50, 0x03, ..]) { log("extended session not entered: " + Describe(s), 3); return false; }
        var r = client.Transact([0x31, 0x01, (byte)(id >> 8), (byte)id], timeoutMs < 0 ? 5000 : timeoutMs);
        if (r is [0x71, 0x01, ..]) { log("routine accepted: " + Convert.ToHexString(r), 1); return true; }
        log("routine refused: " + Describe(r), 3);
        return false;
    }

    private static string Describe(byte[]? r) => r switch
    {
        null => "no response",
        [0x7F, _, var nrc, ..] => "NRC " + LogPatchClient.NrcText(nrc),
        _ => Convert.ToHexString(r),
    };
}
