using System.Buffers.Binary;
using Avalonia.Controls.Templates;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;
using J2534RamLogger.Core;

namespace J2534RamLogger.Tests;

/// <summary>The log viewer (recorded logs, trim, export, templates) and the map analysis math.</summary>
public class LogViewerTests
{
    static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    /// <summary>A 10-sample log, 100 ms apart, written with the viewer's own writer.</summary>
    static LogViewerViewModel TenSamples()
    {
        var csv = Temp("run.csv");
        DatalogIo.WriteCsv(csv, ["A", "B"], ["rpm", ""], ["", "b, quoted"],
            [Enumerable.Range(0, 10).Select(i => i * 100.0).ToArray(), Enumerable.Repeat(1.5, 10).ToArray()],
            Enumerable.Range(0, 10).Select(i => i * 100.0).ToArray());
        var vm = new LogViewerViewModel();
        vm.LoadFile(csv);
        return vm;
    }

    [AvaloniaFact]
    public async Task OpensARecordedLogFromTheRecentList()
    {
        string csv, dir;
        using (LoggingTests.Sim())
        {
            var rec = await LoggingTests.Connected("0001");
            rec.LoadedVars.First(v => v.Name == "Coolant temperature").Log = true;
            rec.CsvPath = dir = Directory.CreateTempSubdirectory().FullName;
            rec.StartRecordingCommand.Execute(null);
            await Env.Until(() => rec.RecordedRows >= 4);
            rec.StopRecordingCommand.Execute(null);
            rec.DisconnectCommand.Execute(null);
            csv = rec.LastRecordingPath;
        }
        string folder = AppSettings.GetString("LogFolder", "");
        LogPathService.Save(dir);
        try
        {
            var host = new LogViewerHostViewModel();
            var win = new LogViewerWindow { DataContext = host };
            win.DataTemplates.Add(new FuncDataTemplate<LogViewerViewModel>((_, _) => new LogViewerView()));
            BindingErrors.Sink.Lines.Clear();
            win.Show();
            var tab = host.SelectedTab!;
            tab.RefreshRecent();
            tab.OpenRecentCommand.Execute(tab.RecentLogs.Single());
            Dispatcher.UIThread.RunJobs();

            var rows = File.ReadAllLines(csv).Skip(2).Select(l => l.Split(',').Select(double.Parse).ToArray()).ToList();
            Assert.Equal(["Engine speed", "Coolant temperature"], tab.Rows.Select(r => r.Name));
            Assert.Equal(["rpm", "°C"], tab.Rows.Select(r => r.Unit));
            Assert.Equal(rows.Select(r => r[0]), tab.TimeAxis);
            Assert.Equal(rows.Select(r => r[2]), tab.Rows[1].Data);
            Assert.Contains($"2 channel(s), {rows.Count} sample(s), {(rows[^1][0] - rows[0][0]) / 1000:0.0}s", tab.InfoText);

            tab.Rows[0].Set = 1;
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(BindingErrors.Sink.Lines);   // the channel rows bind the row's names
            var chart = win.GetVisualDescendants().OfType<StripChartControl>().Single();
            Assert.Same(tab.ChartSeries, chart.SeriesSource);
            Assert.Equal(["1|rpm"], chart.ScaleGroupsInUse().Select(g => g.Group));
            // A/B: the same log overlaid, shifted by two samples.
            tab.CompareWithFile(csv);
            tab.BShiftValueForUi = 2;
            Assert.Equal($"B shift: +2 samples ({2 * (rows[^1][0] - rows[0][0]) / (rows.Count - 1) / 1000:0.###}s)", tab.ShiftInfoText);
            Assert.Equal(2, chart.OverlayOffsetSamples);
            using (var dc = new DrawingGroup().Open()) chart.Render(dc);
            win.Close();
        }
        finally { LogPathService.Save(folder); }
    }

