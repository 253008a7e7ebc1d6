/*
 * The one connection to the vehicle that every page shares.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace J2534RamLogger;

public sealed partial class ConnectionService : ObservableObject
{
    public static ConnectionService Instance { get; } = new();

    /// <summary>True while a flash owns the connection.</summary>
    [ObservableProperty] private bool _isFlashSession;
    /// <summary>True while a job holds the connection exclusively (a re-key, a flash step).</summary>
    [ObservableProperty] private bool _isExclusiveLocked;
    /// <summary>True while a vehicle connection is open.</summary>
    [ObservableProperty] private bool _isConnected;
}
