using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Reports the explanation for a hold without claiming mechanisms that did not stop pulls.
/// </summary>
internal static class UploadsHeldStatus
{
    /// <summary>
    /// The hold cause is only offered when coordination holds and at least one upload is queued. A
    /// zero or negative queue returns the cause unchanged, and SelectPrimary decides which of the
    /// two is reported.
    /// </summary>
    internal static SyncCause Apply(SyncCause cause, bool coordinationHeld, int queuedUploads) =>
        coordinationHeld && queuedUploads > 0
            ? SyncCausePriority.SelectPrimary(cause, SyncCause.AwaitingPriorityPeerChanges)
            : cause;
}

/// <summary>
/// Keeps the awaiting-priority-peer-change hold honest across stale status
/// writers and coordination release. A sender can reach the hold while the
/// agent is already writing a NEWER report (e.g. the file is reclassified as
/// retired and the status becomes no_subscribers); writing a stale snapshot's
/// explanation over it leaves the UI unable to explain the hold. Held reports
/// record the cause that applies once coordination is released; reports emitted
/// while the hold is genuinely active re-affirm it, a newer report releases it,
/// and coordination becoming unheld by any path releases it too — which also
/// makes the apparent-deadlock log accurate at the moment it is emitted.
/// </summary>
internal sealed class UploadsHeldStatusRelease
{
    private readonly Action<string> _write;
    private readonly Func<bool> _coordinationHeld;
    private readonly Func<long> _nextSequence;
    /// <summary>
    /// Guards every mutable field below. Each entry point takes it, so sequence allocation and the
    /// write happen as one step.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Set only by Write when its report carries AwaitingPriorityPeerChanges. The liveness
    /// heartbeat refreshes it, other settling writes clear it, and OnCoordinationReleased consumes
    /// it.
    /// </summary>
    private SyncStatusReport? _held;
    private SyncStatusReport? _lastReport;
    private DateTimeOffset _lastWrittenAtUtc;
    private SyncCause _causeWithoutHold;
    private bool _folderKeyBlocked;
    private bool _deviceWithoutE2eHeld;
    // Shared with the heartbeat emitters: an active-upload heartbeat must carry
    // a sequence above this value or its status report loses monotonic replay
    // plus the read-merge tie-break against a concurrent newer transition.
    private long _lastWrittenSequence;
    /// <summary>
    /// Set by Park and cleared by Write and by the upload and download heartbeats. Only the
    /// liveness heartbeat checks it.
    /// </summary>
    private bool _parked;

    internal UploadsHeldStatusRelease(
        Action<string> write,
        Func<bool> coordinationHeld,
        Func<long> nextSequence)
    {
        _write = write;
        _coordinationHeld = coordinationHeld;
        _nextSequence = nextSequence;
    }

    /// <summary>
    /// Disables every heartbeat emitter before an intentional, observed idle
    /// or pause write (Dispose / pause-with-empty-queue). A heartbeat writes
    /// status @ now() outside any runner; a pause landing between its check
    /// and its write would stamp now() with status still "syncpending" and
    /// teach the UI this device is healthy for its whole pause — the
    /// post-cancel::recover misdiagnosis. Sticky: the agent instance
    /// is disposed right after, and a resume builds a new one.
    /// </summary>
    internal void Park()
    {
        lock (_gate)
        {
            _parked = true;
        }
    }

    /// <summary>True once Park() has run: this instance is being torn down.</summary>
    internal bool Parked
    {
        get { lock (_gate) return _parked; }
    }