    [AvaloniaFact]
    public void TrimsThenExportsWithCalculatedChannels()
    {
        CalcChannelStore.Save([new CalcDef("A2", "rpm", "[A] * 2")]);
        try
        {
            var vm = TenSamples();
            Assert.Equal(["A", "B", "A2"], vm.Rows.Select(r => r.Name));
            Assert.Equal("b, quoted", vm.Rows[1].Comment);
            vm.Rows[2].Set = 2;

            vm.Trim("after", 0, 0);
            Assert.Equal(10, vm.TimeAxis.Length);   // one sample would be left: nothing cut
            vm.Trim("between", 7, 2);
            Assert.Equal([200.0, 300, 400, 500, 600, 700], vm.TimeAxis);
            Assert.Equal(2, vm.Rows.Single(r => r.Name == "A2").Set);
            Assert.Contains("kept 6 of 10 samples (0.5s)", vm.InfoText);
            vm.Trim("before", 4, 0);
            Assert.Equal([600.0, 700], vm.TimeAxis);

            var outPath = Temp("cut.csv");
            vm.ExportFile(outPath);
            DatalogIo.ReadCsv(outPath, out var names, out var units, out var data, out var time, out var comments);
            Assert.Equal(["A", "B", "A2"], names);
            Assert.Equal(["rpm", "", "rpm"], units);
            Assert.Equal([600.0, 700], time);
            Assert.Equal([1200.0, 1400], data[2]);
            Assert.Equal("calculated", comments[2]);
        }
        finally { CalcChannelStore.Save([]); }
    }

    [AvaloniaFact]
    public void GraphTemplateRoundTrip()
    {
        var vm = TenSamples();
        var tpl = Temp("layout.gtpl");
        vm.ScalesGetter = () => new Dictionary<string, (double, double)> { ["2|rpm"] = (0, 8000) };
        vm.SaveTemplateAs(tpl);
        Assert.False(File.Exists(tpl));     // nothing in a set yet
        vm.SetCount = 3;
        vm.Rows[0].Set = 2; vm.Rows[0].OwnAxis = true; vm.Rows[0].ColorName = "Red";
        vm.SaveTemplateAs(tpl);
        try
        {
            // The remembered template is applied to the next log opened.
            var next = TenSamples();
            Assert.Equal(3, next.SetCount);
            Assert.Equal((2, true, "Red"), (next.Rows[0].Set, next.Rows[0].OwnAxis, next.Rows[0].ColorName));
            Assert.Equal(0, next.Rows[1].Set);
            IReadOnlyDictionary<string, (double min, double max)>? scales = null;
            next.ScalesSetter = s => scales = s;
            next.LoadTemplateFrom(tpl);
            Assert.Equal((0.0, 8000.0), scales!["2|rpm"]);
            Assert.Equal(tpl, GraphTemplateStore.LastTemplate());
        }
        finally { AppSettings.SetString("LogViewerTemplate", ""); }
    }

    [Fact]
    public void BoostCorrectionOnASmallGrid()
    {
        var map = BoostFf.ParseGrid("10\t20\n30\t40", false, BoostFf.ParseAxis("1000\t2000"), BoostFf.ParseAxis("0\n100"), out _)!;
        Assert.Null(BoostFf.ParseGrid("10\t20", false, map.X, map.Y, out var err));
        Assert.Contains("expected 2", err);
        // Four samples in the middle of the map (a quarter to each cell), one below the X gate, one
        // with Y moving too fast.
        double[] x = [1500, 1500, 1500, 1500, 500, 1500], y = [50, 50, 50, 50, 50, 90], cl = [8, 8, 8, 8, 8, 8];
        var gates = new BoostFf.Gates { MinX = 1000, Steady = true, SteadyMaxSlope = 10 };
        var r = BoostFf.Correct(map, x, y, cl, [0, 1, 2, 3, 4, 5], 1, 0.5, 1, -3, 3, gates);
        Assert.Equal((4, 6, 2, 4, 3.0), (r.SamplesUsed, r.SamplesTotal, r.SamplesGated, r.CellsChanged, r.MaxAbsDelta));
        Assert.Equal(8, r.MeanCl[1, 1]);
        Assert.Equal("13\t23\n33\t43\n", BoostFf.ToTsv(r.Corrected, false));
        // Below the minimum weight nothing moves.
        Assert.Equal(0, BoostFf.Correct(map, x, y, cl, [0, 1, 2, 3, 4, 5], 1, 0.5, 2, -3, 3, gates).CellsChanged);
    }

