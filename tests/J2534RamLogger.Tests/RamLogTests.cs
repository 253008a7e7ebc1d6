using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;
using J2534RamLogger.Core.Logging;
using J2534RamLogger.Core.Protocol;

namespace J2534RamLogger.Tests;

/// <summary>Advanced RAM logging against the BMW DME of the stand-in (stubs/EcuSim/ramlog.json).</summary>
public class RamLogTests
{
    /// <summary>The application software the stand-in's SVK lists.</summary>
    const string Sw = "SWFL_00001A2D_005_010_002";

    /// <summary>A folder with dme.cfg naming both channels of dme.ecu, whose software key is
    /// <paramref name="key"/> (null: none).</summary>
    public static string CfgDir(string? key)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "dme.ecu"), $$"""
            [Communication]
            {{(key == null ? "" : "AswKey = " + key)}}
            [Measurements]
            nmot = {Engine speed}, 0xD00000, 2, 0xFFFF, {rpm}, 0, 0, 0.25, 0, {}
            tmot = {}, 0xD00002, 2, 0xFFFF, {°C}, 1, 0, 0.1, 0, {Coolant}
            """);
        File.WriteAllText(Path.Combine(dir, "dme.cfg"), "[Configuration]\nECUCharacteristics = dme.ecu\n[LogVariables]\nnmot\ntmot\n");
        return dir;
    }

    public static AdvancedRamLogViewModel Loaded()
    {
        var vm = new AdvancedRamLogViewModel();
        vm.OpenCfgDirect(Path.Combine(CfgDir(Sw), "dme.cfg"));
        return vm;
    }

    static EcuSim.Sim Sim() => new(Path.Combine(AppContext.BaseDirectory, "ramlog.json"));

    [AvaloniaFact]
    public async Task LogsRamChannelsFromAPackEntry()
    {
        using var sim = Sim();
        Env.Enet("12");
        var pack = CfgDir(Sw);
        Directory.CreateDirectory(Path.Combine(pack, "logger_pack"));
        foreach (var f in new[] { "dme.cfg", "dme.ecu" }) File.Move(Path.Combine(pack, f), Path.Combine(pack, "logger_pack", f));
        File.WriteAllText(Path.Combine(pack, "logger_pack", "index.csv"),
            "kind,title,brand,ecu name,part,file,master\ncfg,DME RAM,bmw,DME,8631234,dme.cfg,dme.ecu\ncfg,Other DME,bmw,DME,7777777,x.cfg,\n");
        var dataDir = AppData.DataDir;
        var logFolder = AppSettings.GetString("LogFolder", "");
        LogPathService.Save("");
        AppData.DataDir = pack;
        var asked = 0;
        var vm = new AdvancedRamLogViewModel { ConfirmRamHook = _ => { asked++; return Task.FromResult(RamChoice.DidOnly); } };
        try
        {
            // Connecting with nothing loaded offers this ECU's pack configs; the matching SVK loads them unasked.
            IReadOnlyList<LoggerPackService.Entry>? offered = null;
            vm.PickConfigHook = (_, e) => { offered = e; return Task.FromResult<LoggerPackService.Entry?>(e[0]); };
            await vm.ConnectCommand.ExecuteAsync(null);
            Assert.Equal(["DME RAM"], offered!.Select(e => e.Title));
            await Env.Until(() => vm.ChannelRows.All(v => v.Value != null) && vm.ChannelRows.Count == 2);
            Assert.Equal(0, asked);
            Assert.True(vm.IsLogging);
            Assert.Equal([("nmot", 2500.0), ("tmot", -1.0)], vm.DashRows.Select(v => (v.Name, v.Cur)));

            // With no folder set, the recording goes to the default log folder, whose parent need not exist yet.
            vm.StartRecordingCommand.Execute(null);
            await Env.Until(() => File.ReadAllLines(vm.LastRecordingPath).Length >= 3);
            vm.StopRecordingCommand.Execute(null);
            var lines = File.ReadAllLines(vm.LastRecordingPath);
            Assert.True(Path.IsPathRooted(vm.LastRecordingPath), vm.LastRecordingPath);
            Assert.Equal("time_ms,nmot [rpm],tmot [°C]", lines[0]);
            Assert.EndsWith(",2500,-1", lines[2]);
            Assert.Equal(lines.Length - 1, vm.RecordedRows);

            // The dashboard's Stop and Start drive the page's logging.
            var dash = new DashboardWindow(vm, "Advanced RAM Logging");
            dash.Show();
            void Press(string text)
            {
                Dispatcher.UIThread.RunJobs();
                dash.GetVisualDescendants().OfType<Button>()
                    .Single(b => b.IsEffectivelyVisible && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text)).Command!.Execute(null);
            }
            Press("Stop");
            Assert.False(vm.IsLogging);
            Press("Start");
            Assert.True(vm.IsLogging);
            Press("Stop");
            dash.Close();

            // Logging read the dynamic identifier; without it the same values come from 23 memory reads.
            var client = ConnectionService.Instance.Client!;
            Assert.True(client.HslMode);
            client.HslMode = false;
            List<Variable>? order = null;
            uint[]? raws = null;
            Assert.True(client.ReadRaw([.. vm.ChannelRows], ref order, ref raws, 500));
            Assert.Equal([0x2710u, 0xFFF6u], raws);

            // A local copy that no longer matches the pack's is refreshed.
            var local = Path.Combine(Path.GetDirectoryName(LoggerPackService.Materialise(offered[0], _ => { }))!, "dme.ecu");
            File.AppendAllText(local, "x");
            LoggerPackService.Materialise(offered[0], _ => { });
            Assert.Equal(File.ReadAllText(Path.Combine(pack, "logger_pack", "dme.ecu")), File.ReadAllText(local));
        }
        finally
        {
            vm.DisconnectCommand.Execute(null);
            AppData.DataDir = dataDir;
            LogPathService.Save(logFolder);
            AppPlatform.Current = Make.Vag;
        }
    }

    [AvaloniaFact]
    public async Task RamGuardAsksAndHonoursTheChoice()
    {
        using var sim = Sim();
        Env.Enet("12");
        var prompts = new List<RamPrompt>();
        var vm = new AdvancedRamLogViewModel { ConfirmRamHook = p => { prompts.Add(p); return Task.FromResult(RamChoice.LoadUnverified); } };
        try
        {
            await vm.ConnectCommand.ExecuteAsync(null);
            // Other software: unverified loading is not offered, so the RAM channels stay out.
            vm.OpenCfgDirect(Path.Combine(CfgDir("SWFL_00001A2D_005_009_001"), "dme.cfg"));
            await Env.Until(() => prompts.Count == 1);
            Assert.Equal((AswVerdict.Mismatch, false), (prompts[0].Verdict, prompts[0].AllowUnverified));
            Assert.Empty(vm.ChannelRows);

            // No software key: the operator may load them unverified, and they are logged and marked so.
            vm.OpenCfgDirect(Path.Combine(CfgDir(null), "dme.cfg"));
            await Env.Until(() => vm.IsLogging);
            Assert.Equal((AswVerdict.Unconfirmed, true), (prompts[1].Verdict, prompts[1].AllowUnverified));
            Assert.Equal(2, vm.ChannelRows.Count);
            Assert.StartsWith("RAM channels UNVERIFIED", vm.WarningText);
        }
        finally
        {
            vm.DisconnectCommand.Execute(null);
            AppPlatform.Current = Make.Vag;
        }
    }

    [AvaloniaFact]
    public async Task TheVariableColumnMovesWhereItsHandleIsDropped()
    {
        var view = new AdvancedRamLogView { DataContext = Loaded() };
        var win = new Window { Content = view, Width = 1000, Height = 700 };
        win.Show();
        await Env.Until(() => view.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "nmot"));
        var header = view.FindControl<Grid>("HeaderGrid")!;
        TextBlock Cell(string text) => header.Children.OfType<TextBlock>().Single(t => t.Text == text);
        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(VariableColumnReorder.Format, "VariableColumn"));
        var at = Cell("Value").TranslatePoint(new Point(5, 5), win)!.Value;
        win.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Move);
        win.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Move);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((3, 1, 220.0), (Grid.GetColumn(Cell("Name")), Grid.GetColumn(Cell("Value")), header.ColumnDefinitions[3].Width.Value));
        await Env.Until(() => view.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "nmot"));
        Assert.Equal(3, Grid.GetColumn(view.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "nmot")));
        win.Close();
    }

    [Fact]
    public void Med9RouteIsProbedOnTheCar()
    {
        var client = new LogPatchClient(null!);
        Med9Route.Outcome Run(Func<byte[], byte[]?> car, bool ids = true) =>
            Med9Route.Detect(client, (q, _) => car(q), Med9Route.Auto, ids, 0x12345678, 0x9ABCDEF0, _ => { }, _ => { }, _ => { }, _ => { });

        var sent = new List<byte[]>();
        Assert.Equal(new Med9Route.Outcome(true, false, true), Run(q => { sent.Add(q); return [0x7E]; }));
        Assert.Equal(Convert.FromHexString("3EB5123456789ABCDEF0"), sent[1]);
        Assert.Equal((true, 0x12345678u, false), (client.Med9Mode, client.Med9Id1, client.DidOnly));

        Assert.Equal(new Med9Route.Outcome(false, true, false), Run(q => q[0] == 0x2C ? [0x6C, 0xF0] : null));
        Assert.Equal(new Med9Route.Outcome(false, false, false), Run(q => q[0] == 0x2C ? [0x7F, 0x2C, 0x11] : null));
        Assert.True(client.DidOnly);
    }
}