    internal void Write(SyncStatusReport report, SyncCause causeWithoutHold, bool folderKeyBlocked, bool deviceWithoutE2eHeld = false)
    {
        lock (_gate)
        {
            // A report that is not above the high-water mark would lose replay and the tie-break
            // to what was already written. It takes a fresh sequence, and its issues are restamped
            // to match. For example, with 41 last written, an incoming 40 is renumbered from
            // _nextSequence.
            if (report.ReportSequence <= _lastWrittenSequence)
            {
                long sequence = _nextSequence();
                report = report with
                {
                    ReportSequence = sequence,
                    Issues = report.Issues?.Select(issue => issue with { ReportSequence = sequence }).ToArray(),
                };
            }

            // Max keeps the high-water mark from ever moving down.
            _lastWrittenSequence = Math.Max(_lastWrittenSequence, report.ReportSequence);
            _write(report.ToLogLine());
            _lastReport = report;
            _lastWrittenAtUtc = DateTimeOffset.UtcNow;
            // This write settles the row; any heartbeat overlap is obsolete.
            _parked = false;
            // Any report without the hold cause clears the recorded hold, so a newer report
            // releases it without a release write.
            _held = report.Cause == SyncCause.AwaitingPriorityPeerChanges ? report : null;
            _causeWithoutHold = causeWithoutHold;
            _folderKeyBlocked = folderKeyBlocked;
            _deviceWithoutE2eHeld = deviceWithoutE2eHeld;
        }

        // Runs after the lock is left. If coordination is already unheld, a hold just recorded is
        // released at once.
        OnCoordinationReleased();
    }

    private static SyncCause WithDowngradeHold(SyncCause cause) =>
        E2ePolicyState.ReportsDowngradeHold
            ? SyncCausePriority.SelectPrimary(cause, SyncCause.ReceiveOnlyE2eRequired)
            : cause;

    /// <summary>
    /// The device-without-E2E hold is reported while it is genuinely applied
    /// OR while such files are still parked from when it was: the backlog
    /// keeps the "no working key for the files we have" explanation visible
    /// after the offer leaves, and the decrypt-held overlay labels the
    /// parked rows. The undecryptable files themselves reach a key
    /// only when one is delivered.
    /// </summary>
    private bool DeviceWithoutE2eHeld =>
        (_deviceWithoutE2eHeld && E2ePolicyState.DeviceWithoutE2eHoldActive)
        || E2ePolicyState.HasDeviceWithoutE2eHeldUploads;

    private SyncCause WithE2eHolds(SyncCause cause)
    {
        // The downgrade hold is applied first, then the device-without-E2E hold competes with the
        // result.
        cause = WithDowngradeHold(cause);
        if (!DeviceWithoutE2eHeld) return cause;
        // Below key_publication_pending, above the countdown and other
        // state-invariant causes — see SyncCausePriority.
        return SyncCausePriority.SelectPrimary(cause, SyncCause.DeviceWithoutE2eKeyPending);
    }

    /// <summary>
    /// Refreshes an already-effective upload hold during a long quiet queue
    /// drain. This path touches neither generation nor peer publication and
    /// does nothing while the runner coordinates those facts elsewhere.
    /// </summary>
    internal bool TryEmitActiveUploadHeartbeat(
        int queuedUploads,
        DateTimeOffset nowUtc,
        TimeSpan minimumInterval)
    {
        lock (_gate)
        {
            // With no queue, no earlier report to build on, or coordination still held, nothing is
            // written.
            if (queuedUploads <= 0 ||
                _lastReport is not { } baseline ||
                _coordinationHeld())
            {
                return false;
            }

            // Only an ordinary SyncPending report is throttled. A NoPeersFound or hold report, or
            // any other phase, is replaced at once.
            if (baseline.Phase == SyncPhase.SyncPending
                && baseline.Cause is not SyncCause.NoPeersFound and not SyncCause.AwaitingPriorityPeerChanges
                && nowUtc - _lastWrittenAtUtc < minimumInterval)
            {
                return false;
            }

            WriteActiveUploadLocked(baseline, queuedUploads, nowUtc);
            return true;
        }
    }

