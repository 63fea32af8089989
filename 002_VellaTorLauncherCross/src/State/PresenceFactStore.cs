using System;
using System.Collections.Generic;
using VellaTor.Core.Devices;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// A device heartbeat, converted to the local clock, paired with the local
/// time at which it was learned.
/// </summary>
internal readonly record struct PresenceFact(
    DateTimeOffset HeartbeatUtc,
    DateTimeOffset LearnedUtc);

/// <summary>
/// Per-device presence facts plus the observed server clock offset. A new
/// offset is adopted at once when it lies within <see cref="OffsetStep"/> of
/// the current one; a larger jump is adopted only when a second sample agrees
/// with it. An older observation never replaces a newer one, and a heartbeat
/// within the future tolerance is not moved backwards.
/// </summary>
internal sealed class PresenceFactStore
{
    internal static readonly TimeSpan OffsetStep = TimeSpan.FromSeconds(5);

    private readonly Dictionary<string, PresenceFact> _facts =
        new(StringComparer.OrdinalIgnoreCase);
    private bool _hasOffset;
    private TimeSpan? _pendingOffset;

    public TimeSpan ServerClockOffset { get; private set; }

    public IReadOnlyDictionary<string, PresenceFact> Facts => _facts;

    public void ObserveServerClock(TimeSpan? offset)
    {
        if (offset is not { } value)
            return;

        // The first sample is always taken. With a current offset of 0s, a 30s sample only becomes
        // pending; a following 33s sample agrees with it and is adopted.
        var accept = !_hasOffset ||
            (value - ServerClockOffset).Duration() <= OffsetStep ||
            (_pendingOffset is { } pending && (value - pending).Duration() <= OffsetStep);

        if (!accept)
        {
            // A new outlier replaces the pending one, so two unrelated jumps never confirm each
            // other.
            _pendingOffset = value;
            return;
        }

        ServerClockOffset = value;
        _hasOffset = true;
        _pendingOffset = null;
    }

    public void Observe(string id, DateTimeOffset serverHeartbeatUtc, DateTimeOffset learnedUtc)
    {
        var heartbeat = DevicePresencePolicy.ToLocalClock(serverHeartbeatUtc, ServerClockOffset);
        if (_facts.TryGetValue(id, out var existing))
        {
            // A late report of an older observation is ignored.
            if (learnedUtc < existing.LearnedUtc)
                return;

            // A heartbeat that sits no further ahead of its learned time than the tolerance is
            // never moved backwards. One beyond the tolerance may be replaced by an earlier value.
            if (existing.HeartbeatUtc - existing.LearnedUtc <= DevicePresencePolicy.FutureTolerance &&
                existing.HeartbeatUtc > heartbeat)
                heartbeat = existing.HeartbeatUtc;
        }

        _facts[id] = new PresenceFact(heartbeat, learnedUtc);
    }

    public PresenceFact Get(string id) => _facts.GetValueOrDefault(id);

    public bool Remove(string id) => _facts.Remove(id);

    public void Clear()
    {
        _facts.Clear();
        // After clearing, the next offset sample is accepted without confirmation.
        ServerClockOffset = TimeSpan.Zero;
        _hasOffset = false;
        _pendingOffset = null;
    }

    public DevicePresence Resolve(string id, DateTimeOffset nowUtc)
    {
        // An unknown id yields a default fact whose times are both DateTimeOffset.MinValue.
        var fact = Get(id);
        return DevicePresencePolicy.Resolve(fact.HeartbeatUtc, fact.LearnedUtc, nowUtc);
    }
}
