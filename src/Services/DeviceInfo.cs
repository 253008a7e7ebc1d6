/*
 * Describes one selectable interface device, shown in lists by its Name.
 */
namespace J2534RamLogger.Avalonia.Services;

public sealed class DeviceInfo
{
    public required string Name { get; init; }
    public required string Identifier { get; init; }
    public bool ReachesCarEthernet { get; init; }
    public bool IsSerialKline { get; init; }

    public override string ToString() => Name;
}
