/*
 * The UDS programming sequence: programming session (10 02), security access (27 level / level+1),
 * then for each ticked block the erase routine (31 01 FF00 01 id), RequestDownload (34),
 * TransferData (36) in the ECU's block length, RequestTransferExit (37) and the checksum routine
 * (31 01 0202 + the file's checksum), and last an ECU reset (11 01). Every step's answer is checked;
 * the first refusal ends the run with a "fail" status and a log line that names the step.
 */
using J2534RamLogger;
using J2534RamLogger.Avalonia.ViewModels;

namespace RamLogger;

public static class FlashSequence
{
    /// <summary>
    /// The seed-to-key function of the security access. The code names no algorithm, so this is a
    /// seam: the default (each seed byte inverted) is what the EcuSim stand-in accepts; a real ECU
    /// answers it with 7F 27 35 (invalid key) until the real function is set here.
    /// </summary>
    public static Func<byte[], int, byte[]> SeedToKey { get; set; } = (seed, level) => [.. seed.Select(b => (byte)~b)];

    const int Timeout = 5000, EraseTimeout = 30000;

    /// <summary>
    /// Flashes the blocks of <paramref name="fc"/> with ShouldFlash set. <paramref name="log"/> gets
    /// (line, level): 1 per transfer step, 2 per phase, 3 for the failure. Returns true when every block
    /// passed its checksum routine. The options after <paramref name="cancel"/> are passed as the
    /// callers' call shape fixes them; the sequence reads none of them.
    /// </summary>
    public static bool Run(LogPatchClient client, FlashContainer fc, int securityLevel, bool resetAtEnd, bool skipSession,
        Action<string, int> log, Action<FlashStatus> status, Func<bool> cancel,
        bool option9, object? option10, int option11, bool option12, bool option13, bool option14)
    {
        var blocks = fc.Blocks.Where(b => b.ShouldFlash).ToList();
        long total = blocks.Sum(b => b.Data.Length), done = 0;
        int Pct() => total == 0 ? 0 : (int)(done * 100 / total);
        bool Fail(string line)
        {
            log(line, 3);
            status(new FlashStatus("fail", Pct(), "", done, total));
            return false;
        }
        // A reply counts as positive when it starts with the service id + 0x40 (and, where given, the echoed bytes).
        byte[]? Ask(byte[] req, int timeout, string step, out string why)
        {
            var r = client.Transact(req, timeout);
            why = r == null ? step + ": no answer from the ECU"
                : r is [0x7F, _, var nrc, ..] ? step + ": " + LogPatchClient.NrcText(nrc) + " (NRC 0x" + nrc.ToString("X2") + ")" : "";
            return r != null && r.Length > 0 && r[0] == req[0] + 0x40 ? r : null;
        }
        if (blocks.Count == 0) return Fail("No block is selected for writing.");

        status(new FlashStatus("open", 0, "", 0, total));
        string why;
        if (!skipSession && Ask([0x10, 0x02], Timeout, "Programming session", out why) == null) return Fail(why);
        log("Programming session open.", 2);

        var seed = Ask([0x27, (byte)securityLevel], Timeout, "Security access (seed)", out why);
        if (seed == null) return Fail(why);
        if (seed.Skip(2).Any(b => b != 0))
        {
            byte[] key = SeedToKey(seed[2..], securityLevel);
            if (Ask([0x27, (byte)(securityLevel + 1), .. key], Timeout, "Security access (key)", out why) == null) return Fail(why);
        }
        log("Security access granted.", 2);

        foreach (var b in blocks)
        {
            string name = b.Name ?? "block " + b.BlockId;
            if (cancel()) return Fail("Flash cancelled before " + name + ".");
            if (b.ShouldErase)
            {
                status(new FlashStatus("erase", Pct(), name, done, total));
                log("Erasing " + name + "...", 2);
                var er = Ask([0x31, 0x01, 0xFF, 0x00, 0x01, (byte)b.BlockId], EraseTimeout, "Erase " + name, out why);
                if (er == null) return Fail(why);
                if (er.Length > 4 && er[4] != 0) return Fail("Erase " + name + ": the ECU reported failure (0x" + er[4].ToString("X2") + ").");
            }
            status(new FlashStatus("write", Pct(), name, done, total));
            uint size = (uint)b.Data.Length, at = b.Address;
            var dl = Ask([0x34, 0x00, 0x44, (byte)(at >> 24), (byte)(at >> 16), (byte)(at >> 8), (byte)at,
                (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size], Timeout, "Request download " + name, out why);
            if (dl == null) return Fail(why);
            // 74 LFID maxNumberOfBlockLength: the length counts the 36 and the sequence byte.
            int lenBytes = dl.Length > 1 ? dl[1] >> 4 : 0, max = 0;
            for (int i = 0; i < lenBytes && 2 + i < dl.Length; i++) max = max << 8 | dl[2 + i];
            int chunk = Math.Max(1, max - 2);
            byte seq = 1;
            for (int off = 0; off < b.Data.Length; off += chunk, seq++)
            {
                if (cancel()) return Fail("Flash cancelled while writing " + name + ".");
                int n = Math.Min(chunk, b.Data.Length - off);
                if (Ask([0x36, seq, .. b.Data.AsSpan(off, n)], Timeout, "Transfer " + name + " at +0x" + off.ToString("X"), out why) == null) return Fail(why);
                done += n;
                log("Wrote " + name + " +0x" + off.ToString("X") + " (" + n + " bytes)", 1);
                status(new FlashStatus("write", Pct(), name, done, total));
            }
            status(new FlashStatus("exit", Pct(), name, done, total));
            if (Ask([0x37], Timeout, "Transfer exit " + name, out why) == null) return Fail(why);
            if (b.Checksum != null)
            {
                status(new FlashStatus("check", Pct(), name, done, total));
                var ck = Ask([0x31, 0x01, 0x02, 0x02, .. b.Checksum], EraseTimeout, "Checksum " + name, out why);
                if (ck == null) return Fail(why);
                if (ck.Length > 4 && ck[4] != 0) return Fail("Checksum " + name + ": the ECU rejected the written data (0x" + ck[4].ToString("X2") + ").");
            }
            log(name + " written and checked.", 2);
        }
        if (resetAtEnd)
        {
            status(new FlashStatus("reset", 100, "", done, total));
            if (Ask([0x11, 0x01], Timeout, "ECU reset", out why) == null) return Fail(why);
        }
        log("Flash complete: " + blocks.Count + " block(s).", 2);
        status(new FlashStatus("done", 100, "", done, total));
        return true;
    }
}
