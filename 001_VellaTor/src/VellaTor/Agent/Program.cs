/*
 * Decides how the sync agent treats upload size limits and records local filesystem changes as
 * held mutations. Before staging, TryProcessFile checks a file's plaintext size against the
 * request ceiling. After an upload response, TryUploadSizeLimitRefusal and
 * TryHandleUploadRequestEntity413 read quota, size-limit and 413 refusals, and the quarantine and
 * report helpers note each refused file in RelayUploadSizeRefusals and throttle the console and
 * telemetry notices. On the local side, the modification, rename, removal and snapshot methods
 * hash files and record them through AgentReaderMode. The last two methods write and publish
 * .vellator.dir directory markers.
 */
using System.Buffers;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Diagnostics;
using FastRsync.Patcher;
using FastRsync.Signature;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

internal partial class Program
{
    /// <summary>
    /// Returns true when the response is a quota refusal, a 413, or a 400 whose body mentions
    /// "configured limit"; any other response returns false and is left to the caller. The quota
    /// branch is tested first because a quota refusal can also arrive as a 413.
    /// </summary>
    internal static bool TryUploadSizeLimitRefusal(
        System.Net.HttpStatusCode statusCode,
        string body,
        string relativePath,
        long fileSizeBytes)
    {
        // Quota refusal: the account's relay buffer is exhausted or too small for this file.
        // Parse it before the generic 413 branch because the same 413 carries quota semantics.
        if (UploadQuotaState.TryMarkQuotaBlocked(statusCode, body, out var quotaFailure))
        {
            // Free allowance is the quota minus the staged bytes, clamped at zero. Example: quota
            // 10 GB with 9 GB staged gives 1 GB free; with 10.5 GB staged the result is 0, not
            // negative.
            var allowanceRemaining = Math.Max(0, quotaFailure.RelayQuotaBytes - quotaFailure.StagedBytes);
            // If any allowance is left, this file alone did not fit; if none is left, the whole
            // buffer is full. Both the wording and the telemetry tag below follow this split.
            var cause = allowanceRemaining > 0 ? "file_too_big" : "buffer_full";
            var quotaDetail = cause == "file_too_big"
                ? $"this file ({FormatBytes(fileSizeBytes)}) is larger than the space left in your account's relay allowance ({FormatBytes(allowanceRemaining)} free of {FormatBytes(quotaFailure.RelayQuotaBytes)})"
                : $"your account's relay allowance is full ({FormatBytes(quotaFailure.StagedBytes)} of {FormatBytes(quotaFailure.RelayQuotaBytes)} used)";

            // Announcements are throttled to one per five minutes, so a queue of many refused
            // files does not print a line for each one; the quota check above runs whether or not
            // anything prints.
            if (UploadQuotaState.ShouldAnnounceRefusal(TimeSpan.FromMinutes(5)))
            {
                Console.WriteLine(
                    $"[sync][UPLOAD_LIMIT] cause={cause} File not uploaded: {quotaDetail}. path={LogValue.Escape(relativePath)} fileSize={FormatBytes(fileSizeBytes)} buffer={FormatBytes(quotaFailure.RelayQuotaBytes)} used={FormatBytes(quotaFailure.StagedBytes)} available={FormatBytes(allowanceRemaining)} missing={FormatBytes(quotaFailure.MissingBytes)}");
                Console.WriteLine($"[sync][ACTION][UPGRADE] Need more relay buffer for this file. Upgrade: {GetUpgradeUrl()}");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    cause == "file_too_big"
                        ? $"Upload refused: a file ({FormatBytes(fileSizeBytes)}) is larger than the space left in the account's relay allowance ({FormatBytes(allowanceRemaining)} free of {FormatBytes(quotaFailure.RelayQuotaBytes)}). It stays queued until the allowance frees up or the account upgrades."
                        : $"Upload refused: account is over its relay quota (used {FormatBytes(quotaFailure.StagedBytes)} of {FormatBytes(quotaFailure.RelayQuotaBytes)}). Files stay queued until the relay drains or the account upgrades.",
                    "agent-sync",
                    [cause == "file_too_big" ? "agent-upload-file-too-big" : "agent-upload-quota-refused"]);
            }
            // True even when the announcement was throttled, so the caller treats the response as
            // handled either way.
            return true;
        }

