/*
 * Bundles the live connection facts a RAM guard reads: connected state, client identity, lease,
 * BMW session and an SVK read. Each is a delegate with a default that queries
 * ConnectionService.Instance at call time, and any of them can be replaced by an initializer.
 */
using System;
using System.Threading.Tasks;

namespace J2534RamLogger.Avalonia;

/// <summary>
/// The host seam <see cref="RamGuard"/> uses instead of reaching for
/// ConnectionService.Instance directly.
///
/// Everything the gates read is behind a delegate with a live default, so
/// production constructs <c>new RamGuardEnv()</c>; a unit test substitutes
/// fakes without standing up a bench.
/// </summary>
public sealed class RamGuardEnv
{
    /// <summary>
    /// Unlike the members below, this has no default and stays null unless an initializer sets it.
    /// </summary>
    public Action<string>? StartPollingForTests { get; init; }

    /// <summary>A gate is live only while this is true.</summary>
    public Func<bool> Connected { get; init; } = () => ConnectionService.Instance.IsConnected;

    /// <summary>Identity of the transport. An ECU change sets this while
    /// <see cref="Connected"/> stays true.</summary>
    public Func<object?> ClientKey { get; init; } = () => ConnectionService.Instance.Client;

    /// <summary>The current bus lease, 0 without a client.</summary>
    public Func<int> LeaseId { get; init; } =
        () => ConnectionService.Instance.Client?.BusLeaseId ?? 0;

    /// <summary>Whether this is a BMW session: the platform is BMW or the
    /// client is on D-CAN or ENET.</summary>
    public Func<bool> BmwSession { get; init; } =
        () => { var c = ConnectionService.Instance.Client;
                // The property pattern treats a null client as neither D-CAN nor ENET, so without
                // a client only AppPlatform.IsBmw decides.
                return AppPlatform.IsBmw || (c is { IsBmwDCan: true } or { IsBmwEnet: true }); };

    /// <summary>The connection's SVK identity, read on a background task
    /// through <see cref="BmwSvkReader"/>.</summary>
    public Func<Task<SvkReading?>?> ReadSvk { get; init; } = () =>
    {
        // The client is captured when ReadSvk is invoked, so the background read uses that client
        // even if the connection changes before the task runs.
        var c = ConnectionService.Instance.Client;
        return System.Threading.Tasks.Task.Run<SvkReading?>(() => BmwSvkReader.Read(c));
    };
}
