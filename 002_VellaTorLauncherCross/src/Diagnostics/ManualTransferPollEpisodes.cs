using System.Collections.Generic;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// A refusal is reported by the publication owner: more than one diagnosed adapter can
/// observe the same operation, so a polling coordinator must not capture a second event.
/// A persisting key means an unhealthy episode, not repeated product analytics.
/// </summary>
internal sealed class ManualTransferPollEpisodes
{
    private readonly object _gate = new();
    /// <summary>
    /// Source is part of the key, so the same fingerprint and scope from two sources are captured
    /// separately.
    /// </summary>
    private readonly HashSet<(ManualTransferPollSource Source, string Fingerprint, string Scope)> _reported = new();
    private readonly Dictionary<ManualTransferPollSource, (int Count, long FirstMilliseconds)> _sessionMismatches = new();
    private TransferOperationContext? _owner;
    internal const int SessionMismatchEscalation = 3;

    internal static readonly TimeSpan SessionMismatchMinSpan = TimeSpan.FromSeconds(20);

    // Duration is measured against the process tick clock so the clock is injectable for
    // deterministic tests; absolute wall time must never enter a diagnostic contract.
    internal Func<long> Clock
    {
        get;
        set;
    } = static () => Environment.TickCount64;

    internal void CaptureOnce(
        TransferOperationContext context,
        ManualTransferPollSource source,
        ManualTransferPollRefusal refusal,
        Action capture)
    {
        lock (_gate)
        {
            // A context that does not match the owner wipes every reported key and mismatch
            // counter before the checks below.
            AdoptOwner(context);
            // Any other refusal ends this source's session_changed streak, so escalation counts
            // only uninterrupted session_changed refusals.
            if (refusal.Code != "manual_e2e_session_changed")
                _sessionMismatches.Remove(source);
            var key = (source, refusal.Fingerprint, refusal.Scope);
            if (_reported.Contains(key))
                return;
            capture();
            _reported.Add(key);
        }
    }

    internal void Healthy(TransferOperationContext context, ManualTransferPollSource source)
    {
        lock (_gate)
        {
            // Healthy from a non-owner context is ignored and, unlike the capture paths, never
            // adopts it.
            if (_owner is { } owner && owner.Matches(context))
            {
                _reported.RemoveWhere(key => key.Source == source);
                _sessionMismatches.Remove(source);
            }
        }
    }

    /// <summary>
    /// Counts a session_changed refusal that defeated the same source's recovery attempt;
    /// must be called only while the context is still structurally current. Returns true once
    /// at least <see cref="SessionMismatchEscalation"/> refusals have been counted over at least
    /// <see cref="SessionMismatchMinSpan"/>, i.e. when falling back to the submission baseline
    /// is the only way to keep reporting progress.
    /// </summary>
    internal bool SessionMismatchPersists(TransferOperationContext context, ManualTransferPollSource source)
    {
        lock (_gate)
        {
            AdoptOwner(context);
            var now = Clock();
            // The first count stamps the start time. Example: refusals at 0, 5 and 10 s give count
            // 3 but a 10 s span, so false; one at 21 s returns true, as does every later one until
            // reset.
            var state = _sessionMismatches.TryGetValue(source, out var existing) ? existing : (Count: 0, FirstMilliseconds: now);
            state = (state.Count + 1, state.FirstMilliseconds);
            _sessionMismatches[source] = state;
            // Fail closed: re-baselining reports a new unit/byte regression front, so it
            // requires an actual elapsed span, not only three fast refusals in a row.
            return state.Count >= SessionMismatchEscalation
                && now - state.FirstMilliseconds >= (long)SessionMismatchMinSpan.TotalMilliseconds;
        }
    }

    // Structural currency decides recovery before the shared counter advances: a stale
    // context can never escalate, and no current session blocks recovery forever.
    internal static bool EscalatesWhenCurrent(ManualTransferPollEpisodes episodes, bool contextCurrent, TransferOperationContext context, ManualTransferPollSource source)
        => contextCurrent && episodes.SessionMismatchPersists(context, source);

    private void AdoptOwner(TransferOperationContext context)
    {
        if (_owner is { } owner && owner.Matches(context))
            return;
        _owner = context;
        _reported.Clear();
        _sessionMismatches.Clear();
    }

    // Visible faults suppressed by Error are same-context Notices; a visible Error keeps the
    // one-capture escalation without muting an older Error that owns the beacon.
    internal bool IsOpen(TransferOperationContext? context, string fingerprint)
    {
        lock (_gate)
        {
            // Matches the fingerprint under any source and scope; a null or non-owner context is
            // never open and is not adopted.
            return context is { } current
                && _owner is { } owner
                && owner.Matches(current)
                && _reported.Any(key => string.Equals(key.Fingerprint, fingerprint, StringComparison.Ordinal));
        }
    }
}
