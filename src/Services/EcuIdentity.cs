/*
 * Reads an ECU's identity with UDS ReadDataByIdentifier requests (0x22 plus the two DID bytes) and
 * renders the positive 0x62 replies as trimmed printable text. DIDs from F100 to F1FF are cached
 * on the client under its identity lock, so each is requested at most once and can still be served
 * while the line is leased away. ReadFull builds a whole Identity and stops early when its gating
 * DIDs go unanswered. The SGBD helpers read DID F150 and look up its three data bytes in the
 * measurement catalog.
 */
namespace J2534RamLogger.Avalonia.Services;

/// <summary>
/// What is actually on the other end of the diagnostic line, read from the ECU itself via the
/// standard identity DIDs.
/// </summary>
public static class EcuIdentity
{
    /// <summary>
    /// Reads a single DID and renders it as text. Empty means the ECU did not answer that DID
    /// (NRC, timeout) — "not reported" is an answer we show, not a failure.
    /// </summary>
    public static string ReadDid(LogPatchClient client, ushort did)
    {
        // Identity DIDs never change within a session, so once answered we serve the cached copy.
        var isIdentityDid = did >= 0xF100 && did <= 0xF1FF;
        // When the lease blocks I/O nothing is sent: a cached identity DID is decoded, and
        // anything else comes back empty.
        if (client.IoBlockedByLease)
        {
            // The line is blocked: only an identity answer already cached can be served.
            if (isIdentityDid && client.TryGetCachedIdentity(did, out var cached)) return DecodeDid(cached);
            return "";
        }
        byte[]? r;
        if (isIdentityDid)
        {
            // The check, the request and the store all happen under one lock, so two threads
            // asking for the same DID send only one request.
            lock (client.IdentityLock)
            {
                if (!client.TryGetCachedIdentity(did, out r))
                {
                    // A failed transaction returns empty before anything is cached, so a later
                    // call asks again.
                    try { r = client.Transact(new[] { (byte)0x22, (byte)(did >> 8), (byte)did }, 1500); }
                    catch { return ""; }
                    client.CacheIdentity(did, r);
                }
            }
        }
        else
        {
            // DIDs outside the identity range are read fresh every time and never cached.
            try { r = client.Transact(new[] { (byte)0x22, (byte)(did >> 8), (byte)did }, 1500); }
            catch { return ""; }
        }
        return DecodeDid(r);
    }

    /// <summary>Renders a 0x62 read reply: printable ASCII, trimmed. Empty when it isn't one.</summary>
    static string DecodeDid(byte[]? r)
    {
        // Text starts at index 3, after the 0x62 byte and the echoed DID. Bytes outside 0x20–0x7E
        // are skipped instead of ending the string.
        if (r == null || r.Length < 3 || r[0] != 0x62) return "";
        var sb = new System.Collections.Generic.List<char>();
        for (var i = 3; i < r.Length; i++)
        {
            var b = r[i];
            if (b >= 0x20 && b < 0x7F) sb.Add((char)b);
        }
        return new string(sb.ToArray()).Trim();
    }

    public static (string Name, string Odx, string Part) ReadAll(LogPatchClient client)
    {
        // All three DIDs are in the cached range, so a later read of any of them is served without
        // a request.
        var name = ReadDid(client, 0xF197);
        var odx = ReadDid(client, 0xF19E);
        var part = ReadDid(client, 0xF187);
        return (name, odx, part);
    }

    /// <summary>Everything this app cares about from one ECU.</summary>
    public sealed class Identity
    {
        public string Part = "", SwVersion = "", Name = "", Odx = "", OdxVersion = "";
        public string Vin = "", Serial = "", HwNumber = "";

        public string AsamVersion = "";
        public string BmwHwVersion = "";
        public string BmwSwVersion = "";

        /// <summary>The most specific label available.</summary>
        public string BestKey => !string.IsNullOrEmpty(Part) ? Part : !string.IsNullOrEmpty(HwNumber) ? HwNumber : !string.IsNullOrEmpty(Serial) ? Serial : !string.IsNullOrEmpty(Name) ? Name : !string.IsNullOrEmpty(SwVersion) ? SwVersion : "";