    private void WriteActiveUploadLocked(
        SyncStatusReport baseline,
        int queuedUploads,
        DateTimeOffset nowUtc)
    {
        // The two coordination causes are dropped because this report states that uploads are
        // proceeding. Any remaining cause still passes through the E2E holds.
        SyncCause cause = WithE2eHolds(
            _causeWithoutHold is SyncCause.NoPeersFound or SyncCause.AwaitingPriorityPeerChanges
                ? SyncCause.None
                : _causeWithoutHold);

        // Issues are cleared before Normalize and projected afterwards, so they describe the
        // normalized report and carry its sequence and generation.
        SyncStatusReport report = SyncStatusInvariant.Normalize(baseline with
        {
            ReportedAtUtc = nowUtc,
            Cause = cause,
            Phase = SyncPhase.SyncPending,
            QueuedUploads = queuedUploads,
            NoSubscriberHoldHours = 0,
            Verified = false,
            ReportSequence = _nextSequence(),
            Issues = null,
            IssuesComplete = false,
        });

        report = report with
        {
            Issues = SyncStatusIssueProjection.FromReport(
                report,
                agentInstanceId: report.AgentInstanceId,
                reportSequence: report.ReportSequence,
                assignmentGeneration: report.AssignmentGeneration,
                observedAtUtc: nowUtc,
                folderKeyBlocked: _folderKeyBlocked,
                deviceVersionHeld: false,
                reportsDowngradeHold: E2ePolicyState.ReportsDowngradeHold,
                forceStaleHold: false,
                deviceWithoutE2eHeld: DeviceWithoutE2eHeld),
            IssuesComplete = true,
        };

        _lastWrittenSequence = Math.Max(_lastWrittenSequence, report.ReportSequence);
        _write(report.ToLogLine());
        _lastReport = report;
        _lastWrittenAtUtc = nowUtc;
        // Settled — any heartbeat sitting between its parked check and writing
        // (its instance is being disposed) is returning junk to be discarded.
        _parked = false;
        _held = null; // eligible again the moment it stops resulting in pulls
    }

    /// <summary>
    /// A full-folder pull lane has a positive measured byte or file delta. It
    /// never makes a zero-progress lane alive; queued upload lanes remain
    /// represented by their observed upload transitions.
    /// </summary>
    internal bool TryEmitLivenessHeartbeat(
        string folderId,
        string agentInstanceId,
        long assignmentGeneration,
        int queuedUploads,
        bool uploading,
        bool pulling,
        bool scanning,
        DateTimeOffset nowUtc,
        TimeSpan staleAfter)
    {
        lock (_gate)
        {
            // After Park no liveness report is written, so a pause cannot be overwritten with a
            // fresh timestamp.
            if (_parked)
            {
                return false;
            }

            if (_lastReport is not { } baseline)
            {
                // With no earlier report, only scanning or uploading creates the first row;
                // pulling alone never does.
                if (!scanning && !uploading)
                {
                    return false;
                }

                WriteFirstLocked(
                    folderId,
                    agentInstanceId,
                    assignmentGeneration,
                    queuedUploads,
                    uploading,
                    nowUtc);
                return true;
            }

            // Liveness only refreshes a report older than staleAfter; fresher rows are left alone.
            if (nowUtc - _lastWrittenAtUtc < staleAfter)
            {
                return false;
            }

            // Queued uploads remain a real upload lane. Use the dedicated upload
            // heartbeat so an observed quiet lane can still carry its one-hour
            // absence countdown without turning a pull-only lane into an upload.
            if (uploading && (baseline.Phase != SyncPhase.Downloading || !pulling) &&
                !_coordinationHeld())
            {
                WriteActiveUploadLocked(baseline, queuedUploads, nowUtc);
                return true;
            }

            // A plan-only pull phase has no removing/downloading row.
            if (baseline.Phase == SyncPhase.Downloading && !pulling)
            {
                return false;
            }

            // This heartbeat comes from the periodic scan loop, which also runs
            // while the lane is uploading after its queue has drained (the
            // zero-queue + staleness gate matches the SyncPending heartbeat's).
            // Without the gate its pending copy clobbers the just-settled
            // uploaded report and the manifest echo-tag grace's short earlier
            // write wins the tie-break as weakly_confirmed_before.
            if (baseline.Phase == SyncPhase.SyncPending && queuedUploads <= 0)
            {
                return false;
            }

            // Same content as the baseline, only re-timed. Issues take the new sequence so they
            // stay tied to this report.
            long sequence = _nextSequence();
            SyncStatusReport report = baseline with
            {
                ReportedAtUtc = nowUtc,
                ReportSequence = sequence,
                Issues = baseline.Issues?.Select(issue => issue with { ReportSequence = sequence }).ToArray(),
            };
            _lastWrittenSequence = Math.Max(_lastWrittenSequence, report.ReportSequence);

            _write(report.ToLogLine());
            _lastReport = report;
            _lastWrittenAtUtc = nowUtc;
            // A recorded hold follows the refreshed copy, so the later release is built from the
            // newest report.
            if (_held is not null)
            {
                _held = report;
            }

            return true;
        }
    }

