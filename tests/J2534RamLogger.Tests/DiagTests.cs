using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Tests;

/// <summary>Identification and fault codes against the vehicle stand-in (diag4.json).</summary>
public class DiagTests
{
    static ConnectionService Svc => ConnectionService.Instance;
    const string Vin = "WVWZZZAUZKW000004";

    /// <summary>The stand-in, with the bar on DoIP at <paramref name="target"/>.</summary>
    static EcuSim.Sim Sim(string target = "4077")
    {
        Env.DoIp(target);
        return new(Path.Combine(AppContext.BaseDirectory, "diag4.json"));
    }

    static List<EcuSim.Dtc> Stored(EcuSim.Sim sim, string module) => sim.Vehicle.Modules.First(m => m.Name == module).Dtcs;

    /// <summary>The Identification page after Identify on the module it picks first, which must be <paramref name="module"/>.</summary>
    static async Task<IdentificationViewModel> Identified(string module)
    {
        var vm = new IdentificationViewModel();
        await Env.Until(() => vm.Modules.Count > 0);
        Assert.Equal(module, vm.SelectedModule!.Name);
        await vm.IdentifyCommand.ExecuteAsync(null);
        await Env.Until(() => vm.HasResult);
        return vm;
    }

    [AvaloniaFact]
    public async Task IdentifyReadsPartVinAndNewerSoftware()
    {
        using var sim = Sim();
        var vm = await Identified("Engine");
        Assert.Contains(vm.Rows, r => r.Did == "F187" && r.Value == "06K906070A");
        Assert.Equal("part 06K906070A  ·  SW 0042  ·  SIMOS18.1  ·  VIN " + Vin, vm.Headline);
        Assert.Contains(vm.Rows, r => r.Label == "Platform" && r.Value == "MQB  —  Simos 18.1 engine ECU (2.0 TFSI)");
        Assert.Contains(vm.Rows, r => r.Label == "Newer software" && r.Value.StartsWith("version 0046 "));
        Assert.Contains("tx 22 F1 87     rx 62 F1 87", vm.ToText());
        Assert.False(Svc.IsConnected);   // it connected for the job only
    }

    [AvaloniaFact]
    public async Task IdentifiesTheBmwDmeOverEnet()
    {
        using var sim = new EcuSim.Sim(Path.Combine(AppContext.BaseDirectory, "ramlog.json"));
        Env.Enet("12");
        var vm = await Identified("DME");
        Assert.Contains(vm.Rows, r => r.Label == "Protocol" && r.Value == "BMW ENET (HSFZ)");
        Assert.Contains(vm.Rows, r => r.Did == "F187" && r.Value == "8631234");
    }

    [AvaloniaFact]
    public async Task ReadAllClearOneAndReadAgain()
    {
        using var sim = Sim("4076");
        await Task.Run(() => Svc.ConnectWithLastSettings());
        var vm = new FaultCodesViewModel();
        await vm.ReadAllModulesCommand.ExecuteAsync(null);
        // ABS has no DoIP address; the Gateway is not in this car.
        Assert.Equal(["Engine: 2 fault codes", "Transmission: 1 fault code", "Gateway: no answer"],
            vm.ModuleGroups.Select(g => g.Title + ": " + g.Outcome));
        Assert.Equal(3, vm.Dtcs.Count);

        CanEcu Module(string name) => vm.Modules.OfType<CanEcu>().First(m => m.Name == name);
        // ABS is neither read nor cleared at the engine the connection aims at.
        vm.SelectedModule = Module("ABS");
        await vm.ReadDtcsCommand.ExecuteAsync(null);
        Assert.Equal("ABS: no DoIP address on this route", vm.EmptyText);
        await vm.ClearDtcs();
        Assert.Equal(2, Stored(sim, "Engine").Count);

        vm.SelectedModule = Module("Transmission");
        await vm.ClearDtcs();
        Assert.Contains(AppLogService.Instance.AllLines(), l => l.EndsWith("[Clear DTCs] Transmission: refused: NRC 0x22 conditions not correct"));
        Assert.Equal("Transmission: 1 fault code", vm.EmptyText);

        vm.SelectedModule = Module("Engine");
        await vm.ClearDtcs();
        Assert.Equal("Engine: no fault codes stored", vm.EmptyText);
        Assert.Empty(Stored(sim, "Engine"));
        Assert.Single(Stored(sim, "Transmission"));
        Assert.True(Svc.IsConnected);   // a connection the page found stays open
        Svc.Disconnect();
    }