        public string Summary()
        {
            var parts = new System.Collections.Generic.List<string>();
            // The local helper skips empty fields, so the summary lists only what the ECU
            // reported.
            void Add(string label, string v) { if (!string.IsNullOrEmpty(v)) parts.Add($"{label} {v}"); }
            Add("part", Part);
            Add("hw", HwNumber);
            Add("sw", SwVersion);
            Add("name", Name);
            Add("odx", Odx);
            Add("serial", Serial);
            Add("vin", Vin);
            Add("bmw-hw", BmwHwVersion);
            Add("bmw-sw", BmwSwVersion);
            return parts.Count == 0 ? "(the ECU answered none of the standard identity DIDs)" : string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// Reads every standard identity DID once. Modules that don't answer a given DID are reported
    /// as empty strings, never as an error, so a module with 3 of 7 implemented DIDs still
    /// produces a useful summary.
    /// </summary>
    public static Identity ReadFull(LogPatchClient client, bool bmwExtras)
    {
        var id = new Identity();
        if (bmwExtras)
        {
            // On this path the VIN gates everything: if it goes unanswered, the other fields stay
            // empty and nothing more is sent.
            if (!ReadDidAnswered(client, 0xF190, out id.Vin)) return id;
            id.Serial = ReadDid(client, 0xF18C);
            id.BmwHwVersion = ReadDid(client, 0xF193);
            id.BmwSwVersion = ReadDid(client, 0xF194);
            return id;
        }

        // These first two reads decide whether the module is worth asking for the rest.
        var gotPart = ReadDidAnswered(client, 0xF187, out id.Part);
        var gotName = ReadDidAnswered(client, 0xF197, out id.Name);

        // Nothing answered: don't ask the rest.
        if (!gotPart && !gotName)
            return id;

        // With the ME7 VAG K-line flag set, two answers that both decode to empty text also end
        // the read.
        if (client.Me7VagKline && string.IsNullOrEmpty(id.Part) && string.IsNullOrEmpty(id.Name))
            return id;

        id.SwVersion = ReadDid(client, 0xF189);
        id.Odx = ReadDid(client, 0xF19E);
        id.OdxVersion = ReadDid(client, 0xF1A2);
        id.Vin = ReadDid(client, 0xF190);
        id.Serial = ReadDid(client, 0xF18C);
        id.HwNumber = ReadDid(client, 0xF191);
        id.AsamVersion = ReadDid(client, 0xF1A3);
        return id;
    }

    /// <summary>
    /// Answered means the client holds a cache entry for the DID after the read. A reply that
    /// decodes to empty text still counts, and a blocked line with nothing cached does not.
    /// </summary>
    static bool ReadDidAnswered(LogPatchClient client, ushort did, out string val)
    {
        val = ReadDid(client, did);   // un-asked on a blocked line -> "", never read
        return client.TryGetCachedIdentity(did, out _);
    }

    /// <summary>Plausible VIN: 17 chars, digits and capitals, no I/O/Q (ISO 3779).</summary>
    public static bool IsPlausibleVin(string vin)
    {
        if (string.IsNullOrEmpty(vin) || vin.Length != 17) return false;
        foreach (var c in vin)
        {
            // && binds tighter than ||, so this accepts an uppercase letter other than I, O or Q,
            // or a digit; lowercase letters fail.
            var ok = c is >= 'A' and <= 'Z' && c != 'I' && c != 'O' && c != 'Q' ||
                     c is >= '0' and <= '9';
            if (!ok) return false;
        }
        return true;
    }

    public static string? ReadBmwSgbd(LogPatchClient client)
    {
        byte[]? r;
        try { r = client.Transact(new byte[] { 0x22, 0xF1, 0x50 }, 800); }
        catch { return null; }
        // Requires the positive reply to echo F1 50 and to carry at least three data bytes.
        if (r == null || r.Length < 6 || r[0] != 0x62 || r[1] != 0xF1 || r[2] != 0x50) return null;
        // The lookup is keyed by the addressed target: the D-CAN target, else the ENET target,
        // else a fixed 0x12.
        return MeasCatalog.LookupBmwF150Sgbd(client.IsBmwDCan ? client.BmwDCanTarget : client.IsBmwEnet ? client.BmwEnetTarget : (byte)0x12, new[] { r[3], r[4], r[5] });
    }

    /// <summary>
    /// As <see cref="ReadBmwSgbd"/>, but only answers when the loaded measurement catalog has a
    /// section for the SGBD the module reports.
    /// </summary>
    public static string? ReadBmwSgbdSection(LogPatchClient client, MeasCatalog meas)
    {
        byte[]? r;
        try { r = client.Transact(new byte[] { 0x22, 0xF1, 0x50 }, 800); }
        catch { return null; }
        if (r == null || r.Length < 6 || r[0] != 0x62) return null;
        // routes by the addressed ECU like every other read here
        var target = client.IsBmwDCan ? client.BmwDCanTarget : client.IsBmwEnet ? client.BmwEnetTarget : (byte)0x12;
        var record = new[] { r[3], r[4], r[5] };
        // The catalog is loaded before its sections are counted.
        meas.EnsureLoaded();
        var name = MeasCatalog.LookupBmwF150Sgbd(target, record);
        if (name == null) return null;
        // A known SGBD name is returned only when the catalog has entries under "bmw_sgbd::"
        // followed by that name.
        return meas.SectionCount("bmw_sgbd::" + name) > 0 ? name : null;
    }
}
