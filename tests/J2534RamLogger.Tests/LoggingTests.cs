using System.Windows.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core;

namespace J2534RamLogger.Tests;

/// <summary>Basic logging against the vehicle stand-in (stubs/EcuSim/logging.json).</summary>
public class LoggingTests
{
    static string PackCfg => Path.Combine(AppContext.BaseDirectory, "logger_pack", "vag_simos18_basic.cfg");
    const string Simos = "VAG Engine · Simos18";

    public static BasicLoggingViewModel WithPackCfg(BasicLoggingViewModel vm) { vm.OpenCfgDirect(PackCfg); return vm; }

    public static ChannelLibraryViewModel Library()
    {
        var meas = new MeasCatalog();
        meas.EnsureLoaded();
        return new ChannelLibraryViewModel(meas, Simos, meas.Get(Simos), new HashSet<string>(), null!) { IsEditor = true };
    }

    public static ChannelPickerViewModel Picker()
    {
        var meas = new MeasCatalog();
        var p = new ChannelPickerViewModel(meas);
        p.LoadCfg(PackCfg);
        return p;
    }

    /// <summary>Connects the page to one module of the stand-in through its own Connect.</summary>
    internal static async Task<BasicLoggingViewModel> Connected(string target)
    {
        Env.DoIp(target);
        var vm = new BasicLoggingViewModel();
        await vm.ConnectCommand.ExecuteAsync(null);
        Assert.True(vm.IsConnected, ConnectionService.Instance.StatusText);
        return vm;
    }

    internal static EcuSim.Sim Sim() => new(Path.Combine(AppContext.BaseDirectory, "logging.json"));

    [AvaloniaFact]
    public async Task ResolvesPollsAndRecordsCsv()
    {
        using var sim = Sim();
        var vm = await Connected("0001");
        Assert.Contains(Simos, vm.ChannelSummary);
        Assert.True(vm.IsRunning);
        vm.LoadedVars.First(v => v.Name == "Coolant temperature").Log = true;
        var dir = Directory.CreateTempSubdirectory().FullName;
        vm.CsvPath = dir;
        vm.StartRecordingCommand.Execute(null);
        await Task.Delay(2000);
        await Env.Until(() => vm.RecordedRows >= 5);
        // A channel ticked mid-recording stays out of the file, whose header is written.
        vm.LoadedVars.First(v => v.Name == "Throttle position").Log = true;
        int before = vm.RecordedRows;
        await Env.Until(() => vm.RecordedRows >= before + 3);
        vm.StopRecordingCommand.Execute(null);
        vm.DisconnectCommand.Execute(null);

        var lines = File.ReadAllLines(vm.LastRecordingPath);
        Assert.StartsWith(dir, vm.LastRecordingPath);
        Assert.Equal("time_ms,Engine speed [rpm],Coolant temperature [°C]", lines[0]);
        Assert.Equal("TIME,Epm_nEng — OBD PID 0C via DID F40C,OBD PID 05", lines[1]);
        var rows = lines.Skip(2).Select(l => l.Split(',').Select(double.Parse).ToArray()).ToList();
        Assert.True(rows.Count >= 5);
        Assert.All(rows, r => { Assert.Equal(3, r.Length); Assert.InRange(r[1], 800, 3000); Assert.Equal(50, r[2]); });
        Assert.True(rows[^1][0] > rows[0][0] && rows.Select(r => r[1]).Distinct().Count() > 1);
    }

