/*
 * The types of the customisation engine (FlashCustomisations). A profile, read from
 * Data/flash_customisations.json, names one supported calibration and its parameters; each
 * parameter has targets (where in which block its bytes are) and, for the generic editor, a map or
 * a switch description. Probe yields a CustomisationMatch with the file's state of each parameter;
 * a CustomisationRequest holds the person's edits; Preview answers with a CustomisationPreview and
 * Apply with a CustomisationResult. Values are raw * Factor + Offset, raw little-endian of Dtype.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core;
using J2534RamLogger.Core.Customisations;

namespace J2534RamLogger
{
    public enum CustomisationOperation { Set, Shift, Scale, EditCells }

    /// <summary>One supported calibration: how to recognise it and what can be changed in it.</summary>
    public sealed class CustomisationProfile
    {
        public string Title { get; init; } = "";
        /// <summary>ASCII text that identifies the calibration, found at IdentOffset of the CAL block.</summary>
        public string Ident { get; init; } = "";
        public int IdentOffset { get; init; }
        public string SoftwareLabel { get; init; } = "";
        public string? Summary { get; init; }
        public string? Notice { get; init; }
        public string? AdvancedTitle { get; init; }
        public List<string> Warnings { get; init; } = [];
        public AddonInfo? Addon { get; init; }
        public List<string> GroupNames { get; init; } = [];
        public List<CustomisationParam> Params { get; init; } = [];
    }

    /// <summary>The map-switch addon a calibration carries: which map sets run, and where clones live.</summary>
    public sealed class AddonInfo
    {
        public bool Present => true;
        public string? Summary { get; init; }
        public string? Defect { get; init; }
        public int[]? LiveSets { get; init; }
        public string? CloneBlock { get; init; }
        public bool LiveKnown => LiveSets != null;
        public bool IsLive(int set) => LiveSets == null || LiveSets.Contains(set);
    }

    public sealed class CustomisationParam
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        public string? Short { get; init; }
        public string ShortLabel => Short ?? Label;
        public string Group { get; init; } = "";
        public string Unit { get; init; } = "";
        public string Help { get; init; } = "";
        public bool Advanced { get; init; }
        [JsonPropertyName("generic")] public bool IsGeneric { get; init; }
        /// <summary>Table: one value for every cell that is on (non-zero).</summary>
        public CustomisationValueKind Kind { get; init; }
        public int Cells { get; init; } = 1;
        public string Dtype { get; init; } = "u8";
        public double Factor { get; init; } = 1;
        public double Offset { get; init; }
        public double Min { get; init; }
        public double Max { get; init; }
        public double Step { get; init; } = 1;
        public int Decimals { get; init; }
        public double[] Presets { get; init; } = [];
        public double[] ShiftPresets { get; init; } = [];
        public CustomisationMapInfo? Map { get; init; }
        [JsonPropertyName("switch")] public CustomisationSwitchInfo? SwitchInfo { get; init; }
        public List<CustomisationTarget> Targets { get; init; } = [];

        public bool HasTargetSelection => Targets.Count > 1;
        public bool SupportsShift => ShiftPresets.Length > 0;
        internal int Size => Dtype[1..] switch { "16" => 2, "32" => 4, _ => 1 };
        internal int CellCount => Map != null ? Map.Rows * Map.Cols : SwitchInfo != null ? 0 : Cells;

        public double RawToValue(long raw) => Math.Round(raw * Factor + Offset, 9);
        internal long ValueToRaw(double v) => (long)Math.Round((v - Offset) / Factor);
        public string FormatNumber(double v) => v.ToString(Decimals > 0 ? "0." + new string('#', Decimals) : "0", CultureInfo.InvariantCulture);
        public string PresetLabel(double p) => FormatNumber(p) + (Unit.Length > 0 ? " " + Unit : "");
        public double Nudge(double cur, int dir) => Math.Clamp(cur + dir * Step, Min, Max);
        public double NudgeDelta(double cur, int dir) => cur + dir * Step;
        public double NudgeScale(double cur, int dir) => Math.Clamp(cur + dir * 5, 10, 200);

        static bool Number(string text, out double v) =>
            double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);

        public bool TryParse(string text, out double value, out string error)
        {
            error = "";
            if (!Number(text, out value)) { error = "Not a number."; return false; }
            if (value < Min || value > Max) { error = "Must be from " + PresetLabel(Min) + " to " + PresetLabel(Max) + "."; return false; }
            return true;
        }

        public bool TryParseDelta(string text, out double value, out string error)
        {
            error = "";
            if (!Number(text, out value)) { error = "Not a number."; return false; }
            if (Math.Abs(value) > Max - Min) { error = "A shift must stay within ±" + PresetLabel(Max - Min) + "."; return false; }
            return true;
        }

        public bool TryParseScale(string text, out double value, out string error)
        {
            error = "";
            if (!Number(text, out value)) { error = "Not a number."; return false; }
            if (value < 10 || value > 200) { error = "A scale must be from 10 to 200 %."; return false; }
            return true;
        }
    }

    public sealed class CustomisationMapInfo
    {
        public int Rows { get; init; } = 1;
        public int Cols { get; init; } = 1;
        public string Dtype { get; set; } = "";
        public List<CustomisationOperation> Ops { get; init; } = [];
        public bool CellsEditable { get; init; }
        public bool MasksAllowed { get; init; }
        public bool OrientationVerified { get; init; }
        public double[]? ScalePresets { get; init; }
        public double[]? Stock { get; init; }
        public string XLabel { get; init; } = "";
        public string XUnit { get; init; } = "";
        public double[]? XValues { get; init; }
        public string YLabel { get; init; } = "";
        public string YUnit { get; init; } = "";
        public double[]? YValues { get; init; }
        public string RiskClass { get; init; } = "normal";
        public string? RiskText { get; init; }
        public string? Verification { get; init; }
        public string? HelpShort { get; init; }
        public string? HelpLong { get; init; }
        public bool SupportsOp(CustomisationOperation op) => Ops.Contains(op);
    }

    public sealed class CustomisationSwitchInfo
    {
        public List<CustomisationSwitchStateInfo> States { get; init; } = [];
        public List<string> MemberLabels { get; init; } = [];
        public string RiskClass { get; init; } = "normal";
        public string? RiskText { get; init; }
        public string? Verification { get; init; }
        public string? HelpShort { get; init; }
        public string? HelpLong { get; init; }
        public int IndexOfState(string stateId) => States.FindIndex(s => s.Id == stateId);
    }

    public sealed class CustomisationSwitchStateInfo
    {
        public string? Id { get; init; }
        public string? Label { get; init; }
        public string? Help { get; init; }
        public string? Warning { get; init; }
        [JsonPropertyName("factory")] public bool IsFactory { get; init; }
        /// <summary>The bytes this state writes to every target, as hex.</summary>
        public string Bytes { get; init; } = "";
        public string? WritesText => "writes " + Bytes;
    }

    /// <summary>One place a parameter's bytes live: a map set, or the single copy.</summary>
    public sealed class CustomisationTarget
    {
        public string Id { get; init; } = "";
        public string Label { get; init; } = "";
        public int MapSet { get; init; } = -1;
        [JsonPropertyName("block")] public string BlockName { get; init; } = "CAL";
        /// <summary>The Simos18 number of the block (5 for CAL).</summary>
        public int BlockId { get; init; } = 5;
        [JsonPropertyName("offset")] public int At { get; init; }
        public int ByteLength { get; internal set; }
    }

    public sealed class TargetState
    {
        public bool Available { get; init; }
        public bool DefaultSelected { get; init; }
        public bool Live { get; init; }
        public string? Reason { get; init; }
    }

    /// <summary>What the file holds for one parameter.</summary>
    public sealed class ParamState
    {
        public string? Display { get; init; }
        public double? Value { get; init; }
        public long RawMin { get; init; }
        public bool Inert { get; init; }
        public string? Note { get; init; }
        public MapGridState? Grid { get; init; }
        public string? SwitchStateId { get; init; }
        public bool SwitchCustom { get; init; }
        public TargetState[]? TargetStates { get; init; }
        internal List<CustomisationTarget> Targets { get; init; } = [];
        public TargetState? TargetStateOf(string id) =>
            Targets.FindIndex(t => t.Id == id) is var i and >= 0 && TargetStates != null ? TargetStates[i] : null;
    }

    /// <summary>The calibration a file was recognised as, with the file's state of each parameter.</summary>
    public sealed class CustomisationMatch
    {
        public required CustomisationProfile Profile { get; init; }
        public string Shape { get; init; } = "";
        public List<string> Warnings { get; init; } = [];
        public AddonInfo? Addon => Profile.Addon;
        internal Dictionary<string, ParamState> States { get; } = [];
        public ParamState? StateOf(string id) => States.GetValueOrDefault(id);
    }

    /// <summary>The edits the person chose, by parameter id.</summary>
    public sealed class CustomisationRequest
    {
        internal sealed record Edit(CustomisationOperation? Op = null, double Value = 0, double[]? Cells = null,
            string? State = null, bool[]? Mask = null, string[]? Targets = null);

        internal Dictionary<string, Edit> Edits { get; private init; } = [];
        public bool EnableDisabledCells { get; set; }

        Edit Of(string id) => Edits.GetValueOrDefault(id) ?? new Edit();
        public void Set(string id, double v) => Edits[id] = Of(id) with { Op = CustomisationOperation.Set, Value = v };
        public void Shift(string id, double d) => Edits[id] = Of(id) with { Op = CustomisationOperation.Shift, Value = d };
        public void Scale(string id, double pct) => Edits[id] = Of(id) with { Op = CustomisationOperation.Scale, Value = pct };
        public void SetCells(string id, double[] cells) => Edits[id] = Of(id) with { Op = CustomisationOperation.EditCells, Cells = cells };
        public void Choose(string id, string stateId) => Edits[id] = Of(id) with { State = stateId };
        public void Mask(string id, bool[] mask) => Edits[id] = Of(id) with { Mask = mask };
        public void Select(string id, string[] targetIds) => Edits[id] = Of(id) with { Targets = targetIds };
        public CustomisationRequest Clone() => new() { EnableDisabledCells = EnableDisabledCells, Edits = new(Edits) };
    }

    /// <summary>One parameter the customisation changed.</summary>
    public sealed class ParamChange
    {
        public required CustomisationParam Param { get; init; }
        public string After { get; init; } = "";
        public int CellsChanged { get; init; }
    }

    /// <summary>A block whose container checksum was rewritten, with what the file stored before.</summary>
    public sealed class BlockCrcChange
    {
        public string Block { get; init; } = "";
        public uint StoredBefore { get; init; }
        public uint ComputedBefore { get; init; }
        public bool WasStale => StoredBefore != ComputedBefore;
        public bool Rewritten { get; init; }
    }

    /// <summary>A customised image with what changed, for the flash report.</summary>
    public sealed class CustomisationResult
    {
        public byte[] Image = [];
        public string Sha256BeforeShort = "";
        public List<ParamChange> Changes = [];
        public List<BlockCrcChange> BlockCrcs = [];
        /// <summary>SHA-256 of each rewritten block's data, by block name: what a built container must hold.</summary>
        internal Dictionary<string, string> BlockSha = [];
        public string OneLine() => "Customised: " + string.Join(", ", Changes.Select(c => c.Param.ShortLabel + " → " + c.After));
    }

    /// <summary>A customisation that cannot be made, with the sentence for the person and the detail for the log.</summary>
    public sealed class CustomisationException(string userMessage, string detail) : Exception(userMessage)
    {
        public string UserMessage => Message;
        public string Describe() => detail;
    }

    /// <summary>What a request would do, per parameter.</summary>
    public sealed class ParamPreview
    {
        public string? Error { get; set; }
        public string BeforeDisplay { get; set; } = "";
        public string NewDisplay { get; set; } = "";
        public string RequestedText { get; set; } = "";
        public string? OpText { get; set; }
        public string? Summary { get; set; }
        public string? Note { get; set; }
        public double[]? GridAfter { get; set; }
        public bool[]? Changed { get; set; }
        public List<string> Warnings { get; } = [];
    }
}

namespace J2534RamLogger.Core
{
    public sealed record MapAxis(string Label, string Unit, double[] Values);

    /// <summary>The cells of one map as the file holds them (row-major).</summary>
    public sealed class MapGridState
    {
        public int Rows { get; init; }
        public int Cols { get; init; }
        public double[] Values { get; init; } = [];
        public int[] Raw { get; init; } = [];
        public double[]? StockValues { get; init; }
        public bool IsStock => StockValues != null && StockValues.SequenceEqual(Values);
        public MapAxis? XAxis { get; init; }
        public MapAxis? YAxis { get; init; }
    }
}

namespace J2534RamLogger.Core.Customisations
{
    public enum CustomisationValueKind { Scalar, Table }

    /// <summary>What a whole request would do to the file.</summary>
    public sealed class CustomisationPreview
    {
        public string? Error { get; init; }
        public bool Valid => Error == null && _params.Values.All(p => p.Error == null);
        public bool CanApply => Valid && TotalCellsChanged > 0;
        public int TotalCellsChanged { get; init; }
        public string[] BlocksTouched { get; init; } = [];
        public bool RequiresAswWrite => BlocksTouched.Any(b => b.StartsWith("ASW", StringComparison.OrdinalIgnoreCase));
        public string AswWriteNotice => string.Join(", ", BlocksTouched) + " are rewritten from this file; the ECU must be unlocked.";
        public List<string> Warnings { get; } = [];
        internal readonly Dictionary<string, ParamPreview> _params = [];
        public ParamPreview? PreviewOf(string id) => _params.GetValueOrDefault(id);
    }
}

namespace J2534RamLogger.Avalonia.ViewModels
{
    /// <summary>Whether the offered image is a local file or one the vendor served.</summary>
    public enum FlashCustomisationsMode { LocalFile, ServedFile }

    /// <summary>The person's answer on the customisation screen.</summary>
    public enum FlashCustomisationsChoice { Apply, Cancel, FlashAsSupplied }

    /// <summary>A view model whose flash may offer customisation through a dialog the view wires in.</summary>
    public interface ICustomisationHost
    {
        Func<FlashCustomisationsOffer, Task<FlashCustomisationsOutcome>>? CustomiseHook { get; set; }
    }
}
