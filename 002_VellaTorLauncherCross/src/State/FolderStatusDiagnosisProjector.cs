/*
 * Turns one folder's status snapshot into a FolderStatusDiagnosis for display: headline,
 * explanatory texts, severity and tone, actions, evidence rows, secondary issues, affected paths
 * and a plain-text technical dump. Project is the entry point. It ranks local conditions, the
 * folder state, deadlines, recent legacy signals and the row kind, then hands off to
 * ProjectLocalCondition, ProjectState, ProjectLegacy or ProjectRow. ProjectState and ProjectRow
 * call each other by rewriting State or RowKind on a `with` copy of the snapshot. Every path ends
 * in Create, which derives all parts that are not fixed localized texts. The class keeps no
 * mutable state, and its own time comparisons use snapshot.NowUtc rather than reading a clock.
 */
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State
{
    internal static class FolderStatusDiagnosisProjector
    {
        /// <summary>
        /// Code string placed on the diagnosis built for the FolderKeyUnavailable row. It is
        /// declared as an internal constant, so the same value can be compared elsewhere in the
        /// assembly.
        /// </summary>
        internal const string FolderKeyUnavailableCode = "folder.key_unavailable";
        /// <summary>
        /// Precedence, top to bottom: a local condition overrides everything. "Not synced here"
        /// discards the report. Resting device-fact states go straight to ProjectState. A connected
        /// folder past its initial-sync deadline becomes stalled. A recent legacy signal wins only
        /// when the structured report is not current. Then come owner choice, the sync-check and
        /// checking timeouts, name-problem promotion and stale-progress handling, before the row
        /// kind (or the state, for RestingUnchanged) is projected. Moving a branch changes which
        /// diagnosis wins when several facts hold at once.
        /// </summary>
        internal static FolderStatusDiagnosis Project(FolderStatusDiagnosisSnapshot snapshot)
        {
            // Freshness is computed once from the untouched snapshot and reused by the later
            // branches, except where a branch forces Unavailable, Stale or Current itself.
            // Example: a Syncing row with a report whose receive time IsStatusReportFresh accepts,
            // and with no agent timestamp, is Current.
            var freshness = StructuredFreshness(snapshot);
            // Any local condition other than None returns here, before state, deadlines or legacy
            // signals are looked at. A revoked folder therefore never shows a syncing or timed-out
            // diagnosis.
            if (snapshot.LocalCondition != FolderStatusLocalCondition.None)
                return ProjectLocalCondition(snapshot, freshness);
            // Either the flag or the state is enough. The copy drops the report, its receive time
            // and any legacy signal and switches the row to RestingUnchanged, and freshness is
            // forced to Unavailable. ProjectState then builds "folder.not_synced_here", and Create
            // removes the freshness evidence row for that code. With the report gone, leftover
            // report data adds no secondary issues, affected items or name problems.
            if (snapshot.NotSyncedHere || snapshot.State == FolderSyncState.NotSyncedHere)
                return ProjectState(snapshot with
                {
                    State = FolderSyncState.NotSyncedHere,
                    RowKind = FolderRowKind.RestingUnchanged,
                    Report = null,
                    ReportReceivedUtc = null,
                    LegacySignal = MainWindow.FolderStatusSignal.None,
                    LegacySignalObservedUtc = null
                }, FolderStatusEvidenceFreshness.Unavailable);
            // States that the reducer classes as resting device facts are projected from State
            // alone, with the computed freshness. The deadline, legacy-signal, owner-choice and
            // row-kind checks below do not apply to them.
            if (FolderPresentationReducer.IsDeviceFactRestingState(snapshot.State))
                return ProjectState(snapshot, freshness);

            // Only a Connected state whose InitialSyncDeadlineUtc has been reached is relabelled
            // InitialSyncStalled. IsExpired treats a missing deadline as not reached, so Connected
            // without a deadline falls through to the later checks. The stalled state keeps the
            // computed freshness.
            if (snapshot.State == FolderSyncState.Connected && IsExpired(snapshot.InitialSyncDeadlineUtc, snapshot.NowUtc))
                return ProjectState(snapshot with { State = FolderSyncState.InitialSyncStalled }, freshness);
            // A legacy signal is used only when the structured evidence is Stale or Unavailable
            // and the signal is recent enough for IsLegacyCurrent. A Current report always
            // outranks it. ProjectLegacy then forces Current freshness for every listed signal
            // except None.
            if (freshness != FolderStatusEvidenceFreshness.Current && IsLegacyCurrent(snapshot))
                return ProjectLegacy(snapshot);

            // report may be null here. The property pattern below fails on null, so the
            // owner-choice branch needs a report.
            var report = snapshot.Report;
            // Owner choice needs fresh evidence, a Checking row, and a report saying Ok and Idle
            // with at least one pending owner decision. Example: Checking, Ok, Idle and
            // OwnerPendingDecisions 2 give "folder.owner_choice" with Choice severity instead of a
            // checking or timeout diagnosis, because this test runs before the deadline checks
            // below.
            if (freshness == FolderStatusEvidenceFreshness.Current
                && snapshot.RowKind == FolderRowKind.Checking
                && report is { Cause: VellaTor.Core.Sync.SyncCause.Ok, Phase: VellaTor.Core.Sync.SyncPhase.Idle, OwnerPendingDecisions: > 0 })
            {
                // The headline is the pending-decision count text. Create recognises this code and
                // leaves out both the matching "secondary.owner_pending_decisions" issue and the
                // snapshot's sync-check deadline. No deadline is passed here either, so
                // DecisionDeadlineUtc ends up null.
                return Create(
                    snapshot,
                    freshness,
                    "folder.owner_choice",
                    FolderStatusSeverity.Choice,
                    VellaTor.Core.Localization.Loc.TP("Detail_Issues_OwnerPendingDecisions", report.OwnerPendingDecisions),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Choice"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_OwnerChoice"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Preserved"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_OwnerChoice"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CopyDiagnostics)]);
            }

            // A reached sync-check deadline turns every case still left into
            // "folder.sync_check_timed_out", with freshness forced to Stale whatever the report
            // says. The code contains "timed_out", so ToneFor gives it the Unknown tone.
            if (IsExpired(snapshot.SyncCheckDeadlineUtc, snapshot.NowUtc))
                return Unknown(snapshot, FolderStatusEvidenceFreshness.Stale, "folder.sync_check_timed_out");
            // A Checking row becomes "folder.checking_timed_out" when its evidence is Stale or its
            // own checking deadline has passed. Unavailable evidence with no reached deadline
            // keeps the normal Checking projection. This runs after the sync-check test, so when
            // both deadlines have passed the sync-check code wins.
            if (snapshot.RowKind == FolderRowKind.Checking
                && (freshness == FolderStatusEvidenceFreshness.Stale || IsExpired(snapshot.CheckingDeadlineUtc, snapshot.NowUtc)))
                return Unknown(snapshot, freshness, "folder.checking_timed_out");

            // Name-problem promotion: with current evidence, a LocalChangesNotShared, WaitingDonor
            // or StrandedNoDonor row is shown as PathCollision whenever the report yields name
            // problems. The `or` combinators belong to the pattern, so the three kinds form one
            // operand of the && chain.
            if (freshness == FolderStatusEvidenceFreshness.Current
                && snapshot.RowKind is FolderRowKind.LocalChangesNotShared
                    or FolderRowKind.WaitingDonor
                    or FolderRowKind.StrandedNoDonor
                && FolderNameProblem.FromReport(snapshot.Report).Count > 0)
            {
                // Only the local copy changes. Execution continues to the final ProjectRow call,
                // whose PathCollision arm offers ReviewNameProblems because freshness is Current.
                snapshot = snapshot with { RowKind = FolderRowKind.PathCollision };
            }

            // A stale report must not claim progress or health. For these five row kinds, the
            // normal headline is kept only as a "last known" value inside a "folder.status_stale"
            // Unknown diagnosis.
            if (freshness == FolderStatusEvidenceFreshness.Stale
                && snapshot.RowKind is FolderRowKind.Syncing or FolderRowKind.Preparing or FolderRowKind.UpToDate or FolderRowKind.UpToDateVerified or FolderRowKind.Backfill)
            {
                // Only the headline of the normal projection is used; the rest of that diagnosis
                // is discarded. ProjectRow receives Stale freshness, so a Syncing row, for
                // example, still yields its phase headline.
                var lastKnown = ProjectRow(snapshot, freshness).Headline;
                // Unknown supplies the generic unknown texts, Attention severity and the
                // CheckAgain action. "folder.status_stale" contains neither "unknown" nor
                // "timed_out", so ToneFor gives it the Action tone.
                var stale = Unknown(snapshot, freshness, "folder.status_stale");
                // The last known headline is the single argument of the "Invitations_LastKnownFmt"
                // format.
                var staleHeadline = VellaTor.Core.Localization.Loc.TF("Invitations_LastKnownFmt", lastKnown);
                // Only Headline and RowText are replaced. WhatHappened, Why, Tooltip and
                // AccessibilityText stay as Unknown built them.
                return stale with { Headline = staleHeadline, RowText = staleHeadline };
            }

            // RestingUnchanged carries no row-level meaning, so the folder state decides. Every
            // other row kind, including one promoted to PathCollision above, goes through
            // ProjectRow.
            return snapshot.RowKind != FolderRowKind.RestingUnchanged
                ? ProjectRow(snapshot, freshness)
                : ProjectState(snapshot, freshness);
        }
        /// <summary>
        /// Maps a row kind to one diagnosis. Most arms pass fixed localized keys to Create. The
        /// derived parts are: the Syncing headline from the phase, the Preparing texts chosen by
        /// ManifestRestaging, the Checking deadline chain, counts formatted into Backfill,
        /// Conflicts and FileInUse texts, severities switched by DeviceWithoutE2eHoldEscalated and
        /// FolderKeyNeverOfferedLabel, the WaitingServer split on relay capacity, and the
        /// PathCollision primary action. RestingUnchanged hands back to ProjectState, and kinds
        /// with no arm become Unknown.
        /// </summary>
        private static FolderStatusDiagnosis ProjectRow(
            FolderStatusDiagnosisSnapshot snapshot,
            FolderStatusEvidenceFreshness freshness)
        {
            // A missing report is replaced by an empty one only for reading fields inside the
            // arms, such as phase, counts and paths. Create still receives the original snapshot,
            // so its technical lines read "unavailable" and it produces no secondary issues or
            // affected items.
            var report = snapshot.Report ?? new VellaTor.Core.Sync.SyncStatusReport();
            // Notable arms: Checking passes SyncCheckDeadlineUtc, else CheckingDeadlineUtc, else
            // ReportReceivedUtc plus the freshness window (null without a receive time).
            // WaitingServer becomes "folder.relay_storage", with no primary action and a
            // HomeReason, when a relay-capacity issue exists. FolderKeyUnavailable gets a
            // HomeReason only with a never-offered label. WaitingFileInUse shows the larger of
            // FilesInUse and BlockedFiles, so 0 and 4 give 4.
            return snapshot.RowKind switch
            {
                FolderRowKind.Syncing => Create(
                    snapshot,
                    freshness,
                    "folder.syncing",
                    FolderStatusSeverity.Progress,
                    HeadlineForPhase(report.Phase),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Progress"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Transfer"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Transfer"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Transfer"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.Preparing => Create(
                    snapshot,
                    freshness,
                    "folder.preparing",
                    FolderStatusSeverity.Progress,
                    VellaTor.Core.Localization.Loc.T(report.ManifestRestaging
                        ? "FolderDiagnosis_ManifestRepair_Headline"
                        : "Dash_State_Scanning"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Progress"),
                    VellaTor.Core.Localization.Loc.T(report.ManifestRestaging
                        ? "FolderDiagnosis_ManifestRepair_Why"
                        : "FolderDiagnosis_Why_Scan"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Checking"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.UpToDate => Healthy(snapshot, freshness, false),
                FolderRowKind.UpToDateVerified => Healthy(snapshot, freshness, true),
                FolderRowKind.Checking => Create(
                    snapshot,
                    freshness,
                    "folder.checking",
                    FolderStatusSeverity.Progress,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Checking"),
                    Action(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)],
                    snapshot.SyncCheckDeadlineUtc ?? snapshot.CheckingDeadlineUtc ?? snapshot.ReportReceivedUtc + FolderPresentationReducer.StatusReportFreshnessWindow),
                FolderRowKind.Backfill => Create(
                    snapshot,
                    freshness,
                    "folder.backfill",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Backfill"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.TF("Dash_Attention_Backfill", report.FilesDone, report.FilesTotal),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Backfill"),
                    Disabled(FolderStatusActionId.OpenRecovery),
                    [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.DiskFull => Create(
                    snapshot,
                    freshness,
                    "folder.disk_full",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_DiskFull"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_DiskFull"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Disk"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.RootMissing => Create(
                    snapshot,
                    freshness,
                    "folder.root_missing",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Main_StatusFolderDeleted"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_RootMissing"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Root"),
                    Action(FolderStatusActionId.ReselectFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.SignedOut => Create(
                    snapshot,
                    freshness,
                    "folder.signed_out",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_SignedOut"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_SignedOut"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_SignIn"),
                    Disabled(FolderStatusActionId.SignIn),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.Quota => Create(
                    snapshot,
                    freshness,
                    "folder.quota",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_QuotaExceeded"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_Quota"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Quota"),
                    Disabled(FolderStatusActionId.ManageRelayStorage),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.LocalFolderUnreadable => Create(
                    snapshot,
                    freshness,
                    "folder.local_unreadable",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T(report.UnreadableLocalFiles > 0
                        ? "Dash_State_FilesUnreadable"
                        : "Dash_State_LocalFolderUnreadable"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    DescribeLocalUnreadable(report),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_RetryUnreadable"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Readable"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.FolderNotWritable => Create(
                    snapshot,
                    freshness,
                    "folder.not_writable",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_FolderNotWritable"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_FolderNotWritable"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Writable"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.FileOverRelayLimit => Create(
                    snapshot,
                    freshness,
                    "folder.file_over_relay_limit",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_FileOverRelayLimit"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    DescribeOverRelayLimit(report),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_OverRelayLimit"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.E2ePolicyDowngradeRefused => Create(
                    snapshot,
                    freshness,
                    "folder.e2e_policy_downgrade_refused",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_E2ePolicyDowngradeRefused"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_E2ePolicyDowngradeRefused"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_E2ePolicyDowngradeRefused"),
                    Action(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.E2eDeviceWithoutEncryption => Create(
                    snapshot,
                    freshness,
                    "folder.e2e_device_without_encryption",
                    snapshot.DeviceWithoutE2eHoldEscalated ? FolderStatusSeverity.Attention : FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("Dash_State_E2eDeviceWithoutEncryption"),
                    snapshot.DeviceWithoutE2eHoldEscalated
                        ? VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention")
                        : VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_E2eDeviceWithoutEncryption"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_E2eDeviceWithoutEncryption"),
                    Action(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.E2ePlaintextRevisionRefused => Create(
                    snapshot,
                    freshness,
                    "folder.e2e_plaintext_revision_refused",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_E2ePlaintextRevisionRefused"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_E2ePlaintextRevisionRefused"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_E2ePlaintextRevisionRefused"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.JoinedNotSyncing => Create(
                    snapshot,
                    freshness,
                    "folder.joined_not_syncing",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Joined"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_JoinedNotSyncing"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Joined"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.FolderKeyUnavailable => Create(
                    snapshot,
                    freshness,
                    FolderKeyUnavailableCode,
                    // NeverOffered is what the owner can fix by offering to the right device, so it is an
                    // attention problem; Unavailable is a wait.
                    snapshot.FolderKeyNeverOfferedLabel is null
                        ? FolderStatusSeverity.Waiting
                        : FolderStatusSeverity.Attention,
                    FolderKeyUnavailableHeadline(snapshot.FolderKeyNeverOfferedLabel is not null),
                    snapshot.FolderKeyNeverOfferedLabel is null
                        ? VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting")
                        : VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    snapshot.FolderKeyNeverOfferedLabel is { } folderLabel
                        ? FolderKeyNeverOfferedWhy(folderLabel, snapshot.FolderKeyNeverOfferedViewerIsOwner)
                        : VellaTor.Core.Localization.Loc.T("Dash_Attention_FolderKeyUnavailable"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Waiting"),
                    snapshot.FolderKeyNeverOfferedLabel is null
                        ? VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry")
                        : VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_FolderKeyNeverOffered"),
                    snapshot.FolderKeyNeverOfferedLabel is null
                        ? VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Donor")
                        : VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_FolderKey"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]) with
                    {
                        HomeReason = snapshot.FolderKeyNeverOfferedLabel is null
                            ? null
                            : FolderKeyUnavailableHeadline(neverOffered: true)
                    },
                FolderRowKind.LocalDivergence => Create(
                    snapshot,
                    freshness,
                    "folder.local_divergence",
                    FolderStatusSeverity.Choice,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Divergence"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Choice"),
                    DescribeDivergence(report),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Preserved"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Choices"),
                    Action(FolderStatusActionId.ShowConflictCopies),
                    [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.PathCollision => Create(
                    snapshot,
                    freshness,
                    "folder.path_collision",
                    FolderStatusSeverity.Choice,
                    VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(report.IncompatibleInboundPaths, false).Count > 0
                        ? VellaTor.Core.Localization.Loc.T("FolderName_Headline")
                        : VellaTor.Core.Localization.Loc.T("Dash_State_PathCollision"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Choice"),
                    DescribePathCollision(report),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Preserved"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderName_Resolved"),
                    // Only a fresh report may route into the name sheet; a stale row keeps the conservative folder route.
                    freshness == FolderStatusEvidenceFreshness.Current && FolderNameProblem.FromReport(report).Count > 0
                        ? Action(FolderStatusActionId.ReviewNameProblems)
                        : Action(FolderStatusActionId.OpenFolder),
                    [new FolderStatusAction(FolderStatusActionId.CheckAgain, VellaTor.Core.Localization.Loc.T("FolderName_CheckAgain")), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.LocalChangesNotShared => Create(
                    snapshot,
                    freshness,
                    "folder.local_changes_not_shared",
                    FolderStatusSeverity.Choice,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_LocalChanges"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Choice"),
                    DescribeLocalChanges(snapshot.CurrentRole),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_LocalOnly"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_LocalChanges"),
                    Action(FolderStatusActionId.ReviewLocalChanges),
                    [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.Conflicts => Create(
                    snapshot,
                    freshness,
                    "folder.conflicts",
                    FolderStatusSeverity.Choice,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Conflicts"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Choice"),
                    VellaTor.Core.Localization.Loc.TF("Dash_Attention_Conflicts", report.ConflictDecisionsRequired.ToString("N0")),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Preserved"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Conflicts"),
                    Action(FolderStatusActionId.ShowConflictCopies),
                    [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.WaitingServer => VellaTor.Core.Sync.SyncStatusIssueProjection.RelayCapacityIssue(report) is null
                    ? Create(
                        snapshot,
                        freshness,
                        "folder.waiting_server",
                        FolderStatusSeverity.Waiting,
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Server"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                        VellaTor.Core.Localization.Loc.T("Dash_Waiting_Server"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Server"),
                        Action(FolderStatusActionId.CheckAgain),
                        [Action(FolderStatusActionId.CopyDiagnostics)])
                    // The agent reached the relay but it refused to stage what the account shares: a
                    // server-side ceiling, not a connectivity fault.
                    : Create(
                        snapshot,
                        freshness,
                        "folder.relay_storage",
                        FolderStatusSeverity.Waiting,
                        VellaTor.Core.Localization.Loc.T("Send_RefusedRelayStorage"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                        VellaTor.Core.Localization.Loc.T("Send_RefusedRelayStorage"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Server"),
                        null,
                        [Action(FolderStatusActionId.CopyDiagnostics)]) with
                    {
                        HomeReason = VellaTor.Core.Localization.Loc.T("Send_RefusedRelayStorage")
                    },
                FolderRowKind.WaitingPeer => Create(
                    snapshot,
                    freshness,
                    PeerCode(report.Cause),
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Peer"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    DescribePeerWait(snapshot, report),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Peer"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.WaitingRateLimited => Create(
                    snapshot,
                    freshness,
                    "folder.rate_limited",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_RateLimited"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    VellaTor.Core.Localization.Loc.T("Dash_Waiting_RateLimited"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Retry"),
                    Disabled(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.WaitingRelayThrottled => Create(
                    snapshot,
                    freshness,
                    "folder.encrypted_upload_waiting_for_relay",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_RelayThrottled"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_RelayThrottled"),
                    VellaTor.Core.Localization.Loc.T("Dash_Waiting_RelayThrottled"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_RelayThrottled"),
                    Disabled(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.WaitingFileInUse => Create(
                    snapshot,
                    freshness,
                    "folder.file_in_use",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_FileInUse"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    VellaTor.Core.Localization.Loc.TF("Dash_Waiting_FileInUse", Math.Max(report.FilesInUse, report.BlockedFiles).ToString("N0")),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_FileInUse"),
                    Disabled(FolderStatusActionId.ReviewFilesInUse),
                    [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.WaitingUploadsHeld => Create(
                    snapshot,
                    freshness,
                    "folder.uploads_held",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("Dash_State_UploadsHeld"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    VellaTor.Core.Localization.Loc.T("Dash_Waiting_UploadsHeld"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Retry"),
                    Disabled(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.DownloadIntegrityFailure => Create(
                    snapshot,
                    freshness,
                    "folder.download_integrity_failure",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Integrity"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    DescribeIntegrityFailure(report),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Integrity"),
                    Action(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.BlockedGeneric => Unknown(snapshot, freshness),
                FolderRowKind.NoSubscriber => Create(
                    snapshot,
                    freshness,
                    "folder.no_subscriber",
                    FolderStatusSeverity.Info,
                    VellaTor.Core.Localization.Loc.T("Dash_State_OnlyOnThisDevice"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_OnlyOnThisDevice"),
                    MainWindow.DescribeTerminalWait(FolderRowKind.NoSubscriber, report),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_OnThisDevice"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_StartsWithDevice"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Subscriber"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.WaitingDonor => Create(
                    snapshot,
                    freshness,
                    "folder.waiting_donor",
                    FolderStatusSeverity.Waiting,
                    MainWindow.DescribeDonorWaitStatus(report, snapshot.DonorPeers),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    MainWindow.DescribeDonorWait(report, snapshot.DonorPeers),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Donor"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.StrandedNoDonor => Create(
                    snapshot,
                    freshness,
                    "folder.stranded_no_donor",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Stranded"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    MainWindow.DescribeTerminalWait(FolderRowKind.StrandedNoDonor, report, snapshot.DonorPeers),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Donor"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderRowKind.RestingUnchanged => ProjectState(snapshot, freshness),
                _ => Unknown(snapshot, freshness)
            };
        }

        /// <summary>
        /// Maps a folder state to a diagnosis. Several states reuse row projections by setting
        /// RowKind on a copy: Syncing to Syncing, Checking to Checking, Pending to WaitingPeer,
        /// Offline to WaitingServer, and NoDevices with a NoSubscriber cause to NoSubscriber. Each
        /// of these sets a concrete row kind, so the ProjectRow and ProjectState hand-off ends
        /// after one step and cannot loop.
        /// </summary>
        private static FolderStatusDiagnosis ProjectState(
            FolderStatusDiagnosisSnapshot snapshot,
            FolderStatusEvidenceFreshness freshness)
        {
            // InSync is Healthy, verified only when the report's Verified is true; a null report
            // counts as unverified. NoDevices without the NoSubscriber cause gets its own
            // "folder.no_devices" text. Connected passes InitialSyncDeadlineUtc and Idle passes
            // CheckingDeadlineUtc as the decision deadline, and Create keeps each only while it is
            // still in the future. Error and unlisted states end as the generic Unknown.
            return snapshot.State switch
            {
                FolderSyncState.InSync => Healthy(snapshot, freshness, snapshot.Report?.Verified == true),
                FolderSyncState.Syncing => ProjectRow(snapshot with { RowKind = FolderRowKind.Syncing }, freshness),
                FolderSyncState.Checking => ProjectRow(snapshot with { RowKind = FolderRowKind.Checking }, freshness),
                FolderSyncState.Pending => ProjectRow(snapshot with { RowKind = FolderRowKind.WaitingPeer }, freshness),
                FolderSyncState.Offline => ProjectRow(snapshot with { RowKind = FolderRowKind.WaitingServer }, freshness),
                FolderSyncState.NoDevices when snapshot.Report?.Cause == VellaTor.Core.Sync.SyncCause.NoSubscriber
                    => ProjectRow(snapshot with { RowKind = FolderRowKind.NoSubscriber }, freshness),
                FolderSyncState.NoDevices => Create(
                    snapshot,
                    freshness,
                    "folder.no_devices",
                    FolderStatusSeverity.Info,
                    VellaTor.Core.Localization.Loc.T("Dash_State_NoDevices"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_OnlyOnThisDevice"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_NoSubscriberNone"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_OnThisDevice"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_StartsWithDevice"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Subscriber"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderSyncState.NotSyncedHere => Create(
                    snapshot,
                    freshness,
                    "folder.not_synced_here",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("Dash_State_NotSyncedHere"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_NotSyncedHere"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Enabled"),
                    Action(FolderStatusActionId.OpenFolderScope),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderSyncState.NoLongerShared => Create(
                    snapshot,
                    freshness,
                    "folder.access_ended",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Main_StatusAccessRevoked"),
                    VellaTor.Core.Localization.Loc.T("Main_StatusAccessRevoked"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_AccessRevoked"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Access"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderSyncState.AgentNotRunning => Create(
                    snapshot,
                    freshness,
                    "folder.agent_not_running",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_AgentNotRunning"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_AgentStopped"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Restart"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Agent"),
                    Disabled(FolderStatusActionId.RestartAgent),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderSyncState.Paused => Create(
                    snapshot,
                    freshness,
                    "folder.paused",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("Dash_State_Paused"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Paused"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Resume"),
                    Disabled(FolderStatusActionId.ResumeFolder),
                    [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderSyncState.InitialSyncStalled => Create(
                    snapshot,
                    freshness,
                    "folder.initial_sync_stalled",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_InitialSyncStalled"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("Dash_State_InitialSyncStalled_Hint"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Initial"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderSyncState.Connected => Create(
                    snapshot,
                    freshness,
                    "folder.connected_unverified",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Connected"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Connected"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Verified"),
                    Action(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)],
                    snapshot.InitialSyncDeadlineUtc),
                FolderSyncState.Idle => Create(
                    snapshot,
                    freshness,
                    "folder.awaiting_status",
                    FolderStatusSeverity.Progress,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_AwaitingStatus"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_AwaitingStatus"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Checking"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Checking"),
                    Action(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)],
                    snapshot.CheckingDeadlineUtc),
                FolderSyncState.Error => Unknown(snapshot, freshness),
                _ => Unknown(snapshot, freshness)
            };
        }

        /// <summary>
        /// Projects a recent legacy signal; Project calls it only when IsLegacyCurrent holds. The
        /// signal counts as current evidence, so freshness is forced to Current for every listed
        /// signal except None. The None arm recomputes structured freshness and projects the state.
        /// </summary>
        private static FolderStatusDiagnosis ProjectLegacy(
            FolderStatusDiagnosisSnapshot snapshot)
        {
            // Progress becomes a Syncing state and row, so ProjectState sends it to ProjectRow's
            // Syncing arm, where the headline comes from the report phase (or the empty report's
            // default phase). RootMissing and DiskFull reuse their row arms. CloudPlaceholder and
            // Deferred have their own codes. Failure is an Unknown with "folder.legacy_failure". A
            // signal outside the list becomes Unknown with Unavailable freshness.
            return snapshot.LegacySignal switch
            {
                MainWindow.FolderStatusSignal.Progress => ProjectState(
                    snapshot with { State = FolderSyncState.Syncing, RowKind = FolderRowKind.Syncing },
                    FolderStatusEvidenceFreshness.Current),
                MainWindow.FolderStatusSignal.RootMissing => ProjectRow(
                    snapshot with { RowKind = FolderRowKind.RootMissing },
                    FolderStatusEvidenceFreshness.Current),
                MainWindow.FolderStatusSignal.CloudPlaceholder => Create(
                    snapshot,
                    FolderStatusEvidenceFreshness.Current,
                    "folder.cloud_placeholder",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("Dash_State_WaitingForCloudDownload"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_WaitingForCloudDownload"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Cloud"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
                MainWindow.FolderStatusSignal.Failure => Unknown(
                    snapshot,
                    FolderStatusEvidenceFreshness.Current,
                    "folder.legacy_failure"),
                MainWindow.FolderStatusSignal.Deferred => Create(
                    snapshot,
                    FolderStatusEvidenceFreshness.Current,
                    "folder.legacy_deferred",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Retrying"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Deferred"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Retry"),
                    Action(FolderStatusActionId.CheckAgain),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                MainWindow.FolderStatusSignal.DiskFull => ProjectRow(
                    snapshot with { RowKind = FolderRowKind.DiskFull },
                    FolderStatusEvidenceFreshness.Current),
                MainWindow.FolderStatusSignal.None => ProjectState(
                    snapshot,
                    StructuredFreshness(snapshot)),
                _ => Unknown(snapshot, FolderStatusEvidenceFreshness.Unavailable)
            };
        }

        /// <summary>
        /// Projects a local condition; Project calls it only when the condition is not None. Each
        /// arm decides how much of the snapshot survives. AgentObservationsIncomplete and
        /// VoluntaryLeave wipe the report, deadlines, retry and legacy fields and force Unavailable
        /// freshness. AccessRevoked clears only the report, its receive time and the sync-check
        /// deadline. The root conditions keep the snapshot as it is.
        /// </summary>
        private static FolderStatusDiagnosis ProjectLocalCondition(
            FolderStatusDiagnosisSnapshot snapshot,
            FolderStatusEvidenceFreshness freshness)
        {
            // AgentObservationsIncomplete also forces State Error and row BlockedGeneric, which
            // the technical details then print. RootBindingRefused reports Current freshness
            // regardless of the report. RootOverlap and RootOverlapRestartRequired use
            // RefinementEvidence as the explanation when it is not null; only null gets the fixed
            // fallback. Clearing SyncCheckDeadlineUtc keeps Create from picking it up as a
            // decision deadline.
            return snapshot.LocalCondition switch
            {
                FolderStatusLocalCondition.AgentObservationsIncomplete => Create(
                    snapshot with
                    {
                        State = FolderSyncState.Error,
                        RowKind = FolderRowKind.BlockedGeneric,
                        Report = null,
                        ReportReceivedUtc = null,
                        SyncCheckDeadlineUtc = null,
                        CheckingDeadlineUtc = null,
                        InitialSyncDeadlineUtc = null,
                        NextRetryUtc = null,
                        LegacySignal = MainWindow.FolderStatusSignal.None,
                        LegacySignalObservedUtc = null
                    },
                    FolderStatusEvidenceFreshness.Unavailable,
                    "folder.agent_observations_incomplete",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_ObservationsIncomplete"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_ObservationsIncomplete"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Unknown"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_ObservationsIncomplete"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_ObservationsIncomplete"),
                    Disabled(FolderStatusActionId.RestartAgent),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderStatusLocalCondition.AccessRevoked => Create(
                    snapshot with { Report = null, ReportReceivedUtc = null, SyncCheckDeadlineUtc = null },
                    freshness,
                    "folder.access_revoked",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Main_StatusAccessRevoked"),
                    VellaTor.Core.Localization.Loc.T("Main_StatusAccessRevoked"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_AccessRevoked"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Access"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderStatusLocalCondition.VoluntaryLeave => Create(
                    snapshot with
                    {
                        Report = null,
                        ReportReceivedUtc = null,
                        SyncCheckDeadlineUtc = null,
                        CheckingDeadlineUtc = null,
                        InitialSyncDeadlineUtc = null,
                        NextRetryUtc = null,
                        LastAttemptUtc = null,
                        LegacySignal = MainWindow.FolderStatusSignal.None,
                        LegacySignalObservedUtc = null,
                        FolderKeyNeverOfferedLabel = null
                    },
                    FolderStatusEvidenceFreshness.Unavailable,
                    "folder.voluntary_leave",
                    FolderStatusSeverity.Info,
                    VellaTor.Core.Localization.Loc.T("Main_StatusFolderLeft"),
                    VellaTor.Core.Localization.Loc.T("Main_StatusFolderLeft"),
                    VellaTor.Core.Localization.Loc.T("Dash_Attention_FolderLeft"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Left"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Left"),
                    Action(FolderStatusActionId.OpenFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderStatusLocalCondition.RootBindingRefused => Create(
                    snapshot,
                    FolderStatusEvidenceFreshness.Current,
                    "folder.root_binding_refused",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_RootBinding"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_RootBinding"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Unknown"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_RootBinding"),
                    Action(FolderStatusActionId.ReselectFolder),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderStatusLocalCondition.RootOverlap => Create(
                    snapshot,
                    freshness,
                    "folder.root_overlap",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_RootOverlap"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    snapshot.RefinementEvidence
                        ?? VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Unknown"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_None"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Root"),
                    Action(FolderStatusActionId.ReselectFolder),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                FolderStatusLocalCondition.RootOverlapRestartRequired => Create(
                    snapshot,
                    freshness,
                    "folder.root_overlap_restart_required",
                    FolderStatusSeverity.Attention,
                    VellaTor.Core.Localization.Loc.T("Dash_State_AgentNotRunning"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                    snapshot.RefinementEvidence
                        ?? VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_AgentStopped"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Local"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Restart"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Agent"),
                    Disabled(FolderStatusActionId.RestartAgent),
                    [Action(FolderStatusActionId.CopyDiagnostics)]),
                _ => Unknown(snapshot, freshness)
            };
        }

        /// <summary>
        /// Builds the healthy diagnosis unless fleet coverage is incomplete and the gap counts as a
        /// wait. verified selects the "folder.up_to_date_verified" code and lets the explanation
        /// say how long ago the last verification was.
        /// </summary>
        private static FolderStatusDiagnosis Healthy(
            FolderStatusDiagnosisSnapshot snapshot,
            FolderStatusEvidenceFreshness freshness,
            bool verified)
        {
            var report = snapshot.Report;
            // An incomplete fleet whose gap CoverageGapIsWait accepts becomes a Waiting
            // "folder.fleet_coverage_incomplete" diagnosis instead of a healthy one.
            // CoverageGapIsWait accepts a gap with no named device, or one where a named device is
            // online.
            if (report?.FleetCoverageIncomplete == true
                && CoverageGapIsWait(snapshot.OnlinePeerDeviceIds, report))
            {
                // The explanation names the gap devices through DescribeFleetCoverage, and
                // OpenDevices is the primary action.
                return Create(
                    snapshot,
                    freshness,
                    "folder.fleet_coverage_incomplete",
                    FolderStatusSeverity.Waiting,
                    VellaTor.Core.Localization.Loc.T("SyncCheck_Incomplete_Title"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Waiting"),
                    DescribeFleetCoverage(snapshot, report),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Peer"),
                    Action(FolderStatusActionId.OpenDevices),
                    [Action(FolderStatusActionId.CheckAgain), Action(FolderStatusActionId.CopyDiagnostics)]);
            }

            // Explanation precedence: an incomplete fleet whose gap devices are all offline names
            // them through DescribeOfflineCoverage. Otherwise a verified folder with
            // LastVerifiedUtc gets the "checked ago" text. Otherwise the generic healthy text is
            // used; a verified flag without LastVerifiedUtc also ends here.
            var why = (report?.FleetCoverageIncomplete == true
                    ? DescribeOfflineCoverage(snapshot, report)
                    : verified && report?.LastVerifiedUtc is { } verifiedAt
                        ? VellaTor.Core.Localization.Loc.TF(
                            "Dash_Verified_CheckedAgo",
                            VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatTimeAgo(verifiedAt))
                        : VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Healthy"));
            // ShowConflictCopies is added as the first secondary action when two-sided edit paths
            // exist or conflict decisions are required, so a healthy folder can still point at
            // conflict copies.
            return Create(
                snapshot,
                freshness,
                verified ? "folder.up_to_date_verified" : "folder.up_to_date",
                FolderStatusSeverity.Healthy,
                VellaTor.Core.Localization.Loc.T("Dash_State_UpToDate"),
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Healthy"),
                why,
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Safe"),
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Monitor"),
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Healthy"),
                Action(FolderStatusActionId.CheckAgain),
                report?.TwoSidedEditPaths is { Count: > 0 } || (report?.ConflictDecisionsRequired ?? 0) > 0
                    ? [Action(FolderStatusActionId.ShowConflictCopies), Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]
                    : [Action(FolderStatusActionId.OpenFolder), Action(FolderStatusActionId.CopyDiagnostics)]);
        }

        /// <summary>
        /// Decides whether a fleet-coverage gap is a wait. Blank ids are dropped first; with none
        /// left the gap counts as a wait. Otherwise it is a wait only if at least one gap id is in
        /// the online set. Example: gaps A and B with online {B} are a wait. An empty or null
        /// online set is not, and Healthy then names A and B as offline.
        /// </summary>
        internal static bool CoverageGapIsWait(
            IReadOnlySet<string> onlinePeerDeviceIds,
            VellaTor.Core.Sync.SyncStatusReport report)
        {
            // Ids come from both PeerProgressGaps and MissingPeerDeviceIds, so a device may appear
            // twice; that does not change the result of Any.
            var gapIds = CoverageGapIds(report).Where(id => !string.IsNullOrWhiteSpace(id)).ToArray();
            if (gapIds.Length == 0)
                return true;
            return onlinePeerDeviceIds is { Count: > 0 } && gapIds.Any(onlinePeerDeviceIds.Contains);
        }
        /// <summary>
        /// Generic fallback for unknown states, timeouts, stale evidence and row kinds without
        /// their own arm. The code parameter keeps the cause distinguishable, for example
        /// "folder.checking_timed_out". Non-blank RefinementEvidence replaces the generic
        /// explanation.
        /// </summary>
        private static FolderStatusDiagnosis Unknown(
            FolderStatusDiagnosisSnapshot snapshot,
            FolderStatusEvidenceFreshness freshness,
            string code = "folder.unknown") => Create(
                snapshot,
                freshness,
                code,
                FolderStatusSeverity.Attention,
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Headline_Unknown"),
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_What_Attention"),
                string.IsNullOrWhiteSpace(snapshot.RefinementEvidence)
                    ? VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Unknown")
                    : snapshot.RefinementEvidence,
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Data_Unknown"),
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Auto_Retry"),
                VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_Unknown"),
                Action(FolderStatusActionId.CheckAgain),
                [Action(FolderStatusActionId.CopyDiagnostics)]);

        /// <summary>
        /// Used by the FolderKeyUnavailable row headline, its HomeReason and the secondary issue
        /// message, so the three texts agree for the same never-offered flag.
        /// </summary>
        internal static string FolderKeyUnavailableHeadline(bool neverOffered)
            => VellaTor.Core.Localization.Loc.T(neverOffered
                ? "FolderDiagnosis_Headline_FolderKeyNeverOffered"
                : "Dash_State_FolderKeyUnavailable");

        /// <summary>
        /// Chooses between the owner and non-owner wording and formats the folder label into it.
        /// </summary>
        internal static string FolderKeyNeverOfferedWhy(string folderLabel, bool viewerIsOwner)
            => VellaTor.Core.Localization.Loc.TF(
                viewerIsOwner
                    ? "Dash_Attention_FolderKeyNeverOffered_Owner"
                    : "Dash_Attention_FolderKeyNeverOffered",
                folderLabel);
        /// <summary>
        /// Assembles the final diagnosis. Callers supply the fixed texts, code, severity and
        /// actions. Create derives the decision deadline, secondary issues, evidence rows, affected
        /// items, name problems, tone, tooltip, accessibility text and technical dump from the
        /// snapshot it is given. Callers that blank fields with `with` before calling therefore
        /// control what appears in all of these.
        /// </summary>
        private static FolderStatusDiagnosis Create(
            FolderStatusDiagnosisSnapshot snapshot,
            FolderStatusEvidenceFreshness freshness,
            string code,
            FolderStatusSeverity severity,
            string headline,
            string whatHappened,
            string why,
            string dataSafety,
            string automaticRecovery,
            string resolvedWhen,
            FolderStatusAction primaryAction,
            IReadOnlyList<FolderStatusAction> secondaryActions,
            DateTimeOffset? decisionDeadlineUtc = null)
        {
            var report = snapshot.Report;
            // The decision deadline is the earliest candidate still in the future. Candidates are
            // the caller's deadline and, except for owner choice, the snapshot's sync-check
            // deadline. Null, past and equal-to-now values are filtered out, and Min over no
            // values gives null. Example: at 10:00, caller 10:05 and sync-check 10:02 give 10:02;
            // a sync-check of 09:59 gives 10:05.
            var decisionDeadline = new DateTimeOffset?[] {
                    decisionDeadlineUtc,
                    code == "folder.owner_choice" ? null : snapshot.SyncCheckDeadlineUtc
                }.Where(candidate => candidate is { } value && value > snapshot.NowUtc)
                    .Min();
            // Secondary issues are computed against the snapshot's row kind, so a problem already
            // shown as the primary row is left out. For owner choice the pending-decision issue is
            // also removed, because that count is already the headline.
            var secondary = SecondaryIssues(snapshot.RowKind, report, snapshot.FolderKeyNeverOfferedLabel is not null)
                .Where(issue => code != "folder.owner_choice" || issue.Code != "secondary.owner_pending_decisions")
                .ToList();
            // When any secondary issue remains, the "all issues" text is appended to the caller's
            // resolved-when text after a space.
            if (secondary.Count > 0)
            {
                resolvedWhen = $"{resolvedWhen} {VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Resolved_AllIssues")}";
            }

            // Evidence always starts with a freshness row, which the filter below may remove.
            var evidence = Evidence(snapshot, freshness);
            // The freshness row is removed for access-ended and access-revoked diagnoses in every
            // case. For the five other listed codes it is removed only when freshness is
            // Unavailable; all other diagnoses keep it.
            if (code is "folder.access_ended" or "folder.access_revoked"
                || (freshness == FolderStatusEvidenceFreshness.Unavailable
                    && code is "folder.not_synced_here" or "folder.paused" or "folder.local_unreadable" or "folder.root_missing" or "folder.signed_out"))
            {
                // Rows are matched by their localized label, the same key Evidence used for the
                // freshness row, so both places must keep using
                // "FolderDiagnosis_Evidence_Freshness".
                evidence = evidence.Where(row => row.Label != VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_Freshness")).ToList();
            }
            // Affected items interleave the report's path lists; see AffectedItems.
            var affectedItems = AffectedItems(report);
            // Each non-null collision pair is rendered as "first <> second". A missing pair list
            // gives null, which FormatList prints as "none".
            var collidingPaths = report?.ManifestPathCollisionPairs is { } pairs
                ? pairs.Where(pair => pair is not null).Select(pair => $"{pair.FirstPath} <> {pair.SecondPath}").ToArray()
                : null;
            // Each progress gap is rendered as its device id followed by its freshness and its
            // exact reported timestamp, or "unavailable" when it has none.
            var progressGaps = report?.PeerProgressGaps is { } coverage
                ? coverage.Select(gap => $"{gap.DeviceId} [{gap.Freshness}; reported={ExactTimestamp(gap.ReportedAtUtc)}]").ToArray()
                : null;
            // One "key: value" line per fact, with "unavailable" for missing report values and
            // "none" for empty lists. The folder-key-offer line is the only entry that can be
            // null. It appears for FolderKeyUnavailable rows, or whenever offer diagnostics exist.
            var technicalLines = new string?[]
            {
                $"code: {code}",
                $"state: {snapshot.State}",
                $"row: {snapshot.RowKind}",
                $"phase: {report?.Phase.ToString() ?? "unavailable"}",
                $"cause: {report?.Cause.ToString() ?? "unavailable"}",
                $"contract: {report?.V.ToString() ?? "unavailable"}",
                $"integrity-failures: {report?.IntegrityFailures.ToString() ?? "unavailable"}",
                $"unreadable-local-files: {report?.UnreadableLocalFiles.ToString() ?? "unavailable"}",
                $"unreadable-local-paths: {FormatList(report?.UnreadableLocalPaths)}",
                $"over-relay-limit-files: {report?.OverRelayLimitFiles.ToString() ?? "unavailable"}",
                $"over-relay-limit-paths: {FormatList(report?.OverRelayLimitPaths)}",
                $"relay-upload-limit-bytes: {report?.RelayUploadLimitBytes.ToString() ?? "unavailable"}",
                $"incompatible-names: {FormatList(report?.IncompatibleInboundPaths)}",
                $"colliding-paths: {FormatList(collidingPaths)}",
                $"integrity-causes: {FormatList(report?.IntegrityFailureCauses)}",
                $"integrity-paths: {FormatList(report?.IntegrityFailurePaths)}{(report?.IntegrityFailurePathsTruncated == true ? " (truncated)" : string.Empty)}",
                $"agent-instance: {report?.AgentInstanceId ?? "unavailable"}",
                snapshot.RowKind == FolderRowKind.FolderKeyUnavailable || snapshot.FolderKeyOfferDiagnostics is not null
                    ? $"folder-key-offer: {snapshot.FolderKeyOfferDiagnostics ?? "unavailable"}"
                    : null,
                $"report-sequence: {report?.ReportSequence.ToString() ?? "unavailable"}",
                $"assignment-generation: {report?.AssignmentGeneration.ToString() ?? "unavailable"}",
                $"evidence: {freshness}",
                $"fact-reported-utc: {ExactTimestamp(report?.ReportedAtUtc)}",
                $"last-report-utc: {ExactTimestamp(snapshot.ReportReceivedUtc)}",
                $"last-attempt-utc: {ExactTimestamp(snapshot.LastAttemptUtc)}",
                $"next-retry-utc: {ExactTimestamp(snapshot.NextRetryUtc)}",
                $"decision-deadline-utc: {ExactTimestamp(decisionDeadline)}",
                $"app-version: {snapshot.AppVersion ?? "unavailable"}",
                $"agent-version: {snapshot.AgentVersion ?? "unavailable"}",
                $"folder-devices: {(snapshot.PeerDeviceNames.Count == 0 ? "unavailable" : string.Join(", ", snapshot.PeerDeviceNames))}",
                $"folder-device-ids: {FormatList(snapshot.PeerDeviceNamesById.Keys.ToArray())}",
                $"missing-peer-device-ids: {FormatList(report?.MissingPeerDeviceIds)}",
                $"peer-progress-gaps: {FormatList(progressGaps)}"
            };
            // Null entries are dropped before joining with the platform's newline sequence.
            var technical = string.Join(Environment.NewLine, technicalLines.Where(line => line is not null));
            // The tooltip is the explanation, or the what-happened text when the explanation is
            // blank.
            var tooltip = string.IsNullOrWhiteSpace(why) ? whatHappened : why;
            // Only Current evidence fills NameProblems; any other freshness gives an empty array.
            // CanAcknowledge is false for every diagnosis built here, RowText repeats the
            // headline, and AccessibilityText joins headline, what happened, why, data safety and
            // resolved-when in that order.
            var diagnosis = new FolderStatusDiagnosis
            {
                Code = code,
                Severity = severity,
                Tone = ToneFor(code, severity, report),
                Headline = headline,
                WhatHappened = whatHappened,
                Why = why,
                DataSafety = dataSafety,
                AutomaticRecovery = automaticRecovery,
                LastAttemptUtc = snapshot.LastAttemptUtc,
                NextRetryUtc = snapshot.NextRetryUtc,
                DecisionDeadlineUtc = decisionDeadline,
                ResolvedWhen = resolvedWhen,
                EvidenceRows = evidence,
                NameProblems = freshness != FolderStatusEvidenceFreshness.Current
                    ? Array.Empty<FolderNameProblem>()
                    : FolderNameProblem.FromReport(report),
                PrimaryAction = primaryAction,
                SecondaryActions = secondaryActions,
                SecondaryIssues = secondary,
                AffectedItems = affectedItems,
                CanAcknowledge = false,
                TechnicalDetails = technical,
                EvidenceFreshness = freshness,
                RowText = headline,
                Tooltip = tooltip,
                AccessibilityText =
                    $"{headline}. {whatHappened} {why} {dataSafety} {resolvedWhen}",
            };
            return diagnosis;
        }

        /// <summary>
        /// Severity decides the tone first. Only severities other than Info, Healthy, Progress,
        /// Waiting and Choice reach the code checks; of those shown here, that means Attention.
        /// Example: "folder.peer_status_unknown" is created as Waiting, so it gets the Waiting tone
        /// even though its code contains "unknown". "folder.sync_check_timed_out" is Attention, so
        /// it gets Unknown.
        /// </summary>
        private static FolderStatusTone ToneFor(
            string code,
            FolderStatusSeverity severity,
            VellaTor.Core.Sync.SyncStatusReport? report)
        {
            if (severity == FolderStatusSeverity.Info)
                return FolderStatusTone.Info;
            if (severity == FolderStatusSeverity.Healthy)
                return FolderStatusTone.Healthy;
            if (severity == FolderStatusSeverity.Progress)
                return FolderStatusTone.Progress;
            if (severity == FolderStatusSeverity.Waiting)
                return FolderStatusTone.Waiting;
            if (severity == FolderStatusSeverity.Choice)
                return FolderStatusTone.Choice;
            // This runs before the integrity test, so the Unknown-built codes "folder.unknown",
            // "folder.sync_check_timed_out" and "folder.checking_timed_out" all get the Unknown
            // tone.
            if (code.Contains("unknown", StringComparison.OrdinalIgnoreCase)
                || code.Contains("timed_out", StringComparison.OrdinalIgnoreCase))
                return FolderStatusTone.Unknown;
            // Matches "folder.download_integrity_failure", the only code built in this class that
            // contains this text.
            if (code.Contains("download_integrity", StringComparison.OrdinalIgnoreCase))
                return FolderStatusTone.Critical;
            // Inviting the owner's first device is a normal, expected setup step rather than a fault.
            if (code is "folder.no_subscriber" or "folder.no_devices")
                return FolderStatusTone.Info;
            // Backfill is created with Attention severity but shown with the Progress tone.
            if (code == "folder.backfill")
                return FolderStatusTone.Progress;
            // Stranded with no donor is Critical only when the report's donor evidence says no
            // peers are configured. Any other donor evidence, or no report, falls through to
            // Action.
            if (code == "folder.stranded_no_donor"
                && report?.DonorEvidence == VellaTor.Core.Sync.DonorWaitEvidence.NoPeersConfigured)
                return FolderStatusTone.Critical;
            // Every other Attention code, such as "folder.status_stale", "folder.legacy_failure"
            // or "folder.disk_full", gets the Action tone.
            return FolderStatusTone.Action;
        }

        /// <summary>
        /// Lists problems besides the primary row from one of two sources. One is the report's
        /// issue list, used only when it is non-empty and flagged complete. The other is the
        /// report's counters, each skipped when the primary row already shows that problem. Without
        /// a report nothing is listed, including when a local condition cleared the report.
        /// </summary>
        private static IReadOnlyList<FolderStatusIssue> SecondaryIssues(
            FolderRowKind primary,
            VellaTor.Core.Sync.SyncStatusReport? report,
            bool folderKeyNeverOffered)
        {
            if (report == null)
                return [];
            var issues = new List<FolderStatusIssue>();
            // A null or empty issue list always leaves the counters in charge.
            if (report.Issues is { Count: > 0 })
            {
                // Only a list flagged complete replaces the counters below; without the flag they stay the safer lower bound.
                if (report.IssuesComplete == true)
                {
                    // Only active issues are considered, up to the first 32 of them in report
                    // order; inactive entries do not count toward that limit.
                    foreach (var issue in report.Issues.Where(issue => issue.Active).Take(32))
                    {
                        // MapIssue returns null for issues the primary row already covers. A
                        // mapped code already present is skipped, so the first issue with each
                        // code wins: two "conflicts" entries keep only the first message.
                        if (MapIssue(issue, primary, folderKeyNeverOffered, report) is { } mapped
                            && issues.All(existing => existing.Code != mapped.Code))
                        {
                            issues.Add(mapped);
                        }
                    }
                    // A complete list replaces the counters entirely, so none of the counter
                    // checks below run.
                    return issues;
                }
            }

            // Waiting-for-donor files are secondary unless the primary row is itself a donor wait
            // or a stranded row.
            if (report.WaitingForDonorFiles > 0
                && primary is not FolderRowKind.WaitingDonor and not FolderRowKind.StrandedNoDonor)
            {
                // This message gets the raw count; the counter messages below format their counts
                // with N0 first.
                issues.Add(new FolderStatusIssue(
                    "secondary.donor_wait",
                    VellaTor.Core.Localization.Loc.TP("Detail_Issues_DonorWaiting", report.WaitingForDonorFiles),
                    Action(FolderStatusActionId.OpenDevices)));
            }
            // Integrity failures are secondary unless they are the primary row.
            if (report.IntegrityFailures > 0 && primary != FolderRowKind.DownloadIntegrityFailure)
            {
                issues.Add(new FolderStatusIssue(
                "secondary.download_integrity_failure",
                VellaTor.Core.Localization.Loc.TF("Detail_Issues_IntegrityFailures", report.IntegrityFailures.ToString("N0")),
                Action(FolderStatusActionId.CheckAgain)));
            }
            // Blocked files are listed only under BlockedGeneric, whose Unknown diagnosis states
            // no count of its own. This issue carries no action.
            if (report.BlockedFiles > 0 && primary == FolderRowKind.BlockedGeneric)
            {
                issues.Add(new FolderStatusIssue(
                    "secondary.blocked_files",
                    VellaTor.Core.Localization.Loc.TF("Detail_Issues_Blocked", report.BlockedFiles.ToString("N0")),
                    null));
            }
            // Conflict decisions are secondary unless Conflicts is the primary row.
            if (report.ConflictDecisionsRequired > 0 && primary != FolderRowKind.Conflicts)
            {
                issues.Add(new FolderStatusIssue(
                    "secondary.conflicts",
                    VellaTor.Core.Localization.Loc.TF("Detail_Issues_Conflicts", report.ConflictDecisionsRequired.ToString("N0")),
                    Action(FolderStatusActionId.ShowConflictCopies)));
            }
            // Files in use fall back to BlockedFiles when the counter is zero but the cause is
            // FileInUse. Example: FilesInUse 0, cause FileInUse and BlockedFiles 3 give 3; any
            // other cause gives 0.
            var filesInUse = report.FilesInUse > 0
                ? report.FilesInUse
                : report.Cause == VellaTor.Core.Sync.SyncCause.FileInUse ? report.BlockedFiles : 0;
            // The review action for files in use is offered disabled.
            if (filesInUse > 0 && primary != FolderRowKind.WaitingFileInUse)
            {
                issues.Add(new FolderStatusIssue(
                    "secondary.files_in_use",
                    VellaTor.Core.Localization.Loc.TF("Detail_Issues_FilesInUse", filesInUse.ToString("N0")),
                    Disabled(FolderStatusActionId.ReviewFilesInUse)));
            }
            // The same fallback applies to unshared local changes: a zero count with cause
            // LocalChangesNotShared uses BlockedFiles.
            var localChangesNotShared = report.LocalChangesNotSharedCount > 0
                ? report.LocalChangesNotSharedCount
                : report.Cause == VellaTor.Core.Sync.SyncCause.LocalChangesNotShared ? report.BlockedFiles : 0;
            if (localChangesNotShared > 0 && primary != FolderRowKind.LocalChangesNotShared)
            {
                issues.Add(new FolderStatusIssue(
                    "secondary.local_changes",
                    VellaTor.Core.Localization.Loc.TF("Detail_Issues_LocalChangesNotShared", localChangesNotShared.ToString("N0")),
                    Action(FolderStatusActionId.ReviewLocalChanges)));
            }
            // Pending owner decisions are added under every primary row. Create filters out
            // exactly "secondary.owner_pending_decisions" for owner choice, and both this path and
            // MapIssue produce that code.
            if (report.OwnerPendingDecisions > 0)
            {
                issues.Add(new FolderStatusIssue(
                    "secondary.owner_pending_decisions",
                    VellaTor.Core.Localization.Loc.TP("Detail_Issues_OwnerPendingDecisions", report.OwnerPendingDecisions),
                    Disabled(FolderStatusActionId.ReviewLocalChanges)));
            }
            // Path collisions fall back to one when the counter is zero but the cause is
            // PathCollision, so the cause alone still yields a count of 1.
            var pathCollisions = report.PathCollisions > 0
                ? report.PathCollisions
                : report.Cause == VellaTor.Core.Sync.SyncCause.PathCollision ? 1 : 0;
            // The action opens the name-problem review when the report yields name problems,
            // otherwise the folder.
            if (pathCollisions > 0 && primary != FolderRowKind.PathCollision)
            {
                issues.Add(new FolderStatusIssue(
                    "secondary.path_collisions",
                    VellaTor.Core.Localization.Loc.TF("Detail_Issues_PathCollisions", pathCollisions.ToString("N0")),
                    FolderNameProblem.FromReport(report).Count > 0
                        ? Action(FolderStatusActionId.ReviewNameProblems)
                        : Action(FolderStatusActionId.OpenFolder)));
            }
            // Counter issues keep the order of the checks above.
            return issues;
        }

        /// <summary>
        /// Turns one reported issue into a secondary issue, or null when the primary row already
        /// covers it. The code gets a "secondary." prefix, so "conflicts" becomes
        /// "secondary.conflicts"; SecondaryIssues deduplicates on that prefixed code.
        /// </summary>
        private static FolderStatusIssue? MapIssue(
            VellaTor.Core.Sync.SyncStatusIssue issue,
            FolderRowKind primary,
            bool folderKeyNeverOffered,
            VellaTor.Core.Sync.SyncStatusReport report)
        {
            if (IsPrimaryIssue(issue.Code, primary))
                return null;
            // Only some codes carry an action. The rest, including state-named conditions such as
            // "uploads_held" or "relay_capacity", get null.
            FolderStatusAction? action = issue.Code switch
            {
                "donor_wait" => Action(FolderStatusActionId.OpenDevices),
                "conflicts" or "local_divergence" => Action(FolderStatusActionId.ShowConflictCopies),
                "local_changes_not_shared" => Action(FolderStatusActionId.ReviewLocalChanges),
                "path_collision" => FolderNameProblem.FromReport(report).Count > 0
                    ? Action(FolderStatusActionId.ReviewNameProblems)
                    : Action(FolderStatusActionId.OpenFolder),
                "file_in_use" => Disabled(FolderStatusActionId.ReviewFilesInUse),
                "download_integrity_failure" => Action(FolderStatusActionId.CheckAgain),
                "folder_not_writable" => Action(FolderStatusActionId.OpenFolder),
                "folder_key_unavailable" => Action(FolderStatusActionId.OpenDevices),
                _ => null
            };
            var code = "secondary." + issue.Code;
            // Donor waits are dropped under a donor-wait or stranded primary row.
            if (issue.Code == "donor_wait"
                && primary is FolderRowKind.WaitingDonor or FolderRowKind.StrandedNoDonor)
            {
                return null;
            }
            // A missing count reads as zero, so a counted message such as the conflicts text then
            // shows 0.
            var count = issue.Count ?? 0;
            // Counted codes format their count. State-named conditions reuse the state headline.
            // An unrecognised code is shown as the generic additional-issue text, followed by ": "
            // and the raw code.
            var message = issue.Code switch
            {
                "donor_wait" => VellaTor.Core.Localization.Loc.TP("Detail_Issues_DonorWaiting", count),
                "conflicts" or "local_divergence" => VellaTor.Core.Localization.Loc.TF("Detail_Issues_Conflicts", count.ToString("N0")),
                "local_changes_not_shared" => VellaTor.Core.Localization.Loc.TF("Detail_Issues_LocalChangesNotShared", count.ToString("N0")),
                "path_collision" => VellaTor.Core.Localization.Loc.TF("Detail_Issues_PathCollisions", count.ToString("N0")),
                "file_in_use" => VellaTor.Core.Localization.Loc.TF("Detail_Issues_FilesInUse", count.ToString("N0")),
                "owner_pending_decisions" => VellaTor.Core.Localization.Loc.TP("Detail_Issues_OwnerPendingDecisions", count),
                "download_integrity_failure" => VellaTor.Core.Localization.Loc.TF("Detail_Issues_IntegrityFailures", count.ToString("N0")),
                // Conditions named by the state they describe.
                "uploads_held" => VellaTor.Core.Localization.Loc.T("Dash_State_UploadsHeld"),
                "relay_capacity" => VellaTor.Core.Localization.Loc.T("Send_RefusedRelayStorage"),
                "folder_not_writable" => VellaTor.Core.Localization.Loc.T("Dash_State_FolderNotWritable"),
                "file_over_relay_limit" => VellaTor.Core.Localization.Loc.T("Dash_State_FileOverRelayLimit"),
                "e2e_policy_downgrade_refused" => VellaTor.Core.Localization.Loc.T("Dash_State_E2ePolicyDowngradeRefused"),
                "e2e_device_without_encryption" => VellaTor.Core.Localization.Loc.T("Dash_State_E2eDeviceWithoutEncryption"),
                "e2e_plaintext_revision_refused" => VellaTor.Core.Localization.Loc.T("Dash_State_E2ePlaintextRevisionRefused"),
                "folder_key_unavailable" => FolderKeyUnavailableHeadline(folderKeyNeverOffered),
                _ => VellaTor.Core.Localization.Loc.T("FolderDiagnosis_IssueAdditional") + ": " + issue.Code
            };
            return new FolderStatusIssue(code, message, action);
        }

        /// <summary>
        /// Links each reported issue code to the row kind that already displays it. Several codes
        /// share a row: "relay_capacity" and "server_unreachable" both belong to WaitingServer, the
        /// three peer codes to WaitingPeer, and "donor_wait" to either donor row. Codes not listed
        /// here, including "owner_pending_decisions", are never treated as primary.
        /// </summary>
        private static bool IsPrimaryIssue(string code, FolderRowKind primary) => code switch
        {
            "disk_full" => primary == FolderRowKind.DiskFull,
            "signed_out" => primary == FolderRowKind.SignedOut,
            "root_missing" => primary == FolderRowKind.RootMissing,
            "quota_exceeded" => primary == FolderRowKind.Quota,
            "local_folder_unreadable" => primary == FolderRowKind.LocalFolderUnreadable,
            "folder_not_writable" => primary == FolderRowKind.FolderNotWritable,
            "file_over_relay_limit" => primary == FolderRowKind.FileOverRelayLimit,
            "e2e_policy_downgrade_refused" => primary == FolderRowKind.E2ePolicyDowngradeRefused,
            "e2e_device_without_encryption" => primary == FolderRowKind.E2eDeviceWithoutEncryption,
            "e2e_plaintext_revision_refused" => primary == FolderRowKind.E2ePlaintextRevisionRefused,
            "folder_key_unavailable" => primary == FolderRowKind.FolderKeyUnavailable,
            // A capacity refusal is already told by the server row.
            "relay_capacity" or "server_unreachable" => primary == FolderRowKind.WaitingServer,
            "peer_offline" or "peer_syncing" or "peer_status_unknown" => primary == FolderRowKind.WaitingPeer,
            "rate_limited" => primary == FolderRowKind.WaitingRateLimited,
            "encrypted_upload_waiting_for_relay" => primary == FolderRowKind.WaitingRelayThrottled,
            "file_in_use" => primary == FolderRowKind.WaitingFileInUse,
            "uploads_held" => primary == FolderRowKind.WaitingUploadsHeld,
            "joined_not_syncing" => primary == FolderRowKind.JoinedNotSyncing,
            "no_subscriber" => primary == FolderRowKind.NoSubscriber,
            "donor_wait" => primary is FolderRowKind.WaitingDonor or FolderRowKind.StrandedNoDonor,
            "local_divergence" => primary == FolderRowKind.LocalDivergence,
            "path_collision" => primary == FolderRowKind.PathCollision,
            "local_changes_not_shared" => primary == FolderRowKind.LocalChangesNotShared,
            "conflicts" => primary == FolderRowKind.Conflicts,
            "download_integrity_failure" => primary == FolderRowKind.DownloadIntegrityFailure,
            _ => false
        };

        /// <summary>
        /// Builds the human-readable evidence table. The freshness row comes first and is always
        /// added. The other rows appear only when their value exists: receive, attempt and retry
        /// times, progress, free disk space, incomplete issue coverage, relay capacity figures,
        /// role, refinement evidence and peer device names.
        /// </summary>
        private static IReadOnlyList<FolderStatusEvidenceRow> Evidence(
            FolderStatusDiagnosisSnapshot snapshot,
            FolderStatusEvidenceFreshness freshness)
        {
            var report = snapshot.Report;
            // The freshness value key is built from the enum name, so Stale reads
            // "FolderDiagnosis_Freshness_Stale".
            var rows = new List<FolderStatusEvidenceRow>
            {
                new(
                    VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_Freshness"),
                    VellaTor.Core.Localization.Loc.T($"FolderDiagnosis_Freshness_{freshness}"))
            };
            // Each time row is added only when its value is present, and is formatted through
            // FormatLocalDateTime.
            if (snapshot.ReportReceivedUtc is { } lastReport)
                rows.Add(new(VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_LastReport"), VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatLocalDateTime(lastReport)));
            if (snapshot.LastAttemptUtc is { } lastAttempt)
                rows.Add(new(VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_LastAttempt"), VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatLocalDateTime(lastAttempt)));
            if (snapshot.NextRetryUtc is { } nextRetry)
                rows.Add(new(VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_NextRetry"), VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatLocalDateTime(nextRetry)));
            // Report-derived rows are skipped entirely without a report, as happens after a local
            // condition cleared it.
            if (report != null)
            {
                // Progress shows "done / total" with group separators whenever either count is
                // positive. Example: 1234 of 5000 shows as "1,234 / 5,000" under an English
                // culture.
                if (report.FilesTotal > 0 || report.FilesDone > 0)
                    rows.Add(new(VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_Progress"), $"{report.FilesDone:N0} / {report.FilesTotal:N0}"));
                // Zero or negative free space is treated as not reported.
                if (report.DiskFreeBytes > 0)
                    rows.Add(new(VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_FreeSpace"), VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatSize(report.DiskFreeBytes)));
                // Only an explicit false adds the incomplete-coverage row; a null flag adds
                // nothing.
                if (report.IssuesComplete == false)
                    rows.Add(new(
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_IssueCoverage"),
                        VellaTor.Core.Localization.Loc.T("FolderDiagnosis_IssueCoverage_Incomplete")));
            }
            // The relay-side facts the owner needs to act: what this account currently holds, the ceiling
            // it must fit under, and what this one transfer wanted.
            var relayCapacity = VellaTor.Core.Sync.SyncStatusIssueProjection
                .RelayCapacityIssue(report)
                ?.Capacity;
            // Capacity rows use the raw field names as labels and N0-formatted byte counts.
            // AddRelayBytes skips absent values, so any subset of the four may appear.
            if (relayCapacity is not null)
            {
                void AddRelayBytes(string field, long? bytes)
                {
                    if (bytes is { } value)
                        rows.Add(new(field, value.ToString("N0")));
                }

                AddRelayBytes("maxTotalStagedBytes", relayCapacity.MaxTotalStagedBytes);
                AddRelayBytes("totalStagedBytes", relayCapacity.TotalStagedBytes);
                AddRelayBytes("reservedBytes", relayCapacity.ReservedBytes);
                AddRelayBytes("requestedBytes", relayCapacity.RequestedBytes);
            }
            // The role string is parsed and shown through its localized resource key.
            if (!string.IsNullOrWhiteSpace(snapshot.CurrentRole))
                rows.Add(new(VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_Role"), VellaTor.Core.Localization.Loc.T(VellaTor.Launcher.Cross.Models.ContactFolderVocabulary.RoleResourceKey(VellaTor.Launcher.Cross.Models.ContactFolderVocabulary.ParseRole(snapshot.CurrentRole)))));
            if (!string.IsNullOrWhiteSpace(snapshot.RefinementEvidence))
                rows.Add(new(VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Evidence_Check"), snapshot.RefinementEvidence));
            // Peer device names are joined with commas under the OpenFolderScope action label.
            if (snapshot.PeerDeviceNames.Count > 0)
                rows.Add(new(VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Action_OpenFolderScope"), string.Join(", ", snapshot.PeerDeviceNames)));
            return rows;
        }

        /// <summary>
        /// Describes files the relay refused because of size. Paths listed as unattributed, or all
        /// paths when no positive limit is known, are told with the refused-as-too-large text; the
        /// rest are told as over the described limit. An ellipsis marks a truncated or partial list
        /// and is attached to whichever part comes last.
        /// </summary>
        internal static string DescribeOverRelayLimit(VellaTor.Core.Sync.SyncStatusReport report)
        {
            // Passed to SanitizeAffectedPaths: true on non-Windows systems, false on Windows.
            var fileName = !OperatingSystem.IsWindows();
            var attributable = VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(report.OverRelayLimitPaths, fileName);
            // Example of a partial list: OverRelayLimitFiles 5 with 3 sanitized paths adds " …"
            // even when the truncated flag is false.
            var ellipsis = report.OverRelayLimitPathsTruncated || report.OverRelayLimitFiles > attributable.Count ? " …" : string.Empty;
            var limit = report.RelayUploadLimitBytes;
            // With no listed path, only counts can be given: the over-limit text with the
            // described limit when the limit is positive, otherwise the refused text.
            if (attributable.Count == 0)
            {
                return limit > 0
                    ? VellaTor.Core.Localization.Loc.TF("Dash_Attention_FileOverRelayLimit", report.OverRelayLimitFiles.ToString("N0"), VellaTor.Core.Transfers.RelayTransferLimits.Describe(limit))
                    : VellaTor.Core.Localization.Loc.TF("Dash_Attention_FileRefusedAsTooLarge", report.OverRelayLimitFiles.ToString("N0"));
            }

            // With no positive limit every listed path lands in stillTooLarge. The over-limit
            // text, and with it RelayTransferLimits.Describe, is therefore only used with a
            // positive limit. Matching is ordinal and case-sensitive.
            var unattributed = limit <= 0
                ? attributable.ToHashSet(StringComparer.Ordinal)
                : VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(report.OverRelayLimitUnattributedPaths, fileName).ToHashSet(StringComparer.Ordinal);
            // Example: paths a, b, c with c unattributed and a positive limit give "a, b" as
            // oversized and "c …" as still too large when the ellipsis applies.
            var oversized = attributable.Where(path => !unattributed.Contains(path)).ToArray();
            var stillTooLarge = attributable.Where(unattributed.Contains).ToArray();
            var parts = new List<string>();
            // The ellipsis goes on this part only when no still-too-large part follows it.
            if (oversized.Length > 0)
            {
                parts.Add(VellaTor.Core.Localization.Loc.TF(
                    "Dash_Attention_FileOverRelayLimit",
                    $"{string.Join(", ", oversized)}{(stillTooLarge.Length == 0 ? ellipsis : string.Empty)}",
                    VellaTor.Core.Transfers.RelayTransferLimits.Describe(limit)));
            }
            if (stillTooLarge.Length > 0)
            {
                parts.Add(VellaTor.Core.Localization.Loc.TF(
                    "Dash_Attention_FileRefusedAsTooLarge",
                    string.Join(", ", stillTooLarge) + ellipsis));
            }
            // Parts are joined with a space, with the over-limit part first.
            return string.Join(" ", parts);
        }

        /// <summary>
        /// With no unreadable files counted, the whole-folder unreadable text is used. Otherwise
        /// the files text is used, followed by the excluded note listing the sanitized paths when
        /// any remain.
        /// </summary>
        internal static string DescribeLocalUnreadable(VellaTor.Core.Sync.SyncStatusReport report)
        {
            if (report.UnreadableLocalFiles <= 0)
                return VellaTor.Core.Localization.Loc.T("Dash_Attention_LocalFolderUnreadable");
            // Same platform flag as in DescribeOverRelayLimit: true off Windows.
            var unreadable = VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(report.UnreadableLocalPaths, !OperatingSystem.IsWindows());
            var key = VellaTor.Core.Localization.Loc.T("Dash_Attention_FilesUnreadable");
            return unreadable.Count == 0
                ? key
                : key + " " + VellaTor.Core.Localization.Loc.TF("Dash_Excluded_Note", string.Join(", ", unreadable));
        }
        /// <summary>
        /// Null or empty lists print "none" in the technical details.
        /// </summary>
        private static string FormatList(IReadOnlyList<string>? values)
            => values is { Count: > 0 } ? string.Join(", ", values) : "none";
        /// <summary>
        /// Interleaves the report's path lists round-robin so that each kind of problem gets early
        /// slots, then sanitizes the combined list. Example: integrity [a, b], unreadable [c] and
        /// current file d give a, c, d, b before sanitizing. A null report gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> AffectedItems(VellaTor.Core.Sync.SyncStatusReport? report)
        {
            if (report is null)
                return [];
            // Within each round the array order decides: integrity failures, unreadable,
            // over-limit, remote deletes, two-sided edits, unshared changes, donor waits,
            // incompatible names, held case variants, and finally the current file.
            var ordered = new IReadOnlyList<string>[]
            {
                report.IntegrityFailurePaths ?? Array.Empty<string>(),
                report.UnreadableLocalPaths ?? Array.Empty<string>(),
                report.OverRelayLimitPaths ?? Array.Empty<string>(),
                report.RemoteDeletePaths ?? Array.Empty<string>(),
                report.TwoSidedEditPaths ?? Array.Empty<string>(),
                report.LocalChangesNotShared ?? Array.Empty<string>(),
                report.WaitingForDonorPaths ?? Array.Empty<string>(),
                report.IncompatibleInboundPaths ?? Array.Empty<string>(),
                report.CaseVariantHeldPaths ?? Array.Empty<string>(),
                string.IsNullOrWhiteSpace(report.CurrentFile) ? Array.Empty<string>() : [report.CurrentFile]
            };
            var candidates = new List<string>();
            // The array always has ten sources, so Max always has values. When all are empty it is
            // 0 and no candidates are added.
            var maxCount = ordered.Max(source => source.Count);
            for (var index = 0; index < maxCount; index++)
                foreach (var source in ordered)
                    if (index < source.Count)
                        candidates.Add(source[index]);
            return VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(candidates, !OperatingSystem.IsWindows());
        }
        /// <summary>
        /// Starts from the fixed integrity explanation. With a positive failure count it appends
        /// the count, together with the causes joined by commas when the report lists any; causes
        /// are inserted as given, without translation.
        /// </summary>
        private static string DescribeIntegrityFailure(VellaTor.Core.Sync.SyncStatusReport? report)
        {
            var baseWhy = VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_Integrity");
            // A null report or a non-positive count returns the base text alone.
            if (report is null || report.IntegrityFailures <= 0)
                return baseWhy;
            var causes = report.IntegrityFailureCauses;
            var summary = causes is { Count: > 0 } ? string.Join(", ", causes) : null;
            var attribution = summary is null
                ? VellaTor.Core.Localization.Loc.TF("FolderDiagnosis_Why_IntegrityCount", report.IntegrityFailures.ToString("N0"))
                : VellaTor.Core.Localization.Loc.TF("FolderDiagnosis_Why_IntegrityCountCause", report.IntegrityFailures.ToString("N0"), summary);
            return baseWhy + " " + attribution;
        }
        /// <summary>
        /// Precedence: both remote-delete divergences and two-sided edits give the mixed text;
        /// otherwise edits, then remote deletes. With neither counter positive, the generic
        /// divergence text is used.
        /// </summary>
        private static string DescribeDivergence(VellaTor.Core.Sync.SyncStatusReport report)
        {
            if (report.RemoteDeleteDivergences > 0 && report.TwoSidedEditConflicts > 0)
                return VellaTor.Core.Localization.Loc.T("Dash_Attention_MixedDivergence");
            if (report.TwoSidedEditConflicts > 0)
                return VellaTor.Core.Localization.Loc.T("Dash_Attention_TwoSidedEditConflict");
            if (report.RemoteDeleteDivergences > 0)
                return VellaTor.Core.Localization.Loc.T("Dash_Attention_RemoteDeleteDivergence");
            return VellaTor.Core.Localization.Loc.T("Dash_Attention_LocalDivergence");
        }

        /// <summary>
        /// Evidence freshness of the structured report. No report, or no receive time, is
        /// Unavailable. An up-to-date row without the agent's own timestamp is Stale. Otherwise the
        /// result is Current only when IsStatusReportFresh accepts the receive time and, if
        /// present, the agent timestamp as well.
        /// </summary>
        private static FolderStatusEvidenceFreshness StructuredFreshness(FolderStatusDiagnosisSnapshot snapshot)
        {
            if (snapshot.Report is null || snapshot.ReportReceivedUtc is null)
                return FolderStatusEvidenceFreshness.Unavailable;
            // An up-to-date claim must carry the agent's reported timestamp.
            if (snapshot.Report.ReportedAtUtc is null
                && snapshot.RowKind is FolderRowKind.UpToDate or FolderRowKind.UpToDateVerified)
                return FolderStatusEvidenceFreshness.Stale;
            // An accepted receive time combined with a rejected agent timestamp gives Stale; a
            // missing agent timestamp counts only against up-to-date rows.
            return FolderPresentationReducer.IsStatusReportFresh(snapshot.ReportReceivedUtc, snapshot.NowUtc)
                && (snapshot.Report.ReportedAtUtc is not { } reported
                    || FolderPresentationReducer.IsStatusReportFresh(reported, snapshot.NowUtc))
                    ? FolderStatusEvidenceFreshness.Current
                    : FolderStatusEvidenceFreshness.Stale;
        }

        /// <summary>
        /// True only for a non-None signal whose observation time is not in the future and at most
        /// StatusReportFreshnessWindow old. A signal exactly one window old still counts.
        /// </summary>
        private static bool IsLegacyCurrent(FolderStatusDiagnosisSnapshot snapshot)
            => snapshot.LegacySignal != MainWindow.FolderStatusSignal.None
                && snapshot.LegacySignalObservedUtc is { } observed
                && snapshot.NowUtc >= observed
                && snapshot.NowUtc - observed <= FolderPresentationReducer.StatusReportFreshnessWindow;

        /// <summary>
        /// A null deadline is never reached; a deadline equal to now counts as reached.
        /// </summary>
        private static bool IsExpired(DateTimeOffset? deadlineUtc, DateTimeOffset nowUtc)
            => deadlineUtc is { } deadline && nowUtc >= deadline;

        /// <summary>
        /// The headline key for a phase comes from MainWindow.SyncingStatusKey.
        /// </summary>
        private static string HeadlineForPhase(VellaTor.Core.Sync.SyncPhase phase)
            => VellaTor.Core.Localization.Loc.T(MainWindow.SyncingStatusKey(phase));

        /// <summary>
        /// Maps the report cause to the peer-wait code. Causes other than the three listed share
        /// "folder.peer_wait".
        /// </summary>
        private static string PeerCode(VellaTor.Core.Sync.SyncCause cause) => cause switch
        {
            VellaTor.Core.Sync.SyncCause.PeerSyncing => "folder.peer_syncing",
            VellaTor.Core.Sync.SyncCause.PeerOffline => "folder.peer_offline_legacy",
            VellaTor.Core.Sync.SyncCause.PeerStatusUnknown => "folder.peer_status_unknown",
            _ => "folder.peer_wait"
        };

        /// <summary>
        /// Explanation precedence for a peer wait. Non-blank refinement evidence comes first. Next
        /// is the fleet-coverage text, when the cause is PeerStatusUnknown and missing peer ids
        /// exist. Then the generic peer text followed by the known device names. Last is a
        /// cause-specific text.
        /// </summary>
        private static string DescribePeerWait(
            FolderStatusDiagnosisSnapshot snapshot,
            VellaTor.Core.Sync.SyncStatusReport report)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.RefinementEvidence))
                return snapshot.RefinementEvidence;
            if (report.Cause == VellaTor.Core.Sync.SyncCause.PeerStatusUnknown
                && report.MissingPeerDeviceIds is { Count: > 0 })
                return DescribeFleetCoverage(snapshot, report);
            if (snapshot.PeerDeviceNames.Count > 0)
                return $"{VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_PeerUnknown")} {VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Action_OpenFolderScope")}: {string.Join(", ", snapshot.PeerDeviceNames)}.";
            // PeerOffline mentions queued uploads only when there are some. PeerOffline with none,
            // and every unlisted cause, get the generic unknown-peer text.
            return report.Cause switch
            {
                VellaTor.Core.Sync.SyncCause.PeerSyncing => VellaTor.Core.Localization.Loc.T("Dash_Waiting_PeerSyncing"),
                VellaTor.Core.Sync.SyncCause.PeerOffline when report.QueuedUploads > 0
                    => VellaTor.Core.Localization.Loc.TF("Dash_Waiting_Peer", report.QueuedUploads),
                _ => VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_PeerUnknown")
            };
        }

        /// <summary>
        /// Names each device that has not reported progress. Names come from PeerDeviceNamesById
        /// when the id is non-blank and known, and are passed to FolderPeerDisplayName.Resolve with
        /// the id. The freshness values "stale" and "never" add a label after a dash. Blank entries
        /// and case-insensitive duplicates are dropped.
        /// </summary>
        private static string DescribeFleetCoverage(
            FolderStatusDiagnosisSnapshot snapshot,
            VellaTor.Core.Sync.SyncStatusReport report)
        {
            // The fallback applies to the whole list. An empty but non-null PeerProgressGaps does
            // not fall back to MissingPeerDeviceIds, and synthesized gaps get the freshness
            // "unknown", which adds no label.
            var gaps = report.PeerProgressGaps
                ?? (report.MissingPeerDeviceIds ?? Array.Empty<string>())
                    .Select(id => new VellaTor.Core.Sync.PeerProgressGap(id, "unknown", null))
                    .ToArray();
            var names = gaps
                .Select(gap =>
                {
                    var name = VellaTor.Launcher.Cross.Services.FolderPeerDisplayName.Resolve(
                        !string.IsNullOrWhiteSpace(gap.DeviceId) && snapshot.PeerDeviceNamesById.TryGetValue(gap.DeviceId, out var knownName)
                            ? knownName
                            : null,
                        gap.DeviceId);
                    // Any freshness value other than "stale" or "never" adds nothing.
                    var freshnessLabel = gap.Freshness switch
                    {
                        "stale" => VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Freshness_Stale"),
                        "never" => VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Freshness_Unavailable"),
                        _ => string.Empty
                    };
                    // Example: known name N with freshness "never" becomes N, a dash and the
                    // unavailable label.
                    return string.IsNullOrWhiteSpace(freshnessLabel) ? name : name + " — " + freshnessLabel;
                })
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // With no names left, only the incomplete-coverage body is shown.
            return names.Length != 0
                ? $"{VellaTor.Core.Localization.Loc.T("SyncCheck_Incomplete_Body")} {VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Action_OpenFolderScope")}: {string.Join(", ", names)}."
                : VellaTor.Core.Localization.Loc.T("SyncCheck_Incomplete_Body");
        }

        /// <summary>
        /// Ids from progress gaps come first, then missing peer ids. Duplicates and nulls are left
        /// for the callers to filter.
        /// </summary>
        private static IEnumerable<string> CoverageGapIds(VellaTor.Core.Sync.SyncStatusReport report)
            => (report.PeerProgressGaps?.Select(gap => gap.DeviceId) ?? Array.Empty<string>())
                .Concat(report.MissingPeerDeviceIds ?? Array.Empty<string>());

        private static string DescribeOfflineCoverage(
            FolderStatusDiagnosisSnapshot snapshot,
            VellaTor.Core.Sync.SyncStatusReport report)
        {
            // Null ids become empty strings before lookup. Names that resolve blank are dropped
            // and the rest are deduplicated case-insensitively; any remaining names are formatted
            // into the named offline text.
            var names = CoverageGapIds(report)
                .Select(id => id ?? string.Empty)
                .Select(id => VellaTor.Launcher.Cross.Services.FolderPeerDisplayName.Resolve(
                    snapshot.PeerDeviceNamesById.TryGetValue(id, out var knownName) ? knownName : null,
                    id))
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return names.Length != 0
                ? VellaTor.Core.Localization.Loc.TF("FolderDiagnosis_Why_OfflinePeerNamed", string.Join(", ", names))
                : VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_OfflinePeer");
        }

        /// <summary>
        /// Owner and editor roles, in any letter case, get the main explanation; any other role, or
        /// none, gets the reader wording.
        /// </summary>
        private static string DescribeLocalChanges(string? currentRole)
            => string.Equals(currentRole, "owner", StringComparison.OrdinalIgnoreCase)
                || string.Equals(currentRole, "editor", StringComparison.OrdinalIgnoreCase)
                ? VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_LocalChangesNotShared")
                : VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Why_LocalChangesNotShared_Reader");

        /// <summary>
        /// Attention text for name and case problems. heldCount is the larger of the reported hold
        /// count and the number of sanitized held paths, so either source alone is enough to
        /// mention held case variants.
        /// </summary>
        internal static string PathCollisionAttention(VellaTor.Core.Sync.SyncStatusReport report)
        {
            var heldCount = Math.Max(
                report.CaseVariantHoldCount,
                VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(report.CaseVariantHeldPaths, false).Count);
            // Incompatible inbound names take precedence: they give the name instructions,
            // followed by the held text after a blank line when anything is held.
            if (VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(report.IncompatibleInboundPaths, false).Count > 0)
            {
                return heldCount <= 0
                    ? VellaTor.Core.Localization.Loc.T("FolderName_Instructions")
                    : VellaTor.Core.Localization.Loc.T("FolderName_Instructions") + "\n\n" + VellaTor.Core.Localization.Loc.T("Dash_Attention_CaseVariantHeld");
            }
            // Nothing held and no incompatible names leaves only the generic collision text.
            if (heldCount == 0)
                return VellaTor.Core.Localization.Loc.T("Dash_Attention_PathCollision");
            // Collisions beyond the held ones get the collision text as well. Example: 3
            // collisions with 2 held give both texts; 2 and 2 give only the held text.
            return report.PathCollisions > heldCount
                ? VellaTor.Core.Localization.Loc.T("Dash_Attention_CaseVariantHeld") + "\n\n" + VellaTor.Core.Localization.Loc.T("Dash_Attention_PathCollision")
                : VellaTor.Core.Localization.Loc.T("Dash_Attention_CaseVariantHeld");
        }

        /// <summary>
        /// With name problems present, the attention text stands alone. Otherwise the sanitized
        /// incompatible and held paths are appended as a bulleted list after a blank line.
        /// </summary>
        private static string DescribePathCollision(VellaTor.Core.Sync.SyncStatusReport report)
        {
            if (FolderNameProblem.FromReport(report).Count > 0)
                return PathCollisionAttention(report);
            var paths = VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(report.IncompatibleInboundPaths, false)
                .Concat(VellaTor.Core.Sync.SyncStatusReport.SanitizeAffectedPaths(report.CaseVariantHeldPaths, false))
                .ToList();
            // Paths are listed incompatible first, then held; an entry present in both lists
            // appears twice.
            return paths.Count == 0
                ? PathCollisionAttention(report)
                : PathCollisionAttention(report) + "\n\n" + string.Join('\n', paths.Select(path => "• " + path));
        }

        /// <summary>
        /// Each state listed here has its own arm in ProjectState.
        /// </summary>
        internal static readonly IReadOnlySet<FolderSyncState> SupportedStates =
            new HashSet<FolderSyncState>
            {
                FolderSyncState.Idle, FolderSyncState.Checking, FolderSyncState.Connected,
                FolderSyncState.InitialSyncStalled, FolderSyncState.InSync, FolderSyncState.Syncing, FolderSyncState.Pending,
                FolderSyncState.NoDevices, FolderSyncState.NotSyncedHere, FolderSyncState.NoLongerShared, FolderSyncState.AgentNotRunning,
                FolderSyncState.Paused, FolderSyncState.Offline, FolderSyncState.Error
            };

        /// <summary>
        /// Each row kind listed here has a named arm in ProjectRow.
        /// </summary>
        internal static readonly IReadOnlySet<FolderRowKind> SupportedRowKinds =
            new HashSet<FolderRowKind>
            {
                FolderRowKind.RestingUnchanged, FolderRowKind.Syncing, FolderRowKind.Preparing, FolderRowKind.UpToDate,
                FolderRowKind.UpToDateVerified, FolderRowKind.Checking, FolderRowKind.Backfill, FolderRowKind.DiskFull,
                FolderRowKind.RootMissing, FolderRowKind.SignedOut, FolderRowKind.Quota, FolderRowKind.LocalFolderUnreadable,
                FolderRowKind.FolderNotWritable, FolderRowKind.JoinedNotSyncing, FolderRowKind.FolderKeyUnavailable,
                FolderRowKind.LocalDivergence, FolderRowKind.PathCollision, FolderRowKind.LocalChangesNotShared, FolderRowKind.Conflicts,
                FolderRowKind.WaitingServer, FolderRowKind.WaitingPeer, FolderRowKind.WaitingRateLimited,
                FolderRowKind.WaitingRelayThrottled, FolderRowKind.WaitingFileInUse, FolderRowKind.WaitingUploadsHeld,
                FolderRowKind.DownloadIntegrityFailure, FolderRowKind.BlockedGeneric, FolderRowKind.NoSubscriber,
                FolderRowKind.WaitingDonor, FolderRowKind.StrandedNoDonor, FolderRowKind.FileOverRelayLimit,
                FolderRowKind.E2ePolicyDowngradeRefused, FolderRowKind.E2ePlaintextRevisionRefused,
                FolderRowKind.E2eDeviceWithoutEncryption
            };

        /// <summary>
        /// Of these causes, the ones this class reads by name are Ok, PeerSyncing, PeerOffline,
        /// PeerStatusUnknown, NoSubscriber, FileInUse, LocalChangesNotShared and PathCollision; all
        /// other causes pass only through the row kind and state.
        /// </summary>
        internal static readonly IReadOnlySet<VellaTor.Core.Sync.SyncCause> SupportedCauses =
            new HashSet<VellaTor.Core.Sync.SyncCause>
            {
                VellaTor.Core.Sync.SyncCause.Ok, VellaTor.Core.Sync.SyncCause.OfflineNoNetwork,
                VellaTor.Core.Sync.SyncCause.PeerOffline, VellaTor.Core.Sync.SyncCause.PeerSyncing,
                VellaTor.Core.Sync.SyncCause.PeerStatusUnknown, VellaTor.Core.Sync.SyncCause.ServerUnreachable,
                VellaTor.Core.Sync.SyncCause.RelayCapacityExceeded,
                VellaTor.Core.Sync.SyncCause.SyncingLocalNotReady, VellaTor.Core.Sync.SyncCause.RateLimited,
                VellaTor.Core.Sync.SyncCause.EncryptedUploadWaitingForRelay, VellaTor.Core.Sync.SyncCause.FileInUse, VellaTor.Core.Sync.SyncCause.UploadsHeld,
                VellaTor.Core.Sync.SyncCause.DiskFull, VellaTor.Core.Sync.SyncCause.SignedOut,
                VellaTor.Core.Sync.SyncCause.RootMissing, VellaTor.Core.Sync.SyncCause.QuotaExceeded,
                VellaTor.Core.Sync.SyncCause.LocalFolderUnreadable, VellaTor.Core.Sync.SyncCause.PathCollision,
                VellaTor.Core.Sync.SyncCause.CaseVariantConflict, VellaTor.Core.Sync.SyncCause.LocalChangesNotShared,
                VellaTor.Core.Sync.SyncCause.WaitingForInitialDownload, VellaTor.Core.Sync.SyncCause.NoSubscriber,
                VellaTor.Core.Sync.SyncCause.WaitingForDonor, VellaTor.Core.Sync.SyncCause.StrandedNoDonor, VellaTor.Core.Sync.SyncCause.FileOverRelayLimit,
                VellaTor.Core.Sync.SyncCause.E2ePolicyDowngradeRefused, VellaTor.Core.Sync.SyncCause.E2ePlaintextRevisionRefused,
                VellaTor.Core.Sync.SyncCause.E2eDeviceWithoutEncryption
            };

        /// <summary>
        /// Each listed signal has an arm in ProjectLegacy.
        /// </summary>
        internal static readonly IReadOnlySet<MainWindow.FolderStatusSignal> SupportedLegacySignals =
            new HashSet<MainWindow.FolderStatusSignal>
            {
                MainWindow.FolderStatusSignal.None, MainWindow.FolderStatusSignal.Progress,
                MainWindow.FolderStatusSignal.RootMissing,
                MainWindow.FolderStatusSignal.CloudPlaceholder, MainWindow.FolderStatusSignal.Failure,
                MainWindow.FolderStatusSignal.Deferred, MainWindow.FolderStatusSignal.DiskFull
            };

        /// <summary>
        /// None is handled by Project itself; each other listed condition has an arm in
        /// ProjectLocalCondition.
        /// </summary>
        internal static readonly IReadOnlySet<FolderStatusLocalCondition> SupportedLocalConditions =
            new HashSet<FolderStatusLocalCondition>
            {
                FolderStatusLocalCondition.None, FolderStatusLocalCondition.AccessRevoked,
                FolderStatusLocalCondition.VoluntaryLeave, FolderStatusLocalCondition.RootOverlap,
                FolderStatusLocalCondition.RootOverlapRestartRequired, FolderStatusLocalCondition.RootBindingRefused,
                FolderStatusLocalCondition.AgentObservationsIncomplete
            };

        /// <summary>
        /// Creates an enabled action, labelled with the localized text of the key from ActionKey.
        /// </summary>
        private static FolderStatusAction Action(FolderStatusActionId id) => new(
            id,
            VellaTor.Core.Localization.Loc.T(ActionKey(id)));
        /// <summary>
        /// Uses the same label, but passes false and the localized unavailable text as the
        /// remaining constructor arguments.
        /// </summary>
        private static FolderStatusAction Disabled(FolderStatusActionId id) => new(
            id,
            VellaTor.Core.Localization.Loc.T(ActionKey(id)),
            false,
            VellaTor.Core.Localization.Loc.T("FolderDiagnosis_Action_Unavailable"));
        /// <summary>
        /// StopSyncingHere borrows the remove-folder title key. Every other id uses
        /// "FolderDiagnosis_Action_" plus its name, so CheckAgain reads
        /// "FolderDiagnosis_Action_CheckAgain".
        /// </summary>
        private static string ActionKey(FolderStatusActionId id) => id switch
        {
            FolderStatusActionId.StopSyncingHere => "Main_RemoveFolder_StopHereTitle",
            _ => $"FolderDiagnosis_Action_{id}"
        };
        /// <summary>
        /// Converts to UTC and prints the round-trip "O" format, so the offset is always +00:00;
        /// null prints "unavailable".
        /// </summary>
        private static string ExactTimestamp(DateTimeOffset? value)
            => value?.ToUniversalTime().ToString("O") ?? "unavailable";
    }
}