    [AvaloniaFact]
    public async Task ChecksSupportAndFallsBackToObdPids()
    {
        using var sim = Sim();
        var vm = await Connected("0001");
        var lib = vm.CreateChannelLibrary(false);
        await lib.CheckSupportedChannelsCommand.ExecuteAsync(null);
        Assert.Equal(["Boost pressure actual", "Intake air temperature", "Vehicle speed"],
            lib.AllChannels.Where(v => v.Supported == false).Select(v => v.Name).Order());
        Assert.Equal(5, lib.Rows.Count);  // "Hide unsupported" is on
        Assert.True(vm.IsRunning);
        vm.DisconnectCommand.Execute(null);

        // A module no catalog section fits: the PIDs it reports in DID F400 (0C, 0D).
        var heater = await Connected("0008");
        Assert.Equal(["Engine speed", "Vehicle speed"], heater.LoadedVars.Select(v => v.Name));
        heater.DisconnectCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task ARefusedChannelIsUntickedAndTheLinkStays()
    {
        // The engine of diag.json refuses the starting channel (NRC 0x31).
        using var sim = new EcuSim.Sim(Path.Combine(AppContext.BaseDirectory, "diag.json"));
        var vm = await Connected("4076");
        var rpm = vm.LoadedVars.Single(v => v.Name == "Engine speed");
        await Env.Until(() => rpm.Supported == false);
        await Env.Until(() => !vm.IsConnected, 2500);
        Assert.True(vm.IsConnected, ConnectionService.Instance.StatusText);
        Assert.False(rpm.Log);
        Assert.Equal(0, vm.LoggedCount);
        vm.DisconnectCommand.Execute(null);
    }

    [AvaloniaFact]
    public void CfgSavesAndLoadsBack()
    {
        var lib = Library();
        foreach (var v in lib.AllChannels.Take(3)) v.Log = true;
        var cfg = Path.Combine(Directory.CreateTempSubdirectory().FullName, "mine.cfg");
        Assert.True(lib.SaveCfg(cfg));

        var again = Library();
        again.LoadCfg(cfg);
        Assert.Equal(lib.Ticked().Select(ChannelLibraryViewModel.TickKey), again.Ticked().Select(ChannelLibraryViewModel.TickKey));
        var page = new BasicLoggingViewModel();
        page.OpenCfgDirect(cfg);
        Assert.Equal(3, page.LoggedCount);
    }

    [AvaloniaFact]
    public void ImportsA2lAndKeepsTheMasterInTheCfg()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var a2l = Path.Combine(dir, "ecu.a2l");
        File.WriteAllText(a2l, """
            /begin PROJECT P "" /begin MODULE M ""
            /begin COMPU_METHOD CM_RPM "" RAT_FUNC "%6.1" "rpm" COEFFS 0 4 0 0 0 1 /end COMPU_METHOD
            /begin MEASUREMENT nmot_w "Engine speed" UWORD CM_RPM 0 0 0 8000 ECU_ADDRESS 0xD00010 /end MEASUREMENT
            /* a comment */
            /begin MEASUREMENT tmot "Coolant" SBYTE NO_COMPU_METHOD 0 0 -40 200 ECU_ADDRESS 0xD00012 /end MEASUREMENT
            /end MODULE /end PROJECT
            """);
        var picker = new ChannelPickerViewModel(new MeasCatalog());
        picker.ImportMaster(a2l);
        Assert.Equal(["nmot_w", "tmot"], picker.Rows.Select(r => r.Name));
        var rpm = picker.Rows[0].Var;
        rpm.Update(0x1F40);
        Assert.Equal((0xD00010u, 2, 2000.0, "rpm"), (rpm.Address, rpm.Size, rpm.Cur, rpm.Unit));
        picker.Rows[1].Var.Update(0xF6);
        Assert.Equal(-10, picker.Rows[1].Var.Cur);

        picker.Rows[0].IsChecked = true;
        Assert.True(picker.SaveAs(Path.Combine(dir, "sel.cfg")));
        var back = new ChannelPickerViewModel(new MeasCatalog());
        back.LoadCfg(Path.Combine(dir, "sel.cfg"));
        ((ICommand)back.OkCommand).Execute(null);
        Assert.Equal(["nmot_w"], back.Selected.Select(v => v.Name));
        Assert.Equal(a2l, back.ResultEcuPath);
    }

    [Fact]
    public void CalculatedChannelFormulas()
    {
        string[] cols = ["Engine speed", "Boost"];
        int Col(string n) => Array.IndexOf(cols, n);
        double[][] data = [[1000, 2000, 3000], [1.0, 1.5, 2.0]];
        var f = CalcExpr.Parse("[Boost] * 1000 - [Engine speed] / 2", Col);
        Assert.Equal([500.0, 500, 500], f.Evaluate(data, [0, 100, 200]));
        Assert.Equal(["Boost", "Engine speed"], f.References);

        var bad = Assert.Throws<CalcException>(() => CalcExpr.Parse("[Boost] + [Lambda]", Col));
        Assert.Equal(10, bad.Position);
        CalcChannelStore.Save([new CalcDef("Boost kPa", "kPa", "[Boost] * 100")]);
        Assert.Equal("[Boost] * 100", CalcChannelStore.Load().Single().Formula);
    }
}
