using System.Text;
using Avalonia.Headless.XUnit;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core.Protocol;
using RamLogger;

namespace J2534RamLogger.Tests;

/// <summary>Flash files, the programming sequence and the flash page against the stand-ins.</summary>
public class FlashTests
{
    static ConnectionService Svc => ConnectionService.Instance;

    /// <summary>A Simos18 ODX container: CBOOT at 0x80000000 and CAL at 0xA0040000, each with its CRC-32.</summary>
    internal static byte[] Odx(out byte[] cal, uint? calSum = null, byte[]? calData = null)
    {
        byte[] cboot = [.. Enumerable.Range(0, 700).Select(i => (byte)i)];
        cal = calData ?? [.. Enumerable.Range(0, 300).Select(i => (byte)(i * 7))];
        string Block(string name, uint addr, byte[] data, uint sum) =>
            $"<DATABLOCK ID='DB_{name}'><SHORT-NAME>{name}</SHORT-NAME><FLASHDATA-REF ID-REF='FD_{name}'/>" +
            $"<SEGMENTS><SEGMENT><SOURCE-START-ADDRESS>{addr:X8}</SOURCE-START-ADDRESS><UNCOMPRESSED-SIZE>{data.Length:X}</UNCOMPRESSED-SIZE></SEGMENT></SEGMENTS>" +
            $"<SECURITYS><SECURITY><FW-CHECKSUM>{sum:X8}</FW-CHECKSUM></SECURITY></SECURITYS></DATABLOCK>";
        string Data(string name, byte[] data) =>
            $"<FLASHDATA ID='FD_{name}'><ENCRYPT-COMPRESS-METHOD>00</ENCRYPT-COMPRESS-METHOD><DATA>{Convert.ToHexString(data)}</DATA></FLASHDATA>";
        string xml = "<ODX><FLASH><ECU-MEMS><ECU-MEM><MEM><DATABLOCKS>" +
            Block("CBOOT", 0x80000000, cboot, EcuSim.Module.Crc32(cboot)) + Block("CAL", 0xA0040000, cal, calSum ?? EcuSim.Module.Crc32(cal)) +
            "</DATABLOCKS><FLASHDATAS>" + Data("CBOOT", cboot) + Data("CAL", cal) + "</FLASHDATAS></MEM></ECU-MEM></ECU-MEMS></FLASH></ODX>";
        return Encoding.UTF8.GetBytes(xml);
    }

    internal static EcuSim.Sim ConnectedSim()
    {
        var sim = new EcuSim.Sim(Path.Combine(AppContext.BaseDirectory, "flash.json"));
        Env.DoIp("0001");
        return sim;
    }

    static FlashContainer Build(byte[] file)
    {
        var info = FlashFileDetector.Detect(file);
        Assert.Equal(FlashFamily.Simos18, info.Best!.Family);
        var fc = FlashFileDetector.TryBuild(file, info.Best, "stock.odx").Container!;
        foreach (var b in fc.Blocks) b.ShouldFlash = true;
        return fc;
    }

    [AvaloniaFact]
    public async Task SequenceWritesTheBlocksAndTheEcuRefusesAWrongChecksum()
    {
        using var sim = ConnectedSim();
        await Task.Run(() => Svc.ConnectWithLastSettings());
        var lines = new List<string>();
        var phases = new List<string>();
        bool Run(FlashContainer fc) => FlashSequence.Run(Svc.Client!, fc, 0x11, true, false, (l, _) => lines.Add(l),
            s => phases.Add(s.Phase), () => false, false, null, 0, false, true, false);

        Assert.True(Run(Build(Odx(out var cal))));
        Assert.Equal(["open", "erase", "write"], phases.Distinct().Take(3));
        Assert.Equal("done", phases[^1]);
        var engine = sim.Vehicle.Modules[0];
        Assert.Equal(cal, engine.Memory.Single(m => m.Address == 0xA0040000).Data);
        Assert.Equal(700, engine.Memory.Single(m => m.Address == 0x80000000).Data.Length);

        engine.Memory.Clear();
        Assert.False(Run(Build(Odx(out _, calSum: 0x12345678))));
        Assert.Equal("fail", phases[^1]);
        Assert.Equal("Checksum CAL: the ECU rejected the written data (0x01).", lines[^1]);
        Assert.DoesNotContain(engine.Memory, m => m.Address == 0xA0040000);
        Svc.Disconnect();
    }

    [Fact]
    public void DetectorRefusesFilesOfNoKnownLayout()
    {
        Assert.Null(FlashFileDetector.Detect([1, 2, 3]).Best);
        var other = Encoding.UTF8.GetString(Odx(out _)).Replace(">CAL<", ">DATA<");
        var info = FlashFileDetector.Detect(Encoding.UTF8.GetBytes(other));
        Assert.Null(info.Best);
        Assert.Contains("unknown block layout (CBOOT, DATA)", info.Headline);
    }

