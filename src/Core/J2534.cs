/*
 * The SAE J2534 (04.04) pass-thru API, loaded from the interface driver's library path, and a
 * diagnostic link over it: ISO 15765 on CAN (11- or 29-bit ids, or BMW extended addressing with
 * the ECU address as the first data byte), ISO 14230 on K-line after the init the bar chose (the
 * box's fast or 5-baud init), and ISO 9141-2 OBD-II frames after the box's 5-baud init. Requests
 * leave on the aimed request id; a flow-control filter passes the response id back. Plain CAN
 * frames (RawCan) carry TP2.0.
 */
using System.Runtime.InteropServices;
using J2534.Logger;

namespace J2534RamLogger;

public static class J2534
{
    public const uint Iso9141 = 3, Iso14230 = 4, Can = 5, Iso15765 = 6;
    const uint Can29BitId = 0x100, Iso15765FramePad = 0x40, Iso15765AddrType = 0x80, NoChecksum = 0x200;
    const uint ReadVbatt = 3, FiveBaudInit = 4, FastInit = 5, SetConfig = 2, ClearRxBuffer = 8;
    const uint PassFilter = 1, FlowControlFilter = 3, DataRate = 1, FiveBaudMod = 0x21;

    /// <summary>Names the OBD pin layout that a DoIP-capable adapter uses for the car's Ethernet.</summary>
    public static string PinOptionName(uint flags) => flags switch
    {
        1 => "pin option 1 (Ethernet on pins 3/11 and 12/13)",
        2 => "pin option 2 (Ethernet on pins 1/9 and 12/13)",
        _ => "the adapter's default pin layout",
    };

