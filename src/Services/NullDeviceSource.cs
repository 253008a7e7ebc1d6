/*
 * Supplies a device list that is always empty, for when no hardware source exists.
 */
namespace J2534RamLogger.Avalonia.Services;

/// <summary>No hardware available — empty list, so Connect simply isn't
/// offered instead of erroring.</summary>
public sealed class NullDeviceSource : IDeviceSource
{
    public IReadOnlyList<DeviceInfo> Enumerate() => Array.Empty<DeviceInfo>();
}
