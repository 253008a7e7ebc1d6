/*
 * The customisation engine for plain Simos18 ODX containers. Probe reads the container, finds the
 * profile (Data/flash_customisations.json) whose ident text stands in the CAL block and reads each
 * parameter's state from its targets. Preview and Apply run the same computation on a fresh read of
 * the file: Set, Shift and Scale change every cell (or the masked ones; a table parameter only its
 * cells that are on, unless EnableDisabledCells), EditCells writes the given cells, Choose writes a
 * switch state's bytes. A value outside the parameter's range is an error. Apply rewrites the
 * changed blocks' data and container checksums (CRC-32) into the ODX; VerifyBuilt and
 * CheckFlashPlan check a container built from the result before it is flashed.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core;
using J2534RamLogger.Core.Customisations;
using RamLogger;

namespace J2534RamLogger;

public static class FlashCustomisations
{
    public const string ProfileFile = "flash_customisations.json";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    static List<CustomisationProfile>? _profiles;

    /// <summary>Lower-case hex SHA-256 of the data.</summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>The shipped profiles; null when the file is missing.</summary>
    static List<CustomisationProfile>? Profiles()
    {
        if (_profiles != null) return _profiles;
        using var s = AppData.OpenData(ProfileFile);
        if (s == null) return null;
        var list = JsonSerializer.Deserialize<List<CustomisationProfile>>(s, Json) ?? [];
        foreach (var p in list.SelectMany(x => x.Params))
        {
            if (p.Map != null) p.Map.Dtype = p.Dtype;
            foreach (var t in p.Targets)
                t.ByteLength = p.SwitchInfo != null ? p.SwitchInfo.States[0].Bytes.Length / 2 : p.CellCount * p.Size;
        }
        return _profiles = list;
    }

    static FlashContainer? Container(byte[] image, out string reason)
    {
        var info = FlashFileDetector.Detect(image);
        var cand = info.Best;
        reason = cand == null ? "not a flash container this app can read (" + info.Headline + ")"
            : cand.Family != FlashFamily.Simos18 ? "identified as \"" + cand.Label + "\", not a Simos18 file" : "";
        if (cand == null || reason.Length > 0) return null;
        var built = FlashFileDetector.TryBuild(image, cand, "customise");
        reason = built.Error ?? "";
        return built.Container;
    }

    static FlashBlock? Block(FlashContainer fc, string name) =>
        fc.Blocks.FirstOrDefault(b => string.Equals(b.ShortName, name, StringComparison.OrdinalIgnoreCase));

    static (FlashBlock Block, int At)? Locate(FlashContainer fc, CustomisationTarget t) =>
        Block(fc, t.BlockName) is { } b && t.At >= 0 && t.At + t.ByteLength <= b.Data.Length ? (b, t.At) : null;

    static long[] Raws(CustomisationParam p, byte[] d, int at, int bytes)
    {
        var raw = new long[bytes / p.Size];
        for (int i = 0; i < raw.Length; i++)
        {
            long v = 0;
            for (int k = p.Size - 1; k >= 0; k--) v = v << 8 | d[at + i * p.Size + k];
            if (p.Dtype[0] == 's' && v >> (8 * p.Size - 1) == 1) v -= 1L << (8 * p.Size);
            raw[i] = v;
        }
        return raw;
    }

    static string Display(CustomisationParam p, double[] on) =>
        on.Length == 0 ? "off" : on.All(v => v == on[0]) ? p.PresetLabel(on[0]) : p.FormatNumber(on.Min()) + " – " + p.PresetLabel(on.Max());

    /// <summary>The cells of a table parameter that are on; every cell for other parameters.</summary>
    static double[] On(CustomisationParam p, double[] vals, long[] raw) =>
        p.Kind == CustomisationValueKind.Table ? vals.Where((_, i) => raw[i] != 0).ToArray() : vals;

    /// <summary>The profile this file's CAL block names, with the file's state of every parameter; null with the reason when none.</summary>
    public static CustomisationMatch? Probe(byte[] image, out string reason)
    {
        var fc = Container(image, out reason);
        if (fc == null) return null;
        var profiles = Profiles();
        if (profiles == null) { reason = "the customisation profiles (" + ProfileFile + ") are not installed"; return null; }
        var cal = Block(fc, "CAL");
        var profile = profiles.FirstOrDefault(p => cal != null && p.IdentOffset + p.Ident.Length <= cal.Data.Length
            && Encoding.ASCII.GetString(cal.Data, p.IdentOffset, p.Ident.Length) == p.Ident);
        if (profile == null) { reason = "this calibration is not one of the supported builds"; return null; }
        var m = new CustomisationMatch
        {
            Profile = profile,
            Shape = string.Join(" + ", fc.Blocks.Select(b => b.ShortName)) + ", CAL " + cal!.Data.Length + " bytes",
            Warnings = [.. profile.Warnings],
        };
        foreach (var b in fc.Blocks.Where(b => b.Checksum != null && b.ChecksumHex != Convert.ToHexString(FlashImageTools.Be(FlashImageTools.Crc32(b.Data)))))
            m.Warnings.Add("The " + b.ShortName + " checksum stored in this file is wrong; it is recalculated if that block is customised.");
        foreach (var p in profile.Params) m.States[p.Id] = StateOf(fc, profile, p);
        return m;
    }

    static ParamState StateOf(FlashContainer fc, CustomisationProfile profile, CustomisationParam p)
    {
        var located = p.Targets.Select(t => Locate(fc, t)).ToList();
        var states = p.Targets.Select((t, i) =>
        {
            bool ok = located[i] != null, live = t.MapSet < 0 || profile.Addon?.IsLive(t.MapSet) != false;
            return new TargetState { Available = ok, Live = live, DefaultSelected = ok && live, Reason = ok ? null : "not in this file" };
        }).ToArray();
        int first = located.FindIndex(l => l != null);
        if (first < 0) return new ParamState { Display = "not in this file", TargetStates = states, Targets = p.Targets };
        var (b, at) = located[first]!.Value;
        if (p.SwitchInfo != null)
        {
            var hex = Convert.ToHexString(b.Data, at, p.Targets[first].ByteLength);
            var st = p.SwitchInfo.States.FirstOrDefault(s => s.Bytes.Equals(hex, StringComparison.OrdinalIgnoreCase));
            return new ParamState { Display = st?.Label ?? "custom (" + hex + ")", SwitchStateId = st?.Id, SwitchCustom = st == null, TargetStates = states, Targets = p.Targets };
        }
        var raw = Raws(p, b.Data, at, p.Targets[first].ByteLength);
        var vals = raw.Select(p.RawToValue).ToArray();
        var on = On(p, vals, raw);
        return new ParamState
        {
            Display = Display(p, on),
            Value = on.Length > 0 && on.All(v => v == on[0]) ? on[0] : null,
            RawMin = raw.Min(),
            Inert = on.Length == 0,
            TargetStates = states,
            Targets = p.Targets,
            Grid = p.Map is not { } mi ? null : new MapGridState
            {
                Rows = mi.Rows, Cols = mi.Cols, Values = vals, Raw = [.. raw.Select(r => (int)r)], StockValues = mi.Stock,
                XAxis = mi.XValues != null ? new MapAxis(mi.XLabel, mi.XUnit, mi.XValues) : null,
                YAxis = mi.YValues != null ? new MapAxis(mi.YLabel, mi.YUnit, mi.YValues) : null,
            },
        };
    }

    sealed class Run
    {
        public FlashContainer? Fc;
        public required CustomisationPreview Preview;
        public List<ParamChange> Changes = [];
        /// <summary>Each block the request changes, with the CRC-32 of its data before the change.</summary>
        public Dictionary<FlashBlock, uint> CrcBefore = [];
    }

    static Run Compute(byte[] image, CustomisationMatch match, CustomisationRequest req)
    {
        var fc = Container(image, out var reason);
        if (fc == null) return new Run { Preview = new CustomisationPreview { Error = "The file can no longer be read: " + reason + "." } };
        var changes = new List<ParamChange>();
        var crcBefore = new Dictionary<FlashBlock, uint>();
        var pre = new Dictionary<string, ParamPreview>();
        foreach (var (id, e) in req.Edits)
        {
            var p = match.Profile.Params.FirstOrDefault(x => x.Id == id);
            if (p == null || (e.Op == null && e.State == null)) continue;
            var pp = pre[id] = new ParamPreview();
            var state = match.StateOf(id);
            var chosen = p.Targets.Where((t, i) => e.Targets?.Contains(t.Id) ?? state?.TargetStates?[i].DefaultSelected == true).ToList();
            if (chosen.Count == 0) { pp.Error = "No map set is selected."; continue; }
            int changed = 0;
            string after = "";
            foreach (var t in chosen)
            {
                if (Locate(fc, t) is not { } loc) { pp.Error = t.Label + " is not in this file."; break; }
                var (b, at) = loc;
                bool first = t == chosen[0];
                byte[] bytes;
                if (p.SwitchInfo != null)
                {
                    var st = p.SwitchInfo.States.FirstOrDefault(s => s.Id == e.State);
                    if (st == null) { pp.Error = "Unknown choice."; break; }
                    bytes = Convert.FromHexString(st.Bytes);
                    after = pp.NewDisplay = pp.RequestedText = st.Label ?? "";
                    if (first) pp.BeforeDisplay = state?.Display ?? "";
                }
                else
                {
                    var raw = Raws(p, b.Data, at, t.ByteLength);
                    var before = raw.Select(p.RawToValue).ToArray();
                    var next = (double[])before.Clone();
                    var newRaw = (long[])raw.Clone();
                    if (e.Op == CustomisationOperation.EditCells && e.Cells?.Length != next.Length) { pp.Error = "The cells do not match the map's size."; break; }
                    for (int i = 0; i < next.Length && pp.Error == null; i++)
                    {
                        bool on = e.Op == CustomisationOperation.EditCells ? !double.IsNaN(e.Cells![i])
                            : (e.Mask == null || (i < e.Mask.Length && e.Mask[i])) && (p.Kind != CustomisationValueKind.Table || raw[i] != 0 || req.EnableDisabledCells);
                        if (!on) continue;
                        double v = e.Op switch
                        {
                            CustomisationOperation.Shift => before[i] + e.Value,
                            CustomisationOperation.Scale => before[i] * e.Value / 100,
                            CustomisationOperation.EditCells => e.Cells![i],
                            _ => e.Value,
                        };
                        newRaw[i] = p.ValueToRaw(v);
                        next[i] = p.RawToValue(newRaw[i]);
                        if (next[i] < p.Min - 1e-9 || next[i] > p.Max + 1e-9)
                            pp.Error = CellName(p, i) + " would be " + p.PresetLabel(next[i]) + ", outside " + p.FormatNumber(p.Min) + " – " + p.PresetLabel(p.Max) + ".";
                    }
                    if (pp.Error != null) break;
                    var flags = next.Select((v, i) => v != before[i]).ToArray();
                    if (first)
                    {
                        pp.GridAfter = next;
                        pp.Changed = flags;
                        pp.BeforeDisplay = Display(p, On(p, before, raw));
                        pp.NewDisplay = after = Display(p, On(p, next, newRaw));
                        pp.RequestedText = Requested(p, e);
                        pp.OpText = OpText(p, e);
                        if (p.Kind == CustomisationValueKind.Table && raw.All(r => r == 0) && !req.EnableDisabledCells && e.Op != CustomisationOperation.EditCells)
                            pp.Warnings.Add("Every cell of this table is off in the file, so nothing changes unless cells that are off are switched on too.");
                    }
                    bytes = new byte[t.ByteLength];
                    for (int i = 0; i < newRaw.Length; i++)
                        for (int k = 0; k < p.Size; k++) bytes[i * p.Size + k] = (byte)(newRaw[i] >> 8 * k);
                    changed += flags.Count(f => f);
                }
                if (b.Data.AsSpan(at, bytes.Length).SequenceEqual(bytes)) continue;
                if (!crcBefore.ContainsKey(b)) crcBefore[b] = FlashImageTools.Crc32(b.Data);
                if (p.SwitchInfo != null) changed++;
                bytes.CopyTo(b.Data, at);
            }
            if (pp.Error != null) continue;
            pp.Summary = changed == 0 ? "The file already holds this."
                : changed + (p.SwitchInfo != null ? " place(s) change" : " cell(s) change") + (chosen.Count > 1 ? " across " + chosen.Count + " map sets" : "");
            if (changed > 0) changes.Add(new ParamChange { Param = p, After = after, CellsChanged = changed });
        }
        var preview = new CustomisationPreview
        {
            TotalCellsChanged = changes.Sum(c => c.CellsChanged),
            BlocksTouched = [.. fc.Blocks.Where(crcBefore.ContainsKey).Select(b => b.ShortName ?? "")],
        };
        foreach (var (id, pp) in pre) preview._params[id] = pp;
        return new Run { Fc = fc, Preview = preview, Changes = changes, CrcBefore = crcBefore };
    }

    static string CellName(CustomisationParam p, int i) =>
        p.Map != null ? "Row " + (i / p.Map.Cols + 1) + ", column " + (i % p.Map.Cols + 1) : p.CellCount > 1 ? "Cell " + (i + 1) : "The value";

    static string Requested(CustomisationParam p, CustomisationRequest.Edit e) => e.Op switch
    {
        CustomisationOperation.Shift => (e.Value > 0 ? "+" : "") + p.PresetLabel(e.Value),
        CustomisationOperation.Scale => p.FormatNumber(e.Value) + " %",
        CustomisationOperation.EditCells => e.Cells!.Count(c => !double.IsNaN(c)) + " edited cell(s)",
        _ => p.PresetLabel(e.Value),
    };

    static string OpText(CustomisationParam p, CustomisationRequest.Edit e)
    {
        string scope = e.Mask != null ? e.Mask.Count(m => m) + " selected cells" : "every cell";
        return e.Op switch
        {
            CustomisationOperation.Shift => "shift " + scope + " by " + Requested(p, e),
            CustomisationOperation.Scale => "scale " + scope + " to " + Requested(p, e),
            CustomisationOperation.EditCells => "write " + Requested(p, e),
            _ => "set " + scope + " to " + Requested(p, e),
        };
    }

    /// <summary>What <paramref name="req"/> would do to <paramref name="image"/>, per parameter; nothing is written.</summary>
    public static CustomisationPreview Preview(byte[] image, CustomisationMatch match, CustomisationRequest req) => Compute(image, match, req).Preview;

    /// <summary>The customised image; throws CustomisationException when the request cannot be made or changes nothing.</summary>
    public static CustomisationResult Apply(byte[] image, CustomisationMatch match, CustomisationRequest req)
    {
        var run = Compute(image, match, req);
        var err = run.Preview.Error ?? run.Preview._params.Values.Select(p => p.Error).FirstOrDefault(x => x != null);
        if (err != null) throw new CustomisationException("The customisation cannot be made: " + err, "apply refused: " + err);
        if (run.Preview.TotalCellsChanged == 0)
            throw new CustomisationException("Nothing would change: the file already holds every value chosen.", "apply: no cell changes");
        var res = new CustomisationResult { Sha256BeforeShort = Sha256Hex(image)[..8], Changes = run.Changes };
        foreach (var (b, crc) in run.CrcBefore)
        {
            uint stored = b.Checksum is { Length: 4 } c ? BinaryPrimitives.ReadUInt32BigEndian(c) : crc;
            b.Checksum = FlashImageTools.Be(FlashImageTools.Crc32(b.Data));
            res.BlockCrcs.Add(new BlockCrcChange { Block = b.ShortName ?? "", StoredBefore = stored, ComputedBefore = crc, Rewritten = true });
            res.BlockSha[b.ShortName ?? ""] = Sha256Hex(b.Data);
        }
        res.Image = FlashImageTools.WriteOdx(image, run.Fc!);
        return res;
    }

    /// <summary>Null when the container built from a result holds the customised blocks with checksums that fit; else why not.</summary>
    public static string? VerifyBuilt(FlashContainer fc, FlashCandidate cand, CustomisationResult res)
    {
        if (cand.Family != FlashFamily.Simos18) return "the customised image was built as " + cand.Label + ", not as Simos18";
        foreach (var (name, sha) in res.BlockSha)
        {
            var b = Block(fc, name);
            if (b == null) return "the built container has no " + name + " block";
            if (Sha256Hex(b.Data) != sha) return "the built " + name + " block does not hold the customised data";
            if (b.ChecksumHex != Convert.ToHexString(FlashImageTools.Be(FlashImageTools.Crc32(b.Data))))
                return "the " + name + " checksum does not match its data";
        }
        return null;
    }

    /// <summary>Null when every block the customisation changed is marked to be written; else the block that is not.</summary>
    public static string? CheckFlashPlan(FlashContainer fc, CustomisationResult res) =>
        res.BlockSha.Keys.FirstOrDefault(n => Block(fc, n)?.ShouldFlash != true) is { } missing
            ? "the customised " + missing + " block would not be written by this flash" : null;

    /// <summary>The warning for map sets whose clones live in <paramref name="cloneBlock"/>.</summary>
    public static string CloneEditWarning(string cloneBlock) =>
        "Map sets cloned into " + cloneBlock + " are rewritten there too: that needs an unlocked ECU and has not been verified on a car.";
}