    [AvaloniaFact]
    public async Task ClearAsksFirstAndExportWritesTheReport()
    {
        using var sim = Sim();
        SaveToTemp.Install();
        var vm = new FaultCodesViewModel();
        var view = new FaultCodesView { DataContext = vm };
        var win = new Window { Content = view };
        win.Show();
        void Click(string text) => view.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        await vm.ReadDtcsCommand.ExecuteAsync(null);
        Click("Clear DTCs…");
        await Env.Until(() => win.OwnedWindows.Count > 0);
        var dlg = (ConfirmDialogWindow)win.OwnedWindows[0];
        Assert.Equal(vm.ClearDtcsConfirmTitle, dlg.Title);
        dlg.CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Env.Until(() => win.OwnedWindows.Count == 0);
        Assert.Equal(2, Stored(sim, "Engine").Count);
        Assert.False(Svc.IsConnected);

        Click("Export DTCs...");
        await Env.Until(() => AppLogService.Instance.AllLines()[^1].Contains("Fault-code report exported as "));
        Assert.Matches($@"/FaultCodes_{Vin}_\d{{8}}_\d{{6}}\.txt$", SaveToTemp.Saved);
        var text = File.ReadAllText(SaveToTemp.Saved!);
        Assert.Contains("Last read: ", text);
        Assert.Contains("[Read DTCs] Engine: 2 fault codes", text);
        Assert.Contains("VIN:       " + Vin, text);
        Assert.Contains("ECU:       SIMOS18.1  |  part 06K906070A  |  software 0042  |  dataset EV_ECM20TFS0110", text);
        Assert.Contains("1. P0301  (mfr 030100)  Cylinder 1 misfire detected", text);
        win.Close();
    }

    [AvaloniaFact]
    public async Task KwpReadsAndClearsBySection()
    {
        using var sim = Sim("0011");
        Svc.UseKwp = true;
        Svc.KwpPreset = KwpPreset.Me781TCan;
        try
        {
            // Read opens the connection itself while the make's UDS list is still shown: titled by the preset.
            var vm = new FaultCodesViewModel();
            await vm.ReadDtcsCommand.ExecuteAsync(null);
            var row = Assert.Single(vm.Dtcs);
            Assert.Equal(("P0300", "E0 present, warning lamp", "Misfire detected on several cylinders (ME7.8.1T)"), (row.Code, row.Status, row.Description));
            Assert.Equal(KwpPreset.Me781TCan.Name + ": 1 fault code", vm.EmptyText);
            await Task.Run(() => Svc.ConnectWithLastSettings());
            await Env.Until(() => !vm.ShowModulePicker);
            Assert.False(vm.ShowModulePicker);
            await vm.ClearDtcs();
            Assert.Equal(KwpPreset.Me781TCan.Name + ": no fault codes stored", vm.EmptyText);
        }
        finally
        {
            Svc.Disconnect();
            Svc.UseKwp = false;
        }
    }

    [AvaloniaFact]
    public void DecodesStatusBytesAndKwpCodes()
    {
        Assert.Equal("09 failed now, confirmed", FaultCodesViewModel.UdsStatusText(0x09));
        Assert.Equal("A4 pending, failed since clear, warning lamp", FaultCodesViewModel.UdsStatusText(0xA4));
        Assert.Equal("U0100", FaultCodesViewModel.Sae(0xC100));
        // A VAG fault number is 16384 + the P-code's digits; others stay numbers.
        var vag = FaultCodesViewModel.KwpRow(16684, 0x20, true, []);
        Assert.Equal(("P0300", "20 stored, not present now", "Random/multiple cylinder misfire detected", "16684"),
            (vag.Code, vag.Status, vag.Description, vag.MfrCode));
        var other = FaultCodesViewModel.KwpRow(532, 0x40, true, []);
        Assert.Equal(("00532", "40 intermittent"), (other.Code, other.Status));
    }

    /// <summary>A save picker that saves under the suggested name in a temp folder.</summary>
    public class SaveToTemp : DispatchProxy
    {
        public static string? Saved;
        static readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        string _path = "";

        public static void Install()
        {
            Saved = null;
            // The locator is the one seam a storage provider plugs into; its binding side is not public.
            const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var t = typeof(global::Avalonia.AvaloniaLocator);
            t.GetMethod("BindToSelf", Any)!.MakeGenericMethod(typeof(IStorageProviderFactory))
                .Invoke(t.GetProperty("CurrentMutable", Any)!.GetValue(null), [Create<IStorageProviderFactory, SaveToTemp>()]);
        }

        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            switch (m!.Name)
            {
                case "CreateProvider": return Create<IStorageProvider, SaveToTemp>();
                case "SaveFilePickerAsync":
                    var f = Create<IStorageFile, SaveToTemp>();
                    ((SaveToTemp)(object)f)._path = Saved = Path.Combine(Dir, ((FilePickerSaveOptions)a![0]!).SuggestedFileName!);
                    return Task.FromResult<IStorageFile?>(f);
                case "OpenWriteAsync": return Task.FromResult<Stream>(File.Create(_path));
                case "get_Path": return new Uri(_path);
            }
            // Anything else answers "nothing": a null result, a completed task.
            return m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
                ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(m.ReturnType.GenericTypeArguments[0]).Invoke(null, [null])
                : m.ReturnType == typeof(Task) ? Task.CompletedTask : null;
        }
    }
}
