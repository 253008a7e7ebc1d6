namespace J2534RamLogger.Avalonia.Services;

/// <summary>What a KWP module reported about itself: its name, the VIN, the init key bytes,
/// and whether it answered at all.</summary>
public sealed record KwpIdentity(string EcuName, string Vin, string InitKeyBytes, bool EcuAnswered);
