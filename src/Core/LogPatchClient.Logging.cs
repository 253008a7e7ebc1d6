/*
 * Live reading for the logging pages. ReadRaw reads each identifier once per poll: a DID, SGBD id
 * or OBD PID (DID F4xx) with 22, on a pure OBD-II K-line session as mode 01, and a KWP local id or
 * VAG measuring block with 21. Each channel's raw value is cut from its identifier's reply at Pos,
 * Size bytes big-endian. An identifier the ECU answers with NRC 0x31 is not asked again until
 * DidReset, and is handed out once through DrainNewlyUnsupportedDids. VAG measuring blocks carry
 * their own formula per value; the computed values land in VagPhys. RAM-address channels are read
 * in LogPatchClient.Ram.cs.
 */
using J2534RamLogger.Avalonia;

namespace J2534RamLogger.Core.Protocol;

public sealed partial class LogPatchClient
{
    /// <summary>Read identifier channels only; no dynamic definitions are made.</summary>
    public bool DidOnly { get; set; }
    /// <summary>High-speed logging through a dynamically defined identifier.</summary>
    public bool HslMode { get; set; }
    /// <summary>KWP channels are VAG measuring blocks (21 block, four formula-typed values).</summary>
    public bool VagBlocks { get; set; }
    /// <summary>Physical values of the last block read, per channel; lock it while reading.</summary>
    public Dictionary<Variable, double> VagPhys { get; } = [];
    /// <summary>The negative reply of the last ReadRaw, as text; null when none came.</summary>
    public string? LastNrc { get; private set; }
    /// <summary>A VAG ME7 on K-line: its identity DIDs may answer with empty text.</summary>
    public bool Me7VagKline { get; set; }

    /// <summary>The link's I/O failed or was closed: the adapter or the cable is gone.</summary>
    public static bool IsInterfaceGone(Exception ex) => ex is IOException or ObjectDisposedException or System.Net.Sockets.SocketException;

    private readonly HashSet<int> _unsupported = [];
    private readonly List<ushort> _newlyUnsupported = [];
    private bool _kwpDiagArmed;

    /// <summary>Forgets the identifiers the ECU refused.</summary>
    public void DidReset()
    {
        lock (_newlyUnsupported) { _unsupported.Clear(); _newlyUnsupported.Clear(); }
    }

    /// <summary>Clears the source identifiers of a dynamic definition; identifier reading defines none.</summary>
    public void SrcDidReset() { }

    /// <summary>Forgets the computed block values of the previous channel set.</summary>
    public void DynDidReset()
    {
        lock (VagPhys) VagPhys.Clear();
    }

    /// <summary>Forgets the high-speed logging definition; the next RAM read defines it afresh.</summary>
    public void HslReset() => _defineAsked = _defined = null;

    /// <summary>The next KWP read first opens the diagnostic session that serves measuring blocks.</summary>
    public void ArmKwpBlockDiag() => _kwpDiagArmed = true;

    /// <summary>Identifiers refused (NRC 0x31) since the last call; null when none.</summary>
    public ushort[]? DrainNewlyUnsupportedDids()
    {
        lock (_newlyUnsupported)
        {
            if (_newlyUnsupported.Count == 0) return null;
            var r = _newlyUnsupported.ToArray();
            _newlyUnsupported.Clear();
            return r;
        }
    }

    private static bool IsKwpSource(Variable v) => v.Source == VarSource.Kwp;
    private static int Key(Variable v) => (IsKwpSource(v) ? 0x10000 : 0) | v.Did;

    /// <summary>The request that reads the channel's identifier.</summary>
    private byte[] ReadRequest(Variable v) =>
        IsKwpSource(v) ? [0x21, (byte)v.Did]
        : IsKline && v.Did >> 8 == 0xF4 ? [0x01, (byte)v.Did]
        : [0x22, (byte)(v.Did >> 8), (byte)v.Did];

    /// <summary>The reply's data after its echo, or null when the reply is not positive.</summary>
    private static byte[]? ReplyData(byte[] request, byte[]? reply) =>
        reply != null && reply.Length >= request.Length && reply[0] == request[0] + 0x40
        && reply.AsSpan(1, request.Length - 1).SequenceEqual(request.AsSpan(1)) ? reply[request.Length..] : null;

