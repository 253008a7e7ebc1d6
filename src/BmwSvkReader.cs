/*
 * Reads the DME identity through one shared memo. The production Read snapshots the client's lease
 * and blocked flag and passes a transact delegate to the core Read. The core Read returns a recent
 * successful reading or runs the delegate and stores the result. Peek returns the last stored
 * reading without bus I/O, and Forget clears it.
 */
using System;

namespace J2534RamLogger.Avalonia;

/// <summary>
/// The single reader of the DME's SVK identity (DID 22 F1 01).
///
/// Successful readings are memoised per client and bus lease for a short
/// window so several gates on one decision share one read.
/// </summary>
public static class BmwSvkReader
{
    /// <summary>How long a successful SVK read stays good for the same
    /// connection. Keyed on the client instance + bus lease + this window;
    /// FAILURES are never cached so a recovery is read again.</summary>
    public static int MemoMs = 750;
    /// <summary>
    /// One lock guards all four memo fields below, so they always describe the same reading.
    /// </summary>
    private static readonly object _gate = new();
    private static object? _lastClient;
    private static int _lastLease;
    private static DateTime _lastAt;
    private static SvkReading? _last;

    /// <summary>The memoised reading if it was taken on this client,
    /// else null.</summary>
    public static SvkReading? Peek(object? client)
    {
        // Peek compares only the client instance, not the lease or the age, so it can return an
        // old reading or a failed one.
        lock (_gate)
            return (client != null && ReferenceEquals(_lastClient, client)) ? _last : null;
    }

    /// <summary>Invalidates the memo so the next read goes to the bus.</summary>
    public static void Forget()
    {
        lock (_gate) { _last = null; _lastClient = null; }
    }

    /// <summary>The client/lease/memo core, taking a delegate for the bus.
    /// Public so a test can drive a scripted bus through the real memo.</summary>
    /// <param name="transact">returns the reply bytes, or null on NRC/timeout</param>
    public static SvkReading Read(object? client, int leaseId, bool blockedByLease,
                                  Func<byte[]?> transact)
    {
        // These early failures return before the lock and leave the stored reading untouched.
        if (client == null)
            return SvkReading.Failed("not connected", null);
        // No bus I/O while the lease blocks it.
        if (blockedByLease)
            return SvkReading.Failed("bus leased", null);

        lock (_gate)
        {
            // A hit needs a successful reading on the same client instance and lease, younger than
            // MemoMs. With 750, a second read 400 ms later on the same lease reuses the reading,
            // while a lease change or an 800 ms gap goes to the bus.
            if (_last is { Ok: true } &&
                ReferenceEquals(_lastClient, client) && _lastLease == leaseId &&
                (DateTime.UtcNow - _lastAt).TotalMilliseconds < MemoMs)
                return _last;

            byte[]? raw;
            // An exception from transact is treated like a null reply, so it becomes a failed
            // reading instead of propagating.
            try { raw = transact(); }
            catch { raw = null; }
            // A failed result still replaces the stored one, but the Ok check above keeps it from
            // ever serving as a hit; because transact runs under the lock, concurrent callers wait
            // and then hit the fresh reading.
            var r = BmwAswKey.FromReply(raw);
            _last = r;
            _lastClient = client;
            _lastLease = leaseId;
            _lastAt = DateTime.UtcNow;
            return r;
        }
    }

    /// <summary>Production entry: the live client's real transact.</summary>
    public static SvkReading Read(LogPatchClient? client)
    {
        if (client == null) return SvkReading.Failed("not connected", null);
        // Snapshot the lease before the read.
        int lease = client.BusLeaseId;
        return Read(client, lease, client.IoBlockedByLease,
            () => client.Transact(new byte[] { 0x22, 0xF1, 0x01 }, 1500));
    }
}
