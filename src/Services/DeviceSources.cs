/*
 * Where interface devices come from: the installed J2534 pass-thru drivers (the PassThruSupport
 * registry keys on Windows) and the USB serial K-line cables on the serial ports.
 */
using System.IO.Ports;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>One source of selectable interface devices.</summary>
public interface IDeviceSource
{
    IReadOnlyList<DeviceInfo> Enumerate();
}

/// <summary>Why a direct Ethernet cable did not reach the car.</summary>
public enum CableLinkProblem { NoAddress, NoGateway, NoEcuKnownTarget }

public static class J2534Registry
{
    /// <summary>Each installed J2534 driver: its display name and the path of its library. Empty off Windows.</summary>
    public static List<(string Name, string Dll)> Enumerate()
    {
        var list = new List<(string, string)>();
        if (!OperatingSystem.IsWindows()) return list;
        foreach (var root in new[] { @"SOFTWARE\PassThruSupport.04.04", @"SOFTWARE\WOW6432Node\PassThruSupport.04.04" })
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root);
            if (key == null) continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                using var dev = key.OpenSubKey(sub);
                var dll = dev?.GetValue("FunctionLibrary") as string;
                if (string.IsNullOrEmpty(dll) || list.Exists(d => d.Item2 == dll)) continue;
                list.Add(((dev!.GetValue("Name") as string) ?? sub, dll));
            }
        }
        return list;
    }
}

public static class KLineSerialPorts
{
    /// <summary>Serial ports that look like USB cables (port name, description).</summary>
    public static List<KeyValuePair<string, string>> UsbCables()
    {
        var list = new List<KeyValuePair<string, string>>();
        foreach (var port in SerialPort.GetPortNames().Order())
        {
            if (OperatingSystem.IsWindows())
                list.Add(new(port, ""));
            else if (port.Contains("ttyUSB") || port.Contains("usbserial") || port.Contains("ttyACM"))
                list.Add(new(port, "USB Serial"));
        }
        return list;
    }
}
