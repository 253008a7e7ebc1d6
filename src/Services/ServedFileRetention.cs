/*
 * Holds at most one customised image, along with the served-file id and VIN it belongs to, between
 * building it and handing it to a single flash. Set stores the image, Has and HasAny query it, and
 * TryTake hands it over only when both the id and the VIN match. The event hooks, NoteStatusPhase,
 * Clear and the TTL check all erase it through ZeroLocked, which overwrites the array before
 * dropping it and records why in LastClearReason. Expiry is checked only when HasAny, Has or
 * TryTake runs, against the injectable clock.
 */
using System;
using System.Collections.Generic;

namespace J2534RamLogger.Avalonia.Services;

/// <summary>The ONE post-customisation image retained in memory, keyed by the served-file id + the VIN it was stamped
/// with, handed to exactly one flash, and erased by every path that can end the attempt.
///
/// Every exit from the held state (expiry, a flash starting to write, a different selection, a refreshed list without
/// the file, a VIN change, an explicit clear, a key mismatch) overwrites the buffer with zeros rather than only
/// dropping the reference.
///
/// In memory only. Thread-safe: every member takes the same lock for its whole body. The clock and TTL can be
/// injected so expiry can be tested without waiting.</summary>
public sealed class ServedFileRetention
{
    /// <summary>How long a held image survives without a flash.</summary>
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Tests can pass a function that returns a fixed or stepped time.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly TimeSpan _ttl;

    /// <summary>
    /// Uses UTC now and the ten-minute DefaultTtl.
    /// </summary>
    public ServedFileRetention() : this(null, null) { }
    /// <param name="clock">Defaults to UTC now.</param>
    /// <param name="ttl">Defaults to <see cref="DefaultTtl"/>.</param>
    public ServedFileRetention(Func<DateTime> clock, TimeSpan? ttl)
    {
        _now = clock ?? (() => DateTime.UtcNow);
        _ttl = ttl ?? DefaultTtl;
    }

    private readonly object _gate = new object();
    private string _rowId;        // the served-file id the held image was built from; null when nothing is held
    private string _vin;          // the VIN it was stamped with; the key a flash must match
    private byte[] _plain;        // the customised image, plaintext
    /// <summary>
    /// Time of the last Set; with the ten-minute TTL, an image set at time T counts as expired from
    /// exactly T plus ten minutes, because the check uses &gt;=.
    /// </summary>
    private DateTime _setAt;
    /// <summary>
    /// Reset to "" by each Set, and left at the most recent reason after any clear or take.
    /// </summary>
    private string _lastClearReason = "";

    /// <summary>Why the most recent clear happened.</summary>
    public string LastClearReason { get { lock (_gate) return _lastClearReason; } }
    /// <summary>
    /// Reading HasAny can itself clear an expired image, so it is not a pure query.
    /// </summary>
    public bool HasAny { get { lock (_gate) { ExpireLocked("expired"); return _plain != null; } } }
    /// <summary>
    /// Compares against the stored VIN, which Set saved as "" for null, so Has(id, null) matches
    /// just as TryTake(id, null) does.
    /// </summary>
    public bool Has(string rowId, string vin)
    { lock (_gate) { ExpireLocked("expired"); return _plain != null && string.Equals(_rowId, rowId, StringComparison.Ordinal) && string.Equals(_vin, vin ?? "", StringComparison.Ordinal); } }

    /// <summary>Hold a freshly built image. Replaces any earlier hold, zeroing the previous buffer first. An empty or
    /// null input takes nothing.</summary>
    public void Set(string rowId, string vin, byte[] plain)
    {
        // Rejected input returns before taking the lock and leaves any current hold untouched.
        if (string.IsNullOrEmpty(rowId) || plain == null || plain.Length == 0) return;
        lock (_gate)
        {
            // The old buffer is zeroed unless the caller passes the same array again, because
            // clearing it would erase the image being stored.
            if (_plain != null && _plain != plain) Array.Clear(_plain, 0, _plain.Length);
            _plain = plain;
            _rowId = rowId;
            _vin = vin ?? "";
            // Each Set restarts the TTL.
            _setAt = _now();
            _lastClearReason = "";
        }
    }