    [Fact]
    public void ServedFilesAreRefusedUntilPaidAndTheirKeyIsReportedMissing()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "flashfiles"));
        File.WriteAllBytes(Path.Combine(folder, "flashfiles", "F1"), [1, 2, 3]);
        using var vendor = Env.StartVendor(folder);
        Assert.Null(LicenseClient.FetchFlashfileFetch("F1", "WVWZZZAUZKW000009", "", false));
        Assert.Equal(402, LicenseClient.LastFlashfileHttpCode);
        Assert.Equal("This file is not paid for.", LicenseClient.LastFlashfileError);
        Assert.Null(LicenseClient.LastChargeTicket);
        Assert.False(LicenseClient.FetchVinUnlockMark("WVWZZZAUZKW000009"));

        vendor.MarkPaid("F1");
        Assert.Equal([1, 2, 3], LicenseClient.FetchFlashfileFetch("F1", "WVWZZZAUZKW000009", "", false));
        Assert.True(LicenseClient.FetchFlashfileRelease(LicenseClient.LastChargeTicket!));
        Assert.False(LicenseClient.FetchFlashfileCommit(LicenseClient.LastChargeTicket!));
        Assert.Null(LicenseClient.DeriveFlashfileUnwrapKek("", ""));
        Assert.Contains("not in this build", LicenseClient.LastFlashfileError);
        AppSettings.SetString("LicenseServer", "");
    }

    [AvaloniaFact]
    public async Task BackToStockIsFetchedThroughTheVendorAndRefusedUntilPaid()
    {
        using var sim = ConnectedSim();
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var vendor = Env.StartVendor(folder);
        var vm = new FlashViewModel();
        await vm.ConnectAsync();
        Assert.False((await vm.FindStockFrfAsync()).ok);
        Directory.CreateDirectory(Path.Combine(folder, "flashfiles", "stock"));
        File.WriteAllBytes(Path.Combine(folder, "flashfiles", "stock", "5G0906259L.frf"), Odx(out _));
        Assert.True((await vm.FindStockFrfAsync()).ok);
        await vm.BackToStockAsync();
        Assert.Equal("Could not fetch the stock file: This file is not paid for.", vm.StatusText);

        vendor.MarkPaid("stock/5G0906259L.frf");
        await vm.BackToStockAsync();
        Assert.Equal("The stock file could not be opened (missing encryption key material).", vm.StatusText);
        Assert.Contains("POST /api/flashfile/release", vendor.Requests);
        Assert.Empty(sim.Vehicle.Modules[0].Memory);
        Svc.Disconnect();
        AppSettings.SetString("LicenseServer", "");
    }

    [AvaloniaFact]
    public async Task AServedFileFlashIsRefusedByTheUnpaidVendor()
    {
        using var sim = ConnectedSim();
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "flashfiles"));
        File.WriteAllText(Path.Combine(folder, "flashfiles", "list.json"),
            "{\"files\":[{\"id\":\"F1\",\"fileName\":\"tune.frf\",\"family\":\"simos18\"}],\"credits\":\"12\",\"flashCost\":2}");
        using var vendor = Env.StartVendor(folder);
        var vm = new FlashViewModel();
        await vm.ConnectAsync();
        Assert.Equal("12", vm.Credits);
        await vm.RequestFileCommand.ExecuteAsync(null);
        Assert.Equal("Your vendor has the request for this car.", vm.StatusText);
        vm.SelectedFile = vm.BuildChoices.Single();
        await vm.FlashCommand.ExecuteAsync(null);
        Assert.Equal("Could not get the file: This file is not paid for.", vm.StatusText);
        Assert.Empty(sim.Vehicle.Modules[0].Memory);
        Svc.Disconnect();
        AppSettings.SetString("LicenseServer", "");
    }

    /// <summary>A Simos18 image the shipped profile knows: ident, rev limit 6500 rpm, catalyst heating on, pops table
    /// (map set 0 partly on, set 1 off) and a 2x3 boost map at its factory values.</summary>
    internal static byte[] CustomisableOdx()
    {
        var cal = new byte[128];
        Encoding.ASCII.GetBytes("SC8TEST0001").CopyTo(cal, 0);
        cal[32] = 0x64; cal[33] = 0x19;
        cal[48] = 1;
        new byte[] { 0, 50, 100, 100, 150, 0, 0, 0 }.CopyTo(cal, 64);
        new byte[] { 100, 120, 140, 110, 130, 150 }.CopyTo(cal, 96);
        return Odx(out _, calData: cal);
    }

    internal static FlashCustomisationsViewModel CustomisationDialog() =>
        new(new FlashCustomisationsOffer(CustomisableOdx(), FlashCustomisations.Probe(CustomisableOdx(), out _)!, FlashCustomisationsMode.ServedFile, "tune.frf"));

    [Fact]
    public void CustomisationEngineProbesPreviewsAppliesAndVerifies()
    {
        var image = CustomisableOdx();
        var m = FlashCustomisations.Probe(image, out var why)!;
        Assert.Equal(6500, m.StateOf("rev_limit")!.Value);
        Assert.Equal("On", m.StateOf("cat_heat")!.Display);
        Assert.Equal("0.5 – 1.5 s", m.StateOf("pops_time")!.Display);
        Assert.True(m.StateOf("boost_limit")!.Grid!.IsStock);
        Assert.False(m.StateOf("pops_time")!.TargetStateOf("set1")!.DefaultSelected);

        var scale = new CustomisationRequest();
        scale.Scale("boost_limit", 110);
        scale.Mask("boost_limit", [true, true, true, false, false, false]);
        var pv = FlashCustomisations.Preview(image, m, scale).PreviewOf("boost_limit")!;
        Assert.Equal([1.1, 1.32, 1.54, 1.1, 1.3, 1.5], pv.GridAfter);
        Assert.Equal("scale 3 selected cells to 110 %", pv.OpText);

        var req = new CustomisationRequest();
        req.Set("rev_limit", 6800);
        req.Shift("pops_time", 0.25);
        req.SetCells("boost_limit", [double.NaN, 1.25, double.NaN, double.NaN, double.NaN, double.NaN]);
        req.Choose("cat_heat", "off");
        var preview = FlashCustomisations.Preview(image, m, req);
        Assert.True(preview.CanApply);
        Assert.Equal(["CAL"], preview.BlocksTouched);
        Assert.Equal("0.75 – 1.75 s", preview.PreviewOf("pops_time")!.NewDisplay);
        Assert.Equal(1 + 4 + 1 + 1, preview.TotalCellsChanged);

        var bad = req.Clone();
        bad.Set("rev_limit", 9000);
        Assert.Equal("The value would be 9000 rpm, outside 5000 – 7200 rpm.", FlashCustomisations.Preview(image, m, bad).PreviewOf("rev_limit")!.Error);
        Assert.Throws<CustomisationException>(() => FlashCustomisations.Apply(image, m, bad));

        var res = FlashCustomisations.Apply(image, m, req);
        var again = FlashCustomisations.Probe(res.Image, out _)!;
        Assert.Equal(6800, again.StateOf("rev_limit")!.Value);
        Assert.Equal("Off", again.StateOf("cat_heat")!.Display);
        Assert.Equal([1, 1.25, 1.4, 1.1, 1.3, 1.5], again.StateOf("boost_limit")!.Grid!.Values);
        Assert.Null(ServedFileCustomise.VerifyForFlash(res));

        var cand = FlashFileDetector.Detect(res.Image).Best!;
        var fc = FlashFileDetector.TryBuild(res.Image, cand, "tune").Container!;
        Assert.Equal("the customised CAL block would not be written by this flash", FlashCustomisations.CheckFlashPlan(fc, res));
        fc.Blocks[1].Data[40] ^= 1;
        Assert.Equal("the built CAL block does not hold the customised data", FlashCustomisations.VerifyBuilt(fc, cand, res));
    }

    [AvaloniaFact]
    public async Task AServedFileIsCustomisedInTheDialogAndFlashed()
    {
        using var sim = ConnectedSim();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tune.odx");
        File.WriteAllBytes(file, CustomisableOdx());
        var vm = new FlashViewModel { SelectedFile = new FlashFileRow { Id = "local:" + file, FileName = "tune.odx", Family = "simos18" } };
        vm.CustomiseHook = offer =>
        {
            var dialog = new FlashCustomisationsViewModel(offer);
            dialog.SwitchRowOf("cat_heat").Select("off");
            dialog.RowOf("rev_limit").Text = "6800";
            dialog.ApplyCommand.Execute(null);
            return Task.FromResult(dialog.Result);
        };
        await vm.ConnectAsync();
        await vm.FlashCommand.ExecuteAsync(null);
        Assert.StartsWith("Flash complete. Customised: Rev limit → 6800 rpm, Catalyst heating → Off.", vm.StatusText);
        var cal = sim.Vehicle.Modules[0].Memory.Single(m => m.Address == 0xA0040000).Data;
        Assert.Equal([0x90, 0x1A], cal[32..34]);
        Assert.Equal(0, cal[48]);
        Svc.Disconnect();
    }

    [AvaloniaFact]
    public async Task ACalFirstContainerWritesItsCal()
    {
        using var sim = ConnectedSim();
        var xml = Encoding.UTF8.GetString(Odx(out var cal));
        var calBlock = System.Text.RegularExpressions.Regex.Match(xml, "<DATABLOCK ID='DB_CAL'>.*?</DATABLOCK>").Value;
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "calfirst.odx");
        File.WriteAllText(file, xml.Replace(calBlock, "").Replace("<DATABLOCKS>", "<DATABLOCKS>" + calBlock));
        var vm = new FlashViewModel { SelectedFile = new FlashFileRow { Id = "local:" + file, FileName = "calfirst.odx", Family = "simos18" } };
        await vm.ConnectAsync();
        await vm.FlashCommand.ExecuteAsync(null);
        Assert.StartsWith("Flash complete.", vm.StatusText);
        var written = Assert.Single(sim.Vehicle.Modules[0].Memory);
        Assert.Equal(0xA0040000u, written.Address);
        Assert.Equal(cal, written.Data);
        Svc.Disconnect();
    }
}