        // A plain size refusal is a 413, or a 400 whose body names a configured limit; the body
        // check ignores case.
        if (statusCode != System.Net.HttpStatusCode.RequestEntityTooLarge &&
            !(statusCode == System.Net.HttpStatusCode.BadRequest &&
              body.Contains("configured limit", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (UploadQuotaState.ShouldAnnounceRefusal(TimeSpan.FromMinutes(5)))
        {
            // The limit is the first run of digits in the body. Example: "exceeds configured limit
            // of 104857600 bytes" gives 104857600, printed as "100 MB". With no digits, a generic
            // phrase is printed instead.
            var configuredLimit = TryParseFirstInt64(body);
            var limitText = configuredLimit.HasValue ? FormatBytes(configuredLimit.Value) : "server configured limit";
            Console.WriteLine(
                $"[sync][UPLOAD_LIMIT] cause=file_too_big File not uploaded: it exceeds the server upload limit. path={LogValue.Escape(relativePath)} fileSize={FormatBytes(fileSizeBytes)} limit={limitText}");
            Console.WriteLine($"[sync][ACTION][UPGRADE] Need a larger upload limit for this file. Upgrade: {GetUpgradeUrl()}");
        }

        return true;
    }

    /// <summary>
    /// Handles a <c>413</c> from an upload route. A refusal that states the relay's per-file ceiling, with a
    /// wire size above that ceiling, quarantines the file. Any other 413 leaves the entry queued to retry
    /// with backoff, and repeated refusals of the same file are put on the refusal card.
    /// </summary>
    /// <returns>True when the response was a 413 and has been handled.</returns>
    internal static bool TryHandleUploadRequestEntity413(
        System.Net.HttpStatusCode statusCode,
        string body,
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        string? rootFolder,
        string serverUrl,
        long requestBytes,
        string route)
    {
        // Only 413 responses are handled here; a false result leaves every other status to the
        // caller.
        if (statusCode != System.Net.HttpStatusCode.RequestEntityTooLarge)
        {
            return false;
        }

        // The file is quarantined only when the body carries the relay's own size refusal and the
        // wire size is above the stated ceiling. When the body gives no wire size, the request's
        // byte count is used. Example: ceiling 100 MB with no wire size and a 150 MB request is
        // quarantined; an 80 MB request goes on to the retry path.
        if (RelayUploadSizeGate.TryReadRelaySizeRefusal(body, out var reportedCeiling, out var reportedWireSize) &&
            reportedWireSize.GetValueOrDefault(requestBytes) > reportedCeiling)
        {
            // The limits stated in the response are learned before the file is quarantined.
            VellaTor.Core.Transfers.RelayTransferLimits.LearnFromRelayResponse(body, serverUrl);
            QuarantineRelayRefusedFile(uploadQueue, entry, rootFolder, reportedWireSize.GetValueOrDefault(requestBytes), reportedCeiling);
            return true;
        }

        // Any other 413 is taken as coming from something other than the relay's size check, so
        // the entry is kept for retry.
        Console.WriteLine(
            $"[sync][UPLOAD-413] A server on the way refused this upload as too large without the relay's size reason; it stays queued and retries with backoff. route={route} path={LogValue.Escape(entry.RelativePath)} requestSize={requestBytes}");
        // When RecordUnattributedRefusal reports that refusals of this path and content hash have
        // repeated, the file goes to the refusal card. Otherwise a per-path telemetry notice is
        // sent, subject to the ShouldReport throttle.
        if (RelayUploadSizeGate.RecordUnattributedRefusal(entry.RelativePath, entry.ContentHash, DateTimeOffset.UtcNow))
        {
            QuarantineUnattributed413File(entry, rootFolder, requestBytes, route);
        }
        else if (UnattributedUploadRefusalNotices.ShouldReport(entry.RelativePath, DateTimeOffset.UtcNow))
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"An upload was refused with 413 by something other than the relay's size check (route {route}, {requestBytes} bytes); it stays queued and retries with backoff.",
                "agent-sync",
                ["sync-upload-413-unattributed"]);
        }

        // Both unattributed branches end by clearing the in-flight flag, so the entry stays
        // eligible for its backoff retry. The relay-ceiling branch instead removes the entry and
        // sets the flag.
        MarkDurableEntryInFlight(entry, inFlight: false);
        return true;
    }

    /// <summary>
    /// Default per-upload request-size ceiling: <c>VELLATOR_MAX_UPLOAD_BYTES</c> when it is set (1 GiB when
    /// it cannot be read), otherwise unlimited.
    /// </summary>
    internal static long ResolveDefaultMaxUploadBytes()
    {
        // An unset or whitespace value means no ceiling from the environment. A set value goes
        // through ReadRequiredBoundedLong with bounds 1 to long.MaxValue, and 1 GiB (1073741824)
        // is the fallback named in the summary.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VELLATOR_MAX_UPLOAD_BYTES")))
        {
            return ReadRequiredBoundedLong(
                "VELLATOR_MAX_UPLOAD_BYTES",
                1073741824L,
                1,
                long.MaxValue);
        }

        // long.MaxValue stands for no configured ceiling. Callers still pass it to RequestCeiling
        // together with the server URL.
        return long.MaxValue;
    }

