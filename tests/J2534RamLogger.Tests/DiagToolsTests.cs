using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core.Managers;

namespace J2534RamLogger.Tests;

/// <summary>Actuator tests, DSG resets and dyno mode against the vehicle stand-in (diag.json); guided diagnostics offline.</summary>
public class DiagToolsTests
{
    static EcuSim.Sim Sim() => new(Path.Combine(AppContext.BaseDirectory, "diag.json"));
    static ConnectionService Svc => ConnectionService.Instance;

    static Task Until(Func<bool> done) => Env.Until(done, 10000);

    static Task Connect(string target)
    {
        Env.DoIp(target);
        return Task.Run(() => Svc.ConnectWithLastSettings());
    }

    static bool Logged(string text) => AppLogService.Instance.AllLines().Any(l => l.Contains(text));

    [AvaloniaFact]
    public async Task ActuatorTestRunsOnItsModuleAndIsRefusedOnAnother()
    {
        using var sim = Sim();
        Env.DoIp("4076");   // nothing connected: Run connects for the test
        var vm = new ActuatorTestsViewModel();
        await Until(() => vm.Groups.Count > 0);
        Assert.Equal("AU49X / BV_EnginContrModul1UDS", vm.ResolvedEcuText);

        vm.SearchText = "injector";
        vm.SelectedRow = vm.Groups.Single().Items.Single();
        Assert.False(vm.RunTestCommand.CanExecute(null)); // recovered: never run

        vm.SearchText = "fan actuation";
        vm.SelectedRow = vm.Groups.Single().Items.Single();
        Assert.True(vm.RunTestCommand.CanExecute(null));
        await vm.RunTestCommand.ExecuteAsync(null);
        Assert.True(Logged("ACCEPTED (6F)   result bytes: 64"));
        Assert.False(Svc.IsConnected);

        vm.IdentityText = "992907553";
        await vm.LoadByIdentityCommand.ExecuteAsync(null);
        vm.SearchText = "compressor";
        vm.SelectedRow = vm.Groups.Single().Items.Single();
        await vm.RunTestCommand.ExecuteAsync(null);
        Assert.True(Logged("is AU49X / BV_EnginContrModul1UDS, but this test is for 992 / BV_ChassContrUDS"));
        Assert.False(Logged("[Run] Air suspension compressor"));
    }

    [AvaloniaFact]
    public async Task DsgResetAnswersPositivelyAndShowsARefusal()
    {
        using var sim = Sim();
        await Connect("4077");
        var vm = new DsgAdaptationsViewModel();
        vm.SelectedRow = vm.Rows.First(r => r.Rid == DsgAdaptationReset.Rid.ClutchAdaptation);
        await vm.RunCommand.ExecuteAsync(null);
        Assert.True(Logged("✓ Reset clutch adaptation (K1/K2) — done."));

        vm.SelectedRow = vm.Rows.First(r => r.Rid == DsgAdaptationReset.Rid.AllAdaptations);
        await vm.RunCommand.ExecuteAsync(null);
        Assert.True(Logged("!! routine refused: NRC 0x31 request out of range"));
        Assert.True(Logged("✗ Reset all adaptation values — failed"));
        Svc.Disconnect();
    }

    [AvaloniaFact]
    public async Task DynoModeOnStatusOff()
    {
        using var sim = Sim();
        await Connect("4076");
        var vm = new DynoViewModel();
        await Until(() => vm.CatalogStatusText.StartsWith("Dyno catalog loaded"));
        var engine = sim.Vehicle.Modules[0];

        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.True(vm.IsCapturedBroadcast);
        Assert.Equal([1], engine.Dids[0x04FB]);
        Assert.Equal([1], sim.Vehicle.Modules[1].Dids[0x04FB]);

        await vm.CheckStatusCommand.ExecuteAsync(null);
        Assert.True(Logged("Engine (0x7E0): ON (0x01)"));
        Assert.True(Logged("Dyno mode is ON."));

        await vm.DeactivateCommand.ExecuteAsync(null);
        Assert.Equal([0], engine.Dids[0x04FB]);
        Assert.Empty(engine.Dtcs);
        Assert.True(Logged("Dyno mode is OFF."));
        Svc.Disconnect();
    }

    [AvaloniaFact]
    public async Task DynoTaycanSwitchesByOneFunctionalBroadcast()
    {
        using var sim = Sim();
        await Connect("407C");
        AppPlatform.Current = Make.Porsche;
        try
        {
            var vm = new DynoViewModel();
            await Until(() => vm.CatalogStatusText.StartsWith("Dyno catalog loaded"));
            var drive = sim.Vehicle.Modules.Single(m => m.DoIp == 0x407C);

            await vm.ActivateCommand.ExecuteAsync(null);
            Assert.Equal("Porsche · Porsche Taycan", vm.PlatformLabel);
            Assert.True(vm.IsFunctionalRoller && !vm.IsCapturedBroadcast);
            Assert.Equal([1], drive.Dids[0x04FB]);
            Assert.True(Logged("functional broadcast (0x700): 2E 04FB 01 to 0x700: 3 acks"));

            await vm.DeactivateCommand.ExecuteAsync(null);
            Assert.Equal([0], drive.Dids[0x04FB]);
        }
        finally { AppPlatform.Current = Make.Vag; Svc.Disconnect(); }
    }

    [AvaloniaFact]
    public async Task GuidedDiagnosticsSearchAndTreeWalk()
    {
        var vm = new GuidedDiagnosticsViewModel();
        await Until(() => vm.IsLoaded);
        Assert.Equal(3, vm.Dossiers.Count);
        vm.SelectedPlatform = "J1";
        Assert.Equal("U0100", vm.Dossiers.Single().Dtc);
        vm.SelectedPlatform = vm.PlatformOptions[0];
        vm.SearchText = "misfire";
        Assert.Equal(2, vm.Dossiers.Count);

        vm.SelectedRow = vm.Dossiers.First(d => d.Dtc == "P0301");
        await Until(() => vm.HasTree);
        Assert.Equal("Repair procedure", vm.DetailSections[0].Header);
        Assert.Equal("Linked: 2 actuator tests, 1 figure", vm.DetailLinked);
        Assert.Equal(2, vm.DetailSetpoints.Count);
        Assert.Equal("Does the misfire follow the coil when swapped to cylinder 2?", vm.TreeStepTitle);

        vm.TreeAnswers.First(a => a.Label == "No").SelectCommand.Execute(null);
        vm.TreeAnswers.First(a => a.Label == "No").SelectCommand.Execute(null);
        Assert.Equal("(automated diagnostic step)", vm.TreeStepTitle);
        Assert.EndsWith("end of this branch.", vm.TreeStepMeta);
        vm.TreeBackCommand.Execute(null);
        Assert.Equal("Step 2", vm.TreeBreadcrumb);
        vm.TreeRestartCommand.Execute(null);
        Assert.Equal("Step 1", vm.TreeBreadcrumb);
    }
}