    private void WriteFirstLocked(
        string folderId,
        string agentInstanceId,
        long assignmentGeneration,
        int queuedUploads,
        bool uploading,
        DateTimeOffset nowUtc)
    {
        // Phase is SyncPending when uploading, otherwise Scanning, and a negative queue count is
        // clamped to zero. No Write has run yet, so no hold is recorded and the key-blocked flag
        // is reported false.
        SyncStatusReport initial = SyncStatusInvariant.Normalize(new SyncStatusReport
        {
            FolderId = folderId,
            AgentInstanceId = agentInstanceId,
            AssignmentGeneration = assignmentGeneration,
            ReportedAtUtc = nowUtc,
            Cause = WithE2eHolds(SyncCause.None),
            Phase = uploading ? SyncPhase.SyncPending : SyncPhase.Scanning,
            QueuedUploads = Math.Max(0, queuedUploads),
            Verified = false,
            ReportSequence = _nextSequence(),
        });
        initial = initial with
        {
            Issues = SyncStatusIssueProjection.FromReport(
                initial,
                agentInstanceId: initial.AgentInstanceId,
                reportSequence: initial.ReportSequence,
                assignmentGeneration: initial.AssignmentGeneration,
                observedAtUtc: nowUtc,
                folderKeyBlocked: false,
                deviceVersionHeld: false,
                reportsDowngradeHold: E2ePolicyState.ReportsDowngradeHold,
                forceStaleHold: false,
                deviceWithoutE2eHeld: DeviceWithoutE2eHeld),
            IssuesComplete = true,
        };
        _lastWrittenSequence = Math.Max(_lastWrittenSequence, initial.ReportSequence);

        _write(initial.ToLogLine());
        _lastReport = initial;
        _lastWrittenAtUtc = nowUtc;
    }