    /// <summary>
    /// The staging decision for one file from its plaintext size. A file that can never fit one upload
    /// request is refused and reported instead of staged. Returns false when the file should be uploaded.
    /// </summary>
    internal static bool TryProcessFile(
        string filePath,
        string rootFolder,
        long plaintextBytes,
        long maxUploadBytes,
        string serverUrl,
        bool? encryptUploads = null)
    {
        // The effective ceiling is derived from both the configured maximum and the server URL,
        // and is used in the fit check below.
        var ceiling = RelayUploadSizeGate.RequestCeiling(maxUploadBytes, serverUrl);
        // Files above this threshold (8 MiB, 8388608, by default) are treated differently by the
        // gate and fit checks, so the threshold is read once per call and passed to both.
        var chunkThreshold = ReadRequiredBoundedLong("VELLATOR_CHUNK_UPLOAD_THRESHOLD_BYTES", 8388608L, 1, long.MaxValue);
        // If the file cannot be expressed relative to the root, only its file name is used for
        // logging and refusal lookups.
        var relativePath = TryGetLocalRelativePath(rootFolder, filePath, out var resolvedRelativePath)
            ? resolvedRelativePath
            : Path.GetFileName(filePath);
        var encryptedNow = encryptUploads;
        // The encryption decision is computed at most once per call. A caller-supplied value is
        // used as given; otherwise the first call runs IsEncryptedSyncEnabled and ??= caches the
        // result. A staging refusal that never asks does not read the key or the environment.
        bool IsEncryptedNow() => encryptedNow ??= IsEncryptedSyncEnabled(rootFolder);

        // A refusal at staging returns true, meaning the file is not uploaded; the gate receives
        // the lazy encryption callback rather than a value.
        if (RelayUploadSizeGate.IsRefusedAtStaging(
                filePath,
                plaintextBytes,
                maxUploadBytes,
                serverUrl,
                IsEncryptedNow,
                chunkThreshold,
                relativePath))
        {
            return true;
        }

        // The decision is forced here because the fit check below needs a concrete value.
        var encryptedForSession = IsEncryptedNow();
        // When IsProbe reports true, the file goes to upload without the fit check, so no refusal
        // is recorded for it on this pass.
        if (RelayUploadSizeRefusals.IsProbe(rootFolder, relativePath, plaintextBytes))
        {
            return false;
        }

        // FitsPlaintext also returns, through requestBytes, the computed request size. That size
        // takes into account encryption, chunking and whether the server supports encrypted
        // session uploads.
        if (RelayUploadSizeGate.FitsPlaintext(
                plaintextBytes,
                encryptedForSession,
                chunkThreshold,
                RelayServerCapabilities.SupportsEncryptedSessionUpload(serverUrl),
                ceiling,
                relativePath,
                out var requestBytes))
        {
            // A file that now fits has its earlier refusal record cleared, so a file that shrank,
            // or a larger ceiling, lets it upload again.
            RelayUploadSizeRefusals.Clear(filePath);
            return false;
        }

        // The computed request size is reported as the wire size next to the ceiling it exceeds.
        ReportFileOverRelayRefusalLimit(filePath, relativePath, plaintextBytes, requestBytes, ceiling);
        return true;
    }

    /// <summary>
    /// Whether uploads are end-to-end encrypted: a configured folder id is required, and the e2e policy
    /// settings together with whether a folder key can be read decide it.
    /// </summary>
    internal static bool IsEncryptedSyncEnabled(string? rootFolder)
    {
        var folderId = ReadOptionalString("VELLATOR_FOLDER_ID");
        // A blank folder id, or the literal "default-folder", means unencrypted uploads; the key
        // is not probed at all in that case.
        if (string.IsNullOrWhiteSpace(folderId) ||
            string.Equals(folderId, "default-folder", StringComparison.Ordinal))
        {
            return false;
        }

        // The folder key is passed to the policy only as present or absent. Both environment flags
        // default to false.
        var folderKey = UploadEncryptionKeyProbe.Read(rootFolder);
        var policyStatus = E2ePolicyState.DecideUpload(
            ReadRequiredBool("VELLATOR_E2E_ASSUME_POLICY", false),
            ReadRequiredBool("VELLATOR_E2E_ENABLED", false),
            folderKey is not null);
        // Only the Encrypt decision counts as encrypted; every other policy outcome means a
        // plaintext upload.
        return policyStatus == VellaTor.Core.Crypto.EncryptionPolicy.UploadDecision.Encrypt;
    }

    /// <summary>
    /// A 413 that states the relay's per-file ceiling: the entry leaves the pending queue and the file is
    /// reported as over the relay's upload limit.
    /// </summary>
    private static void QuarantineRelayRefusedFile(
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        string? rootFolder,
        long wireBytes,
        long ceiling)
    {
        // The entry leaves the pending list and has its in-flight flag set, the opposite of the
        // retry path, which clears that flag.
        uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
        MarkDurableEntryInFlight(entry, inFlight: true);
        // When the caller gives no root, it is derived from the entry's object path. If that fails
        // too, the entry is still removed but nothing is reported.
        var resolvedRoot = rootFolder ?? ResolveRootFolderForObjectPath(entry.ObjectPath);
        var fullPath = resolvedRoot is null ? null : ResolveDurableUploadLocalPath(entry, resolvedRoot);
        if (fullPath is not null)
        {
            ReportFileOverRelayRefusalLimit(fullPath, entry.RelativePath, entry.SizeBytes, wireBytes, ceiling);
        }
    }