    /// <summary>Reads the channels once. order and raws receive the channels that gave a value and
    /// their raw readings; false when none did.</summary>
    public bool ReadRaw(List<Variable> vars, ref List<Variable>? order, ref uint[]? raws, int timeoutMs)
    {
        LastNrc = null;
        var got = new List<Variable>();
        var vals = new List<uint>();
        foreach (var group in vars.Where(v => v.Source is not VarSource.Ram && !v.KwpDynamicLid && !v.IsReferenceOnly).GroupBy(Key))
        {
            var first = group.First();
            lock (_newlyUnsupported) if (_unsupported.Contains(group.Key)) continue;
            if (IsKwpSource(first) && _kwpDiagArmed)
            {
                _kwpDiagArmed = false;
                Transact([0x10, 0x89], timeoutMs);
            }
            var req = ReadRequest(first);
            var reply = Transact(req, timeoutMs);
            if (reply is [0x7F, _, var nrc, ..])
            {
                LastNrc = NrcText(nrc);
                if (nrc == 0x31)
                    lock (_newlyUnsupported)
                        if (_unsupported.Add(group.Key)) _newlyUnsupported.Add(first.Did);
                continue;
            }
            var data = ReplyData(req, reply);
            if (data == null) continue;
            foreach (var v in group)
            {
                if (IsKwpSource(v) && VagBlocks)
                {
                    if (v.Pos * 3 + 3 > data.Length) continue;
                    uint raw = (uint)(data[v.Pos * 3 + 1] << 8 | data[v.Pos * 3 + 2]);
                    double? phys = VagBlockValue(data[v.Pos * 3], data[v.Pos * 3 + 1], data[v.Pos * 3 + 2]);
                    lock (VagPhys)
                        if (phys is { } p) VagPhys[v] = p; else VagPhys.Remove(v);
                    got.Add(v); vals.Add(raw);
                    continue;
                }
                if (v.Pos + v.Size > data.Length) continue;
                uint r = 0;
                for (int i = 0; i < v.Size; i++) r = r << 8 | data[v.Pos + i];
                got.Add(v); vals.Add(r);
            }
        }
        var ram = vars.Where(v => v.Source == VarSource.Ram && v.Address != 0 && !v.IsReferenceOnly).ToList();
        if (ram.Count > 0 && !DidOnly) ReadRam(ram, got, vals, timeoutMs);
        order = got;
        raws = vals.ToArray();
        return got.Count > 0;
    }

    /// <summary>VAG measuring-block formulas (type, a, b) for the common value types; null for the rest.</summary>
    private static double? VagBlockValue(byte t, byte a, byte b) => t switch
    {
        1 => 0.2 * a * b,
        2 => a * 0.002 * b,
        3 => 0.002 * a * b,
        5 => a * (b - 100) * 0.1,
        6 or 21 => 0.001 * a * b,
        7 => 0.01 * a * b,
        8 => 0.1 * a * b,
        14 => 0.005 * a * b,
        15 => 0.01 * a * b,
        18 => 0.04 * a * b,
        22 => 0.001 * a * b,
        23 => b / 256.0 * a,
        33 => a == 0 ? null : 100.0 * b / a,
        _ => null,
    };

    /// <summary>The ECU's answer for each identifier: true readable, false refused, null silent.</summary>
    public Dictionary<ushort, bool?> ProbeDidSupport(List<Variable> vars, Action<int, int> progress, Func<bool> cancel, int timeoutMs)
    {
        var result = new Dictionary<ushort, bool?>();
        for (int i = 0; i < vars.Count && !cancel(); i++)
        {
            var req = ReadRequest(vars[i]);
            var reply = Transact(req, timeoutMs);
            result[vars[i].Did] = reply is [0x7F, ..] ? false : ReplyData(req, reply) != null ? true : null;
            progress(i + 1, vars.Count);
        }
        return result;
    }

    /// <summary>The OBD-II PIDs the ECU reports supported (mode 01 PID 00/20/40…, on UDS DID F400…).</summary>
    public List<byte> ScanObdPids(int timeoutMs)
    {
        var pids = new List<byte>();
        for (int page = 0; page < 0x100; page += 0x20)
        {
            byte[] req = IsKline ? [0x01, (byte)page] : [0x22, 0xF4, (byte)page];
            var data = ReplyData(req, Transact(req, timeoutMs));
            if (data == null || data.Length < 4) break;
            uint mask = (uint)(data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3]);
            for (int bit = 0; bit < 32; bit++)
                if ((mask & 0x80000000u >> bit) != 0) pids.Add((byte)(page + bit + 1));
            if ((mask & 1) == 0) break;
        }
        return pids;
    }

    /// <summary>Asks every KWP local id once (21 01…FE) and traces the ones that answer.</summary>
    public List<byte> KwpFullScan()
    {
        var found = new List<byte>();
        for (int lid = 1; lid < 0xFF; lid++)
        {
            byte[] req = [0x21, (byte)lid];
            var data = ReplyData(req, Transact(req, 300));
            if (data == null) continue;
            found.Add((byte)lid);
            Trace($"KWP scan: lid {lid:X2} → {Convert.ToHexString(data)}", 6);
        }
        return found;
    }
}
