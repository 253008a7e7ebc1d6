using Avalonia.Headless.XUnit;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.ViewModels;

namespace J2534RamLogger.Tests;

/// <summary>The BMW Toolbox search and the psdzdata family sizer, on files the tests make.</summary>
public class BmwToolsTests
{
    static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "bmwtools-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    static void Write(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [AvaloniaFact]
    public async Task SearchIndexesReadsFiltersAnalysesAndShowsKisTimeline()
    {
        var dir = Dir();
        Write(Path.Combine(dir, "F30", "R1234_335i_N55_MEVD17.2.4_0000A1B2.bin"), 64);
        Write(Path.Combine(dir, "G20", "R2001 M340i B58 MG1CS003.bin"), 32);
        Write(Path.Combine(dir, "notes.txt"), 1);
        var page = new BmwToolboxViewModel();
        var s = page.Search;
        s.FolderPath = dir;
        await s.RescanCommand.ExecuteAsync(null);
        Assert.Equal(3, s.Rows.Count);

        s.Filter = "n55 f30";
        var row = Assert.Single(s.Rows);
        Assert.Equal(["R1234", "335i", "N55", "MEVD17.2.4"], [row.Col1, row.Col2, row.Col3, row.Col4]);
        s.SelectedRow = row;
        await s.AnalyzeSelectedCommand.ExecuteAsync(null);
        Assert.StartsWith("R1234_335i_N55_MEVD17.2.4_0000A1B2.bin: 64 bytes", page.ReadInfo);
        Assert.Contains("SW 0000A1B2", page.ReadInfo);

        s.Filter = "";
        // A scan still running when KIS mode is chosen leaves the KIS rows in place.
        var scan = s.RescanCommand.ExecuteAsync(null);
        s.KisMode = true;
        await scan;
        Assert.Equal(page.KisIndex!.Count, s.Rows.Count);
        s.Filter = "swfl 0000A101";
        Assert.Equal("1 Series F20; 3 Series F30", s.Rows[0].Col4);
        s.SelectedRow = s.Rows[0];
        await s.AnalyzeSelectedCommand.ExecuteAsync(null);
        Assert.EndsWith("2 versions: v002_010_001, v002_012_000", s.StatusText);
    }

    /// <summary>A sizer on a made catalogue in a data folder of its own.</summary>
    static void WithCatalogue(Action<PsdzdataFamilySizerViewModel, string> test)
    {
        var dir = Dir();
        File.WriteAllLines(Path.Combine(dir, "bmw_swe_segments.csv"),
        [
            "# kind,id,version,dme_label,segment_bytes",
            "swfl,0000A101,002_009_000,MEVD17.2.4,1000",
            "swfl,0000A101,002_010_000,MEVD17.2.4,3000",
            "swfl,0000A102,001_000_000,MEVD17.2.9,500",
            "btld,0000A100,001_000_000,MEVD17.2.4,100",
        ]);
        var old = AppData.DataDir;
        AppData.DataDir = dir;
        try { test(new PsdzdataFamilySizerViewModel(), dir); }
        finally { AppData.DataDir = old; }
    }

    [Fact]
    public void SizerGroupsByFamilyOrLabel() => WithCatalogue((vm, dir) =>
    {
        var swfl = vm.Rows.Single(r => r.Bucket == "MEVD" && r.Kind == "swfl");
        Assert.Equal((2, 2, "3.42 KB", "catalog estimate"), (swfl.DistinctIds, swfl.Releases, swfl.TotalSize, swfl.SizeSource));
        vm.NewestOnly = false;
        vm.GroupByFamily = false;
        var label = vm.Rows.Single(r => r.Bucket == "MEVD17.2.4" && r.Kind == "swfl");
        Assert.Equal((1, 2, "3.91 KB"), (label.DistinctIds, label.Releases, label.TotalSize));

        AppData.DataDir = Path.Combine(dir, "empty");
        vm.RefreshCommand.Execute(null);
        Assert.Empty(vm.Rows);
        Assert.Contains("bmw_swe_segments.csv was not found", vm.StatusText);
    });

    [Fact]
    public void SizerTakesExactSizesFromASweFolder() => WithCatalogue((vm, dir) =>
    {
        var swe = Path.Combine(dir, "swe");
        Write(Path.Combine(swe, "swfl", "swfl_0000a101.bin_002_010_000"), 2048);
        Write(Path.Combine(swe, "swfl", "swfl_0000a101.bin_002_009_000"), 999);
        Write(Path.Combine(swe, "btld", "btld_0000a100.bin_001_000_000"), 4096);
        vm.FolderPath = swe;
        vm.UseExactSizes = true;
        var swfl = vm.Rows.Single(r => r.Bucket == "MEVD" && r.Kind == "swfl");
        var btld = vm.Rows.Single(r => r.Bucket == "MEVD" && r.Kind == "btld");
        Assert.Equal(("2.49 KB", "mixed (some on-disk, some catalog est.)"), (swfl.TotalSize, swfl.SizeSource));
        Assert.Equal(("4.00 KB", "on-disk (exact)"), (btld.TotalSize, btld.SizeSource));
        Assert.Contains("[2/3 releases matched on disk", vm.StatusText);
    });

    [Fact]
    public void SizerSelfTestPasses()
    {
        var vm = new PsdzdataFamilySizerViewModel();
        vm.RunSelfTestCommand.Execute(null);
        Assert.True(vm.SelfTestVisible);
        Assert.EndsWith("5/5 checks passed", vm.SelfTestText);
    }
}
