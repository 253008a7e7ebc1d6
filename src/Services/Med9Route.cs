/*
 * Detect runs a fixed probe sequence against an engine controller through the supplied transact
 * function. It clears the client's route flags, optionally pings the 0x3E cave, and tries the
 * patch unlock with ID1/ID2. It falls back to the stock 0x2C probe only when the patch did not
 * unlock and the route is not forced to patched. Its findings are written to the client's
 * Med9Mode, Med9Dli and DidOnly flags and also returned as an Outcome, and status text goes out
 * only through the hex, info, pass and fail callbacks.
 */
namespace J2534RamLogger.Avalonia.Services;

/// <summary>Which RAM-logging route a MED9 connect can use: the addon patch
/// (0x3E cave, unlocked with ID1/ID2, up to 127 channels) or stock
/// defineByMemoryAddress (0x2C, up to 47 channels). Each route is probed on
/// the car, never assumed.</summary>
public static class Med9Route
{
    /// <summary>
    /// route is only compared with ForceStock and ForcePatched, so any other value behaves like
    /// Auto.
    /// </summary>
    public const int Auto = 0;
    public const int ForcePatched = 1;
    public const int ForceStock = 2;

    /// <summary>A connect's detect/enable/fallback as one pure routine, so the
    /// routes are testable without a car: every device interaction rides
    /// the <paramref name="transact"/> and the status lines ride the callbacks.</summary>
    public static Outcome Detect(LogPatchClient client,
        Func<byte[], int, byte[]?> transact, int route,
        bool haveIds, uint id1, uint id2,
        Action<string> hex, Action<string> info,
        Action<string> pass, Action<string> fail)
    {
        // Clearing the flags first means a failed probe never leaves a route from an earlier
        // connect switched on.
        client.Med9Mode = false;                  // re-detect every connect
        client.Med9Dli = false;
        client.Med9Reset();
        client.Med9DliReset();
        var caveSeen = false;

        // Forced-stock sessions skip the 0x3E cave probe.
        if (route != ForceStock)
        {
            var detect = transact(new byte[] { 0x3E, 0xB4 }, 1200);
            hex("tx 3E B4      rx " + Hex(detect));
            // A positive reply echoes the service id plus 0x40, so 0x3E comes back as 0x7E. A null
            // or empty reply counts as no cave.
            caveSeen = detect is { Length: >= 1 } && detect[0] == 0x7E;
            info(caveSeen ? "Addon logging patch DETECTED (the 0x3E cave answered)."
                          : "No addon patch (0x3E cave did not answer).");
        }

        // --- Patched DLI route ---
        if ((caveSeen || route == ForcePatched) && haveIds)
        {
            client.Med9Id1 = id1;
            client.Med9Id2 = id2;
            // The payload is 3E B5 followed by ID1 and ID2 as four big-endian bytes each, ten
            // bytes in all; for example, ID1 0x12345678 adds 12 34 56 78.
            var payload = new List<byte> { 0x3E, 0xB5 };
            foreach (var id in new[] { id1, id2 })
            {
                payload.Add((byte)(id >> 24)); payload.Add((byte)(id >> 16));
                payload.Add((byte)(id >> 8)); payload.Add((byte)id);
            }
            var unlock = transact(payload.ToArray(), 1500);
            hex("tx " + Hex(payload.ToArray()) + "   rx " + Hex(unlock));
            if (unlock is { Length: >= 1 } && unlock[0] == 0x7E)
            {
                client.Med9Mode = true;
                pass("Patch unlocked — up to " + 127 + " RAM channels, one request per sample.");
            }
            else if (unlock is { Length: >= 3 } && unlock[0] == 0x7F)
                fail("Patch is present but the unlock was refused (" + LogPatchClient.NrcText(unlock[2]) + "). "
                   + "ID1/ID2 in the loaded .ecu belong to a DIFFERENT flash — load the .ecu that matches the file on this car.");
            else
                fail("Patch is present but the unlock got no answer.");
        }
        else if (caveSeen || route == ForcePatched)
            fail((caveSeen ? "The addon patch IS present on this car, but no ID1/ID2 are loaded so it cannot be unlocked. "
                           : "Patched route forced, but no ID1/ID2 are loaded. ")
                + "Open the matching MED9 .cfg or .ecu (e.g. S3_DSG_115AP.ecu) with \"Open cfg...\" — "
                + "its [Communication] ID1/ID2 are the unlock key. You can do it now, without disconnecting.");

        // --- Stock route (DLI) ---
        if (!client.Med9Mode && route != ForcePatched)
        {
            var probe = transact(new byte[] { 0x2C, 0xF0, 0x04 }, 1000);
            hex("tx 2C F0 04   rx " + Hex(probe));
            // 0x6C is the positive reply to 0x2C.
            if (probe is { Length: >= 1 } && probe[0] == 0x6C)
            {
                client.Med9Dli = true;
                pass("Stock defineByMemoryAddress WORKS — up to " + 47 + " RAM channels with no patch"
                   + " (one request per local id, so fewer channels than the patch)."
                   + (caveSeen ? "  NOTE: this car IS patched — load the matching .ecu to use the faster route." : ""));
            }
            else if (probe is { Length: >= 3 } && probe[0] == 0x7F)
                fail("Stock 0x2C refused (" + LogPatchClient.NrcText(probe[2]) + ") — no RAM logging on this ECU without the addon flash patch. "
                   + "Measurement blocks (0x21) and DTCs still work.");
            else
                fail("No answer to 0x2C — RAM logging unavailable; blocks and DTCs may still work.");
        }

        // DidOnly is set exactly when neither route worked.
        client.DidOnly = !client.Med9Mode && !client.Med9Dli;
        return new Outcome(client.Med9Mode, client.Med9Dli, caveSeen);
    }

    /// <summary>
    /// Bytes print as spaced hex, so { 0x7E, 0x01 } gives "7E 01"; null or empty gives "(none)".
    /// </summary>
    static string Hex(byte[]? b) => b == null || b.Length == 0 ? "(none)" : BitConverter.ToString(b).Replace('-', ' ');

    /// <summary>The detected routes and whether the patch cave answered.</summary>
    public sealed record Outcome(bool Patched, bool Stock, bool CaveSeen)
    {
        public bool Any => Patched || Stock;
    }
}
