using System;
using System.Collections.Generic;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// How long a folder has waited, this session, for a key-holder to wrap this device's folder
/// key — and whether that has crossed the bound that turns a quiet retry loop into a
/// reported incident.
///
/// <para>
/// This watch measures <em>polled</em> time: one jitter-bounded credit per poll that reported a
/// key-delivery cause. Polls that report another cause are counted separately as paused polls
/// and credit nothing; a pass the engine verified idle clears the folder.
/// </para>
///
/// <para>
/// It counts time the device was <em>connected and asking</em> — a laptop closed for a weekend
/// must not page anyone.
/// </para>
///
/// <para>
/// Every report is one-shot per folder per session: once the bound is crossed the folder is
/// reported once and stays silent until it clears or the session resets.
/// </para>
///
/// <para>
/// Concurrency: every method takes the internal gate. The critical sections are small
/// dictionary operations and do not span awaits.
/// </para>
/// </summary>
internal sealed class FolderKeyOfferWatch
{
    /// <summary>Keyholder reachability bound: the polled wait after which a folder is
    /// reported.</summary>
    public static readonly TimeSpan DefaultThreshold = TimeSpan.FromMinutes(30);

    /// <summary>Jitter tolerance: one wait spanning a missed pass or a clock step must not credit
    /// itself as a long polling span.</summary>
    internal static readonly TimeSpan MaxCreditPerPoll = TimeSpan.FromMinutes(5);

    /// <summary>Telemetry category of the never-offered report.</summary>
    public const string TelemetryCategory = "folder-key-grant";

    /// <summary>Fingerprint exactly as filed manually — preserved, never
    /// <see langword="nameof"/>'d: issues and dashboards key on the exact string.</summary>
    public const string TelemetryFingerprint = "folder-key-never-offered";

    private readonly TimeSpan _threshold;
    private readonly Action<string, string, string[]> _capture;
    private readonly object _gate = new();
    /// <summary>
    /// Entry is a class, so changes made through the looked-up reference need no write-back.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Production wiring: the default threshold and the telemetry notice sink.
    /// </summary>
    public FolderKeyOfferWatch()
        : this(DefaultThreshold, Telemetry.CaptureNotice) { }

    /// <summary>Test seam: observable threshold and capture sink.</summary>
    internal FolderKeyOfferWatch(TimeSpan threshold, Action<string, string, string[]> capture)
    {
        _threshold = threshold;
        _capture = capture;
    }

