/*
 * Maps each J2534Registry entry to a DeviceInfo, copying Name and putting Dll into Identifier, and
 * returns a list.
 */
using System.Collections.Generic;
using System.Linq;

namespace J2534RamLogger.Avalonia.Services
{
    public sealed class WindowsJ2534DeviceSource : IDeviceSource
    {
        public IReadOnlyList<DeviceInfo> Enumerate()
            => J2534Registry.Enumerate().Select(d => new DeviceInfo { Name = d.Name, Identifier = d.Dll }).ToList();
    }
}