    /// <summary>
    /// Notes a file that keeps being refused with 413 by something other than the relay's size
    /// check. It is recorded with limit 0 and the unattributed flag, because no ceiling is known.
    /// </summary>
    private static void QuarantineUnattributed413File(
        DurableUploadQueueEntry entry,
        string? rootFolder,
        long requestBytes,
        string route)
    {
        var resolvedRoot = rootFolder ?? ResolveRootFolderForObjectPath(entry.ObjectPath);
        var fullPath = resolvedRoot is null ? null : ResolveDurableUploadLocalPath(entry, resolvedRoot);
        if (fullPath is null)
        {
            return;
        }

        // Returns early when Note neither recorded the file nor reported the table as full, so the
        // log line and card notice appear only for a newly recorded file.
        if (!RelayUploadSizeRefusals.Note(
                fullPath,
                entry.SizeBytes,
                requestBytes,
                limit: 0,
                unattributed: true,
                out var quarantined) &&
            !quarantined)
        {
            return;
        }

        // A full refusal table sends the shared overflow notice instead of naming the file.
        if (quarantined)
        {
            AnnounceOverRelayLimitOverflow();
            return;
        }

        // The log line prints for every newly recorded file. The telemetry notice is throttled
        // under a "\0card\0" prefixed key, so its throttle is separate from the per-path notice
        // that uses the bare relative path; a NUL character cannot occur in a file path, so the
        // keys never collide.
        Console.WriteLine(
            $"[sync][UPLOAD-413] Repeated refusals of this file as too large by something other than the relay's size check. path={LogValue.Escape(entry.RelativePath)} fileSize={FormatBytes(entry.SizeBytes)} route={route}");
        if (UnattributedUploadRefusalNotices.ShouldReport(
                "\0card\0" + entry.RelativePath,
                DateTimeOffset.UtcNow))
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"A file is repeatedly refused with 413 by something other than the relay's size check (route {route}, {requestBytes} bytes); the card names it without a limit.",
                "agent-sync",
                ["sync-upload-413-unattributed-card"]);
        }
    }

    /// <summary>
    /// Uses one fixed key, so the overflow notice is throttled as a single item across all files
    /// rather than once per file.
    /// </summary>
    private static void AnnounceOverRelayLimitOverflow()
    {
        if (UnattributedUploadRefusalNotices.ShouldReport(
                "\0over-relay-limit-overflow",
                DateTimeOffset.UtcNow))
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "More synced files are over the relay's upload limit than the refusal table holds; the extra files are counted on the card but not listed.",
                "agent-sync",
                ["sync-upload-over-relay-limit-overflow"]);
        }
    }

    /// <summary>
    /// Notes a file that can never fit one upload body and reports it once: a log line and a notice, or the
    /// overflow notice when the refusal table is full.
    /// </summary>
    private static void ReportFileOverRelayRefusalLimit(
        string fullPath,
        string relativePath,
        long plaintextBytes,
        long wireBytes,
        long ceiling)
    {
        // Note returns whether this path was newly recorded, and reports through quarantined when
        // the table is full; the table-full check runs first.
        var wasRecorded = RelayUploadSizeRefusals.Note(
            fullPath,
            plaintextBytes,
            wireBytes,
            ceiling,
            unattributed: false,
            out var quarantined);
        if (quarantined)
        {
            AnnounceOverRelayLimitOverflow();
            return;
        }

        // A file already noted is not reported again, so each over-limit file gets one log line
        // and one notice.
        if (!wasRecorded)
        {
            return;
        }

        Console.WriteLine(
            $"[sync][OVER-RELAY-LIMIT] File not uploaded: the relay accepts at most {FormatBytes(ceiling)} per upload. path={LogValue.Escape(relativePath)} fileSize={FormatBytes(plaintextBytes)} wireSize={wireBytes} limit={ceiling}");
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"A synced file is larger than the relay accepts for one upload ({wireBytes} bytes on the wire, limit {ceiling}); it is kept on this device and not uploaded.",
            "agent-sync",
            ["sync-upload-over-relay-limit"]);
    }

    /// <summary>
    /// Collects the first contiguous run of digits and stops at the first non-digit after it.
    /// Example: "limit 5,000 bytes" gives 5. Returns null when there are no digits or the run does
    /// not parse as a long, for example when it overflows.
    /// </summary>
    private static long? TryParseFirstInt64(string text)
    {
        var digits = new StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsDigit(ch))
            {
                digits.Append(ch);
            }
            else if (digits.Length > 0)
            {
                break;
            }
        }

        return digits.Length > 0 && long.TryParse(digits.ToString(), out var value) ? value : null;
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or TB is reached. Example: 512 gives "512 B",
    /// 1536 gives "1.5 KB", and 1572864 gives "1.5 MB". The byte case prints the raw argument, so a
    /// negative input prints as-is, for example "-5 B", even though the scaled value is clamped to
    /// zero.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0 ? $"{bytes} {suffixes[index]}" : $"{value:0.##} {suffixes[index]}";
    }

    private static string GetUpgradeUrl()
    {
        // The value is trimmed; when it is unset or blank, a built-in pricing address is used.
        var configured = Environment.GetEnvironmentVariable("VELLATOR_UPGRADE_URL")?.Trim();
        return string.IsNullOrWhiteSpace(configured) ? "https://pelverel.example/pricing" : configured;
    }

    /// <summary>
    /// Records a watcher-reported change to one path. Directories are ignored, a path that has
    /// disappeared is held as a deletion, and an existing file is hashed and held as a content
    /// write.
    /// </summary>
    private static async Task ApplyLocalModificationAsync(
        string filePath,
        string relativePath,
        CancellationToken cancellationToken,
        LocalStateStore? stateStore = null)
    {
        if (Directory.Exists(filePath))
        {
            return;
        }

        if (!File.Exists(filePath))
        {
            AgentReaderMode.QuarantineDeleteMutation(relativePath);
            return;
        }

        var info = new FileInfo(filePath);
        var hash = await ComputeSha256Async(filePath, cancellationToken);
        // The kind of held mutation is derived from any existing hold's kind and the path's state
        // entry, so an earlier hold is combined into the new kind rather than replaced.
        AgentReaderMode.QuarantineFileMutation(
            relativePath,
            hash,
            info.Length,
            info.LastWriteTimeUtc.Ticks,
            HeldMutationKind.ForContentWrite(
                AgentReaderMode.GetMutationQuarantine(relativePath)?.MutationKind,
                stateStore?.Get(relativePath)));
    }

    /// <summary>
    /// Reads held entries under a prefix by keyset paging: each query starts after the last path of
    /// the previous page. Example: 300 held entries take pages of 128, 128 and 44. Exactly 256
    /// entries take a third query that returns an empty page.
    /// </summary>
    internal static IReadOnlyList<LocalStateEntry> ListHeldStateByPrefix(LocalStateStore stateStore, string prefix)
    {
        // Paged so a large tree is read in bounded queries.
        const int holdPageSize = 128;
        var held = new List<LocalStateEntry>();
        var lastPath = string.Empty;
        while (true)
        {
            var page = stateStore.ListHeldByPrefixPage(prefix, lastPath, holdPageSize);
            held.AddRange(page);
            if (page.Count < holdPageSize)
            {
                break;
            }

            lastPath = page[^1].RelativePath;
        }

        return held;
    }

    /// <summary>
    /// Acknowledges the removal of a tree whose holders were not shared here.
    /// </summary>
    private static bool TerminateUnsharedHoldersOnRemoval(AuthorizationMutationQuarantineStore mutationQuarantine, string relativePath)
    {
        // Backslashes become slashes and trailing slashes are dropped, so "a\\b\\" becomes "a/b".
        // An empty result returns false without touching the store.
        var normalized = relativePath.Replace('\\', '/').TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        return mutationQuarantine.AcknowledgeUnsharedRemovalTree(normalized);
    }

    /// <summary>
    /// Records a local deletion as a held mutation, unless the path is the source of a remote rename.
    /// A synced path terminates its holder once the remote side confirms; every held entry below a
    /// directory is recorded as deleted as well.
    /// </summary>
    internal static void QuarantineLocalRemoval(string relativePath, LocalStateStore stateStore)
    {
        // A path already held as the source of a remote rename is left alone, so a local deletion
        // does not overwrite that hold.
        if (string.Equals(
            AgentReaderMode.GetMutationQuarantine(relativePath)?.MutationKind,
            "remote-rename-source",
            StringComparison.Ordinal))
        {
            return;
        }

        // The removal is flagged as synced only when the state store has a last synced hash for
        // the path.
        AgentReaderMode.QuarantineDeleteMutation(relativePath, pathWasSynced: stateStore.Get(relativePath)?.LastSyncedHash is not null);

        var lastPath = string.Empty;
        while (true)
        {
            // Same paging as ListHeldStateByPrefix, with a single trailing slash added, so "docs"
            // matches "docs/x" but not "docs2". Every held child is recorded as deleted without
            // the synced flag.
            var page = stateStore.ListHeldByPrefixPage(relativePath.TrimEnd('/') + "/", lastPath, 128);
            foreach (var child in page)
            {
                AgentReaderMode.QuarantineDeleteMutation(child.RelativePath);
            }

            if (page.Count < 128)
            {
                break;
            }

            lastPath = page[^1].RelativePath;
        }
    }

    // The local half of a rename: a tracked source is recorded as a removal. A destination file
    // is recorded as a rename of tracked content or as a new file; a destination directory
    // records a rename for every file below it.
    internal static async Task ApplyLocalRenameAsync(
        string oldFullPath,
        string newFullPath,
        string oldRelativePath,
        string newRelativePath,
        LocalStateStore stateStore,
        CancellationToken cancellationToken)
    {
        // The source counts as tracked when it has a synced hash itself, or when any state entry
        // lies below it, which covers a directory rename.
        var sourceWasTracked = stateStore.Get(oldRelativePath)?.LastSyncedHash is not null ||
            stateStore.ListByPrefix(oldRelativePath.TrimEnd('/') + "/").Count > 0;
        var destinationWasTracked = stateStore.Get(newRelativePath)?.LastSyncedHash is not null;

        if (LocalMutationEffect.SourceIsAReportableRemoval(sourceWasTracked))
        {
            QuarantineLocalRemoval(oldRelativePath, stateStore);
        }

        // A file destination is hashed once and then classified from the two tracking flags.
        if (File.Exists(newFullPath))
        {
            var info = new FileInfo(newFullPath);
            var hash = await ComputeSha256Async(newFullPath, cancellationToken);
            var renameEffect = LocalMutationEffect.ClassifyRename(sourceWasTracked, destinationWasTracked);
            // Only a Renamed classification records a rename pair; every other effect is held as a
            // plain file mutation on the new path, of the kind QuarantineKind maps it to.
            if (renameEffect == LocalMutationEffectKind.Renamed)
            {
                AgentReaderMode.QuarantineRenameMutation(
                    oldRelativePath,
                    newRelativePath,
                    hash,
                    info.Length,
                    info.LastWriteTimeUtc.Ticks,
                    oldPathWasSynced: stateStore.Get(oldRelativePath)?.LastSyncedHash is not null);
            }
            else
            {
                AgentReaderMode.QuarantineFileMutation(
                    newRelativePath,
                    hash,
                    info.Length,
                    info.LastWriteTimeUtc.Ticks,
                    LocalMutationEffect.QuarantineKind(renameEffect));
            }

            return;
        }

        // A destination that is neither a file nor a directory has vanished again, and is held as
        // a deletion of the new path.
        if (!Directory.Exists(newFullPath))
        {
            AgentReaderMode.QuarantineDeleteMutation(newRelativePath);
            return;
        }

        // For a directory destination, each file below it is recorded as a rename from the
        // mirrored old path. Example: old "a", new "b", and file b/x/y.txt give a/x/y.txt to
        // b/x/y.txt.
        foreach (var filePath in Directory.EnumerateFiles(newFullPath, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var childRelative = Path.GetRelativePath(newFullPath, filePath).Replace('\\', '/');
            var oldChild = oldRelativePath.TrimEnd('/') + "/" + childRelative;
            var newChild = newRelativePath.TrimEnd('/') + "/" + childRelative;
            var info = new FileInfo(filePath);
            var hash = await ComputeSha256Async(filePath, cancellationToken);
            AgentReaderMode.QuarantineRenameMutation(
                oldChild,
                newChild,
                hash,
                info.Length,
                info.LastWriteTimeUtc.Ticks,
                oldPathWasSynced: stateStore.Get(oldChild)?.LastSyncedHash is not null);
        }
    }

    /// <summary>
    /// Reconciles a full folder scan with the state store in two passes. First, files on disk are
    /// hashed and held as added or modified; then synced entries that were not seen are held as
    /// removals or paired into renames.
    /// </summary>
    private static async Task ApplyFilesystemSnapshotAsync(
        string rootFolder,
        LocalStateStore stateStore,
        LocalFolderScanSnapshot folderScanSnapshot,
        CancellationToken cancellationToken,
        FingerprintVerificationBudget? fingerprintVerificationBudget = null,
        int? fingerprintVerificationEpoch = null)
    {
        if (!folderScanSnapshot.IsComplete)
        {
            // An incomplete snapshot is no evidence of what was deleted; the caller
            // schedules a continuation.
            throw new LocalScanSnapshotStaleException();
        }

        // Holds the normalized paths seen on disk, for the removal pass below.
        var observed = new HashSet<string>(StringComparer.Ordinal);

        // New files are keyed by hash while the walk runs, so a removal of the same content
        // found later in this scan is recorded as a rename.
        var arrivalsByHash = new Dictionary<string, (string RelativePath, long SizeBytes, long LastWriteTicks)>(StringComparer.OrdinalIgnoreCase);
        // Each arrival can pair with only one removal; a second removal of the same content
        // becomes a plain deletion.
        var pairedArrivals = new HashSet<string>(StringComparer.Ordinal);

        foreach (var filePath in folderScanSnapshot.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var relativePath = Path.GetRelativePath(rootFolder, filePath).Replace('\\', '/');
            observed.Add(LocalStateScanSnapshot.NormalizeRelativePath(relativePath));
            var info = new FileInfo(filePath);
            var quarantine = AgentReaderMode.GetMutationQuarantine(relativePath);
            // A held file whose size and write time still match the hold is unchanged.
            if (quarantine is not null && info.Length == quarantine.SizeBytes && info.LastWriteTimeUtc.Ticks == quarantine.LastWriteTicks)
            {
                continue;
            }

            // State comes from the store and from the snapshot's own state, through
            // ScanLocalStateLookup.
            var state = ScanLocalStateLookup.Resolve(relativePath, stateStore, folderScanSnapshot.State);
            // When CanSkipHash allows it, nothing is hashed or recorded for this file on this
            // pass.
            if (!ReaderFingerprintVerification.CanSkipHash(state, quarantine is not null, info.Length, info.LastWriteTimeUtc.Ticks, fingerprintVerificationEpoch, fingerprintVerificationBudget))
            {
                // The lambda below assigns readerSample, so a sample computed during verification
                // is reused when recording a match instead of being read a second time.
                string? readerSample = null;
                string hash;
                try
                {
                    // A successful sample verification ends the work for this file without a full
                    // hash.
                    if (await ReaderFingerprintVerification.TryVerifyBySampleAsync(
                            stateStore,
                            relativePath,
                            state,
                            quarantine is not null,
                            info.Length,
                            info.LastWriteTimeUtc.Ticks,
                            fingerprintVerificationEpoch,
                            () => Task.FromResult(readerSample = ScanFingerprint.TryComputeSample(filePath, info.Length))))
                    {
                        continue;
                    }

                    hash = await ComputeSha256Async(filePath, cancellationToken);
                }
                catch (Exception exception) when (ReaderFingerprintVerification.IsPerFileFailure(exception))
                {
                    // One unreadable file keeps its hold and does not abort the whole sweep.
                    ReaderFingerprintVerification.NoteUnreadableFile(relativePath, exception);
                    continue;
                }

                // Content equal to the last synced hash is not a change: any matching hold is
                // cleared and the match is recorded for later skip decisions.
                if (state?.LastSyncedHash is not null &&
                    string.Equals(state.LastSyncedHash, hash, StringComparison.OrdinalIgnoreCase))
                {
                    AgentReaderMode.ClearMutationIfAuthoritativeContentMatches(state.LastSyncedHash, hash, quarantine);
                    ReaderFingerprintVerification.RecordAuthoritativeMatch(
                        stateStore,
                        relativePath,
                        fingerprintVerificationEpoch,
                        state,
                        info.Length,
                        info.LastWriteTimeUtc.Ticks,
                        readerSample ?? ScanFingerprint.TryComputeSample(filePath, info.Length));
                    continue;
                }

                // Only files without a state entry can be the destination of a rename in the pass
                // below.
                if (state is null)
                {
                    arrivalsByHash.TryAdd(hash, (relativePath, info.Length, info.LastWriteTimeUtc.Ticks));
                }

                // A file with no state entry is held as Added; a file whose state entry has
                // different content is held as Modified.
                AgentReaderMode.QuarantineFileMutation(
                    relativePath,
                    hash,
                    info.Length,
                    info.LastWriteTimeUtc.Ticks,
                    LocalMutationEffect.QuarantineKind(state is null ? LocalMutationEffectKind.Added : LocalMutationEffectKind.Modified));
            }
        }

        // Synced entries missing from disk are recorded as removals, or as renames when the
        // same content arrived elsewhere in this scan.
        foreach (var entry in folderScanSnapshot.State.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only entries with a synced hash that were not seen on disk are considered removed.
            if (entry.LastSyncedHash is not null &&
                !observed.Contains(LocalStateScanSnapshot.NormalizeRelativePath(entry.RelativePath)))
            {
                if (LocalMutationEffect.ShouldRecordRemoval(AgentReaderMode.GetMutationQuarantine(entry.RelativePath)?.MutationKind))
                {
                    // Example: synced "a.txt" with hash H is gone and "b.txt" with hash H is new,
                    // so a rename from a.txt to b.txt is recorded; b.txt already received an Added
                    // hold in the first pass.
                    if (arrivalsByHash.TryGetValue(entry.LastSyncedHash, out var arrival) &&
                        pairedArrivals.Add(arrival.RelativePath))
                    {
                        AgentReaderMode.QuarantineRenameMutation(
                            entry.RelativePath,
                            arrival.RelativePath,
                            entry.LastSyncedHash,
                            arrival.SizeBytes,
                            arrival.LastWriteTicks,
                            oldPathWasSynced: true);
                    }
                    else
                    {
                        AgentReaderMode.QuarantineDeleteMutation(entry.RelativePath, pathWasSynced: true);
                    }
                }
            }
        }

        // Holds on paths that exist again are released.
        AgentReaderMode.ClearReappearedDirectoryHolds(
            path => File.Exists(Path.Combine(rootFolder, path.Replace('/', Path.DirectorySeparatorChar))),
            path => Directory.Exists(Path.Combine(rootFolder, path.Replace('/', Path.DirectorySeparatorChar))));
    }

    /// <summary>
    /// Writes a .vellator.dir marker into the snapshot's directories, so a directory is represented by its
    /// marker; an untracked marker path is left to the scan policy.
    /// </summary>
    internal static async Task<LocalFolderScanSnapshot> EnsureLocalFolderMarkersAsync(
        LocalFolderScanSnapshot snapshot,
        string rootFolder,
        LocalStateStore stateStore,
        LocalMarkerSelfWriteSuppression markerSelfWriteSuppression,
        CancellationToken cancellationToken)
    {
        // The root is made absolute so that marker paths, which come from the snapshot's
        // directories, resolve to correct relative paths.
        var rootFullPath = Path.GetFullPath(rootFolder);
        // The writer receives the marker name, an existence test, an empty-file writer, the
        // self-write suppression and a per-directory predicate that decides whether a marker is
        // created.
        return await LocalFolderMarkerWriter.EnsureAsync(
            snapshot,
            ".vellator.dir",
            cancellationToken,
            File.Exists,
            (path, token) => File.WriteAllTextAsync(path, string.Empty, token),
            markerSelfWriteSuppression,
            directoryPath =>
            {
                var markerPath = Path.Combine(directoryPath, ".vellator.dir");
                var relativePath = Path.GetRelativePath(rootFullPath, markerPath).Replace('\\', '/');
                // The state lookup uses the snapshot's state together with the store; the policy
                // is told only whether the marker has a state entry that was never synced.
                var markerState = snapshot.State.Get(relativePath, stateStore);
                return DirectoryMarkerPolicy.ShouldCreateFromScan(
                    markerState is not null && markerState.LastSyncedHash is null);
            });
    }

    /// <summary>
    /// Writes the marker for one directory if it is absent, and then decides whether to publish it
    /// through ResurfaceMarkerReservationAsync.
    /// </summary>
    internal static async Task EnsureLocalDirectoryMarkerAsync(
        string directoryPath,
        string rootFolder,
        string serverUrl,
        HttpClient httpClient,
        LocalStateStore stateStore,
        Dictionary<string, string> knownHashes,
        Dictionary<string, DateTimeOffset> suppressUntilUtc,
        object gate,
        PathLockRegistry pathLocks,
        IReadOnlySet<string> excludePatterns,
        DurableUploadQueueStore uploadQueue,
        string objectsRoot,
        long maxUploadBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        LocalMarkerSelfWriteSuppression markerSelfWriteSuppression,
        LocalMutationAuthorizationObservation authorizationObservation,
        CancellationToken cancellationToken)
    {
        // A directory that no longer exists or that matches an exclude pattern gets no marker.
        if (!Directory.Exists(directoryPath) ||
            IsPathExcluded(directoryPath, rootFolder, excludePatterns))
        {
            return;
        }

        var markerPath = Path.Combine(directoryPath, ".vellator.dir");
        // Whether the marker already existed is captured before writing, because the publish
        // policy below depends on it.
        var markerExisted = File.Exists(markerPath);
        if (!markerExisted)
        {
            try
            {
                // Registered as the agent's own write, so the returning watcher event is recognized.
                await markerSelfWriteSuppression.WriteAndRegisterAsync(
                    markerPath,
                    cancellationToken,
                    (path, token) => File.WriteAllTextAsync(path, string.Empty, token));
            }
            catch
            {
                // The next scan pass inspects it again.
                return;
            }
        }

        // A marker path that cannot be made relative to the full root is not published.
        if (!TryGetLocalRelativePath(Path.GetFullPath(rootFolder), markerPath, out var relativePath))
        {
            return;
        }

        // The publish decision depends on whether the marker existed before and on its last synced
        // hash in the state store.
        if (!DirectoryMarkerPolicy.ShouldPublish(markerExisted, stateStore.Get(relativePath)?.LastSyncedHash))
        {
            return;
        }

        // Publishing is handed on with the full upload context, including the queue, the size
        // limit and the retry settings.
        await ResurfaceMarkerReservationAsync(
            markerPath,
            rootFolder,
            serverUrl,
            httpClient,
            stateStore,
            knownHashes,
            suppressUntilUtc,
            gate,
            pathLocks,
            excludePatterns,
            uploadQueue,
            objectsRoot,
            maxUploadBytes,
            retryCount,
            retryBaseDelay,
            authorizationObservation,
            cancellationToken);
    }
}
