using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Avalonia.ViewModels;
using J2534RamLogger.Core.Protocol;

namespace J2534RamLogger.Tests;

/// <summary>The legacy presets' protocols (KW1281, ISO 9141-2, TP2.0, the K-line inits), byte by byte against
/// what the module would send: no box or cable runs here.</summary>
public class LegacyProtocolTests
{
    /// <summary>A K-line that plays the module's bursts of bytes in order and keeps what the tester wrote. A pause
    /// follows each burst: a read that waits 50 ms or less doesn't reach the next one.</summary>
    sealed class Line(params byte[][] bursts) : IKline
    {
        readonly Queue<byte[]> _bursts = new(bursts);
        readonly List<byte> _in = [];
        public readonly List<byte> Written = [];
        public readonly List<string> Inits = [];
        public bool Disposed;
        public int Baud { set { } }
        public void Wake() => Inits.Add("wake");
        public void Address5Baud(byte address) => Inits.Add($"5-baud {address:X2}");
        public void Write(byte[] data) => Written.AddRange(data);
        public byte[]? Read(int n, int timeoutMs)
        {
            if (_in.Count < n && timeoutMs > 50 && _bursts.TryDequeue(out var next)) _in.AddRange(next);
            if (_in.Count < n) return null;
            var r = _in[..n].ToArray();
            _in.RemoveRange(0, n);
            return r;
        }
        public void Dispose() => Disposed = true;
    }

    /// <summary>A CAN bus that plays the module's frames in order and keeps what the tester sent.</summary>
    sealed class Bus(params (uint, byte[])[] module) : ICanFrames
    {
        readonly Queue<(uint, byte[])> _in = new(module);
        public readonly List<(uint Id, byte[] Data)> Sent = [];
        public readonly List<uint> Listening = [];
        public void Listen(uint id) => Listening.Add(id);
        public void Send(uint id, byte[] data) => Sent.Add((id, data));
        public (uint Id, byte[] Data)? Receive(int timeoutMs)
        {
            if (_in.Count > 0) return _in.Dequeue();
            Thread.Sleep(Math.Min(timeoutMs, 20));
            return null;
        }
        public void Dispose() { }
    }

    static byte[] Block(byte counter, byte title, params byte[] data) => [(byte)(data.Length + 3), counter, title, .. data, 0x03];
    /// <summary>The complements that answer a block: every byte but its end byte.</summary>
    static byte[] Answer(byte[] block) => [.. block[..^1].Select(b => (byte)~b)];

    [Fact]
    public void Kw1281BlocksAreAnsweredByteByByteAndCarryTheFaultCodes()
    {
        byte[] ident = Block(1, 0xF6, "1J0907379G  "u8.ToArray()), ack = Block(2, 0x09), end = Block(3, 0x09);
        byte[] ask = Block(4, 0x07), faults = Block(5, 0xFC, 0x04, 0xFC, 0x23, 0x46, 0x8C, 0xA3), ack2 = Block(6, 0x09), end2 = Block(7, 0x09);
        var line = new Line(ident, Answer(ack), end, Answer(ask), faults, Answer(ack2), end2);
        var link = new Kw1281Link(line, false);
        using var client = new LogPatchClient(link);
        Assert.Equal("1J0907379G", link.Ident.EcuName);
        Assert.True(client.IsKw1281 && client.IsKline);

        // 01276 (static) and 18060 (sporadic, bit 7 of its status).
        Assert.Equal([0x58, 2, 0x04, 0xFC, 0x60, 0x46, 0x8C, 0x40], client.Transact([0x18, 0x02, 0xFF, 0x00], 1000));
        Assert.Equal([.. Answer(ident), .. ack, .. Answer(end), .. ask, .. Answer(faults), .. ack2, .. Answer(end2)], line.Written);
        Assert.Equal([0x7F, 0x10, 0x11], client.Transact([0x10, 0x89], 1000));

        // A byte answered with anything but its complement ends the dialogue.
        line = new Line(ident, Answer(ack), end, [0x00]);
        link = new Kw1281Link(line, false);
        Assert.Throws<IOException>(() => link.Send([0x18, 0x02, 0xFF, 0x00]));
        Assert.False(link.Open);
    }

    [Fact]
    public void KlineInitsFollowTheChoiceAndEndInTheFailureWhenNoneAnswers()
    {
        var lines = new List<string>();
        var silent = new Line();
        var ex = Assert.Throws<IOException>(() => new KlineSerialLink(silent, 0x11, 0xF1, KlineInit.Auto, false, lines.Add));
        Assert.Equal("The ECU at address 0x11 did not answer the K-line init.", ex.Message);
        Assert.Equal(["wake", "5-baud 11", "5-baud 11"], silent.Inits);
        Assert.Equal(["K-line fast init: no answer from 0x11.", "K-line slow init: no answer from 0x11.", "K-line double init: no answer from 0x11."], lines);
        Assert.True(silent.Disposed);

        // Double: the first init wakes KW1281 (key bytes 01 8A, 8A back inverted), whose blocks are read and whose
        // dialogue is ended; the second wakes KWP2000 (8F back inverted, then the inverted address).
        byte[] ident = Block(1, 0xF6, "KOMBI"u8.ToArray()), ack = Block(2, 0x09), done = Block(3, 0x09), end = Block(4, 0x06);
        var line = new Line([0x55, 0x01, 0x8A], ident, Answer(ack), done, Answer(end), [0x55, 0xEF, 0x8F, 0xFE]);
        using var link = new KlineSerialLink(line, 0x01, 0xF1, KlineInit.Double, false);
        Assert.Equal(["5-baud 01", "5-baud 01"], line.Inits);
        Assert.Equal([0x75, .. Answer(ident), .. ack, .. Answer(done), .. end, 0x70], line.Written);
    }

