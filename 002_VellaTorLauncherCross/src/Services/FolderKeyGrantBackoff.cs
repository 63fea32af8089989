using System;
using System.Collections.Generic;
using System.Linq;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Per-pending-grant throttle for folder-key wrapping, so a completion channel that redelivers
/// the same pending grant on every poll cannot make this worker wrap — and upload — the folder
/// key version on every poll.
///
/// <para>
/// The signed folder-completion pull answers from the relay's own database, which can re-report
/// a delivered-unaccepted grant on every poll even though nothing new arrived. Without this
/// bound each such poll would produce one freshly wrapped and uploaded key version.
/// </para>
///
/// <para>Time is injected so the bound is testable without a clock.</para>
/// </summary>
internal sealed class FolderKeyGrantBackoff
{
    private readonly TimeSpan _window;
    private readonly TimeSpan _initialFloor;
    /// <summary>
    /// Both dictionaries share keys; an entry is added to and removed from both together.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastDeliveredAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _redeliveryCount = new(StringComparer.Ordinal);

    /// <param name="window">
    /// Retry cadence after repeated unaccepted deliveries.
    /// </param>
    /// <param name="initialFloor">
    /// Wait before the first retry of a delivered grant; capped at <paramref name="window"/>.
    /// </param>
    public FolderKeyGrantBackoff(TimeSpan? window = null, TimeSpan? initialFloor = null)
    {
        _window = window ?? TimeSpan.FromHours(6);
        _initialFloor = initialFloor ?? TimeSpan.FromMinutes(2);
        // An initial floor longer than the window is cut to the window, so the first retry never
        // waits longer than later ones.
        if (_initialFloor > _window)
            _initialFloor = _window;
    }

    /// <summary>
    /// Whether this pending grant may be wrapped now. Identity carries the public key, not only
    /// its version: an in-place replacement of version N must not be able to wrap an old key for
    /// the new grant.
    /// The first delivery starts immediately. A previously delivered, still-pending grant may
    /// retry after the initial floor; repeated deliveries then wait a full window.
    /// <paramref name="redeliverNow"/> puts a grant back onto the initial floor regardless of
    /// how often it was delivered.
    /// </summary>
    public bool ShouldDeliver(string folderId, string deviceId, int keyVersion, string publicKey, DateTimeOffset now, bool redeliverNow = false)
    {
        var key = Key(folderId, deviceId, keyVersion, publicKey);
        // No record means this is the first delivery for this exact key, or RetainListed or Prune
        // dropped the record, so it goes out at once.
        if (!_lastDeliveredAt.TryGetValue(key, out var at))
            return true;
        // Counts are written alongside timestamps; a missing count is read as one delivery.
        var deliveries = _redeliveryCount.TryGetValue(key, out var count) ? count : 1;
        // Worked numbers with the defaults: a grant delivered at t and still pending may retry at
        // t + 2 min. After that second delivery it waits until t + 2 min + 6 h. A time earlier
        // than the recorded one never passes.
        return now - at >= (redeliverNow ? _initialFloor : FloorAfter(deliveries));
    }

    /// <summary>
    /// Drops entries for grants the relay no longer reports as pending — a grant this worker
    /// just wrapped in the same tick has, by definition, left that listing, and is
    /// intentionally removed from this cache as well.
    /// </summary>
    public void RetainListed(IEnumerable<(string FolderId, string DeviceId, int KeyVersion, string PublicKey)> listed)
    {
        var keep = new HashSet<string>(
            listed.Select(g => Key(g.FolderId, g.DeviceId, g.KeyVersion, g.PublicKey)),
            StringComparer.Ordinal);
        // ToList copies the keys first, because removing entries while enumerating the dictionary
        // would throw.
        foreach (var stale in _lastDeliveredAt.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            _lastDeliveredAt.Remove(stale);
            _redeliveryCount.Remove(stale);
        }
    }

    private TimeSpan FloorAfter(int deliveries) =>
        // Some relays answer a grant listing from a read path that can briefly trail the write
        // path's own acknowledgement, even when the issuer wrapped immediately. One deliberately
        // early retry recovers then; a second same-grant collision shows the relay is not
        // converging quickly and stops producing noise.
        deliveries > 1 ? _window : _initialFloor;

    /// <summary>
    /// Records a wrap upload. Also bounds the cache: entries older than two windows are
    /// unreachable by <see cref="ShouldDeliver"/> (the grant would have been re-deliverable for
    /// a full window already) and only exist when <see cref="RetainListed"/> was not called —
    /// which is exactly the case that must not leak.
    /// </summary>
    public int MarkDelivered(string folderId, string deviceId, int keyVersion, string publicKey, DateTimeOffset now)
    {
        var key = Key(folderId, deviceId, keyVersion, publicKey);
        _lastDeliveredAt[key] = now;
        var deliveries = _redeliveryCount.TryGetValue(key, out var count) ? count + 1 : 1;
        _redeliveryCount[key] = deliveries;
        // Pruning runs only past 2048 entries and removes only entries older than two windows, so
        // the cache can stay above that size while every entry is recent.
        if (_lastDeliveredAt.Count > 2048)
            Prune(now);
        return deliveries;
    }

    private void Prune(DateTimeOffset now)
    {
        // With the default window, anything delivered more than 12 hours ago is dropped.
        var cutoff = now - _window - _window;
        // ToArray snapshots the entries so removal inside the loop is allowed.
        foreach (var (k, at) in _lastDeliveredAt.ToArray())
        {
            if (at < cutoff)
            {
                _lastDeliveredAt.Remove(k);
                _redeliveryCount.Remove(k);
            }
        }
    }

    // \x1F cannot occur in the hex folder id, a relay-generated device id, a decimal version, or
    // the base64 public key, so it separates the fields without ambiguity.
    private static string Key(string folderId, string deviceId, int keyVersion, string publicKey) =>
        $"{folderId}\x1f{deviceId}\x1f{keyVersion}\x1f{publicKey}";
}