    [Fact]
    public void LearnsTheFfMapFromALogAndAnImage()
    {
        // Five 2x2 sets from 0x1000: boost 0 / 2000 hPa x 1000 / 4000 rpm, every cell 50 %.
        var img = new byte[0x3000];
        for (int s = 0; s < 5; s++)
        {
            ushort[] rec = [2, 2, 0, 25600, 2000, 8000, 32768, 32768, 32768, 32768];
            for (int i = 0; i < rec.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(img.AsSpan(0x1000 + s * 1024 + 2 * i), rec[i]);
        }
        var found = BoostFfLearn.FindMaps(img, 8);
        Assert.Equal((0x1000, 5, 2000.0, 4000.0), (found[0].Base, found[0].Sets, found[0].XMax, found[0].YMax));

        double[] pvds = [0, 0, 0, 0, 0, 1000, 0, 0, 0, 0], rpm = Enumerable.Repeat(1000.0, 10).ToArray();
        double[] duty = [60, 60, 60, 60, 60, 60, 60, 60, 100, 60];
        var log = new Dictionary<string, double[]> { ["pvds_w_msg"] = pvds, ["nmot_w"] = rpm, ["tvldst_w_msg"] = duty };
        var opt = new BoostFfLearn.Options { MapBase = 0x1000, Set = 1, Rate = 0.5, MinSupport = 3 };
        var r = BoostFfLearn.Learn(img, log, 10, opt);
        Assert.Null(r.Error);
        Assert.Equal((7, 2, 1, 1, 3), (r.Seed, r.Transient, r.Clamped, r.CellsWithSupport, r.Untouched));
        var cell = Assert.Single(r.Rows);
        Assert.Equal((0, 0, 1000, 0), (cell.IX, cell.IY, cell.Rpm, cell.BoostHpa));
        Assert.Equal(55, cell.NewPct, 2);
        BoostFfLearn.WriteRecord(img, r.Rec);
        Assert.Equal(36045, BinaryPrimitives.ReadUInt16LittleEndian(img.AsSpan(0x1000 + 1024 + 12)));
        Assert.Equal(32768, BinaryPrimitives.ReadUInt16LittleEndian(img.AsSpan(0x1000 + 12)));

        Assert.NotNull(BoostFfLearn.Learn(img, log, 10, new BoostFfLearn.Options { MapBase = 0x1000, Set = 5 }).Error);
        log.Remove("nmot_w");
        Assert.Contains("engine-speed", BoostFfLearn.Learn(img, log, 10, opt).Error);
    }

    [Fact]
    public void ParsesMapPacksAndReadsAndWritesTheMap()
    {
        var bin = new byte[0x200];
        ushort[] words = [1000, 2000, 0, 100, 10, 20, 30, 40];   // X axis, Y axis, cells (row by row)
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(bin.AsSpan(0x100 + 2 * i), words[i]);
        var damos = Temp("pack.csv");
        File.WriteAllLines(damos, ["Name;Address;Columns;Rows;Org;Factor;Offset;Unit;XName;XAddress;XOrg;YName;YAddress;YOrg",
            "KFFF;0x108;2;2;lohi;0.5;1;%;nmot_w;0x100;lohi;pvds;104;lohi", "NOADDR;;4;1"]);
        string fmt = "";
        var maps = MapPack.ParseCsv(damos, ref fmt);
        Assert.Equal("damos", fmt);
        Assert.False(maps[1].HasAddr);
        var g = MapPack.ReadMap(maps[0], bin);
        Assert.Equal([1000.0, 2000], g.X);
        Assert.Equal([0.0, 100], g.Y);
        Assert.Equal("6\t11\n16\t21\n", BoostFf.ToTsv(g, false));
        g.V[1, 1] = 31;
        Assert.Equal(4, MapPack.WriteMap(maps[0], bin, g));
        Assert.Equal(60, BinaryPrimitives.ReadUInt16LittleEndian(bin.AsSpan(0x10E)));

        var compact = Temp("compact.csv");
        File.WriteAllLines(compact, ["Name,Address,Columns,Rows", "KFFF,108,2,2"]);
        var raw = MapPack.ParseCsv(compact, ref fmt).Single();
        Assert.Equal("compact", fmt);
        Assert.Equal([0.0, 1], MapPack.ReadMap(raw, bin).X);   // axes by index, raw bytes
        Assert.Throws<InvalidDataException>(() => MapPack.ReadMap(new MapPack.MapDef { Addr = 0x1FF, Cols = 2, Rows = 2 }, bin));

        var junk = Temp("junk.csv");
        File.WriteAllLines(junk, ["this is not a map pack", "1,2,3"]);
        Assert.Throws<InvalidDataException>(() => MapPack.ParseCsv(junk, ref fmt));
    }

    [Fact]
    public void ReadsA2lMapsLocatedInTheBin()
    {
        var a2l = Temp("ecu.a2l");
        File.WriteAllText(a2l, """
            /begin PROJECT P "" /begin MODULE M ""
            /begin COMPU_METHOD CM_RPM "" LINEAR "%6.1" "rpm" COEFFS_LINEAR 0.5 0 /end COMPU_METHOD
            /begin COMPU_METHOD CM_PCT "" LINEAR "%6.1" "%" COEFFS_LINEAR 0.1 0 /end COMPU_METHOD
            /begin RECORD_LAYOUT RL_STD NO_AXIS_PTS_X 1 UWORD NO_AXIS_PTS_Y 2 UWORD AXIS_PTS_X 3 UWORD INDEX_INCR DIRECT
              AXIS_PTS_Y 4 UWORD INDEX_INCR DIRECT FNC_VALUES 5 UWORD COLUMN_DIR DIRECT /end RECORD_LAYOUT
            /begin RECORD_LAYOUT RL_VAL FNC_VALUES 1 UBYTE ROW_DIR DIRECT /end RECORD_LAYOUT
            /begin RECORD_LAYOUT RL_AX NO_AXIS_PTS_X 1 UBYTE AXIS_PTS_X 2 UWORD INDEX_INCR DIRECT /end RECORD_LAYOUT
            /begin CHARACTERISTIC KFMAP "a map" MAP 0x80000100 RL_STD 0 CM_PCT 0 100
              /begin AXIS_DESCR STD_AXIS nmot_w CM_RPM 8 0 8000 /end AXIS_DESCR
              /begin AXIS_DESCR STD_AXIS pvds NO_COMPU_METHOD 8 0 3000 /end AXIS_DESCR
            /end CHARACTERISTIC
            /begin AXIS_PTS AX_N "" 0x80000120 nmot_w RL_AX 0 CM_RPM 4 0 8000 /end AXIS_PTS
            /begin CHARACTERISTIC KLCURVE "a curve" CURVE 0x80000128 RL_VAL 0 NO_COMPU_METHOD 0 255
              /begin AXIS_DESCR COM_AXIS NO_INPUT_QUANTITY CM_RPM 4 0 8000 AXIS_PTS_REF AX_N /end AXIS_DESCR
            /end CHARACTERISTIC
            /begin CHARACTERISTIC FAR "" MAP 0x80100000 RL_STD 0 CM_PCT 0 100 /end CHARACTERISTIC
            /end MODULE /end PROJECT
            """);
        var bin = new byte[0x1000];
        ushort[] words = [2, 3, 2000, 4000, 10, 20, 30, 100, 200, 300, 400, 500, 600, 0, 0, 0, 3, 1000, 2000, 3000, 0x0807, 9];
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(bin.AsSpan(0x100 + 2 * i), words[i]);
        var maps = A2lMaps.Parse(a2l, bin, out long bas, out int outside);
        Assert.Equal((0x80000000L, 1), (bas, outside));
        var map = MapPack.ReadMap(maps[0], bin);
        Assert.Equal(("nmot_w", "pvds", "%"), (maps[0].X!.Name, maps[0].Y!.Name, maps[0].Unit));
        Assert.Equal([1000.0, 2000], map.X);
        Assert.Equal("10\t40\n20\t50\n30\t60\n", BoostFf.ToTsv(map, false));   // stored column by column
        Assert.Equal((3, "AX_N"), (maps[1].Cols, maps[1].X!.Name));
        var curve = MapPack.ReadMap(maps[1], bin);
        Assert.Equal([500.0, 1000, 1500], curve.X);
        Assert.Equal("7\t8\t9\n", BoostFf.ToTsv(curve, false));
    }
}
