using Avalonia.Headless.XUnit;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using RamLogger;

namespace J2534RamLogger.Tests;

/// <summary>The Toolbox page on ODX containers the tests make.</summary>
public class ToolboxTests
{
    /// <summary>A page with <paramref name="odx"/> open; saves go to <paramref name="saved"/>.</summary>
    static async Task<ToolboxViewModel> Opened(byte[] odx, string saved)
    {
        var src = Path.Combine(Path.GetTempPath(), "toolbox-" + Guid.NewGuid().ToString("N") + ".odx");
        File.WriteAllBytes(src, odx);
        var vm = new ToolboxViewModel { PickPath = (_, save) => Task.FromResult<string?>(save == null ? src : saved) };
        await vm.OpenCommand.ExecuteAsync(null);
        return vm;
    }

    static FlashBlock Cal(string path)
    {
        var b = File.ReadAllBytes(path);
        return FlashFileDetector.TryBuild(b, FlashFileDetector.Detect(b).Best!, "x").Container!.Blocks.Single(x => x.ShortName == "CAL");
    }

    [AvaloniaFact]
    public async Task OpenShowsTheFamily()
    {
        var vm = await Opened(FlashTests.Odx(out _), "");
        Assert.True(vm.IsFamilyOk);
        Assert.Contains("Simos18", vm.FamilyStatus);
        Assert.True(vm.CanOpen);
    }

    [AvaloniaFact]
    public async Task ChecksumIsCheckedAndAWrongOneFixed()
    {
        var saved = Path.GetTempFileName();
        var vm = await Opened(FlashTests.Odx(out var cal, calSum: 0x12345678), saved);
        vm.CheckChecksumCommand.Execute(null);
        Assert.Equal("1 checksum(s) wrong.", vm.Log[^1].Text);
        await vm.FixChecksumCommand.ExecuteAsync(null);
        Assert.Equal(FlashImageTools.Crc32(cal), Convert.ToUInt32(Cal(saved).ChecksumHex, 16));
        vm = await Opened(File.ReadAllBytes(saved), saved);
        vm.CheckChecksumCommand.Execute(null);
        Assert.Equal("All checksums correct.", vm.Log[^1].Text);
    }

    [AvaloniaFact]
    public async Task PatchWritesItsBytesAndNocksumKeepsTheOldChecksum()
    {
        var saved = Path.GetTempFileName();
        var vm = await Opened(FlashTests.Odx(out var cal), saved);
        var (addr, bytes) = FlashImageTools.ReadPatch(Path.Combine(AppContext.BaseDirectory, "ramlog_patch.json")).Single();
        await vm.AddPatchCommand.ExecuteAsync(null);
        var patched = Cal(saved);
        Assert.Equal(bytes, patched.Data.AsSpan((int)(addr - 0xA0040000), bytes.Length).ToArray());
        Assert.Equal(FlashImageTools.Crc32(patched.Data), Convert.ToUInt32(patched.ChecksumHex, 16));
        vm.NoChecksum = true;
        await vm.AddPatchCommand.ExecuteAsync(null);
        Assert.Equal(FlashImageTools.Crc32(cal), Convert.ToUInt32(Cal(saved).ChecksumHex, 16));
    }
}
