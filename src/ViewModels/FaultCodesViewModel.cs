/*
 * The Fault Codes page. Read asks the chosen module for its stored fault codes (UDS 19 02 FF; on a
 * KWP2000 connection 18 02 FF 00; on an ISO 9141-2 OBD-II connection mode 03), Read ALL asks every listed module in turn and keeps one group per
 * module with its outcome. Clear sends UDS 14 FF FF FF, or on KWP the request KwpPreset.ClearRequestFor
 * names for the ECU's section, once the view's confirm dialog is accepted, and then reads again.
 * Codes are decoded here; their texts come from DtcDatabase (the sections KwpPreset.DtcSectionsFor
 * names) and, for VAG fault numbers, from VagKwpFaultTexts. Export, share and upload take the text
 * DtcReport builds. With no connection, a job connects with the bar's settings and disconnects after.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using J2534RamLogger.Avalonia.Services;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class FaultCodesViewModel : ViewModelBase
{
    /// <summary>What "Demo (no car)" shows per make: the module, the catalog section of its texts, the codes.</summary>
    private static readonly DtcSectionPreset[] DemoPresets =
    [
        new() { Make = Make.Vag, Label = "Engine (demo)", Codes = ["P0300", "P0171"] },
        new() { Make = Make.Porsche, Label = "Engine · ME781T (demo)", Section = "bosch_me782", Codes = ["P0300", "P0420"] },
        new() { Make = Make.Bmw, Label = "DME (demo)", Codes = ["P0301", "U0100"] },
    ];

    private static readonly string[] UdsStatusBits =
        ["failed now", "failed this cycle", "pending", "confirmed", "not tested since clear", "failed since clear", "not tested this cycle", "warning lamp"];

    private static readonly string[] Derived =
        [nameof(HasModuleListNote), nameof(ShowModulePicker), nameof(HasMultipleModules), nameof(ModuleInfo), nameof(ShowModuleInfo),
         nameof(ShowDtcTable), nameof(ShowModuleGroups), nameof(CanClearDtcs), nameof(CanClearAllModules), nameof(DemoAvailable), nameof(ShowConnectionHint)];

    private static ConnectionService Svc => ConnectionService.Instance;
    private readonly CanEcuCatalog _catalog = new();
    private bool _kwpList, _cancelClear;
    // What the report says about the last read: the module, its identity or why there is none.
    private string _readModule = "", _identityNote = "";
    private EcuIdentity.Identity? _identity;

    public ObservableCollection<object> Modules { get; } = [];
    /// <summary>Every row of the last read, of all its modules.</summary>
    public ObservableCollection<DtcRow> Dtcs { get; } = [];
    /// <summary>One group per module after Read ALL; empty after a single read.</summary>
    public ObservableCollection<ModuleDtcGroup> ModuleGroups { get; } = [];
    public ObservableCollection<LogEntry> ActivityLog => AppLogService.Instance.Log;

    [ObservableProperty] private object? _selectedModule;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _moduleListNote = "";
    /// <summary>The summary of the last read, or what to do when nothing was read.</summary>
    [ObservableProperty] private string _emptyText = "Nothing read yet: pick a module and press Read DTCs.";
    [ObservableProperty] private bool _hasResults;
    [ObservableProperty] private bool _isBusy;
    /// <summary>True while Clear ALL works through the modules; Cancel clear stops it before the next one.</summary>
    [ObservableProperty] private bool _isClearPending;
    [ObservableProperty] private string _clearPendingText = "";

    public bool HasModuleListNote => ModuleListNote.Length > 0;
    public bool ShowModulePicker => Modules.Count > 0;
    public bool HasMultipleModules => Modules.Count > 1;
    public bool ShowDtcTable => Dtcs.Count > 0 && ModuleGroups.Count == 0;
    public bool ShowModuleGroups => ModuleGroups.Count > 0;
    public bool CanClearDtcs => !IsBusy && (Svc.ActiveKwpPreset == null || KwpClearRequest != null);
    public bool CanClearAllModules => !IsBusy && HasMultipleModules;
    public bool DemoAvailable => !Svc.IsConnected && DemoPreset != null;
    public bool ShowConnectionHint => !Svc.IsConnected;
    public string ConnectionHint => "Not connected: Read connects with the connection bar's settings and disconnects after.";
    public bool ShowModuleInfo => ModuleInfo.Length > 0;

    public string ModuleInfo => Svc.ActiveKwpPreset is { } p
        ? $"KWP2000 · {p.Name}"
          + (KwpPreset.DtcSectionsFor(KwpSection) is { Length: > 0 } s ? "\nTexts: " + string.Join(", ", s) : "")
          + (KwpClearRequest == null ? "\nClearing is not offered for this ECU." : "")
        : SelectedModule is CanEcu m ? $"UDS · {m}" + (m.DoIpAddr != 0 ? $" · DoIP 0x{m.DoIpAddr:X4}" : "") : "";

    /// <summary>The clear dialog always asks: clearing erases the codes and the data stored with them.</summary>
    public bool ClearDtcsNeedsConfirm => true;
    public string ClearDtcsConfirmTitle => "Clear fault codes?";
    public string ClearDtcsConfirmBody =>
        $"This erases the stored fault codes of {TargetName} and the data stored with them (freeze frames, readiness). "
        + "A fault that is still there sets its code again.";
    public bool ClearAllNeedsConfirm => true;
    public string ClearAllConfirmTitle => "Clear ALL modules?";
    public string ClearAllConfirmBody => $"This erases the stored fault codes of every listed module ({Modules.Count}), one after the other.";

    private string TargetName => SelectedModule is CanEcu m ? m.Name : Svc.ActiveKwpPreset?.Name ?? "the module the connection aims at";
    private static string KwpSection => Svc.KwpMeasSection ?? Svc.ActiveKwpPreset?.MeasSection ?? "";
    private static byte[]? KwpClearRequest => KwpPreset.ClearRequestFor(KwpSection);
    private static DtcSectionPreset? DemoPreset =>
        DemoPresets.FirstOrDefault(p => p.Make == (AppPlatform.IsVag ? Make.Vag : AppPlatform.IsBmw ? Make.Bmw : AppPlatform.Current));

    public FaultCodesViewModel()
    {
        ReloadModules();
        // A KWP connection has one ECU and no module list, so the list follows the route.
        Svc.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ConnectionService.IsConnected)) return;
            if ((Svc.ActiveKwpPreset != null) != _kwpList) ReloadModules();
            Refresh();
        };
    }

    private void Refresh()
    {
        foreach (var n in Derived) OnPropertyChanged(n);
    }

    partial void OnSelectedModuleChanged(object? value) => Refresh();
    partial void OnIsBusyChanged(bool value) => Refresh();
    partial void OnModuleListNoteChanged(string value) => Refresh();

    private void Say(string line)
    {
        StatusMessage = line;
        Post(line);
    }

    [RelayCommand]
    private void ReloadModules()
    {
        Modules.Clear();
        _kwpList = Svc.ActiveKwpPreset != null;
        if (Svc.ActiveKwpPreset is { } p) ModuleListNote = $"KWP2000 connection: Read asks the ECU of {p.Name}.";
        else
        {
            _catalog.EnsureLoaded();
            foreach (var m in _catalog.ForBrand(AppPlatform.BrandString)) Modules.Add(m);
            ModuleListNote = Modules.Count == 0 ? "No module list for this make: Read asks the module the connection bar aims at." : "";
        }
        SelectedModule = Modules.FirstOrDefault();
        Refresh();
    }

    /// <summary>Runs the job with the client, connecting with the bar's settings first when there is no
    /// connection and disconnecting after; says why when it can't.</summary>
    private async Task WithClient(Func<LogPatchClient, Task> job)
    {
        IsBusy = true;
        var openedHere = false;
        try
        {
            if (!Svc.IsConnected)
            {
                if (!Svc.CanConnectWithLastSettings) { Say("Not connected: set up the connection in the bar at the top."); return; }
                await Task.Run(() => Svc.ConnectWithLastSettings());
                openedHere = true;
            }
            if (Svc.Client is not { } c) { Say("Not connected."); return; }
            if (c.IsBusLeased) { Say("The bus is in use by a flash: try again after it finishes."); return; }
            await job(c);
        }
        catch (Exception ex) { Say("Fault codes: failed: " + ex.Message); }
        finally
        {
            if (openedHere) Svc.Disconnect();
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task ReadDtcs()
    {
        var m = SelectedModule as CanEcu;
        return WithClient(c => ReadSelected(c, m));
    }

    [RelayCommand]
    private Task ReadAllModules() => WithClient(ReadAll);

    private async Task ReadSelected(LogPatchClient c, CanEcu? m)
    {
        var (g, id) = await Task.Run(() => ReadOne(c, m, true));
        Show([g], false, id, id == null ? "not read: the module did not answer" : "");
    }

    private async Task ReadAll(LogPatchClient c)
    {
        var list = Targets(c);
        var groups = new List<ModuleDtcGroup>();
        foreach (var m in list)
        {
            StatusMessage = $"Reading {m.Name} ({groups.Count + 1} of {list.Count})…";
            groups.Add((await Task.Run(() => ReadOne(c, m, false))).Group);
        }
        Show(groups, true, null, "not read when reading all modules");
    }

    /// <summary>The listed modules this link can reach: on DoIP only those with a DoIP address.</summary>
    private List<CanEcu> Targets(LogPatchClient c) => [.. Modules.OfType<CanEcu>().Where(c.Reaches)];

    private const string Unreached = "no DoIP address on this route";

    /// <summary>Reads one module's codes (and, when asked, its identity while aimed at it).</summary>
    private static (ModuleDtcGroup Group, EcuIdentity.Identity? Id) ReadOne(LogPatchClient c, CanEcu? m, bool withIdentity)
    {
        var kwp = c.Kwp ? Svc.ActiveKwpPreset : null;
        byte[]? r = null;
        EcuIdentity.Identity? id = null;
        var reached = c.RunOnModule(m, () =>
        {
            r = c.Transact(c.IsObd2Kline ? [0x03] : kwp != null ? [0x18, 0x02, 0xFF, 0x00] : [0x19, 0x02, 0xFF], 3000);
            if (withIdentity && kwp == null && r != null) id = EcuIdentity.ReadFull(c, AppPlatform.IsBmw);
        });
        if (kwp != null && r != null && Svc.KwpIdent is { EcuAnswered: true } k) id = new EcuIdentity.Identity { Name = k.EcuName, Vin = k.Vin };
        var rows = r == null ? null : Decode(r, kwp);
        var outcome = !reached ? Unreached : Failure(r) ?? (rows == null ? "unexpected reply " + Convert.ToHexString(r!)
            : rows.Count == 0 ? "no fault codes stored" : rows.Count + " fault code" + (rows.Count == 1 ? "" : "s"));
        return (new ModuleDtcGroup(kwp?.Name ?? m?.Name ?? "Module at the connection's aim", r != null, rows ?? [], outcome), id);
    }

    private static string? Failure(byte[]? r) =>
        r == null ? "no answer" : r is [0x7F, _, var nrc, ..] ? "refused: NRC " + LogPatchClient.NrcText(nrc) : null;

    private void Show(List<ModuleDtcGroup> groups, bool grouped, EcuIdentity.Identity? id, string identityNote)
    {
        Dtcs.Clear();
        ModuleGroups.Clear();
        foreach (var row in groups.SelectMany(g => g.Rows)) Dtcs.Add(row);
        if (grouped) foreach (var g in groups) ModuleGroups.Add(g);
        (_readModule, _identity, _identityNote) = (grouped ? "all listed modules" : groups[0].Title, id, identityNote);
        HasResults = true;
        Post("[Read DTCs] " + string.Join("; ", groups.Select(g => g.Title + ": " + g.Outcome)));
        EmptyText = grouped
            ? $"{Dtcs.Count} fault code{(Dtcs.Count == 1 ? "" : "s")} from {groups.Count} modules"
            : groups[0].Title + ": " + groups[0].Outcome;
        StatusMessage = EmptyText;
        Refresh();
    }

    /// <summary>Clears the chosen module (the view confirms first), then reads it again.</summary>
    public Task ClearDtcs()
    {
        var m = SelectedModule as CanEcu;
        return WithClient(async c =>
        {
            Post($"[Clear DTCs] {TargetName}: " + await Task.Run(() => ClearOne(c, m)));
            await ReadSelected(c, m);
        });
    }

    /// <summary>Clears every module this link reaches, one after the other, then reads them all again.</summary>
    public async Task ClearAllModules()
    {
        _cancelClear = false;
        IsClearPending = true;
        await WithClient(async c =>
        {
            var list = Targets(c);
            var done = new List<string>();
            foreach (var m in list)
            {
                if (_cancelClear) { done.Add("cancelled before " + m.Name); break; }
                ClearPendingText = $"Clearing {m.Name} ({done.Count + 1} of {list.Count})…";
                done.Add(m.Name + ": " + await Task.Run(() => ClearOne(c, m)));
            }
            Post("[Clear DTCs] " + string.Join("; ", done));
            IsClearPending = false;
            await ReadAll(c);
        });
        IsClearPending = false;
    }

    [RelayCommand]
    private void CancelClear()
    {
        _cancelClear = true;
        ClearPendingText = "Stopping after this module…";
    }

    private static string ClearOne(LogPatchClient c, CanEcu? m)
    {
        var req = c.Kwp ? KwpClearRequest : [0x14, 0xFF, 0xFF, 0xFF];
        if (req == null) return "clearing is not offered for this ECU";
        byte[]? r = null;
        if (!c.RunOnModule(m, () => r = c.Transact(req, 5000))) return Unreached;
        return Failure(r) ?? (r![0] == 0x54 ? "cleared" : "unexpected reply " + Convert.ToHexString(r));
    }

    [RelayCommand]
    private void LoadDemoDtcs()
    {
        if (DemoPreset is not { } p) return;
        var rows = p.Codes.Select(code => new DtcRow(code, "demo", DtcDatabase.Text(code, [p.Section]))).ToList();
        Show([new ModuleDtcGroup(p.Label, true, rows, rows.Count + " fake fault codes, no car was asked")], false, null, "not read (demo, no car)");
    }

    /// <summary>The report of the last read and its subject (the VIN, when one was read); null, with the
    /// message shown, when nothing was read.</summary>
    public Task<(string text, string subject)?> BuildDtcReportAsync(string nothingMessage)
    {
        if (!HasResults)
        {
            Say(nothingMessage);
            return Task.FromResult<(string, string)?>(null);
        }
        var text = DtcReport.Build([.. Dtcs], DtcReport.LastReadLine(AppLogService.Instance.AllLines()), _readModule,
            _identity, _identityNote, AppData.VersionText, DateTime.Now);
        return Task.FromResult<(string, string)?>((text, _identity?.Vin ?? ""));
    }

    [RelayCommand]
    private async Task ShareDtcs()
    {
        if (await BuildDtcReportAsync("Nothing to share: read the fault codes first.") is not { } r) return;
        var path = Path.Combine(Path.GetTempPath(),
            "FaultCodes_" + (r.subject.Length > 0 ? r.subject + "_" : "") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
        await File.WriteAllTextAsync(path, r.text);
        PlatformLauncher.ShareFile(path, "Fault codes " + r.subject);
    }

    // ---- decoding ----

    /// <summary>The rows of a positive read: UDS 59 02 mask, then code (3 bytes) and status per DTC; KWP 58 count,
    /// then code (2 bytes) and status per DTC; OBD-II 43, then the stored codes (2 bytes each, 0000 filling the
    /// last frame). Null when the reply is no such answer.</summary>
    internal static List<DtcRow>? Decode(byte[] r, KwpPreset? kwp)
    {
        if (kwp == null)
            return r is [0x59, 0x02, _, ..] ? [.. r.Skip(3).Chunk(4).Where(d => d.Length == 4).Select(d => UdsRow(d[0] << 16 | d[1] << 8 | d[2], d[3]))] : null;
        var sections = KwpPreset.DtcSectionsFor(KwpSection);
        if (r is [0x43, ..])
            return [.. r.Skip(1).Chunk(2).Where(d => d.Length == 2 && (d[0] | d[1]) != 0).Select(d => Sae(d[0] << 8 | d[1]))
                .Select(s => new DtcRow(s, "stored", DtcDatabase.Text(s, sections)))];
        return r is [0x58, _, ..] ? [.. r.Skip(2).Chunk(3).Where(d => d.Length == 3).Select(d => KwpRow(d[0] << 8 | d[1], d[2], kwp.Make == Make.Vag, sections))] : null;
    }

    /// <summary>SAE J2012 form of a two-byte code: 0x0301 gives P0301, 0xC100 gives U0100.</summary>
    internal static string Sae(int code) => "PCBU"[code >> 14 & 3] + (code >> 12 & 3).ToString() + (code & 0xFFF).ToString("X3");

    /// <summary>A UDS code: the SAE code of its first two bytes, all three bytes as the manufacturer's number,
    /// the text of that number for the make, else of the SAE code.</summary>
    internal static DtcRow UdsRow(int code, byte status)
    {
        string sae = Sae(code >> 8), mfr = code.ToString("X6");
        string[] make = [AppPlatform.BrandString];
        var text = DtcDatabase.Text(mfr, make);
        return new DtcRow(sae, UdsStatusText(status), text.Length > 0 ? text : DtcDatabase.Text(sae, make), mfr);
    }

    internal static string UdsStatusText(byte s) =>
        s.ToString("X2") + " " + string.Join(", ", UdsStatusBits.Where((_, i) => (s >> i & 1) != 0));

    /// <summary>A KWP code: a VAG fault number (16384 + the digits of a P-code) with its VAG text, or an SAE code
    /// with the text of the ECU's catalog sections.</summary>
    internal static DtcRow KwpRow(int code, byte status, bool vagNumbers, string[] sections)
    {
        if (!vagNumbers) { var s = Sae(code); return new DtcRow(s, KwpStatusText(status), DtcDatabase.Text(s, sections)); }
        var p = code is >= 16384 and < 26384 ? "P" + (code - 16384).ToString("D4") : code.ToString("D5");
        return new DtcRow(p, KwpStatusText(status), VagKwpFaultTexts.Lookup((uint)code) ?? DtcDatabase.Text(p, sections), code.ToString("D5"));
    }

    /// <summary>KWP2000 status: bits 6-5 the storage state, bit 7 the warning lamp.</summary>
    internal static string KwpStatusText(byte s) =>
        s.ToString("X2") + " " + (s >> 5 & 3) switch { 0 => "not present", 1 => "stored, not present now", 2 => "intermittent", _ => "present" }
        + ((s & 0x80) != 0 ? ", warning lamp" : "");
}