    /// <summary>
    /// Check-and-write under the shared gate — the same shape as the heartbeat
    /// methods. An unsynchronized write here raced a heartbeat through a window
    /// covering the sequence allocation: the heartbeat's burn made this
    /// report's own sequence lose to ITS report, and the lower one (counters
    /// but no issue cause) won the merge as the folder's current state — the
    /// blank empty-queue snapshot.
    /// </summary>
    internal bool TryEmitActiveDownloadHeartbeat(
        string folderId,
        string agentInstanceId,
        long assignmentGeneration,
        int filesTotal,
        int filesDone,
        long bytesTotal,
        long bytesDone,
        int queuedUploads,
        int peerExcludedItems,
        DateTimeOffset nowUtc,
        TimeSpan minimumInterval)
    {
        lock (_gate)
        {
            // Without a positive total, or with a negative done count, there is no progress to
            // report.
            if (filesTotal <= 0 || filesDone < 0)
            {
                return false;
            }

            SyncStatusReport? baseline = _lastReport;
            // Throttled only while already Downloading; a switch from another phase is written
            // immediately.
            if (baseline is not null &&
                baseline.Phase == SyncPhase.Downloading &&
                nowUtc - _lastWrittenAtUtc < minimumInterval)
            {
                return false;
            }

            // With no earlier report the row is built from the arguments; peerExcludedItems is
            // only taken in that case.
            SyncStatusReport source = baseline ?? new SyncStatusReport
            {
                FolderId = folderId,
                AgentInstanceId = agentInstanceId,
                AssignmentGeneration = assignmentGeneration,
                PeerExcludedItems = peerExcludedItems,
            };
            SyncCause cause = WithE2eHolds(baseline is null
                ? SyncCause.None
                : _causeWithoutHold is SyncCause.NoPeersFound or SyncCause.AwaitingPriorityPeerChanges
                    ? SyncCause.None
                    : _causeWithoutHold);

            SyncStatusReport report = SyncStatusInvariant.Normalize(source with
            {
                ReportedAtUtc = nowUtc,
                Cause = cause,
                Phase = SyncPhase.Downloading,
                FilesTotal = Math.Max(filesDone, filesTotal),
                FilesDone = filesDone,
                BytesTotal = Math.Max(bytesDone, bytesTotal),
                BytesDone = bytesDone,
                QueuedUploads = Math.Max(0, queuedUploads),
                ManifestRestaging = false,
                Verified = false,
                ReportSequence = _nextSequence(),
                Issues = null,
                IssuesComplete = false,
            });
            report = report with
            {
                Issues = SyncStatusIssueProjection.FromReport(
                    report,
                    agentInstanceId: report.AgentInstanceId,
                    reportSequence: report.ReportSequence,
                    assignmentGeneration: report.AssignmentGeneration,
                    observedAtUtc: nowUtc,
                    folderKeyBlocked: _folderKeyBlocked,
                    deviceVersionHeld: false,
                    reportsDowngradeHold: E2ePolicyState.ReportsDowngradeHold,
                    forceStaleHold: false,
                    deviceWithoutE2eHeld: DeviceWithoutE2eHeld),
                IssuesComplete = true,
            };
            _lastWrittenSequence = Math.Max(_lastWrittenSequence, report.ReportSequence);

            _write(report.ToLogLine());
            _lastReport = report;
            _lastWrittenAtUtc = nowUtc;
            // A download row settles the state: park is lifted and any recorded hold is dropped
            // without a release write.
            _parked = false;
            _held = null;
            return true;
        }
    }

    /// <summary>
    /// Writes the release report iff the hold was recorded and coordination is
    /// no longer what is holding. Idempotent: the recorded report is consumed,
    /// so callers may probe on every tick and status boundary. Returns whether
    /// a release report was written.
    /// </summary>
    internal bool OnCoordinationReleased()
    {
        lock (_gate)
        {
            // With nothing recorded, or coordination still holding, there is no write, so repeated
            // probes stay cheap.
            if (_held is null || _coordinationHeld())
            {
                return false;
            }

            DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
            SyncStatusReport released = SyncStatusInvariant.Normalize(_held with
            {
                ReportedAtUtc = nowUtc,
                Cause = WithE2eHolds(_causeWithoutHold == SyncCause.AwaitingPriorityPeerChanges
                    ? SyncCause.None
                    : _causeWithoutHold),
                Phase = _held.QueuedUploads > 0 ? SyncPhase.SyncPending : SyncPhase.SyncCurrent,
                Verified = false,
                ReportSequence = _nextSequence(),
                Issues = null,
                IssuesComplete = false,
            });
            released = released with
            {
                Issues = SyncStatusIssueProjection.FromReport(
                    released,
                    agentInstanceId: released.AgentInstanceId,
                    reportSequence: released.ReportSequence,
                    assignmentGeneration: released.AssignmentGeneration,
                    observedAtUtc: nowUtc,
                    folderKeyBlocked: _folderKeyBlocked,
                    deviceVersionHeld: false,
                    reportsDowngradeHold: E2ePolicyState.ReportsDowngradeHold,
                    forceStaleHold: false,
                    deviceWithoutE2eHeld: DeviceWithoutE2eHeld),
                IssuesComplete = true,
            };
            _lastWrittenSequence = Math.Max(_lastWrittenSequence, released.ReportSequence);
            _write(released.ToLogLine());
            _lastReport = released;
            _lastWrittenAtUtc = nowUtc;
            // Consuming the hold makes a repeated call return false.
            _held = null;
            return true;
        }
    }
}
