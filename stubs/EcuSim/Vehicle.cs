/*
 * The vehicle file of the stand-in and the UDS server of each module in it. The file is JSON; numbers
 * and addresses are hex strings ("0x7E0" or "7E0"), data is hex ("F1 90 ...") or "ascii:TEXT":
 *
 *   { "vin": "...", "gatewayAddress": "0x1010" (DoIP entity), "hsfzGateway": "0x10" (optional, default 0x10),
 *     "modules": [ { "name": "Engine", "doip": "0x0001", "hsfz": "0x12" (optional), "canReq": "0x7E0", "canResp": "0x7E8",
 *       "dids": { "F190": "ascii:...", ... }, "dtcs": [ { "code": "012345", "status": "2F" } ],
 *       "memory": [ { "address": "0x00D00000", "hex": "..." } ],
 *       "pendingDids": { "F18C": 2 }  (a read first gets 7F 22 78 this many times, then the reply),
 *       "silentDids": [ "F1A0" ] (a read gets no answer), "nrcDids": { "F1A1": "31" } (a read gets 7F 22 nrc),
 *       "varying": { "F40C": { "min": 800, "max": 3000, "bytes": 2 } } (big-endian value that cycles every 10 s),
 *       "routines": { "FF00": "hex after 71 01 FF00" },
 *       "ioControls": { "0500": "the item's own state" } (2F 0500 cp [state] gets 6F 0500 cp and the request's
 *         state, or with none the item's own),
 *       "refusedServices": { "14": "22" } (the service always gets 7F sid nrc; see Vehicle.Kwp.cs) } ] }
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace EcuSim;

public sealed class Vehicle
{
    public required string Vin { get; init; }
    public required ushort GatewayAddress { get; init; }
    public required byte HsfzGateway { get; init; }
    public required List<Module> Modules { get; init; }

    public static Vehicle Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        return new Vehicle
        {
            Vin = (string)root["vin"]!,
            GatewayAddress = (ushort)Hex(root["gatewayAddress"]),
            HsfzGateway = (byte)(root["hsfzGateway"] is { } g ? Hex(g) : 0x10),
            Modules = root["modules"]!.AsArray().Select(m => Module.From(m!)).ToList(),
        };
    }

    internal static uint Hex(JsonNode? n) => Convert.ToUInt32((string)n!, 16);
    internal static byte[] Bytes(JsonNode? n) => (string)n! is var s && s.StartsWith("ascii:")
        ? Encoding.ASCII.GetBytes(s[6..])
        : Convert.FromHexString(s.Replace(" ", ""));
    internal static Dictionary<ushort, T> Map<T>(JsonNode? n, Func<JsonNode, T> value) =>
        n?.AsObject().ToDictionary(kv => (ushort)Convert.ToUInt32(kv.Key, 16), kv => value(kv.Value!)) ?? [];
}

public sealed record Dtc(uint Code, byte Status);
public sealed record MemoryBlock(uint Address, byte[] Data);
/// <summary>A DID whose value runs from Min to Max and starts over every 10 s.</summary>
public sealed record Varying(int Min, int Max, int Bytes);

/// <summary>One diagnostic module: its addresses, its state, and the UDS answers it gives.</summary>
public sealed partial class Module
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private readonly Lock _gate = new();

    public required string Name { get; init; }
    public ushort DoIp { get; init; }
    public byte? Hsfz { get; init; }
    public uint CanReq { get; init; }
    public uint CanResp { get; init; }
    public Dictionary<ushort, byte[]> Dids { get; init; } = [];
    public List<Dtc> Dtcs { get; init; } = [];
    public List<MemoryBlock> Memory { get; init; } = [];
    public Dictionary<ushort, int> PendingDids { get; init; } = [];
    public HashSet<ushort> SilentDids { get; init; } = [];
    public Dictionary<ushort, byte> NrcDids { get; init; } = [];
    public Dictionary<ushort, Varying> Varying { get; init; } = [];
    public Dictionary<ushort, byte[]> Routines { get; init; } = [];
    public Dictionary<ushort, byte[]> IoControls { get; init; } = [];

    internal static Module From(JsonNode m) => new()
    {
        Name = (string)m["name"]!,
        DoIp = (ushort)Vehicle.Hex(m["doip"]),
        Hsfz = m["hsfz"] is { } h ? (byte)Vehicle.Hex(h) : null,
        CanReq = m["canReq"] is { } cq ? Vehicle.Hex(cq) : 0,
        CanResp = m["canResp"] is { } cr ? Vehicle.Hex(cr) : 0,
        Dids = Vehicle.Map(m["dids"], Vehicle.Bytes),
        Dtcs = m["dtcs"]?.AsArray().Select(d => new Dtc(Vehicle.Hex(d!["code"]), (byte)Vehicle.Hex(d["status"]))).ToList() ?? [],
        Memory = m["memory"]?.AsArray().Select(b => new MemoryBlock(Vehicle.Hex(b!["address"]), Vehicle.Bytes(b["hex"]))).ToList() ?? [],
        PendingDids = Vehicle.Map(m["pendingDids"], n => (int)n),
        SilentDids = m["silentDids"]?.AsArray().Select(d => (ushort)Vehicle.Hex(d)).ToHashSet() ?? [],
        NrcDids = Vehicle.Map(m["nrcDids"], n => (byte)Vehicle.Hex(n)),
        Varying = Vehicle.Map(m["varying"], n => new Varying((int)n["min"]!, (int)n["max"]!, (int)n["bytes"]!)),
        Routines = Vehicle.Map(m["routines"], Vehicle.Bytes),
        IoControls = Vehicle.Map(m["ioControls"], Vehicle.Bytes),
        RefusedServices = Vehicle.Map(m["refusedServices"], n => (byte)Vehicle.Hex(n)),
    };

    /// <summary>The module's answers to one request, in order; none means it stays silent.</summary>
    public List<byte[]> Handle(byte[] q)
    {
        if (q.Length == 0) return [];
        lock (_gate)
        {
            try { return Serve(q); }
            catch (IndexOutOfRangeException) { return Nrc(q[0], 0x13); } // request too short
        }
    }

    private List<byte[]> Serve(byte[] q)
    {
        switch (q[0])
        {
            case var sid when RefusedServices.TryGetValue(sid, out var refusal): return Nrc(sid, refusal);
            case 0x10 when (q[1] & 0x80) != 0: return []; // positive answer suppressed
            case 0x10: return [[0x50, q[1], 0x00, 0x32, 0x01, 0xF4]];
            case 0x3E: return q[1] == 0x80 ? [] : [[0x7E, 0x00]];
            case 0x11: return [[0x51, q[1]]];
            case 0x22 when IsDynamic(q): return ReadDynamic(q);
            case 0x22: return ReadDids(q);
            case 0x2C: return DefineDynamic(q);
            case 0x2E:
                Dids[Did(q, 1)] = q[3..];
                return [[0x6E, q[1], q[2]]];
            case 0x19 when q[1] == 0x02:
                return [[0x59, 0x02, 0xFF, .. Dtcs.Where(d => (d.Status & q[2]) != 0)
                    .SelectMany(d => new[] { (byte)(d.Code >> 16), (byte)(d.Code >> 8), (byte)d.Code, d.Status })]];
            case 0x19: return Nrc(0x19, 0x12);
            case 0x18: return ReadKwpDtcs();
            case 0x14 when q.Length == 3: return ClearKwpDtcs(q);
            case 0x14:
                if (q.Length != 4) return Nrc(0x14, 0x13);
                Dtcs.Clear();
                return [[0x54]];
            case 0x23: return ReadMemory(q);
            case 0x27: return SecurityAccess(q);
            case 0x31 when IsFlashRoutine(q): return FlashRoutine(q);
            case 0x34: return RequestDownload(q);
            case 0x36: return TransferData(q);
            case 0x37: return TransferExit();
            case 0x31:
                return Routines.TryGetValue(Did(q, 2), out var r) ? [[0x71, q[1], q[2], q[3], .. r]] : Nrc(0x31, 0x31);
            case 0x2F:
                return IoControls.TryGetValue(Did(q, 1), out var io) ? [[0x6F, q[1], q[2], q[3], .. q.Length > 4 ? q[4..] : io]] : Nrc(0x2F, 0x31);
            default: return Nrc(q[0], 0x11);
        }
    }

    private List<byte[]> ReadDids(byte[] q)
    {
        if (q.Length < 3 || q.Length % 2 == 0) return Nrc(0x22, 0x13);
        var dids = Enumerable.Range(0, q.Length / 2).Select(i => Did(q, 1 + 2 * i)).ToList();
        if (dids.Any(SilentDids.Contains)) return [];
        foreach (var d in dids)
            if (NrcDids.TryGetValue(d, out var nrc)) return Nrc(0x22, nrc);
        var reply = new List<byte> { 0x62 };
        foreach (var d in dids)
        {
            var data = Varying.TryGetValue(d, out var v) ? Now(v) : Dids.GetValueOrDefault(d);
            if (data == null) return Nrc(0x22, 0x31);
            reply.AddRange([(byte)(d >> 8), (byte)d, .. data]);
        }
        List<byte[]> answers = [.. Enumerable.Repeat<byte[]>([0x7F, 0x22, 0x78], dids.Sum(PendingDids.GetValueOrDefault))];
        answers.Add([.. reply]);
        return answers;
    }

    /// <summary>23 ALFID address size: ALFID's low nibble is the address length, its high nibble the size length.</summary>
    private List<byte[]> ReadMemory(byte[] q)
    {
        int al = q[1] & 0x0F, sl = q[1] >> 4;
        if (q.Length != 2 + al + sl) return Nrc(0x23, 0x13);
        ulong addr = Be(q, 2, al), size = Be(q, 2 + al, sl);
        var b = Memory.FirstOrDefault(m => addr >= m.Address && addr + size <= m.Address + (ulong)m.Data.Length);
        return b == null ? Nrc(0x23, 0x31) : [[0x63, .. b.Data.AsSpan((int)(addr - b.Address), (int)size)]];
    }

    private static byte[] Now(Varying v)
    {
        long value = v.Min + (v.Max - v.Min) * (Clock.ElapsedMilliseconds % 10_000) / 10_000;
        return [.. Enumerable.Range(0, v.Bytes).Select(i => (byte)(value >> 8 * (v.Bytes - 1 - i)))];
    }

    private static ushort Did(byte[] q, int at) => (ushort)(q[at] << 8 | q[at + 1]);
    private static ulong Be(byte[] q, int at, int n) => q.Skip(at).Take(n).Aggregate(0UL, (a, b) => a << 8 | b);
    private static List<byte[]> Nrc(byte sid, byte code) => [[0x7F, sid, code]];
}