    [StructLayout(LayoutKind.Sequential)]
    public struct PassThruMsg
    {
        public uint ProtocolId, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)] public byte[] Data;

        public static PassThruMsg Of(uint protocol, uint flags, ReadOnlySpan<byte> data)
        {
            var m = new PassThruMsg { ProtocolId = protocol, TxFlags = flags, DataSize = (uint)data.Length, Data = new byte[4128] };
            data.CopyTo(m.Data);
            return m;
        }
        public readonly byte[] Bytes => Data[..(int)DataSize];
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SConfig { public uint Parameter, Value; }
    [StructLayout(LayoutKind.Sequential)]
    struct SConfigList { public uint NumOfParams; public IntPtr ConfigPtr; }
    [StructLayout(LayoutKind.Sequential)]
    struct SByteArray { public uint NumOfBytes; public IntPtr BytePtr; }

    internal delegate int OpenFn(IntPtr name, out uint deviceId);
    internal delegate int CloseFn(uint deviceId);
    internal delegate int ConnectFn(uint deviceId, uint protocol, uint flags, uint baud, out uint channelId);
    internal delegate int DisconnectFn(uint channelId);
    internal delegate int ReadFn(uint channelId, [In, Out] PassThruMsg[] msgs, ref uint num, uint timeout);
    internal delegate int WriteFn(uint channelId, [In] PassThruMsg[] msgs, ref uint num, uint timeout);
    internal delegate int FilterFn(uint channelId, uint type, IntPtr mask, IntPtr pattern, IntPtr flow, out uint filterId);
    internal delegate int StopFilterFn(uint channelId, uint filterId);
    internal delegate int IoctlFn(uint id, uint ioctl, IntPtr input, IntPtr output);

    /// <summary>One opened pass-thru device.</summary>
    public sealed class Device : IDisposable
    {
        readonly IntPtr _lib;
        readonly uint _id;
        readonly CloseFn _close;
        internal readonly ConnectFn Connect;
        internal readonly DisconnectFn Disconnect;
        internal readonly ReadFn Read;
        internal readonly WriteFn Write;
        internal readonly FilterFn StartFilter;
        internal readonly StopFilterFn StopFilter;
        internal readonly IoctlFn Ioctl;
        public uint Id => _id;

        public Device(string libraryPath)
        {
            _lib = NativeLibrary.Load(libraryPath);
            T F<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_lib, name));
            _close = F<CloseFn>("PassThruClose");
            Connect = F<ConnectFn>("PassThruConnect");
            Disconnect = F<DisconnectFn>("PassThruDisconnect");
            Read = F<ReadFn>("PassThruReadMsgs");
            Write = F<WriteFn>("PassThruWriteMsgs");
            StartFilter = F<FilterFn>("PassThruStartMsgFilter");
            StopFilter = F<StopFilterFn>("PassThruStopMsgFilter");
            Ioctl = F<IoctlFn>("PassThruIoctl");
            Check(F<OpenFn>("PassThruOpen")(IntPtr.Zero, out _id), "PassThruOpen");
        }

        public double? ReadVolts()
        {
            var p = Marshal.AllocHGlobal(4);
            try { return Ioctl(_id, ReadVbatt, IntPtr.Zero, p) == 0 ? Marshal.ReadInt32(p) / 1000.0 : null; }
            finally { Marshal.FreeHGlobal(p); }
        }

        public void Dispose()
        {
            try { _close(_id); } catch { }
            NativeLibrary.Free(_lib);
        }
    }

    static void Check(int status, string call)
    {
        if (status != 0) throw new IOException($"{call} failed (J2534 status 0x{status:X2}).");
    }

    static int WithStruct<T>(T value, Func<IntPtr, int> use) where T : struct
    {
        var p = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try { Marshal.StructureToPtr(value, p, false); return use(p); }
        finally { Marshal.FreeHGlobal(p); }
    }

    static uint Filter(Device dev, uint channel, uint type, PassThruMsg mask, PassThruMsg pattern, PassThruMsg? flow)
    {
        uint id = 0;
        int st = WithStruct(mask, m => WithStruct(pattern, p => flow is { } f
            ? WithStruct(f, fl => dev.StartFilter(channel, type, m, p, fl, out id))
            : dev.StartFilter(channel, type, m, p, IntPtr.Zero, out id)));
        Check(st, "PassThruStartMsgFilter");
        return id;
    }

    static void Write(Device dev, uint channel, PassThruMsg msg)
    {
        uint n = 1;
        Check(dev.Write(channel, [msg], ref n, 1000), "PassThruWriteMsgs");
    }

    /// <summary>The next received message's bytes (no transmit echo or first-frame indication); null when none
    /// comes in time.</summary>
    static byte[]? ReadMsg(Device dev, uint channel, uint protocol, int timeoutMs)
    {
        var until = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < until)
        {
            var msgs = new[] { PassThruMsg.Of(protocol, 0, []) };
            uint n = 1;
            int st = dev.Read(channel, msgs, ref n, (uint)Math.Max(1, until - Environment.TickCount64));
            if (st != 0 && n == 0) continue;
            if (n == 0 || (msgs[0].RxStatus & 0x03) != 0) continue;   // tx echo or first-frame indication
            return msgs[0].Bytes;
        }
        return null;
    }

    static byte[] IdBytes(uint id) => [(byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id];

    /// <summary>Plain 11-bit CAN frames on an opened device: what TP2.0 runs on.</summary>
    public sealed class RawCan(Device dev, uint baud) : ICanFrames
    {
        readonly uint _channel = Connected(dev, Can, 0, baud);

        public void Listen(uint id) => Filter(dev, _channel, PassFilter, PassThruMsg.Of(Can, 0, [0, 0, 0x07, 0xFF]), PassThruMsg.Of(Can, 0, IdBytes(id)), null);

        public void Send(uint id, byte[] data) => Write(dev, _channel, PassThruMsg.Of(Can, 0, [.. IdBytes(id), .. data]));

        public (uint Id, byte[] Data)? Receive(int timeoutMs) =>
            ReadMsg(dev, _channel, Can, timeoutMs) is { Length: >= 4 } b ? ((uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]), b[4..]) : null;

        public void Dispose()
        {
            try { dev.Disconnect(_channel); } catch { }
        }
    }

    static uint Connected(Device dev, uint protocol, uint flags, uint baud)
    {
        Check(dev.Connect(dev.Id, protocol, flags, baud, out var channel), "PassThruConnect");
        return channel;
    }

    /// <summary>A diagnostic channel on an opened device.</summary>
    public sealed class Link : IDiagLink, IKlineBytes
    {
        readonly Device _dev;
        readonly uint _protocol, _channel;
        uint _filter, _flags;
        public uint TxId { get; private set; }
        public uint RxId { get; private set; }
        public bool Is29 { get; private set; }
        /// <summary>BMW D-CAN: the ECU address sent as the first data byte, or null for normal addressing.</summary>
        public byte? ExtAddress { get; private set; }
        public bool IsKline => _protocol != Iso15765;
        public bool IsIso9141 => _protocol == Iso9141;
        private readonly List<byte> _bytes = [];

        /// <summary>Opens ISO 15765 on CAN at the given bit rate.</summary>
        public Link(Device dev, uint baud, uint tx, uint rx, bool is29, byte? extAddress = null)
        {
            _dev = dev;
            _protocol = Iso15765;
            Check(dev.Connect(dev.Id, Iso15765, is29 ? Can29BitId : 0, baud, out _channel), "PassThruConnect");
            Aim(tx, rx, is29, extAddress);
        }

        /// <summary>Opens the K-line at 10400 baud and wakes the ECU at <paramref name="target"/>: an ISO 9141-2 ECU
        /// (OBD-II frames) by the box's 5-baud init, a KWP2000 (ISO 14230) one as <paramref name="init"/> says. Each
        /// failed try goes to <paramref name="log"/>.</summary>
        public Link(Device dev, byte target, byte tester, bool iso9141, KlineInit init, Action<string>? log = null)
        {
            _dev = dev;
            _protocol = iso9141 ? Iso9141 : Iso14230;
            TxId = target; RxId = tester;
            _channel = Connected(dev, _protocol, 0, 10400);
            Configure(DataRate, 10400);
            var pass = PassThruMsg.Of(_protocol, 0, [0]);
            var zero = PassThruMsg.Of(_protocol, 0, [0]);
            _filter = Filter(dev, _channel, PassFilter, zero, pass, null);
            if (!KlineWake.Run(init, iso9141, target, () =>
                {
                    var start = PassThruMsg.Of(Iso14230, 0, [0xC1, target, tester, 0x81]);
                    var reply = PassThruMsg.Of(Iso14230, 0, []);
                    return WithStruct(start, i => WithStruct(reply, o => dev.Ioctl(_channel, FastInit, i, o))) == 0;
                }, SlowInit, () => DoubleInit(log), log))
            {
                Dispose();
                throw new IOException($"The ECU at address 0x{target:X2} did not answer the K-line init.");
            }
        }

        void Configure(uint parameter, uint value)
        {
            var cfg = new SConfig { Parameter = parameter, Value = value };
            WithStruct(cfg, c => WithStruct(new SConfigList { NumOfParams = 1, ConfigPtr = c }, l => _dev.Ioctl(_channel, SetConfig, l, IntPtr.Zero)));
        }

        /// <summary>The box's 5-baud init of the ECU's address; the key bytes, or null when it failed.</summary>
        byte[]? FiveBaud()
        {
            var address = Marshal.AllocHGlobal(1);
            var keys = Marshal.AllocHGlobal(2);
            try
            {
                Marshal.WriteByte(address, (byte)TxId);
                int st = WithStruct(new SByteArray { NumOfBytes = 1, BytePtr = address },
                    i => WithStruct(new SByteArray { NumOfBytes = 2, BytePtr = keys }, o => _dev.Ioctl(_channel, FiveBaudInit, i, o)));
                return st == 0 ? [Marshal.ReadByte(keys), Marshal.ReadByte(keys, 1)] : null;
            }
            finally
            {
                Marshal.FreeHGlobal(address);
                Marshal.FreeHGlobal(keys);
            }
        }

        bool SlowInit() => FiveBaud() != null;

        /// <summary>KWP1281 first, then KWP2000: the box's 5-baud init sends only the inverted key byte back, so a
        /// KW1281 module's blocks are read through the box byte by byte and its dialogue ended before the box's
        /// own init wakes KWP2000. Where that fails, the box's own 5-baud init twice.</summary>
        bool DoubleInit(Action<string>? log)
        {
            Configure(FiveBaudMod, 1);
            var keys = FiveBaud();
            Configure(FiveBaudMod, 0);
            log?.Invoke("Double init: the box's 5-baud init read the key bytes " + (keys == null ? "(none)" : Convert.ToHexString(keys)) + ".");
            try
            {
                if (KlineWake.IsKw1281(keys))
                {
                    new Kw1281Link(this, false).EndDialogue();
                    if (SlowInit()) return true;
                }
                else if (keys != null && KlineWake.InvertedAddress(this, (byte)TxId)) return true;
            }
            catch (IOException ex) { log?.Invoke("Double init: the KWP1281 dialogue through the box failed: " + ex.Message); }
            log?.Invoke("Double init: the box's own 5-baud init, twice.");
            return SlowInit() || SlowInit();
        }

        /// <summary>Single bytes on the K-line with no checksum added: the KW1281 dialogue through the box.</summary>
        public void Write(byte[] data)
        {
            foreach (var b in data) J2534.Write(_dev, _channel, PassThruMsg.Of(_protocol, NoChecksum, [b]));
        }

        public byte[]? Read(int n, int timeoutMs)
        {
            var until = Environment.TickCount64 + timeoutMs;
            while (_bytes.Count < n && ReadMsg(_dev, _channel, _protocol, (int)(until - Environment.TickCount64)) is { } b) _bytes.AddRange(b);
            if (_bytes.Count < n) return null;
            var r = _bytes.Take(n).ToArray();
            _bytes.RemoveRange(0, n);
            return r;
        }

        /// <summary>Moves the flow-control filter to a new request/response pair.</summary>
        public void Aim(uint tx, uint rx, bool is29, byte? extAddress = null)
        {
            if (_protocol != Iso15765) return;
            if (_filter != 0 || TxId != 0) _dev.StopFilter(_channel, _filter);
            TxId = tx; RxId = rx; Is29 = is29; ExtAddress = extAddress;
            _flags = Iso15765FramePad | (is29 ? Can29BitId : 0) | (extAddress.HasValue ? Iso15765AddrType : 0);
            byte[] Id(uint id, byte? ext) => ext.HasValue ? [(byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, ext.Value]
                                                         : [(byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id];
            var mask = PassThruMsg.Of(Iso15765, _flags, extAddress.HasValue ? [0xFF, 0xFF, 0xFF, 0xFF, 0xFF] : [0xFF, 0xFF, 0xFF, 0xFF]);
            var pattern = PassThruMsg.Of(Iso15765, _flags, Id(rx, extAddress.HasValue ? (byte)0xF1 : null));
            var flow = PassThruMsg.Of(Iso15765, _flags, Id(tx, extAddress));
            _filter = Filter(_dev, _channel, FlowControlFilter, mask, pattern, flow);
            _dev.Ioctl(_channel, ClearRxBuffer, IntPtr.Zero, IntPtr.Zero);
        }

        public void Send(byte[] request)
        {
            byte[] data = _protocol == Iso14230
                ? [(byte)(0x80 | request.Length), (byte)TxId, (byte)RxId, .. request]
                : _protocol == Iso9141 ? [0x68, 0x6A, 0xF1, .. request]
                : [(byte)(TxId >> 24), (byte)(TxId >> 16), (byte)(TxId >> 8), (byte)TxId, .. ExtAddress.HasValue ? new[] { ExtAddress.Value } : [], .. request];
            J2534.Write(_dev, _channel, PassThruMsg.Of(_protocol, _flags, data));
        }

        public byte[]? Receive(int timeoutMs)
        {
            if (_protocol == Iso9141) return KlineFrame.Iso9141Answer(t => ReadMsg(_dev, _channel, _protocol, t), timeoutMs);
            var until = Environment.TickCount64 + timeoutMs;
            while (ReadMsg(_dev, _channel, _protocol, (int)(until - Environment.TickCount64)) is { } b)
            {
                if (_protocol == Iso14230)
                {
                    int len = b[0] & 0x3F, off = 3;
                    if (len == 0 && b.Length > 3) { len = b[3]; off = 4; }
                    return b.Skip(off).Take(len).ToArray();
                }
                int skip = 4 + (ExtAddress.HasValue ? 1 : 0);
                if (b.Length > skip) return b[skip..];
            }
            return null;
        }

        public double? ReadVolts() => _dev.ReadVolts();

        public void Dispose()
        {
            try { _dev.Disconnect(_channel); } catch { }
        }
    }
}
