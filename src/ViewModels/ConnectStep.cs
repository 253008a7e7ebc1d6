namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>A step in the connect pipeline.</summary>
public sealed record ConnectStep(string Label, bool IsDone, bool IsActive, bool IsFailed, bool HasNext);