    [Fact]
    public void Iso9141FramesCarryTheirChecksumAndStoredCodesJoinAcrossFrames()
    {
        byte[] Frame(params byte[] data) { byte[] f = [0x48, 0x6B, 0x10, .. data, 0]; f[^1] = KlineFrame.Checksum(f.AsSpan(0, f.Length - 1)); return f; }
        var line = new Line([0x55, 0x08, 0x08, 0xCC], Frame(0x41, 0x00, 0x88, 0x18, 0x80, 0x00),
            Frame(0x43, 0x01, 0x43, 0x01, 0x96, 0x02, 0x34), Frame(0x43, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00));
        using var client = new LogPatchClient(new KlineSerialLink(line, 0x33, 0xF1, KlineInit.Fast, true));
        Assert.Equal(["5-baud 33"], line.Inits);
        Assert.True(client.IsObd2Kline);

        // PIDs 01, 05, 0C, 0D, 11 supported; bit 0 clear: no further page is asked.
        Assert.Equal([0x01, 0x05, 0x0C, 0x0D, 0x11], client.ScanObdPids(500));
        Assert.Equal([0xF7, 0x68, 0x6A, 0xF1, 0x01, 0x00, 0xC4], line.Written);
        var codes = FaultCodesViewModel.Decode(client.Transact([0x03], 500)!, KwpPreset.MiniEms2)!;
        Assert.Equal(["P0143", "P0196", "P0234", "P0300"], codes.Select(c => c.Code));

        Assert.Null(KlineFrame.Iso9141Data([0x48, 0x6B, 0x10, 0x41, 0x00, 0x00]));
    }

    [Fact]
    public void Tp20OpensItsChannelSplitsMessagesAndAcknowledgesFrames()
    {
        var bus = new Bus((0x201, [0x00, 0xD0, 0x00, 0x03, 0x40, 0x07, 0x01]), (0x300, [0xA1, 0x0F, 0x8A, 0xFF, 0x4A, 0xFF]),
            (0x300, [0xB2]), (0x300, [0x00, 0x00, 0x08, 0x61, 0x01, 0x02, 0x03, 0x04]), (0x300, [0x11, 0x05, 0x06, 0x07]), (0x300, [0xA8]));
        var client = new LogPatchClient(new Tp20Link(bus, 0x01));
        Assert.True(client.IsTp20);

        // The MED9 patch unlock (3E B5, ID1, ID2): ten bytes and the length in two frames, the last one acknowledged.
        Assert.Equal([0x61, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07],
            client.Transact([0x3E, 0xB5, 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0], 1000));
        client.Dispose();
        Assert.Equal([0x201u, 0x300u], bus.Listening);
        Assert.Equal([
            "200:01C00010000301", "740:A00F8AFF32FF", "740:20000A3EB5123456", "740:11789ABCDEF0",
            "740:B1", "740:B2", "740:A8"], bus.Sent.Select(f => $"{f.Id:X}:{Convert.ToHexString(f.Data)}"));

        var refused = new Bus((0x201, [0x00, 0xD8, 0x00, 0x00, 0x00, 0x00, 0x01]));
        Assert.Contains("refused", Assert.Throws<IOException>(() => new Tp20Link(refused, 0x01)).Message);
    }

    [Fact]
    public void APresetOnTheWrongInterfaceSaysWhatItNeeds()
    {
        var svc = ConnectionService.Instance;
        svc.Disconnect();
        (svc.UseEnet, svc.UseDoIp, svc.UseKwp) = (false, false, true);
        try
        {
            svc.SelectedDevice = new DeviceInfo { Name = "box", Identifier = "box.dll" };
            svc.KwpPreset = KwpPreset.VagAbsKline;
            Assert.Equal("VAG ABS · K-line (KW1281, address 03) needs the serial K-line cable.",
                Assert.Throws<NotSupportedException>(() => svc.ConnectWithLastSettings()).Message);
            svc.SelectedDevice = new DeviceInfo { Name = "cable", Identifier = "serial:/dev/null", IsSerialKline = true };
            svc.KwpPreset = KwpPreset.VagMed9Tp20;
            Assert.EndsWith("needs a J2534 box: TP2.0 runs on CAN.", Assert.Throws<NotSupportedException>(() => svc.ConnectWithLastSettings()).Message);
        }
        finally { (svc.UseKwp, svc.KwpPreset, svc.SelectedDevice) = (false, null, null); }
    }
}