    /// <summary>The handover. Returns the image ONLY when the same file and the same VIN are both present; otherwise
    /// null AND the hold is zeroed. Either way nothing is held afterwards.</summary>
    public byte[] TryTake(string rowId, string vin)
    {
        lock (_gate)
        {
            ExpireLocked("expired");
            if (_plain == null) return null;
            // A null vin is compared as "", matching how Set stored it.
            if (!string.Equals(_rowId, rowId, StringComparison.Ordinal)
                || !string.Equals(_vin, vin ?? "", StringComparison.Ordinal))
            {
                // A wrong id or VIN erases the hold, so a mismatched request cannot retry against
                // the same image.
                ZeroLocked("key mismatch");
                return null;
            }
            byte[] p = _plain;
            // Not zeroed here: the buffer is returned to the caller, and the fields are cleared so
            // this instance no longer refers to it.
            _plain = null;            // ownership passes to the caller; nothing of ours points at it any more
            _rowId = null;
            _vin = null;
            _lastClearReason = "taken";
            return p;
        }
    }

    /// <summary>Erase now, recording <paramref name="reason"/> (or "cleared" when none is given).</summary>
    public void Clear(string reason)
    {
        // Clear(null) and Clear("") both record "cleared".
        lock (_gate) { ZeroLocked(string.IsNullOrEmpty(reason) ? "cleared" : reason); }
    }

    /// <summary>True when the phase means bytes have started to be sent to the ECU.</summary>
    public static bool IsWirePhase(string phase)
        => phase is "erase" or "open" or "write" or "exit" or "reset";

    /// <summary>Called from the flash status hook. Drops the hold the moment a wire phase appears, so a retry must
    /// re-fetch or re-build. Returns true if it cleared something.</summary>
    public bool NoteStatusPhase(string phase)
    {
        // Any phase outside the five wire phases returns false without taking the lock.
        if (!IsWirePhase(phase)) return false;
        // Returns false when nothing was held, so true means an image was actually erased.
        lock (_gate) { if (_plain == null) return false; ZeroLocked("flash started writing (" + phase + ")"); return true; }
    }

    /// <summary>Called on a selection change. Re-selecting the SAME file keeps the hold; any other file clears it.</summary>
    public void OnSelectionChanged(string newRowId)
    {
        // A null selection is ignored rather than treated as a different file.
        if (newRowId == null) return;
        lock (_gate) { if (_plain != null && !string.Equals(_rowId, newRowId, StringComparison.Ordinal)) ZeroLocked("selection moved to a different file"); }
    }

    /// <summary>Called with the NEW list contents after a load. Clears the hold when its file is no longer listed or
    /// when a different VIN is reported.</summary>
    public void OnListLoaded(IEnumerable<string> liveRowIds, string vin)
    {
        lock (_gate)
        {
            // With nothing held, liveRowIds is not enumerated at all.
            if (_plain == null) return;
            bool present = false;
            foreach (var id in liveRowIds) if (string.Equals(id, _rowId, StringComparison.Ordinal)) { present = true; break; }
            // Absence from the list is checked first; a file that is still listed is cleared only
            // when a non-empty VIN differs from the stored one.
            if (!present) { ZeroLocked("the file is no longer in the list"); return; }
            if (!string.IsNullOrEmpty(vin) && !string.Equals(vin, _vin, StringComparison.Ordinal)) ZeroLocked("VIN changed");
        }
    }

    /// <summary>Called when a VIN is detected. A different VIN from the held one clears the hold.</summary>
    public void OnVin(string vin)
    {
        // An empty VIN report is ignored, so an unread VIN does not clear the hold.
        if (string.IsNullOrEmpty(vin)) return;
        lock (_gate) { if (_plain != null && !string.Equals(vin, _vin, StringComparison.Ordinal)) ZeroLocked("VIN changed"); }
    }

    /// <summary>Zero by overwriting, not only by dropping the reference.</summary>
    private void ExpireLocked(string reason) { if (_plain != null && _now() - _setAt >= _ttl) ZeroLocked(reason); }
    /// <summary>
    /// Also runs when nothing is held: there is then no array to clear, but the reason is still
    /// recorded.
    /// </summary>
    private void ZeroLocked(string reason = "cleared")
    {
        if (_plain != null) Array.Clear(_plain, 0, _plain.Length);
        _plain = null; _rowId = null; _vin = null;
        _lastClearReason = reason;
    }
}
