/*
 * The SAE J2534 (04.04) pass-thru API, loaded from the interface driver's library path, and a
 * diagnostic link over it: ISO 15765 on CAN (11- or 29-bit ids, or BMW extended addressing with
 * the ECU address as the first data byte) and ISO 14230 on K-line after a fast init. Requests
 * leave on the aimed request id; a flow-control filter passes the response id back.
 */
using System.Runtime.InteropServices;
using J2534.Logger;

namespace J2534RamLogger;

public static class J2534
{
    public const uint Iso14230 = 4, Iso15765 = 6;
    const uint Can29BitId = 0x100, Iso15765FramePad = 0x40, Iso15765AddrType = 0x80;
    const uint ReadVbatt = 3, FastInit = 5, SetConfig = 2, ClearRxBuffer = 8;
    const uint FlowControlFilter = 3, DataRate = 1;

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

    /// <summary>A diagnostic channel on an opened device.</summary>
    public sealed class Link : IDiagLink
    {
        readonly Device _dev;
        readonly uint _protocol, _channel;
        uint _filter, _flags;
        public uint TxId { get; private set; }
        public uint RxId { get; private set; }
        public bool Is29 { get; private set; }
        /// <summary>BMW D-CAN: the ECU address sent as the first data byte, or null for normal addressing.</summary>
        public byte? ExtAddress { get; private set; }
        public bool IsKline => _protocol == Iso14230;

        /// <summary>Opens ISO 15765 on CAN at the given bit rate.</summary>
        public Link(Device dev, uint baud, uint tx, uint rx, bool is29, byte? extAddress = null)
        {
            _dev = dev;
            _protocol = Iso15765;
            Check(dev.Connect(dev.Id, Iso15765, is29 ? Can29BitId : 0, baud, out _channel), "PassThruConnect");
            Aim(tx, rx, is29, extAddress);
        }

        /// <summary>Opens ISO 14230 on K-line at 10400 baud and wakes the ECU at <paramref name="target"/> by fast init.</summary>
        public Link(Device dev, byte target, byte tester)
        {
            _dev = dev;
            _protocol = Iso14230;
            TxId = target; RxId = tester;
            Check(dev.Connect(dev.Id, Iso14230, 0, 10400, out _channel), "PassThruConnect");
            var cfg = new SConfig { Parameter = DataRate, Value = 10400 };
            WithStruct(cfg, c => WithStruct(new SConfigList { NumOfParams = 1, ConfigPtr = c }, l => dev.Ioctl(_channel, SetConfig, l, IntPtr.Zero)));
            var pass = PassThruMsg.Of(Iso14230, 0, [0]);
            var zero = PassThruMsg.Of(Iso14230, 0, [0]);
            _filter = Filter(1 /* pass */, zero, pass, null);
            var start = PassThruMsg.Of(Iso14230, 0, [0xC1, target, tester, 0x81]);
            var reply = PassThruMsg.Of(Iso14230, 0, []);
            int st = WithStruct(start, i => WithStruct(reply, o => dev.Ioctl(_channel, FastInit, i, o)));
            Check(st, "K-line fast init");
        }

        static int WithStruct<T>(T value, Func<IntPtr, int> use) where T : struct
        {
            var p = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
            try { Marshal.StructureToPtr(value, p, false); return use(p); }
            finally { Marshal.FreeHGlobal(p); }
        }

        uint Filter(uint type, PassThruMsg mask, PassThruMsg pattern, PassThruMsg? flow)
        {
            uint id = 0;
            int st = WithStruct(mask, m => WithStruct(pattern, p => flow is { } f
                ? WithStruct(f, fl => _dev.StartFilter(_channel, type, m, p, fl, out id))
                : _dev.StartFilter(_channel, type, m, p, IntPtr.Zero, out id)));
            Check(st, "PassThruStartMsgFilter");
            return id;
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
            _filter = Filter(FlowControlFilter, mask, pattern, flow);
            _dev.Ioctl(_channel, ClearRxBuffer, IntPtr.Zero, IntPtr.Zero);
        }

        public void Send(byte[] request)
        {
            byte[] data = _protocol == Iso14230
                ? [(byte)(0x80 | request.Length), (byte)TxId, (byte)RxId, .. request]
                : [(byte)(TxId >> 24), (byte)(TxId >> 16), (byte)(TxId >> 8), (byte)TxId, .. ExtAddress.HasValue ? new[] { ExtAddress.Value } : [], .. request];
            var msgs = new[] { PassThruMsg.Of(_protocol, _flags, data) };
            uint n = 1;
            Check(_dev.Write(_channel, msgs, ref n, 1000), "PassThruWriteMsgs");
        }

        public byte[]? Receive(int timeoutMs)
        {
            var until = Environment.TickCount64 + timeoutMs;
            while (Environment.TickCount64 < until)
            {
                var msgs = new[] { PassThruMsg.Of(_protocol, 0, []) };
                uint n = 1;
                int st = _dev.Read(_channel, msgs, ref n, (uint)Math.Max(1, until - Environment.TickCount64));
                if (st != 0 && n == 0) continue;
                if (n == 0 || (msgs[0].RxStatus & 0x03) != 0) continue;   // tx echo or first-frame indication
                var b = msgs[0].Bytes;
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
