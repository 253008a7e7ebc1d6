/*
 * Turns each USB serial K-line cable reported by KLineSerialPorts into a DeviceInfo row whose
 * identifier is the serial path with the "serial:" prefix, and maps such a row back to its path.
 * Enumerate returns an empty list on iOS, Android and the browser.
 */
using System;
using System.Collections.Generic;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>Adds every USB serial K-line cable as a source row, so a K-line cable is selected and used like a
/// J2534 box. The row's identifier is the serial path behind <see cref="Prefix"/>.</summary>
public static class SerialKlineDeviceSource
{
    public const string Prefix = "serial:";

    public static IReadOnlyList<DeviceInfo> Enumerate()
    {
        // Desktop-only.
        if (OperatingSystem.IsIOS() || OperatingSystem.IsAndroid() || OperatingSystem.IsBrowser())
            return Array.Empty<DeviceInfo>();

        var list = new List<DeviceInfo>();
        try
        {
            // The identifier is the PATH, not a port object: the logger builds its own driver.
            foreach (var pair in KLineSerialPorts.UsbCables())
            {
                // A cable with an empty description gets no parenthesised suffix; key "COM5" with
                // value "USB Serial" gives "K-line cable · COM5 (USB Serial)", while an empty
                // value gives "K-line cable · COM5".
                string label = pair.Value.Length > 0 ? " (" + pair.Value + ")" : "";
                list.Add(new DeviceInfo
                {
                    Name = "K-line cable · " + pair.Key + label,
                    Identifier = Prefix + pair.Key,
                    IsSerialKline = true,
                });
            }
        }
        catch { /* enumeration must never block the J2534 box list */ }
        // If enumeration throws partway through, the rows added before the failure are still
        // returned.
        return list;
    }

    /// <summary>The serial path for a serial-K-line source row, or its identifier as-is otherwise.</summary>
    public static string PortOf(DeviceInfo d)
    {
        // Ordinal match on the prefix: "serial:COM5" yields "COM5", and an identifier without the
        // prefix, such as a J2534 box's, comes back unchanged.
        return d.Identifier.StartsWith(Prefix, StringComparison.Ordinal)
            ? d.Identifier.Substring(Prefix.Length)
            : d.Identifier;
    }
}
