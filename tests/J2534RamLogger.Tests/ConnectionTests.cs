using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core.Protocol;

namespace J2534RamLogger.Tests;

/// <summary>The connection bar and the client, against the vehicle stand-in.</summary>
public class ConnectionTests
{
    static EcuSim.Sim Sim() => new(Path.Combine(AppContext.BaseDirectory, "vehicle.json"));
    static ConnectionService Svc => ConnectionService.Instance;

    static ConnectionViewModel DoIpBar(string target) => Env.DoIp(target);

    [AvaloniaFact]
    public async Task DiscoverConnectReadAndAimOverDoIp()
    {
        using var sim = Sim();
        AppSettings.SetString("DoIpDiscoveryAddress", "127.0.0.1");
        var bar = DoIpBar("0001");
        bar.DoIpHost = "";
        await bar.DiscoverDoIpCommand.ExecuteAsync(null);
        Assert.Equal("127.0.0.1", bar.DoIpHost);
        Env.DoIp("0001");

        await Task.Run(() => Svc.ConnectWithLastSettings());
        await Env.Until(() => bar.IsConnected);
        Assert.True(bar.StatusConnected);
        Assert.All(bar.Steps, s => Assert.True(s.IsDone));
        var vin = Svc.Client!.Transact([0x22, 0xF1, 0x90], 1000)!;
        Assert.Equal("WBA3A5C50DF000001", System.Text.Encoding.ASCII.GetString(vin, 3, 17));
        Assert.Equal(13.2, Svc.Client.ReadBatteryVolts());

        bar.DoIpTargetHex = "0002";
        bar.AimDoIpCommand.Execute(null);
        var part = Svc.Client.Transact([0x22, 0xF1, 0x87], 1000)!;
        Assert.Equal("0CW927711B", System.Text.Encoding.ASCII.GetString(part, 3, part.Length - 3));

        Svc.Disconnect();
        await Env.Until(() => !bar.IsConnected);
        Assert.Equal("-- V", VoltageDisplay.Text(bar.IsConnected, 13.2, 13.2));
    }

    [AvaloniaFact]
    public async Task TransactHandlesNegativePendingAndSilence()
    {
        using var sim = Sim();
        DoIpBar("0001");
        Svc.ConnectWithLastSettings();
        var c = Svc.Client!;
        Assert.Equal(new byte[] { 0x7F, 0x22, 0x31 }, c.Transact([0x22, 0xF1, 0xA1], 1000));
        Assert.Equal("0x31 request out of range", LogPatchClient.NrcText(0x31));
        // Two "response pending" answers stretch the wait past the request's own 300 ms.
        Assert.Equal(0x62, c.Transact([0x22, 0xF1, 0x8C], 300)![0]);
        Assert.Null(c.Transact([0x22, 0xF1, 0xA0], 300));
        Svc.Disconnect();
    }

    [AvaloniaFact]
    public async Task FailuresShowTheStageTheyStoppedAt()
    {
        var bar = DoIpBar("0001");
        Assert.ThrowsAny<Exception>(() => Svc.ConnectWithLastSettings());
        await Env.Until(() => bar.StatusFailed);
        Assert.Contains("failed at: Cable", bar.StatusLine);

        using var sim = Sim();
        Env.DoIp("0777");                              // no such module behind the gateway
        var ex = Assert.Throws<CableLinkException>(() => Svc.ConnectWithLastSettings());
        Assert.Equal(CableLinkProblem.NoEcuKnownTarget, ex.Problem);
        await Env.Until(() => bar.StatusLine.Contains("failed at: ECU"));
        Assert.False(Svc.IsConnected);
    }

    [AvaloniaFact]
    public async Task BmwEnetGatewayIsFoundAndAnswers()
    {
        using var sim = Sim();
        AppSettings.SetString("EnetDiscoveryAddress", "127.0.0.1");
        AppPlatform.Current = Make.Bmw;
        var bar = Env.Bar;
        bar.UseEnet = true;
        await bar.DiscoverEnetCommand.ExecuteAsync(null);
        Assert.Equal("127.0.0.1", bar.EnetHost);
        Svc.ConnectWithLastSettings();
        Assert.True(Svc.Client!.IsBmwEnet);
        Assert.Equal(new byte[] { 0x62, 0xF1, 0x50, 0x00, 0x0F, 0x2B }, Svc.Client.Transact([0x22, 0xF1, 0x50], 1000));
        Svc.Disconnect();
        AppPlatform.Current = Make.Vag;
    }

    [AvaloniaFact]
    public void NoDevicesMeansNoGenericConnect()
    {
        AppPlatform.Current = Make.Vag;
        var bar = Env.Bar;
        bar.IsGenericJ2534 = true;
        Assert.Empty(bar.Devices);
        Assert.False(Svc.CanConnectWithLastSettings);
        // A module's bit rate picks the option of that very rate, not one it is a prefix of.
        var kept = (bar.SelectedModule, bar.TxId, bar.RxId, bar.Is29Bit, bar.SelectedBaud);
        bar.SelectedModule = new CanEcu { Name = "K-CAN", Req = 0x6F1, Resp = 0x6F9, Baud = 50000 };
        Assert.Equal("50000", bar.SelectedBaud);
        (bar.SelectedModule, bar.TxId, bar.RxId, bar.Is29Bit, bar.SelectedBaud) = kept;
    }

    [Fact]
    public void VoltageText()
    {
        Assert.Equal("12.5 V", VoltageDisplay.Text(true, 12.46, 11.0));
        Assert.Equal("12.0 V (held)", VoltageDisplay.Text(true, null, 12.0));
        Assert.Equal("-- V", VoltageDisplay.Text(true, null, null));
    }
}
