/*
 * Tests for the two flash pages. Each writes an ODX image from FlashTests.Odx to a temp file,
 * opens it in the page's view model, runs FlashCommand and then checks the page's status, log or
 * step lines together with the simulated module's memory. ConnectionService.Instance is shared
 * between tests, so the tests disconnect it before or after they flash.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Tests;

/// <summary>The Custom ECU Flash and BMW EDC17 Flash pages against the stand-in.</summary>
public class FlashPagesTests
{
    /// <summary>
    /// Each call makes a fresh temp subdirectory, so the fixed name stock.odx never clashes with
    /// another test's file.
    /// </summary>
    static string FileOf(byte[] bytes)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "stock.odx");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    internal static SoftwareUpdateViewModel Opened()
    {
        var vm = new SoftwareUpdateViewModel();
        vm.Open(FileOf(FlashTests.Odx(out _)));
        return vm;
    }

    internal static BmwEdc17FlashViewModel Edc17()
    {
        var vm = new BmwEdc17FlashViewModel();
        vm.Open(FileOf(FlashTests.Odx(out _)));
        return vm;
    }

    [AvaloniaFact]
    public async Task CustomFlashReviewsTheDetectedBlocksAndWritesTheTickedOnes()
    {
        ConnectionService.Instance.Disconnect();
        using var sim = FlashTests.ConnectedSim();
        var vm = Opened();
        Assert.Equal("Simos18 ODX container, 2 block(s)", vm.Headline);
        Assert.Equal("✓ Simos18", Assert.Single(vm.Candidates).ButtonText);
        Assert.Equal(["CBOOT", "CAL"], vm.Blocks.Select(b => b.Name));
        Assert.Equal("0xA0040000", vm.Blocks[1].AddressText);
        // Unticking CBOOT leaves only CAL, so the log reports 1 block and the module's memory
        // holds just the block at CAL's address.
        vm.Blocks[0].ShouldFlash = false;

        await vm.FlashCommand.ExecuteAsync(null);
        // Drains work queued on the UI thread, so status and log updates posted during the flash
        // are applied before the asserts read them.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Flash complete.", vm.Status);
        Assert.Equal(100, vm.Progress);
        Assert.Equal("Flash complete: 1 block(s).", vm.Log[^1]);
        var engine = sim.Vehicle.Modules[0];
        Assert.Equal(0xA0040000u, Assert.Single(engine.Memory).Address);
        ConnectionService.Instance.Disconnect();
    }

    [Fact]
    public void CustomFlashRefusesAFileOfNoKnownFamily()
    {
        var vm = new SoftwareUpdateViewModel();
        // Three arbitrary bytes contain no ODX flash data, so no family is detected and the flash
        // command stays disabled.
        vm.Open(FileOf([1, 2, 3]));
        Assert.Equal("not a known flash container (no ODX flash data found)", vm.Headline);
        Assert.Empty(vm.Candidates);
        Assert.False(vm.FlashCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task Edc17FlashOverTheBmwRouteMirrorsTheLogIntoStepsAndStatusLines()
    {
        using var sim = new EcuSim.Sim(Path.Combine(AppContext.BaseDirectory, "ramlog.json"));
        Env.Enet("12");
        var vm = Edc17();
        // A "write" status at 10 marks the first two steps done and the third active.
        vm.OnStatus(new("write", 10));
        Assert.Equal([true, true, false, false, false], vm.Steps.Select(s => s.Done));
        Assert.True(vm.Steps[2].Active);
        var win = new Window { Content = new BmwEdc17FlashView { DataContext = vm } };
        win.Show();
        // Three step texts should be lit: the two done steps and the one active step.
        var lit = win.GetVisualDescendants().OfType<TextBlock>().Where(t => t.Classes.Contains("stepDone") || t.Classes.Contains("stepActive"));
        Assert.Equal(3, lit.Count());
        win.TryFindResource("AppTextDimBrush", win.ActualThemeVariant, out var dim);
        Assert.All(lit, t => Assert.NotSame(dim, t.Foreground));
        win.Close();

        await vm.FlashCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.All(vm.Steps, s => Assert.True(s.Done && !s.Active));
        Assert.True(vm.StatusLines[0].IsHead);
        Assert.DoesNotContain(vm.StatusLines, l => l.Text.StartsWith("Wrote"));
        Assert.Equal("Flash complete: 1 block(s).", vm.StatusLines[^1].Text);
        Assert.True(vm.StatusLines[^1].IsOk);
        // Memory[^1] is read because the checksum routine removes any block at the same address
        // and appends the new one, so the flashed block is always last.
        Assert.Equal(0xA0040000u, sim.Vehicle.Modules[0].Memory[^1].Address);

        // A log entry at level 3 is shown as a bad status line.
        vm.OnLog("Erase CAL: no answer from the ECU", 3);
        Assert.True(vm.StatusLines[^1].IsBad);
        ConnectionService.Instance.Disconnect();
    }

    [AvaloniaFact]
    public async Task FlashWithNoVehicleAnsweringEndsInEachPagesMessage()
    {
        // No simulator is started here, so the connection fails, and afterwards both pages can
        // still run their flash command.
        Env.DoIp("4010");
        var vm = Opened();
        await vm.FlashCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Not connected: No DoIP gateway answered at 127.0.0.1:13400.", vm.Status);
        Assert.True(vm.FlashCommand.CanExecute(null));

        var edc = Edc17();
        await edc.FlashCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        Assert.StartsWith("Not connected: No DoIP gateway answered", edc.StatusLines[^1].Text);
        Assert.True(edc.StatusLines[^1].IsBad && edc.FlashCommand.CanExecute(null));
    }
}
