/*
 * Sends one clipboard bundle to chosen devices of the signed-in account, and reads the local
 * clipboard only when its revision has moved on. SendClipboardToDevicesAsync links the caller's
 * token to the account lifecycle and holds the _syncInProgress flag while it checks the session
 * and the account identity, prepares the end-to-end key and sorts targets by the device roster. It
 * then makes a single send that covers every admitted target. After the flag is released it
 * confirms delivery to each admitted target and merges the comment flags into the per-device
 * results. ReadChangedLocalClipboardAsync compares the current revision with a remembered
 * oversized or processed revision before falling back to a full read.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Sends one clipboard bundle to the selected devices of the signed-in account and
    /// returns the outcome for every requested device id.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, TargetedClipboardPublishResult>> SendClipboardToDevicesAsync(
        ClipboardBundle bundle,
        IReadOnlyList<string> targetDeviceIds,
        string clientEventId,
        string? noteText,
        bool endsOperation,
        CancellationToken cancellationToken = default)
    {
        // Invalid arguments throw before any shared state is touched, so an empty target list is
        // an error rather than an empty result.
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(targetDeviceIds);
        if (targetDeviceIds.Count == 0)
            throw new ArgumentException("At least one device is required.", nameof(targetDeviceIds));
        // Keys are ordinal, so ids that differ only by case stay separate, while a repeated id
        // collapses into one entry.
        var results = new Dictionary<string, TargetedClipboardPublishResult>(StringComparer.Ordinal);

        // Writes the same failure for every requested id and returns the shared dictionary,
        // overwriting any entry already set.
        IReadOnlyDictionary<string, TargetedClipboardPublishResult> FailAll(TargetedClipboardPublishResult failure)
        {
            foreach (var targetId in targetDeviceIds)
                results[targetId] = failure;
            return results;
        }

        // Every await below uses the linked token, so an account lifecycle change cancels the send
        // just as the caller's token does.
        using var lifecycle = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _auth.CaptureAccountLifecycleToken());
        cancellationToken = lifecycle.Token;
        cancellationToken.ThrowIfCancellationRequested();
        var serverUrl = ServerUrl;
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            return FailAll(TargetedClipboardPublishResult.Failure("server_url_invalid", false));

        using var client = CreateClipboardHttpClient();
        client.Timeout = TimeSpan.FromSeconds(30);
        // Cancellation also aborts HTTP requests already in flight on this client, not only the
        // next token check.
        using var cancelRegistration = cancellationToken.Register(client.CancelPendingRequests);

        var admitted = new List<string>(targetDeviceIds.Count);
        // Acquires the flag by swapping 0 for 1, polling every 50 ms while another operation holds
        // it; a cancellation here throws before the try block, so this call never clears a flag it
        // did not take.
        while (Interlocked.CompareExchange(ref _syncInProgress, 1, 0) != 0)
            await Task.Delay(50, cancellationToken);

        ClipboardTargetRoster roster;
        TargetedClipboardPublishResult primary;
        try
        {
            using (BeginClipboardOperation(false, null, null))
            {
                await CurrentClipboardOperation.AdmitAsync();
                var session = await ResolveClipboardAccountSessionAsync(serverUrl);
                cancellationToken.ThrowIfCancellationRequested();
                if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
                    return FailAll(TargetedClipboardPublishResult.Failure("authentication_required", false));

                // Called after each awaited stage so the session is re-checked between the network
                // and storage steps.
                Task EnsureSessionCurrentAsync() =>
                    EnsureTargetedClipboardSessionAsync(serverUrl, session, cancellationToken);

                await EnsureSessionCurrentAsync();
                _effectiveDeviceId = await ClipboardStorageAsync<string>(() => ResolveSessionDeviceId(session));
                var deviceId = DeviceId;
                ApplyClipboardHeaders(client, session.AccessToken);
                await EnsureAccountUserIdAsync(client, serverUrl);
                await EnsureSessionCurrentAsync();

                // Both explicit deny outcomes and any other decision that is not Allow end with
                // the same failure code for every target.
                var decision = ClipboardAccountPrincipalPolicy.Decide(_serverAccountUserId, session.OwnerUserId, ConfiguredUserId);
                if (decision is ClipboardAccountPrincipalDecision.DenyUnverified
                    or ClipboardAccountPrincipalDecision.DenyOwnerMismatch)
                    return FailAll(TargetedClipboardPublishResult.Failure("account_identity_unavailable", false));
                if (decision != ClipboardAccountPrincipalDecision.Allow)
                    return FailAll(TargetedClipboardPublishResult.Failure("account_identity_unavailable", false));

                // Set only once the identity decision has returned Allow.
                _accountBindingEstablished = true;
                await MaintainClipboardE2eAsync(client, serverUrl, true, true);
                await EnsureSessionCurrentAsync();

                (bool ready, AccountKey accountKey, int keyVersion, string keyFingerprint) =
                    await ClipboardStorageAsync<(bool, AccountKey, int, string)>(() => ReadTargetedAccountKey(serverUrl));
                // When the key is not ready, the failure reason comes from storage and is applied
                // to every requested target.
                if (!ready)
                {
                    var failure = await ClipboardStorageAsync<string>(ResolveTargetedAccountE2eFailure);
                    return FailAll(TargetedClipboardPublishResult.Failure(failure, false));
                }

                roster = await ResolveClipboardTargetRosterAsync(client, serverUrl, cancellationToken);
                await EnsureSessionCurrentAsync();

                // Incompatible takes precedence over pending. For example, with targets A, B and
                // C, where B is incompatible and C is pending, B and C get failures and only A is
                // admitted.
                foreach (var targetId in targetDeviceIds)
                {
                    if (roster.IncompatibleDeviceIds.Contains(targetId))
                        results[targetId] = TargetedClipboardPublishResult.Failure("target_e2e_incompatible", false);
                    else if (roster.PendingDeviceIds.Contains(targetId))
                        results[targetId] = TargetedClipboardPublishResult.Failure("account_key_envelope_pending", false);
                    else
                        admitted.Add(targetId);
                }
                // Returns only the roster rejections and sends nothing.
                if (admitted.Count == 0)
                    return results;

                // The first admitted target is the primary recipient and the rest ride along as an
                // array, null when there is only one; targetPlatform stays null if the first
                // target has no eligible-platform entry.
                var firstTarget = admitted[0];
                var eligiblePlatforms = roster.EligiblePlatforms.Keys.ToHashSet(StringComparer.Ordinal);
                roster.EligiblePlatforms.TryGetValue(firstTarget, out var targetPlatform);
                primary = await _targetedClipboardSend.SendAsync(
                    new TargetedClipboardSendCommand(
                        bundle,
                        firstTarget,
                        eligiblePlatforms,
                        _platformToken,
                        deviceId,
                        accountKey,
                        keyVersion,
                        keyFingerprint,
                        clientEventId,
                        targetPlatform,
                        serverUrl,
                        noteText,
                        admitted.Count > 1 ? admitted.Skip(1).ToArray() : null),
                    cancellationToken,
                    (body, token) => PublishTargetedClipboardAsync(client, serverUrl, session, body, token));
                await EnsureSessionCurrentAsync();
            }
        }
        finally
        {
            // Runs on every exit from the try block, including early returns and exceptions, so
            // later callers are not left spinning.
            Interlocked.Exchange(ref _syncInProgress, 0);
        }

        // A failed send, or one with no event id, copies the primary result to every admitted
        // target, while roster-rejected targets keep their own failures.
        if (!primary.Succeeded || primary.EventId is not { } eventId)
        {
            foreach (var targetId in admitted)
                results[targetId] = primary;
            return results;
        }

        var sourceWasRich = bundle.IsRich || TargetedClipboardSendService.HasRichIntent(clientEventId);
        // Confirmations run concurrently and Task.WhenAll keeps input order, so delivered[i]
        // belongs to admitted[i].
        var delivered = await Task.WhenAll(admitted.Select(targetId =>
            ConfirmTargetedDeliveryAsync(client, serverUrl, roster, targetId, eventId, sourceWasRich, cancellationToken)));

        // The operation is completed here only when the caller does not end it and every
        // confirmation succeeded.
        if (!endsOperation && delivered.All(result => result.Succeeded))
            _targetedClipboardSend.CompleteOperation(clientEventId);

        for (var index = 0; index < admitted.Count; index++)
        {
            var targetId = admitted[index];
            // With one target, the primary's boolean flag is used. With several, the flag is
            // looked up per device: admitted [A, B] with CommentNotShownDeviceIds [B] gives A
            // false and B true. Failed confirmations are returned unchanged.
            results[targetId] = delivered[index].Succeeded
                ? delivered[index] with
                {
                    CommentNotShown = admitted.Count == 1
                        ? primary.CommentNotShown
                        : primary.CommentNotShownDeviceIds.Contains(targetId, StringComparer.Ordinal),
                    CommentDroppedByRelay = primary.CommentDroppedByRelay,
                }
                : delivered[index];
        }
        return results;
    }

    /// <summary>
    /// Reads the local clipboard unless its revision still matches the last oversized or
    /// already processed revision. An unchanged processed revision is returned alongside a
    /// null snapshot.
    /// </summary>
    private async Task<(LocalClipboardSnapshot? Snapshot, ClipboardRevision? UnchangedRevision)> ReadChangedLocalClipboardAsync(
        IClipboard clipboard)
    {
        // Reset on each call so the flag describes only this read.
        _tooLargeReadSkipped = false;
        // The cheap revision check is allowed only when no baseline or pending publish is queued,
        // the backend permits revision reads, and the remembered write-coordinator revision is
        // even and equal to the current one.
        if (!_baselineLocalClipboardOnNextRead && _pendingLocalPublish is null
            && (!IsolatedClipboardBackend.IsEnabled || RevisionReaderForQa != null)
            && _tooLargeRevision is { } tooLargeRevision
            && (_tooLargeOwnRevision & 1L) == 0L
            && _tooLargeOwnRevision == ClipboardWriteCoordinator.Revision)
        {
            var currentRevision = await GuardClipboardOperationAsync<ClipboardRevision?>(ReadClipboardRevisionAsync);
            // The clipboard still holds the oversized content, so both values come back null and
            // the skip flag marks why.
            if (currentRevision == tooLargeRevision)
            {
                _tooLargeReadSkipped = true;
                return (null, null);
            }
        }

        // Uses the same guards as the oversized check, but against the last processed revision.
        if (!_baselineLocalClipboardOnNextRead && _pendingLocalPublish is null
            && (!IsolatedClipboardBackend.IsEnabled || RevisionReaderForQa != null)
            && _processedLocalRevision is { } processedRevision
            && (_processedOwnRevision & 1L) == 0L
            && _processedOwnRevision == ClipboardWriteCoordinator.Revision)
        {
            var currentRevision = await GuardClipboardOperationAsync<ClipboardRevision?>(ReadClipboardRevisionAsync);
            // Returning the revision lets the caller tell "unchanged" apart from a skipped
            // oversized read.
            if (currentRevision == processedRevision)
                return (null, processedRevision);
        }

        // Any change, or any guard that fails, leads to a full clipboard read.
        var snapshot = await TryReadLocalClipboardAsync(clipboard);
        return (snapshot, null);
    }
}
