using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Avalonia.Views;

namespace J2534RamLogger.Tests;

/// <summary>The phone pages against the vehicle stand-in.</summary>
public class MobileTests
{
    [AvaloniaFact]
    public async Task MobileFaultCodesPageReadsTheCar()
    {
        Env.DoIp("4077");
        using var sim = new EcuSim.Sim(Path.Combine(AppContext.BaseDirectory, "diag4.json"));
        await Task.Run(() => ConnectionService.Instance.ConnectWithLastSettings());
        var vm = new FaultCodesViewModel();
        var view = new MobileFaultCodesView { DataContext = vm };
        var win = new Window { Content = view, Width = 400, Height = 900 };
        win.Show();
        Dispatcher.UIThread.RunJobs();

        var read = view.GetVisualDescendants().OfType<Button>().First(b => b.Command == vm.ReadAllModulesCommand);
        read.Command!.Execute(null);
        await Env.Until(() => !vm.ReadAllModulesCommand.IsRunning);
        Dispatcher.UIThread.RunJobs();
        var shown = view.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Engine | 2 fault codes | P0301 | 030100 | Cylinder 1 misfire detected", string.Join(" | ", shown));
        Assert.Contains("P0700", shown);
        win.Close();
        ConnectionService.Instance.Disconnect();
    }
}
