/*
 * Decides how this window presents sync health: the global not-syncing banner, localized
 * explanations for folder rows that wait on donors or skip items, and folder status driven by raw
 * agent log lines. RefreshDeviceSyncBanner gathers reports, update availability, identity-block
 * flags and a reachability probe, then hands them to the static EvaluateDeviceSyncBanner, which
 * defers to IsDeviceServerUnreachable. UpdateFolderVmStatusAt sorts each log line with
 * ClassifyFolderLine and changes the matching folder view model. It records the signal in
 * _lastLegacyStatusByFolder, then rebuilds the diagnosis from the last structured report in
 * _lastStatusByFolder. The static Describe helpers turn a SyncStatusReport into text through Loc,
 * and the click handlers open overlays and dialogs for unsynced files, conflicts and deleted-file
 * recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
        // Shows or hides the global not-syncing banner. The signed-out and session-expired
        // banners take precedence unless the device identity is blocked.
        private void RefreshDeviceSyncBanner()
        {
            // While the force flag is set this returns at once, so the banner keeps whatever
            // visibility and text it already had.
            if (_forceNotSyncingBanner) return;
            if ((SessionExpiredBanner.IsVisible || SignedOutBanner.IsVisible)
                && !IsDeviceIdentityBlocked)
            {
                NotSyncingBanner.IsVisible = false;
                return;
            }

            // Every input is captured before evaluation, so one decision sees a single consistent
            // view of reports, update state and identity state.
            var reports = CurrentReachabilityReports();
            var hasUpdatePath = _updateChecker?.UpdateAvailable == true;
            var identityBlocked = IsDeviceIdentityBlocked;
            var identityBlockTransient = IsDeviceIdentityBlockTransient;
            // A null probe result means no account poll evidence, so only the reports decide
            // reachability. No time is passed on, so the freshness check uses the current UTC
            // time.
            var probeResult = IsSyncUiUnavailable
                ? null
                : _deviceReachability.Read(
                    CaptureDevicePresentationContext(),
                    DateTimeOffset.UtcNow);
            var state = EvaluateDeviceSyncBanner(
                reports,
                hasUpdatePath,
                identityBlocked,
                probeResult,
                identityBlockTransient: identityBlockTransient);
            if (!state.Show)
            {
                NotSyncingBanner.IsVisible = false;
                return;
            }

            // The text has three cases in a fixed order. Identity block comes first, then the
            // update hint when an update may fix it, otherwise plain "can't reach server".
            NotSyncingBannerText.Text = state.Reason == DeviceSyncBannerReason.IdentityBlocked
                ? Loc.T("Main_DeviceIdentityBlocked")
                : state.SuggestUpdate
                    ? Loc.T("Dash_NotSyncing_UpdateMayFix")
                    : Loc.T("Dash_NotSyncing_CantReachServer");
            // The update button follows SuggestUpdate exactly, which EvaluateDeviceSyncBanner only
            // sets when the banner shows for unreachability and an update exists.
            NotSyncingUpdateButton.IsVisible = state.SuggestUpdate;
            NotSyncingBanner.IsVisible = true;
        }

        private void NotSyncingUpdateClicked(object sender, RoutedEventArgs e)
        {
            var url = _updateChecker?.UpdatePageUrl;
            // A blank or missing update page URL makes the click do nothing rather than open an
            // empty link.
            if (string.IsNullOrWhiteSpace(url)) return;
            ExternalUrlPolicy.TryOpen(url, "update-link");
        }

        internal static DeviceSyncBannerState EvaluateDeviceSyncBanner(
            IReadOnlyCollection<SyncStatusReport> reports,
            bool updateAvailable,
            bool identityBlocked = false,
            DeviceCatalogRefreshResult? accountPoll = null,
            DateTimeOffset? now = null,
            bool identityBlockTransient = false)
        {
            // A transient identity gap is not a confirmed stop; it is shown as the server
            // being unreachable.
            if (identityBlocked && identityBlockTransient)
                return new DeviceSyncBannerState(
                    true,
                    false,
                    DeviceSyncBannerReason.ServerUnreachable);

            // An identity/session/suspension stop owns this banner even if an old live report
            // survives; an update never substitutes for renewing device authority.
            if (identityBlocked)
                return new DeviceSyncBannerState(
                    true,
                    false,
                    DeviceSyncBannerReason.IdentityBlocked);

            // When no identity block applies, the update suggestion only rides along with a shown
            // banner. For example, show=false with updateAvailable=true yields (false, false,
            // None).
            var show = IsDeviceServerUnreachable(reports, accountPoll, now);
            return new DeviceSyncBannerState(
                show,
                show && updateAvailable,
                show ? DeviceSyncBannerReason.ServerUnreachable : DeviceSyncBannerReason.None);
        }

        internal static bool IsDeviceServerUnreachable(
            IReadOnlyCollection<SyncStatusReport> reports,
            DeviceCatalogRefreshResult? accountPoll = null,
            DateTimeOffset? now = null)
        {
            // Passing a time makes the freshness test deterministic. Without one, the current UTC
            // time is used.
            var observedNow = now ?? DateTimeOffset.UtcNow;

            // A successful account poll, an active transfer or a fresh verified live report
            // proves that the service is reachable.
            if (accountPoll == DeviceCatalogRefreshResult.Ok
                || reports.Any(r => r.Cause == SyncCause.None &&
                    (r.Phase == SyncPhase.UploadProgress
                     || r.Phase == SyncPhase.DownloadProgress
                     || (r.Phase == SyncPhase.Live
                         && r.Verified
                         && r.LastVerifiedUtc is { } verifiedUtc
                         && verifiedUtc <= observedNow
                         && observedNow - verifiedUtc
                         <= DeviceReachabilityEvidence.Freshness))))
            {
                // Positive proof wins over any negative evidence. For example, accountPoll Ok plus
                // a report whose cause is RemoteReadsStale still returns false. A Live report
                // stamped later than now is not counted as proof.
                return false;
            }

            // Without proof, only an explicit Unreachable poll or a stale-remote-reads report
            // marks the server unreachable. With no reports and no poll, the result is false and
            // the banner stays hidden.
            return accountPoll == DeviceCatalogRefreshResult.Unreachable
                || reports.Any(r => r.Cause == SyncCause.RemoteReadsStale);
        }

        // Describes the local reason behind a folder that is waiting.
        internal static string DescribeTerminalWait(
            FolderRowKind kind,
            SyncStatusReport r,
            DonorWaitPeers peers = default)
        {
            // Any row kind other than these three gets an empty string, so callers can treat empty
            // as "no local reason".
            return kind switch
            {
                FolderRowKind.NoSubscriber => r.QueuedUploads > 0
                    ? Loc.TF("Dash_Attention_NoSubscriber", r.QueuedUploads)
                    : Loc.T("Dash_Attention_NoSubscriberNone"),
                FolderRowKind.WaitingDonor or FolderRowKind.StrandedNoDonor
                    => DescribeDonorWait(r, peers),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Blank names are dropped, the rest are trimmed, and duplicates differing only in case are
        /// removed, keeping the first spelling. For example, [" Laptop ", "laptop", "", "Desk"]
        /// becomes ["Laptop", "Desk"]. A null or empty input returns a shared empty array.
        /// </summary>
        internal static IReadOnlyList<string> SanitizeDeviceNames(IReadOnlyList<string>? names) =>
            names is null || names.Count == 0
                ? Array.Empty<string>()
                : names
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => name.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

        private static IReadOnlyList<string> DonorWaitCandidates(
            SyncStatusReport r, DonorWaitPeers peers)
        {
            var reported = SanitizeDeviceNames(r.DonorDeviceNames);
            // Donor names from the report take precedence, and the offline peer list is used only
            // when the report names none.
            return reported.Count > 0 ? reported : peers.Offline;
        }

        private static string JoinDeviceNames(IReadOnlyList<string> names)
        {
            // At most three names are shown; the rest are counted.
            var shown = names.Distinct(StringComparer.CurrentCultureIgnoreCase).Take(3).ToArray();
            // The names are joined in their incoming order, with no sorting.
            var joined = string.Join(", ", shown);
            // The overflow count is taken against the full input count. For example, five distinct
            // names show the first three, then "and more" with 2.
            return names.Count > shown.Length
                ? joined + " " + Loc.TF("Dash_Waiting_DonorAndMore", names.Count - shown.Length)
                : joined;
        }

        internal static string DescribeDonorWaitStatus(
            SyncStatusReport r, DonorWaitPeers peers = default)
        {
            var candidates = DonorWaitCandidates(r, peers);
            // Zero candidates gives the generic waiting text. One names that device. More names
            // the first and counts the rest, so three candidates produce the first name plus 2.
            return candidates.Count switch
            {
                0 => Loc.T("Dash_State_WaitingForSource"),
                1 => Loc.TF("Dash_State_WaitingForDevice", candidates[0]),
                _ => Loc.TF("Dash_State_WaitingForDeviceMulti", candidates[0], candidates.Count - 1),
            };
        }

        internal static string DescribeDonorWait(
            SyncStatusReport r, DonorWaitPeers peers = default)
        {
            // The file count is formatted once through the plural-aware lookup and reused by every
            // branch below.
            var files = Loc.TP("Dash_Waiting_DonorFiles", r.WaitingForDonorFiles);
            var reportedNames = SanitizeDeviceNames(r.DonorDeviceNames);
            // Reported donor devices outrank the peer roster.
            if (reportedNames.Count > 0)
                return Loc.TF(
                    r.KnownDonorNeedsAccess
                        ? "Dash_Waiting_KnownDonorNeedsAccess"
                        : "Dash_Waiting_KnownDonor",
                    files,
                    JoinDeviceNames(reportedNames));
            // Branches fall through from the most specific knowledge to the least. Named donors
            // come first, then offline peers, then "all peers online", then "no peers" when the
            // roster is known, then the generic wait.
            if (peers.Offline.Count > 0)
                return Loc.TF(
                    "Dash_Waiting_DonorOfflineDevices",
                    files,
                    JoinDeviceNames(peers.Offline));
            if (peers.PeerCount > 0)
                return Loc.TF("Dash_Waiting_DonorPeersAllOnline", files);
            if (peers.RosterKnown)
                return Loc.TF("Dash_Waiting_DonorNoPeers", files);
            return Loc.TF("Dash_Waiting_Donor", files);
        }

        // Folder-scope hint for a folder waiting on a donor device, naming the donor devices
        // when they are known.
        // Null when the condition does not apply.
        internal static string? DescribeFolderScopeDonorWait(SyncStatusReport r)
        {
            // The hint applies only when the cause is DonorRequired and at least one file is
            // waiting. A zero or negative count returns null.
            if (r.Cause != SyncCause.DonorRequired || r.WaitingForDonorFiles <= 0) return null;
            // Unlike DescribeDonorWait, these names are joined as reported, without trimming,
            // de-duplication or the three-name cap.
            var names = r.DonorDeviceNames is { Count: > 0 } ? string.Join(", ", r.DonorDeviceNames) : null;
            return names is null
                ? Loc.TF("Main_FolderScopeDonorWaitHint", r.WaitingForDonorFiles)
                : Loc.TF(
                    r.KnownDonorNeedsAccess
                        ? "Main_FolderScopeKnownDonorNeedsAccessHint"
                        : "Main_FolderScopeKnownDonorHint",
                    r.WaitingForDonorFiles,
                    names);
        }

        /// <summary>
        /// The role is read from the per-folder handoff file, scoped to the verified user id.
        /// </summary>
        private string ReadAuthoritativeFolderRole(string folderId)
            => FolderRoleHandoff.TryRead(
                FolderRunnerService.GetFolderRoleHandoffPath(folderId),
                folderId,
                _verifiedUserId);

        /// <summary>
        /// Only a role that parses as Reader gets the reader wording. Any other, null or unparsable
        /// role gets the general text.
        /// </summary>
        internal static string DescribeLocalChangesNotShared(string? currentRole)
            => ContactFolderVocabulary.ParseRole(currentRole) == FolderRole.Reader
                ? Loc.T("FolderDiagnosis_Why_LocalChangesNotShared_Reader")
                : Loc.T("FolderDiagnosis_Why_LocalChangesNotShared");

        // Explains an Excluded state. An unreadable local file takes precedence because it
        // sits inside the folder while never syncing; otherwise this is the user's configured
        // skip, followed by the note.
        internal static string DescribeExcludedTooltip(
            SyncStatusReport report,
            string? excludedNote)
        {
            if (report.UnreadableLocalFiles > 0)
            {
                return FolderStatusDiagnosisProjector.DescribeLocalUnreadable(report);
            }

            var tip = Loc.T("Dash_Excluded_Tip");
            // The note goes on its own line beneath the tip, and a blank note leaves only the tip.
            return string.IsNullOrWhiteSpace(excludedNote) ? tip : tip + "\n" + excludedNote;
        }

        // Bookkeeping never becomes a user note.
        private static bool IsBookkeepingExcludedSummaryToken(string part)
        {
            // Blank tokens count as bookkeeping, so they never produce a user note.
            if (string.IsNullOrWhiteSpace(part))
                return true;

            var category = part.Trim();
            // A token may carry a count suffix such as "profile +3". Only the text before " +" is
            // matched, so that token is tested as "profile".
            var countSeparator = category.IndexOf(" +", StringComparison.Ordinal);
            if (countSeparator > 0)
                category = category[..countSeparator].Trim();

            // Each match is exact, case-insensitive and whole-category, except the prefix and
            // suffix rules for temporary and lock-file names. The "~$" and "._" prefixes are
            // matched case-sensitively.
            return category.Equals("profile", StringComparison.OrdinalIgnoreCase)
                    || category.Equals(
                        "profile-identity-unavailable",
                        StringComparison.OrdinalIgnoreCase)
                    || category.Equals("outside-sync-root", StringComparison.OrdinalIgnoreCase)
                    || category.StartsWith(
                        "internal:",
                        StringComparison.OrdinalIgnoreCase)
                    || category.Equals(".vellator.dir", StringComparison.OrdinalIgnoreCase)
                    || category.Equals(".pelverel.dir", StringComparison.OrdinalIgnoreCase)
                    || category.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase)
                    || category.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
                    || category.Equals("Desktop.ini", StringComparison.OrdinalIgnoreCase)
                    || category.StartsWith("~$", StringComparison.Ordinal)
                    || category.StartsWith(".~lock.", StringComparison.OrdinalIgnoreCase)
                    || category.StartsWith("._", StringComparison.Ordinal)
                    || category.StartsWith(
                        ".smbdelete",
                        StringComparison.OrdinalIgnoreCase)
                    || category.StartsWith(
                        ".nfs",
                        StringComparison.OrdinalIgnoreCase)
                    || ((category.StartsWith("~WR", StringComparison.OrdinalIgnoreCase)
                            || category.StartsWith("~DF", StringComparison.OrdinalIgnoreCase))
                        && category.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));
        }

        internal static string? DescribeExcludedNote(SyncStatusReport report)
        {
            // At most three notes can be added below: configured exclusions, unreadable files and
            // peer exclusions.
            var notes = new List<string>(capacity: 2);

            // Bookkeeping categories are hidden; every other category stays visible.
            if (report.ExcludedItems > 0)
            {
                var summary = report.ExcludedSummary?.Trim();
                if (!string.IsNullOrEmpty(summary))
                {
                    // Empty pieces are dropped and each piece is trimmed, so "a, ,b" yields two
                    // categories.
                    var categories = summary.Split(
                            ',',
                            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .ToList();
                    var userFacing = categories.Where(
                            part => !IsBookkeepingExcludedSummaryToken(part))
                        .ToList();
                    // Bookkeeping is counted per token, not per item. For example,
                    // ExcludedItems=10 with summary "profile +2, *.log, Thumbs.db" gives
                    // hiddenBookkeepingCount=2 and hiddenUserFacingCount=8.
                    var hiddenBookkeepingCount = categories.Count - userFacing.Count;
                    var hiddenUserFacingCount = Math.Max(
                        0,
                        report.ExcludedItems - hiddenBookkeepingCount);

                    if (userFacing.Count > 0)
                    {
                        var shown = string.Join(", ", userFacing);
                        // In that example, 8 exceeds the one shown category and no "+" appears, so
                        // the note reads "*.log (+7)". A shown token that already carries "+" is
                        // assumed to hold its own count, and no suffix is added.
                        if (hiddenUserFacingCount > userFacing.Count &&
                            !shown.Contains('+'))
                        {
                            shown += $" (+{hiddenUserFacingCount - userFacing.Count})";
                        }
                        notes.Add(Loc.TF("Dash_Excluded_Note", shown));
                    }
                }
                else
                {
                    // Without a summary, the note falls back to the raw count with thousands
                    // separators.
                    notes.Add(Loc.TF("Dash_Excluded_Note", report.ExcludedItems.ToString("N0")));
                }
            }

            // Unreadable local files: a bounded list of in-root paths, or only the count.
            if (report.UnreadableLocalFiles > 0)
            {
                // The affected paths are passed through the report's sanitizer, along with whether
                // the platform is not Windows. An empty result falls back to the count.
                var paths = SyncStatusReport.SanitizeAffectedPaths(
                    report.UnreadableLocalPaths,
                    !OperatingSystem.IsWindows());
                var listed = paths.Count == 0
                    ? report.UnreadableLocalFiles.ToString("N0")
                    : string.Join(", ", paths) + (report.UnreadableLocalPathsTruncated ? " …" : string.Empty);
                notes.Add(Loc.TF("Dash_Excluded_Note", listed));
            }

            if (report.PeerExcludedItems > 0)
            {
                notes.Add(Loc.TF("Dash_Excluded_Peer_Note", report.PeerExcludedItems));
            }

            // The notes are joined with a middle dot. The method returns null, not an empty
            // string, when nothing applies, so callers can omit the note entirely.
            return notes.Count == 0 ? null : string.Join(" · ", notes);
        }

        private void UpdateFolderVmStatus(string line, string folderId)
            => UpdateFolderVmStatusAt(line, folderId, DateTimeOffset.UtcNow);

        private void UpdateFolderVmStatusAt(
            string line,
            string folderId,
            DateTimeOffset observedUtc)
        {
            // Lines for a folder with no view model are ignored, and nothing is recorded for them.
            var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
            if (vm == null) return;

            // The no-shared-scope route is a configuration fact, not an observed sync level.
            if (vm.IsRootOverlapBlocked) return;
            // An excluded folder is painted by TryPaintExcludedFolder, and the log line is then
            // dropped before any signal is recorded.
            if (TryPaintExcludedFolder(vm)) return;

            // When a device fact already owns the row, progress must not overwrite it.
            var factAlreadyOwnsRow = FolderPresentationReducer.IsDeviceFactRestingState(vm.SyncState);
            var signal = ClassifyFolderLine(line);
            if (signal != FolderStatusSignal.None)
            {
                // Remember the latest legacy signal per folder.
                _lastLegacyStatusByFolder[folderId] = (signal, observedUtc);
            }
            SyncStatusReport? optimisticReport = null;
            switch (signal)
            {
                case FolderStatusSignal.Progress:
                    // Progress resets an existing stuck tracker but never creates one. Only the
                    // deferral path creates trackers.
                    if (_folderStuck.TryGetValue(folderId, out var stuck)) stuck.RegisterProgress();
                    // A completion line stamps LastCleanSyncAt even when a device fact owns the
                    // row, because only the state change is suppressed.
                    if (IsSyncCompletionLine(line)) {
                        vm.LastCleanSyncAt = observedUtc;
                    }
                    if (!factAlreadyOwnsRow)
                    {
                        ApplyFolderState(vm, FolderSyncState.Syncing);
                        // Once a structured report exists for the folder, no placeholder is built,
                        // and the recompute uses the real report alone.
                        if (!_lastStatusByFolder.ContainsKey(folderId))
                        {
                            // Placeholder report carrying only the inferred direction until
                            // the first structured report arrives; it holds no counts.
                            optimisticReport = new SyncStatusReport
                            {
                                FolderId = folderId,
                                Phase = InferProgressPhase(line).GetValueOrDefault(),
                            };
                        }
                    }
                    break;
                // Disk full is applied even when a device fact owns the row, and it is marked
                // sticky so later progress lines do not clear the attention.
                case FolderStatusSignal.DiskFull:
                    ApplyFolderState(vm, FolderSyncState.Error);
                    vm.StatusText = Loc.T("Dash_State_DiskFull");
                    vm.AttentionReason = Loc.T("Dash_Attention_DiskFull");
                    vm.AttentionIsSticky = true;
                    break;
                case FolderStatusSignal.Deferred:
                    // Repeated deferrals without progress escalate to a sticky no-progress
                    // attention.
                    if (!factAlreadyOwnsRow
                        && GetFolderStuck(folderId).RegisterDeferral(observedUtc))
                    {
                        ApplyFolderState(vm, FolderSyncState.Error);
                        vm.AttentionReason = Loc.T("Dash_Attention_NoProgress");
                        vm.AttentionIsSticky = true;
                        Telemetry.CaptureNotice(
                            "Folder sync shows no forward progress after repeated deferrals; latest: " + line,
                            "launcher-sync",
                            ["launcher-folder-no-progress"]);
                    }
                    break;
                case FolderStatusSignal.RootMissing:
                    PaintRootMissing(vm);
                    // The folder is parked after painting, so the painted row reflects the missing
                    // root before the folder stops.
                    ParkRootMissingFolder(folderId);
                    // The painted row stands: the recompute below would take the stopping
                    // agent's last report (up to date) over it.
                    return;
                case FolderStatusSignal.CloudPlaceholder:
                    // An online-only cloud file: the content is not on the device yet.
                    // Sticky phrasing so a later progress line does not erase it.
                    ApplyFolderState(vm, FolderSyncState.Error);
                    vm.StatusText = Loc.T("Dash_State_WaitingForCloudDownload");
                    vm.AttentionReason = Loc.T("Dash_Attention_WaitingForCloudDownload");
                    vm.AttentionIsSticky = true;
                    break;
                case FolderStatusSignal.Failure:
                    ApplyFolderState(vm, FolderSyncState.Error);
                    vm.AttentionReason = Loc.T("Dash_Attention_SyncError");
                    // A general failure is not sticky, so a later line can clear the attention.
                    vm.AttentionIsSticky = false;
                    break;
            }

            if (signal != FolderStatusSignal.None)
            {
                // Recompute the folder diagnosis from the latest report.
                var latestReport = _lastStatusByFolder.GetValueOrDefault(folderId);
                // The row kind comes from the state just applied plus the stored report. The
                // placeholder report is passed only when no stored report existed.
                ApplyCanonicalFolderDiagnosis(
                    vm,
                    RowKindForState(vm.SyncState, latestReport),
                    optimisticReport);
            }
        }

        /// <summary>
        /// Only the two transfer phases get directional wording. Live and every other phase map to
        /// generic "syncing".
        /// </summary>
        internal static string SyncingStatusKey(SyncPhase phase) => phase switch
        {
            SyncPhase.DownloadProgress => "Dash_State_Receiving",
            SyncPhase.UploadProgress => "Dash_State_Sending",
            _ => "Dash_State_Syncing",
        };

        // Infers the transfer direction from a progress line's type= token, falling back to
        // legacy wording. Null when the direction is unknown.
        internal static SyncPhase? InferProgressPhase(string line)
        {
            var i = line.IndexOf("type=", StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                var start = i + "type=".Length;
                var end = line.IndexOf(' ', start);
                // The token runs to the next space or the end of the line. For example, "...
                // type=DOWNLOAD_FILE size=9" yields "DOWNLOAD_FILE" and returns DownloadProgress.
                var type = end >= 0 ? line[start..end] : line[start..];
                // Download is tested before upload, so a token containing both words counts as a
                // download. A token with neither falls through to the wording checks on the whole
                // line.
                if (type.Contains("DOWNLOAD", StringComparison.OrdinalIgnoreCase))
                    return SyncPhase.DownloadProgress;
                if (type.Contains("UPLOAD", StringComparison.OrdinalIgnoreCase))
                    return SyncPhase.UploadProgress;
            }

            // Legacy launcher log lines, kept for compatibility:
            if (line.Contains("Downloaded", StringComparison.OrdinalIgnoreCase))
                return SyncPhase.DownloadProgress;
            if (line.Contains("Uploading", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Uploaded", StringComparison.OrdinalIgnoreCase))
                return SyncPhase.UploadProgress;
            return null;
        }

        internal static FolderStatusSignal ClassifyFolderLine(string line)
        {
            // The order sets precedence. Disk full beats everything, and progress is tested before
            // root-missing, deferral and failure, so a line with both "Uploading" and "error"
            // counts as progress.
            if (line.Contains("[sync][DISKFULL]", StringComparison.Ordinal))
                return FolderStatusSignal.DiskFull;
            if (IsTransferProgressLine(line)
                || line.Contains("Uploading", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Downloaded", StringComparison.OrdinalIgnoreCase)
                || IsRecoverableDeltaResendLine(line)
                || IsSyncSuccessLine(line))
            {
                return FolderStatusSignal.Progress;
            }
            // SYNC_FOLDER_REMOVED and [sync][REMOVED] mark a removed or missing folder root;
            // the two legacy English phrases are still recognised.
            if (line.Contains("SYNC_FOLDER_REMOVED", StringComparison.Ordinal)
                || line.Contains("[sync][REMOVED]", StringComparison.Ordinal)
                || line.Contains("Sync folder was deleted", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Sync root missing", StringComparison.OrdinalIgnoreCase))
                return FolderStatusSignal.RootMissing;
            if (line.Contains("[sync][CLOUD-PLACEHOLDER]", StringComparison.Ordinal))
                return FolderStatusSignal.CloudPlaceholder;
            // Deferred lines are classified before the failure test, so a deferral that mentions
            // an error word is never treated as a failure.
            if (SyncTelemetryTracker.IsTransferDeferredLine(line))
                return FolderStatusSignal.Deferred;
            if (IsActionableFailureLine(line))
                return FolderStatusSignal.Failure;
            return FolderStatusSignal.None;
        }

        private static bool IsSyncCompletionLine(string line)
            => line.Contains("[sync][METRICS] done-add", StringComparison.Ordinal)
               || IsSyncSuccessLine(line);

        // Per-transfer success events.
        private static bool IsSyncSuccessLine(string line)
            => line.Contains("[sync] Uploaded:", StringComparison.Ordinal)
               || line.Contains("[sync] Downloaded v", StringComparison.Ordinal);

        // An error line that names a fault the user may need to act on. Recoverable delta
        // resends and deferred transfers are not failures.
        internal static bool IsActionableFailureLine(string line)
        {
            // These exclusions hold for direct callers too, not only through ClassifyFolderLine's
            // ordering.
            if (IsRecoverableDeltaResendLine(line)
                || SyncTelemetryTracker.IsTransferDeferredLine(line))
            {
                return false;
            }

            // Ids, endpoint URLs and configured paths can contain generic words, so only the
            // sample stripped of incidental values is classified.
            var classifiable = Telemetry.StripIncidentalValues(line);
            // The word tests are broad substrings. "fail" matches "failed" and "failure", and
            // "HTTP 4" matches any 4xx status such as "HTTP 404".
            return classifiable.StartsWith("ERR:", StringComparison.OrdinalIgnoreCase)
                   || classifiable.Contains("error", StringComparison.OrdinalIgnoreCase)
                   || classifiable.Contains("fail", StringComparison.OrdinalIgnoreCase)
                   || classifiable.Contains("HTTP 4", StringComparison.Ordinal)
                   || classifiable.Contains("HTTP 5", StringComparison.Ordinal);
        }

        /// <summary>
        /// The DELTA tag alone is not enough. One of the recovery markers must also appear, or the
        /// line is not treated as a recoverable resend.
        /// </summary>
        private static bool IsRecoverableDeltaResendLine(string line)
            => line.Contains("[sync][DELTA]", StringComparison.OrdinalIgnoreCase)
               && (line.Contains("[RECOVER]", StringComparison.OrdinalIgnoreCase)
                   || line.Contains("will re-send the full file", StringComparison.OrdinalIgnoreCase)
                   || line.Contains("re-sending the full file", StringComparison.OrdinalIgnoreCase));

        private static bool IsTransferProgressLine(string line)
            => line.Contains("[sync][METRICS] plan-add", StringComparison.Ordinal)
               || line.Contains("[sync][METRICS] done-add", StringComparison.Ordinal)
               || line.Contains("[sync][METRICS] upload-progress", StringComparison.Ordinal)
               || line.Contains("[sync][METRICS] download-progress", StringComparison.Ordinal)
               || line.Contains("[sync][BATCH][IMPORTANT][UPLOAD]", StringComparison.Ordinal)
               || line.Contains("[sync][IMPORTANT][UPLOAD]", StringComparison.Ordinal);

    private void UpgradeButtonClicked(object sender, RoutedEventArgs e)
    {
        // The overlay is closed first so the plans screen does not open behind it. The first
        // argument names the reason for the visit.
        UnsyncedReportOverlay.IsVisible = false;
        OpenPlansScreen("relay_limit_hit", null);
    }

    // Hides the upgrade button while monetization is off.
    private void ApplyMonetizationFlags()
    {
        // This only hides the button, and nothing here makes it visible again when monetization is
        // on.
        if (!FeatureFlags.Monetization)
        {
            if (UnsyncedUpgradeButton is { } upgradeButton)
                upgradeButton.IsVisible = false;
        }
    }

    private void UnsyncedFilesButtonClicked(object sender, RoutedEventArgs e)
    {
        // The report is rebuilt on every open, so it reflects the current telemetry rather than an
        // earlier snapshot.
        UnsyncedReportTextBox.Text = _telemetry.BuildUnsyncedFilesReport();
        UnsyncedReportOverlay.IsVisible = true;
    }

    private void CloseUnsyncedReportClicked(object sender, RoutedEventArgs e)
    {
        UnsyncedReportOverlay.IsVisible = false;
    }

    private async void ConflictsButtonClicked(object sender, RoutedEventArgs e)
    {
        var folderPairs = _folders
            .Select(f => (f.DisplayName, f.LocalPath))
            .ToList();
        var conflictDialog = CreateReadOnlyConflictDialog(folderPairs);
        // The counters show the dialog's remaining count.
        _conflictFileCount = conflictDialog.RemainingCount;
        RenderSyncCounters();

        // Preserved local copies are listed separately in a read-only dialog.
        if (BuildPreservedLocalPresentation(folderPairs).HasAnythingToReport)
        {
            await new PreservedLocalDialog(folderPairs).ShowDialog(this);
            // The counts are refreshed after the preserved-copies dialog closes. If the window was
            // hidden meanwhile, the conflict dialog is skipped.
            RecountAllConflicts();
            if (!IsVisible) return;
        }

        if (conflictDialog.HasCurrentContext)
        {
            await conflictDialog.ShowDialog(this);
        }
        else
        {
            // The review context changed before the dialog could be shown.
            ShowLocalizedToast(
                "Main_ToastTitle_Folders",
                "Main_ReviewContextChanged");
        }
    }

    private async Task OpenRecoverDeletedDialogAsync(string folderId)
    {
        // A blank id, an unknown folder or a folder without a local path returns quietly without
        // opening a dialog.
        if (string.IsNullOrWhiteSpace(folderId))
            return;

        var folder = _folders.FirstOrDefault(f => f.FolderId == folderId);
        if (folder is null || string.IsNullOrWhiteSpace(folder.LocalPath))
            return;

        // The dialog gets the resolved display label rather than the raw name, and the await keeps
        // the method pending until the dialog closes.
        await new FolderVersionsDialog(BuildFolderVersionsContext(
                folder.FolderId,
                folder.LocalPath,
                ResolveFolderDisplayLabel(folder.FolderId, folder.DisplayName)))
            .ShowDialog(this);
    }
}