    /// <summary>
    /// One worker-pass observation for one folder whose envelope pull answered 204.
    /// <paramref name="lastStatus"/> is the sync runtime's snapshot for this pass boundary.
    /// A verified idle pass clears the folder. A pass that does not report a key-delivery
    /// cause neither creates an entry nor credits wait; it only counts as a paused poll.
    /// </summary>
    public Observation ObserveNoEnvelope(string folderId, DateTimeOffset nowUtc, SyncStatusReport? lastStatus)
    {
        string? report = null;
        Observation outcome;

        // The report is built under the lock but captured after the lock is released, so the sink
        // never runs while holding the gate.
        lock (_gate)
        {
            // Any pass the engine verified clean clears the folder.
            if (IsVerifiedIdle(lastStatus))
            {
                // Removing a reported entry re-arms it. A later key-blocked pass starts a new wait
                // and may report again.
                _entries.Remove(folderId);
                return Observation.None;
            }

            var keyBlocked = SyncStatusIssueProjection.ReportsFolderKeyBlocked(lastStatus);
            if (!_entries.TryGetValue(folderId, out var entry))
            {
                if (!keyBlocked)
                    return Observation.None;
                // The first poll credits no wait; ObservedWait starts at zero.
                _entries[folderId] = new Entry
                {
                    FirstNoEnvelopeUtc = nowUtc,
                    LastPollUtc = nowUtc,
                    Polls = 1,
                };
                return Observation.FirstNoEnvelope;
            }

            // Counts every poll, paused ones included, and that total is what the report prints.
            entry.Polls++;
            var gap = nowUtc - entry.LastPollUtc;
            // Updated on paused polls too, so time spent under another cause is never credited to
            // the next key-blocked poll.
            entry.LastPollUtc = nowUtc;

            // A pass reporting another cause is counted but earns no wall-clock credit.
            if (!keyBlocked)
            {
                entry.PausedPolls++;
                return Observation.None;
            }

            // A zero or negative gap, such as after the clock steps back, credits nothing. Worked
            // numbers with the defaults: polls every 2 min reach 30 min of credit 15 polls after
            // the first. Polls every 10 min credit 5 min each and need 6, about an hour of wall
            // clock.
            if (gap > TimeSpan.Zero)
                entry.ObservedWait += gap < MaxCreditPerPoll ? gap : MaxCreditPerPoll;

            // A reported entry keeps accumulating wait for diagnostics but never reports again.
            if (entry.Reported || entry.ObservedWait < _threshold)
                return Observation.None;

            entry.Reported = true;
            outcome = Observation.NeverOfferedReported;
            // One line per (session, folder), then silence, with the wait length and poll
            // counts on the same line.
            report = "Folder key never offered for folder " + folderId
                     + " after " + (int)entry.ObservedWait.TotalMinutes + " min "
                     + "of polling (" + (int)(nowUtc - entry.FirstNoEnvelopeUtc).TotalMinutes
                     + " min wall clock): all " + entry.Polls + " envelope polls returned 204 ("
                     + entry.PausedPolls + " while another cause was reported). "
                     + "No key holder has wrapped the folder key for this device, so nothing in this folder can be decrypted here. "
                     + "Either no key holder is running, or the relay's /me/folder-key/pending-grants "
                     + "is not listing this device to one.";
        }

        // Only the reporting path reaches here, and that path always sets report.
        _capture(report!, TelemetryCategory, new[] { TelemetryFingerprint });
        return outcome;
    }

    /// <summary>
    /// Positive success evidence: an idle, cause-free, verified status.
    /// </summary>
    private static bool IsVerifiedIdle(SyncStatusReport? status) =>
        status is { Phase: SyncPhase.Idle, Cause: SyncCause.None, Verified: true };

    /// <summary>
    /// A folder resolved — did the folder have a wait worth logging? Returns whether the removed
    /// entry had crossed the threshold (the caller logs the recovery then, and stays silent for
    /// an ordinary first successful pass).
    /// </summary>
    public bool Clear(string folderId)
    {
        lock (_gate)
        {
            // With a positive threshold, the wait can only cross it on a pass that also reports.
            // True here therefore means a report went out for this entry.
            return _entries.Remove(folderId, out var entry) && entry.ObservedWait >= _threshold;
        }
    }

    /// <summary>Session boundary (logout): the throttle is fresh for each identity.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            // A fresh session forgets all waits and reports, so each folder can be reported again.
            _entries.Clear();
        }
    }

    /// <summary>
    /// One-line read-only status for a folder, for the file log.
    /// </summary>
    public string DescribeForDiagnostics(string folderId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(folderId, out var entry))
                return "not-polled";
            var state = entry.ObservedWait >= _threshold ? "never-offered" : "waiting";
            return state + " after " + (int)entry.ObservedWait.TotalMinutes + " min polled"
                   + " (" + entry.Polls + " polls, " + entry.PausedPolls + " paused,"
                   + " reported=" + (entry.Reported ? "yes" : "no") + ")";
        }
    }

    /// <summary>
    /// Whether the bound has already been crossed for this folder this session.
    /// </summary>
    public bool IsNeverOffered(string folderId)
    {
        lock (_gate)
        {
            return _entries.TryGetValue(folderId, out var entry) && entry.ObservedWait >= _threshold;
        }
    }

    private sealed class Entry
    {
        public DateTimeOffset FirstNoEnvelopeUtc;
        public DateTimeOffset LastPollUtc;
        public TimeSpan ObservedWait;
        public int Polls;
        public int PausedPolls;
        public bool Reported;
    }

    /// <summary>
    /// FirstNoEnvelope is returned only when an entry is created, and NeverOfferedReported at most
    /// once per entry.
    /// </summary>
    public enum Observation
    {
        None = 0,
        FirstNoEnvelope = 1,
        NeverOfferedReported = 2,
    }
}
