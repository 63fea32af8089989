/*
 * Runs one folder-key maintenance pass over the relay. It first validates the session and device
 * identity, then claims a single-worker slot under a lock and makes sure this device's public key
 * is published. Next it walks each configured folder to fetch, unwrap, store, read back and
 * acknowledge the folder key granted to this device, requesting a re-grant when an envelope fails
 * authentication. After that it fetches the pending grants, groups them by folder, seals each held
 * folder key for the waiting devices and uploads one body per folder, tracking redeliveries to
 * flag stalls. Throughout, the pass rechecks that the relay session it started under is still
 * current and stops at the first mismatch; criticalDone is released after publication or on any
 * exit, and the slot is freed only by the pass that still owns it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// One folder-key maintenance pass: ensure this device's public key is published, import the
    /// folder keys granted to this device, then seal held folder keys for devices waiting on them.
    /// </summary>
    private async Task RunFolderKeyMaintenanceAsync(
        string serverUrl,
        string accessToken,
        PendingJoinPollingOwner.Lease? pollingLease,
        TaskCompletionSource? criticalDone)
    {
        // Every check below goes through this predicate. It turns false once serverUrl and
        // accessToken no longer match the current relay session, so work started under an older
        // session is abandoned rather than applied to the new one.
        bool IsStillCurrent() => IsCurrentRelaySession(serverUrl, accessToken);

        // With a polling lease, cancelling either the maintenance source or the lease cancels the
        // pass. Without one, no linked source is created and only the maintenance token applies.
        // The linked source is disposed when the method exits.
        using var linked = pollingLease is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(
                _folderKeyMaintenanceCts.Token, pollingLease.Token);
        // Every await below uses this single token, so a cancellation from either source reaches
        // the relay calls and the 100 ms wait alike.
        var cancellationToken = linked?.Token ?? _folderKeyMaintenanceCts.Token;
        (DeviceE2ePublicationBinding publicationBinding, string? capturedAgentOwnerUserId) =
            await CaptureDeviceE2ePublicationSnapshotAsync();
        // The snapshot await can outlast the session. If it has, the waiter on criticalDone is
        // released and nothing else runs; the worker slot has not been claimed yet, so there is
        // nothing to release.
        if (!IsStillCurrent())
        {
            criticalDone?.TrySetResult();
            return;
        }

        // A blank or non-absolute server URL, a blank token or no device id ends the pass before
        // claiming the slot. criticalDone is still completed so a waiting caller never hangs.
        if (string.IsNullOrWhiteSpace(serverUrl)
            || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)
            || string.IsNullOrWhiteSpace(accessToken)
            || string.IsNullOrWhiteSpace(_deviceId))
        {
            criticalDone?.TrySetResult();
            return;
        }

        // Only one maintenance pass runs at a time; a pass that must report back waits its turn.
        long worker;
        // Spins until the slot is free. Only a pass with criticalDone waits here; a pass without
        // one leaves at once.
        while (true)
        {
            // The in-progress flag and the owner number change together under the same lock. This
            // lets the finally block tell whether this pass still owns the slot when it clears the
            // flag.
            lock (_folderKeyMaintenanceGate)
            {
                if (!_folderKeyMaintInProgress)
                {
                    _folderKeyMaintInProgress = true;
                    // Each claim takes a fresh, increasing number. For example, if the previous
                    // owner was 4, this pass becomes 5, and only a finally block that still sees
                    // owner 5 clears the in-progress flag.
                    worker = ++_folderKeyMaintenanceOwnerSequence;
                    _folderKeyMaintenanceOwner = worker;
                    break;
                }
            }

            // A pass with no caller waiting on it is dropped rather than queued when another pass
            // holds the slot.
            if (criticalDone is null)
            {
                return;
            }

            try
            {
                // Retries the claim every 100 ms. Cancellation, or a session change between tries,
                // completes criticalDone and gives up without ever owning the slot.
                await Task.Delay(100, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                criticalDone.TrySetResult();
                return;
            }

            if (!IsStillCurrent())
            {
                criticalDone.TrySetResult();
                return;
            }
        }

        // The outer try/finally releases the slot and criticalDone on every exit path, including
        // each early return below.
        try
        {
            try
            {
                if (!IsStillCurrent())
                {
                    return;
                }

                // The store is created lazily on first use and kept in the field, so later passes
                // reuse it.
                if (_folderKeyStore is null)
                {
                    _folderKeyStore = FolderKeyStore.Create();
                }

                if (!IsStillCurrent())
                {
                    return;
                }

                ReportPendingFolderKeyImportsOnce();

                using DeviceKeyPair pair = RunOwnKeyOperation("device-e2e-keypair", () => DeviceKeyPair.LoadOrCreate(_folderKeyStore));
                if (!IsStillCurrent())
                {
                    return;
                }

                using HttpClient fulfillHttp = CreateRelayClient(accessToken, RelayRequestTimeout);

                // Publication is skipped when it has already been done for this binding. Otherwise
                // EnsurePublishedAsync receives a delegate that posts the device id and base64
                // public key and reports success from the status code, along with the binding
                // re-capture callback and the session check.
                if (!_deviceE2ePublication.IsPublishedFor(publicationBinding))
                {
                    bool published = await _deviceE2ePublication.EnsurePublishedAsync(
                        publicationBinding,
                        async token =>
                        {
                            using HttpResponseMessage publishResponse = await fulfillHttp.PostAsJsonAsync(
                                $"{serverUrl}/devices/me/e2e-public-key",
                                new DeviceE2ePublicKeyRequest(_deviceId, pair.ExportPublicKeyBase64()),
                                token);
                            return publishResponse.IsSuccessStatusCode;
                        },
                        CaptureDeviceE2ePublicationBindingAsync,
                        IsStillCurrent,
                        cancellationToken);
                    // A failed publication stops the pass only when the session has also changed.
                    // Under the same session, imports and grants still proceed with the existing
                    // key pair.
                    if (!published && !IsStillCurrent())
                    {
                        return;
                    }
                }

                // A waiting caller is released here, after publication, and only if the agent
                // owner captured at the start is still current. Otherwise the pass returns, and
                // the finally block completes criticalDone anyway.
                if (criticalDone is not null)
                {
                    if (!await IsAgentOwnerStillCurrentAsync(capturedAgentOwnerUserId, cancellationToken))
                    {
                        return;
                    }

                    criticalDone.TrySetResult();
                }

                // This device's public-key fingerprint keys the poll, report and recovery
                // decisions below, tying their records to the current key pair.
                string recipientKeyFingerprint = FolderKeyGrantIdentity.FingerprintPublicKey(pair.ExportPublicKeyBase64());

                // Import the folder keys granted to this device.
                foreach (FolderEntry folder in _folders.ToList())
                {
                    // A null folder id becomes empty and is then skipped along with blank ids.
                    string candidateFolderId = (folder.FolderId ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(candidateFolderId))
                    {
                        continue;
                    }

                    // A failed read normally pauses the folder with a warning. The exception is a
                    // folder whose recipient import the store marks as pending for this user,
                    // server and device; that folder goes on to fetch.
                    SecureStoreRead<FolderKey> storedRead = _folderKeyStore.ReadFolderKey(candidateFolderId);
                    bool pendingRecipientState = storedRead.IsFailure
                        && _folderKeyStore.IsFolderRecipientPending(
                            _verifiedUserId ?? string.Empty,
                            serverUrl,
                            _deviceId!,
                            candidateFolderId);
                    if (storedRead.IsFailure && !pendingRecipientState)
                    {
                        DiagLog.Warn(
                            "E2E",
                            $"folder-key maintenance paused for {candidateFolderId}: protected store {storedRead.State}");
                        continue;
                    }

                    // Key already held: no fetch is needed. The pending record is cleared, the
                    // wait ends and the held key is acknowledged at key version 1.
                    if (storedRead.State == SecureStoreState.Found)
                    {
                        _pendingFolderKeys.Clear(candidateFolderId);
                        EndFolderKeyWait(candidateFolderId);
                        await TryAckHeldFolderKeyAsync(
                            fulfillHttp,
                            serverUrl,
                            candidateFolderId,
                            1,
                            publicationBinding,
                            cancellationToken,
                            IsStillCurrent);
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        continue;
                    }

                    // Starts at 1 so the catch clauses below still have a version when a failure
                    // happens before the envelope is parsed.
                    int keyVersion = 1;
                    // The scoped id, rather than the raw folder id, keys the recovery tracker,
                    // keeping its records within this publication binding.
                    string allowlistFolderId = publicationBinding.Scope(candidateFolderId);
                    try
                    {
                        // The recovery tracker decides from folder, version, recipient fingerprint
                        // and the current time whether to poll now. A skipped folder waits for a
                        // later pass.
                        if (!_folderKeyRecovery.ShouldAttemptPoll(
                            allowlistFolderId,
                            keyVersion,
                            recipientKeyFingerprint,
                            DateTimeOffset.UtcNow))
                        {
                            continue;
                        }

                        // Times the span from fetch to successful import for the closing log line.
                        Stopwatch fetchWatch = Stopwatch.StartNew();
                        // On the verified recipient lane, membership is confirmed first. A failed
                        // members request, an empty body, or no member whose device id matches
                        // this one (ignoring case) skips the folder without fetching an envelope.
                        if (_folderKeyStore.HasVerifiedRecipientLane)
                        {
                            using HttpResponseMessage membersResponse = await fulfillHttp.GetAsync(
                                $"{serverUrl}/folders/{Uri.EscapeDataString(candidateFolderId)}/members",
                                cancellationToken);
                            if (!IsStillCurrent() || !membersResponse.IsSuccessStatusCode)
                            {
                                continue;
                            }

                            FolderMembersResponse? members = await membersResponse.Content
                                .ReadFromJsonAsync<FolderMembersResponse>(cancellationToken);
                            if (!IsStillCurrent()
                                || members is null
                                || !members.Members.Any(
                                    member => string.Equals(member.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)))
                            {
                                continue;
                            }
                        }

                        // The folder id is escaped into the query string, so ids with reserved
                        // characters reach the relay intact.
                        HttpResponseMessage response = await fulfillHttp.GetAsync(
                            $"{serverUrl}/me/folder-key-envelope?folderId={Uri.EscapeDataString(candidateFolderId)}",
                            cancellationToken);
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // A 204 answer means no grant yet. The offer watch receives the time and
                        // the folder's last status report: it logs once on the first such answer,
                        // and again when the never-offered threshold is reported; any other
                        // observation stays silent.
                        if (response.StatusCode == HttpStatusCode.NoContent)
                        {
                            // The relay attests there is no grant for this folder at this device.
                            _lastStatusByFolder.TryGetValue(candidateFolderId, out SyncStatusReport? monitorReport);
                            switch (_folderKeyOfferWatch.ObserveNoEnvelope(candidateFolderId, DateTimeOffset.UtcNow, monitorReport))
                            {
                                case FolderKeyOfferWatch.Observation.FirstNoEnvelope:
                                    DiagLog.Warn("E2E", $"no folder key envelope offered yet for {candidateFolderId}; waiting for a key holder");
                                    break;
                                case FolderKeyOfferWatch.Observation.NeverOfferedReported:
                                    DiagLog.Warn("E2E", $"folder key never offered for {candidateFolderId} after {FolderKeyOfferWatch.DefaultThreshold.TotalMinutes:0} min; reported");
                                    break;
                            }

                            continue;
                        }

                        // Any other non-success status is skipped quietly; the poll gate decides
                        // when the folder is fetched again.
                        if (!response.IsSuccessStatusCode)
                        {
                            continue;
                        }

                        // Any successful response ends the wait, even if the envelope later proves
                        // unusable.
                        EndFolderKeyWait(candidateFolderId);

                        string responseJson = await response.Content.ReadAsStringAsync(cancellationToken);
                        using JsonDocument envelopeDocument = JsonDocument.Parse(responseJson);
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // Each field is read as a string when present. A non-string value makes
                        // GetString throw, and the catch clauses below handle that exception.
                        JsonElement envelopeRoot = envelopeDocument.RootElement;
                        string? ephemeralPublicKey = envelopeRoot.TryGetProperty("ephemeralPublicKey", out JsonElement ephemeralElement)
                            ? ephemeralElement.GetString()
                            : null;
                        string? ciphertext = envelopeRoot.TryGetProperty("ciphertext", out JsonElement ciphertextElement)
                            ? ciphertextElement.GetString()
                            : null;
                        string? nonce = envelopeRoot.TryGetProperty("nonce", out JsonElement nonceElement)
                            ? nonceElement.GetString()
                            : null;
                        string? envelopeFingerprint = envelopeRoot.TryGetProperty("envelopeFingerprint", out JsonElement fingerprintElement)
                            ? fingerprintElement.GetString()
                            : null;
                        // Only a JSON number is read; a missing field or any other kind gives 1.
                        // For example, "keyVersion": "2" (a string) yields 1, while 2 yields 2.
                        keyVersion = envelopeRoot.TryGetProperty("keyVersion", out JsonElement keyVersionElement)
                            && keyVersionElement.ValueKind == JsonValueKind.Number
                            ? keyVersionElement.GetInt32()
                            : 1;

                        // The three sealed parts are required. The fingerprint is optional here
                        // but becomes mandatory on the verified lane below.
                        if (string.IsNullOrWhiteSpace(ephemeralPublicKey)
                            || string.IsNullOrWhiteSpace(ciphertext)
                            || string.IsNullOrWhiteSpace(nonce))
                        {
                            continue;
                        }

                        // Unwrapping is bound to this folder id, version and device id under this
                        // device's key pair. A CryptographicException raised here is handled by
                        // the recovery branch below.
                        FolderKey folderKey = FolderKeyEnvelope.Unwrap(
                            new FolderKeyEnvelope.Sealed(ephemeralPublicKey, ciphertext, nonce),
                            pair,
                            candidateFolderId,
                            keyVersion,
                            _deviceId);
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        try
                        {
                            // On the verified lane the store imports the sealed envelope and its
                            // fingerprint rather than the unwrapped key. A missing fingerprint or
                            // a false result is turned into an Unavailable store exception so it
                            // reaches the same handler as any other store failure. Off that lane
                            // the unwrapped key is stored directly.
                            if (_folderKeyStore.HasVerifiedRecipientLane)
                            {
                                if (envelopeFingerprint is null
                                    || !_folderKeyStore.ImportFolderRecipient(
                                        _verifiedUserId ?? string.Empty,
                                        serverUrl,
                                        _deviceId,
                                        candidateFolderId,
                                        keyVersion,
                                        ephemeralPublicKey,
                                        ciphertext,
                                        nonce,
                                        envelopeFingerprint))
                                {
                                    throw new SecureStoreException(SecureStoreState.Unavailable);
                                }
                            }
                            else
                            {
                                _folderKeyStore.StoreFolderKey(candidateFolderId, folderKey);
                            }
                        }
                        catch (Exception storeError)
                        {
                            if (!IsStillCurrent())
                            {
                                return;
                            }

                            // On a store failure the pass logs, sends a notice and records
                            // StoreUnavailable for the folder. The recovery tracker is left alone
                            // and nothing is acknowledged, so a later pass can fetch the envelope
                            // again.
                            DiagLog.Warn("E2E",
                                $"could not store folder key for {candidateFolderId}: {storeError.Message}");
                            Telemetry.CaptureNotice(
                                $"The protected store refused the folder key for folder {candidateFolderId} "
                                + $"(keyVersion={keyVersion}, {storeError.GetType().Name}). The envelope was valid; "
                                + "nothing in this folder can be decrypted here until key access is restored. No re-grant was requested and no recovery attempt was spent.",
                                "folder-key-grant",
                                new[] { "folder-key-store-unavailable", storeError.GetType().Name });
                            _pendingFolderKeys.Record(
                                candidateFolderId,
                                FolderKeyImportOutcome.StoreUnavailable,
                                DateTimeOffset.UtcNow);
                            continue;
                        }

                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // The handoff is written after storage succeeds and before the read-back
                        // check.
                        WriteGlobalFolderKeyHandoff(
                            candidateFolderId,
                            folderKey);
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // Read back before acknowledging.
                        SecureStoreRead<FolderKey> storedKeyRead = _folderKeyStore.ReadFolderKey(candidateFolderId);
                        // Any state other than Found withholds the acknowledgement. The recovery
                        // state is also left uncleared, so a later pass handles the folder again.
                        if (storedKeyRead.State != SecureStoreState.Found)
                        {
                            DiagLog.Warn("E2E",
                                $"folder key for {candidateFolderId} did not survive a read-back ({storedKeyRead.State}); not acknowledging");
                            Telemetry.CaptureNotice(
                                $"Folder key for {candidateFolderId} could not be stored durably; acknowledgement withheld.",
                                "folder-key-grant", new[] { "folder-key-store-readback-failed" });
                            continue;
                        }

                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // Recovery and pending state are cleared only after the read-back confirms
                        // the key, never merely because unwrapping succeeded.
                        _folderKeyRecovery.Clear(allowlistFolderId, keyVersion);
                        _pendingFolderKeys.Clear(candidateFolderId);

                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // The acknowledgement carries the parsed version and fingerprint. Off the
                        // verified lane the fingerprint may still be null here.
                        await TryAckFolderKeyEnvelopeAsync(
                            fulfillHttp,
                            serverUrl,
                            candidateFolderId,
                            keyVersion,
                            envelopeFingerprint,
                            publicationBinding,
                            cancellationToken,
                            IsStillCurrent);
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        DiagLog.Ok("E2E", $"imported folder key for {candidateFolderId} via account key channel (keyVersion={keyVersion}, {fetchWatch.ElapsedMilliseconds}ms fetched->imported)");
                    }
                    catch (Exception error) when (IsTransientNetworkError(error))
                    {
                        // Offline during maintenance; the next pass polls again.
                    }
                    catch (CryptographicException authError)
                    {
                        // An envelope that fails authentication leads to invalidating the
                        // publication, an optional report, and a time-gated re-grant request. The
                        // session is rechecked between these steps.
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // The envelope failed to authenticate under this device's key: drop the
                        // publication state so the public key is republished, and request a re-grant.
                        _deviceE2ePublication.Invalidate();
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // The same fingerprint is used in the tracker calls and in the notices,
                        // which print at most its first 16 characters.
                        string localRecipientFingerprint = recipientKeyFingerprint;
                        // ShouldReport limits only the log and notice. The re-grant attempt below
                        // is gated separately, so it can proceed even when the report is
                        // suppressed.
                        if (_folderKeyRecovery.ShouldReport(
                            allowlistFolderId,
                            keyVersion,
                            localRecipientFingerprint))
                        {
                            if (!IsStillCurrent())
                            {
                                return;
                            }

                            DiagLog.Warn("E2E",
                                $"folder key for {candidateFolderId} failed to authenticate (keyVersion={keyVersion}); republishing this device's public key to request a re-grant");
                            Telemetry.CaptureNotice(
                                $"Folder-key envelope failed authentication for folder {candidateFolderId} (keyVersion={keyVersion}, recipientKeyFingerprint={localRecipientFingerprint[..Math.Min(16, localRecipientFingerprint.Length)]}). Republishing device public key to request a re-grant.",
                                "folder-key-grant",
                                new[] { "folder-key-envelope-auth-failed", authError.GetType().Name });
                        }

                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // The tracker decides, per folder, version and fingerprint at the current
                        // time, whether a re-grant may be requested now.
                        if (!_folderKeyRecovery.ShouldAttemptRecovery(
                                allowlistFolderId,
                                keyVersion,
                                localRecipientFingerprint,
                                DateTimeOffset.UtcNow))
                        {
                            continue;
                        }

                        // A non-null result means the relay gave a definite answer, accepted or
                        // not. Null means the rearm could not be confirmed.
                        bool? rearmAccepted = await RearmFolderKeyEnvelopeAsync(
                            fulfillHttp,
                            serverUrl,
                            candidateFolderId,
                            keyVersion,
                            cancellationToken,
                            IsStillCurrent);
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        // Any definite answer resets the refund count for this folder and version.
                        if (rearmAccepted.HasValue)
                        {
                            _folderKeyRecovery.ResetRefunds(allowlistFolderId, keyVersion);
                        }

                        // An unconfirmed rearm first tries to refund the attempt, so it does not
                        // count against the re-grant budget, and retries later. Once no refund is
                        // granted, the notice records that the attempt now counts. The limits
                        // quoted in the messages are kept by the tracker.
                        if (!rearmAccepted.HasValue)
                        {
                            if (_folderKeyRecovery.RefundRecoveryAttempt(
                                allowlistFolderId,
                                keyVersion,
                                localRecipientFingerprint,
                                DateTimeOffset.UtcNow))
                            {
                                DiagLog.Warn("E2E",
                                    $"folder key rearm for {candidateFolderId} was not confirmed by the relay (keyVersion={keyVersion}); retrying shortly");
                                continue;
                            }

                            if (!IsStillCurrent())
                            {
                                return;
                            }

                            Telemetry.CaptureNotice(
                                $"Folder-key rearm for folder {candidateFolderId} (keyVersion={keyVersion}) was not confirmed by the relay after 5 retries; the attempt now counts against the re-grant budget.",
                                "folder-key-grant",
                                new[] { "folder-key-rearm-unconfirmed" });
                        }

                        // Exhaustion is checked only after a definite relay answer and is reported
                        // each time this branch finds it.
                        if (rearmAccepted.HasValue
                            && _folderKeyRecovery.IsRecoveryTerminal(
                                allowlistFolderId,
                                keyVersion))
                        {
                            DiagLog.Warn("E2E",
                                $"folder key for {candidateFolderId} could not be recovered after 3 re-grants under the same device key (keyVersion={keyVersion}); giving up until this device's key pair changes");
                            Telemetry.CaptureNotice(
                                $"Folder-key recovery exhausted for folder {candidateFolderId} (keyVersion={keyVersion}, recipientKeyFingerprint={localRecipientFingerprint[..Math.Min(16, localRecipientFingerprint.Length)]}) after 3 re-grants. This device's private key does not match its published public key; a re-grant cannot resolve it.",
                                "folder-key-grant",
                                new[] { "folder-key-recovery-exhausted" });
                        }
                    }
                    catch (Exception error)
                    {
                        // Any other failure is logged for this folder alone, and the loop moves on
                        // to the next folder.
                        DiagLog.Warn("E2E", $"folder-key fetch for {candidateFolderId} failed: {error.Message}");
                    }
                }

                // Seal the folder keys this device holds for the devices still waiting on a grant.
                try
                {
                    // Grant fulfillment runs after the import loop and under its own try, so its
                    // failures do not stop the own-device steps that follow.
                    HttpResponseMessage pendingGrantsResponse = await fulfillHttp.GetAsync(
                        $"{serverUrl}/me/folder-key/pending-grants",
                        cancellationToken);
                    if (!IsStillCurrent())
                    {
                        return;
                    }

                    if (pendingGrantsResponse.IsSuccessStatusCode)
                    {
                        string pendingGrantsJson = await pendingGrantsResponse.Content
                            .ReadAsStringAsync(cancellationToken);
                        using JsonDocument pendingDocument = JsonDocument.Parse(pendingGrantsJson);
                        if (!IsStillCurrent())
                        {
                            return;
                        }

                        var encryptionRoot = pendingDocument.RootElement;
                        // One top-level version applies to every listed grant. A missing or
                        // non-number value gives 1, and zero or negative values are raised to 1;
                        // for example, -3 becomes 1.
                        int keyVersion = encryptionRoot.TryGetProperty("keyVersion", out JsonElement keyVersionElement) &&
                                         keyVersionElement.ValueKind == JsonValueKind.Number
                            ? keyVersionElement.GetInt32()
                            : 1;
                        if (keyVersion <= 0)
                        {
                            keyVersion = 1;
                        }

                        if (encryptionRoot.TryGetProperty("grants", out JsonElement pendingArray) &&
                            pendingArray.ValueKind == JsonValueKind.Array)
                        {
                            // Coalesce same-folder grants (one fulfillment body per folder).
                            var grantsByFolder = new Dictionary<string, List<(string DeviceId, string E2ePublicKey, bool RedeliverNow)>>(StringComparer.Ordinal);
                            // Each list entry holds the device id, its public key and whether
                            // redelivery is requested now.
                            foreach (JsonElement item in pendingArray.EnumerateArray())
                            {
                                string? folderId = item.TryGetProperty("folderId", out JsonElement folderElement)
                                    ? folderElement.GetString()
                                    : null;
                                string? deviceId = item.TryGetProperty("deviceId", out JsonElement deviceElement)
                                    ? deviceElement.GetString()
                                    : null;
                                string? e2ePublicKey = item.TryGetProperty("e2ePublicKey", out JsonElement keyElement)
                                    ? keyElement.GetString()
                                    : null;
                                // Only a JSON true counts; "true" as a string or a missing field
                                // reads as false.
                                bool redeliverNow = item.TryGetProperty("redeliverNow", out JsonElement redeliverElement)
                                    && redeliverElement.ValueKind == JsonValueKind.True;
                                // Entries missing a folder id, device id or public key are dropped
                                // before grouping.
                                if (!string.IsNullOrWhiteSpace(folderId) && !string.IsNullOrWhiteSpace(deviceId) && !string.IsNullOrWhiteSpace(e2ePublicKey))
                                {
                                    if (!grantsByFolder.TryGetValue(folderId, out var recipients))
                                    {
                                        recipients = new List<(string, string, bool)>();
                                        grantsByFolder[folderId] = recipients;
                                    }
                                    recipients.Add((deviceId, e2ePublicKey, redeliverNow));
                                }
                            }

                            // The backoff receives every listed recipient with the shared version,
                            // before any folder is skipped for store reasons below.
                            _folderKeyGrantBackoff.RetainListed(grantsByFolder
                                .SelectMany(kv => kv.Value.Select(recipient => (kv.Key, recipient.DeviceId, keyVersion, recipient.E2ePublicKey))));

                            foreach (var (folderId, recipients) in grantsByFolder)
                            {
                                string allowlistFolderId = publicationBinding.Scope(folderId);
                                SecureStoreRead<FolderKey> storedKeyRead = _folderKeyStore.ReadFolderKey(folderId);
                                // A failed read skips the folder. A NotFound read for a folder
                                // whose recipient import is pending is skipped silently; other
                                // failures log a warning.
                                if (storedKeyRead.IsFailure)
                                {
                                    if (storedKeyRead.State == SecureStoreState.NotFound
                                        && _folderKeyStore.IsFolderRecipientPending(
                                            _verifiedUserId ?? string.Empty,
                                            serverUrl, _deviceId!, folderId))
                                    {
                                        continue;
                                    }

                                    DiagLog.Warn("E2E",
                                        $"folder-key grant for {folderId} paused: protected store {storedKeyRead.State}");
                                    continue;
                                }

                                // Without a held key this device has nothing to seal for the
                                // folder.
                                if (storedKeyRead.State == SecureStoreState.NotFound)
                                {
                                    continue;
                                }

                                FolderKey key = storedKeyRead.Value!;
                                var grants = new List<object>();

                                List<(string DeviceId, string E2ePublicKey)> sealedTargets = new();
                                // A single timestamp serves both the delivery decision and the
                                // delivery marking, so the two agree for this folder.
                                DateTimeOffset passNow = DateTimeOffset.UtcNow;
                                foreach (var target in recipients)
                                {
                                    if (!IsStillCurrent())
                                    {
                                        return;
                                    }

                                    // The backoff decides per recipient, key and version whether
                                    // to send now; redeliverNow is passed through to it.
                                    if (!_folderKeyGrantBackoff.ShouldDeliver(allowlistFolderId, target.DeviceId, keyVersion, target.E2ePublicKey, passNow, target.RedeliverNow))
                                    {
                                        continue;
                                    }

                                    try
                                    {
                                        // Sealing is bound to folder, version and target device. A
                                        // failure drops only that recipient and leaves the others
                                        // in the batch.
                                        FolderKeyEnvelope.Sealed sealed_ = FolderKeyEnvelope.Wrap(
                                            key,
                                            target.E2ePublicKey,
                                            folderId,
                                            keyVersion,
                                            target.DeviceId);
                                        // PutAsJsonAsync serializes with web defaults, so these
                                        // properties go out in camelCase, alongside the
                                        // recipient-key fingerprint.
                                        grants.Add(new
                                        {
                                            DeviceId = target.DeviceId,
                                            EphemeralPublicKey = sealed_.EphemeralPublicKeyBase64,
                                            Ciphertext = sealed_.CiphertextBase64,
                                            Nonce = sealed_.NonceBase64,
                                            RecipientKeyFingerprint = FolderKeyGrantIdentity.FingerprintPublicKey(target.E2ePublicKey),
                                        });
                                        // Only recipients that sealed successfully are recorded,
                                        // and only they are marked delivered after the upload.
                                        sealedTargets.Add((target.DeviceId, target.E2ePublicKey));
                                    }
                                    catch (Exception error)
                                    {
                                        DiagLog.Warn("E2E", $"wrap folder key for {target.DeviceId} failed: {error.Message}");
                                    }
                                }

                                // When every recipient was held back or failed to seal, no request
                                // is sent.
                                if (grants.Count == 0)
                                {
                                    continue;
                                }

                                // One PUT per folder carries all of its grants. On a non-success
                                // status nothing is marked delivered, and no error is logged.
                                HttpResponseMessage response = await fulfillHttp.PutAsJsonAsync(
                                    $"{serverUrl}/me/folder-key-envelopes",
                                    new { FolderId = folderId, KeyVersion = keyVersion, Grants = grants },
                                    cancellationToken);
                                if (!IsStillCurrent())
                                {
                                    return;
                                }

                                if (response.IsSuccessStatusCode)
                                {
                                    // Tracks the recipient with the highest attempt count; on a
                                    // tie the first one seen is kept.
                                    int maxAttempts = 0;
                                    string? stalledDevice = null;
                                    foreach ((string targetDeviceId, string e2ePublicKey) in sealedTargets)
                                    {
                                        if (!IsStillCurrent())
                                        {
                                            return;
                                        }

                                        // MarkDelivered returns that recipient's attempt count,
                                        // which drives the stall check.
                                        int attempts = _folderKeyGrantBackoff.MarkDelivered(allowlistFolderId, targetDeviceId, keyVersion, e2ePublicKey, passNow);
                                        if (!IsStillCurrent())
                                        {
                                            return;
                                        }

                                        if (attempts > maxAttempts)
                                        {
                                            maxAttempts = attempts;
                                            stalledDevice = targetDeviceId;
                                        }
                                    }

                                    DiagLog.Ok("E2E", $"published folder key envelope for {folderId} to {grants.Count} device(s); awaiting recipient import");
                                    // Stall threshold: for example, attempts of 2 and 4 give
                                    // maxAttempts 4 on the second device, which is reported; a
                                    // maximum of 3 is not.
                                    if (stalledDevice is not null && maxAttempts >= 4 && IsStillCurrent())
                                    {
                                        // The stall key joins folder, device and version with
                                        // U+001F and is scoped by binding. Add returns false for a
                                        // key already held, so each stall is reported once while
                                        // the set keeps it.
                                        string stallKey = publicationBinding.Scope($"stall:{folderId}\u001F{stalledDevice}\u001F{keyVersion}");
                                        if (!IsStillCurrent())
                                        {
                                            return;
                                        }

                                        bool reportStall = _reportedStalledFolderKeyGrants.Add(stallKey);
                                        if (!IsStillCurrent())
                                        {
                                            return;
                                        }

                                        if (reportStall)
                                        {
                                            DiagLog.Warn("E2E", $"folder key for {folderId} re-published {maxAttempts}× to device {stalledDevice} with no recipient import ACK; that peer cannot decrypt this folder");
                                            Telemetry.CaptureNotice(
                                                $"Folder-key grant stalled: folder {folderId} re-published {maxAttempts} times to device {stalledDevice} (keyVersion={keyVersion}) with no recipient import acknowledgement. The peer holds ciphertext it cannot decrypt, so the folder never converges for that device.",
                                                "folder-key-grant", new[] { "folder-key-grant-stalled" });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception error) when (IsTransientNetworkError(error))
                {
                    // Offline; the worker re-syncs folder keys on its next pass.
                }
                catch (Exception error)
                {
                    DiagLog.Warn("E2E", $"folder-key grant fulfillment failed: {error.Message}");
                }

                // The own-device grant import and fulfillment run last, each followed by a session
                // check.
                await TryImportAutoOwnDeviceGrantBestEffortAsync(
                    serverUrl,
                    accessToken,
                    cancellationToken);
                if (!IsStillCurrent())
                {
                    return;
                }

                await FulfillPendingOwnDeviceGrantsBestEffortAsync(
                    serverUrl,
                    accessToken,
                    cancellationToken);
                if (!IsStillCurrent())
                {
                    return;
                }

                await IsAgentOwnerStillCurrentAsync(capturedAgentOwnerUserId, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                // Cancellation of this pass's token ends it silently; any other error is logged,
                // and the finally block still releases the slot.
                DiagLog.Warn("E2E", $"folder-key maintenance error: {error.Message}");
            }
        }
        finally
        {
            // TrySetResult does nothing if the result was already set at publication, so
            // completing it again on every exit is harmless.
            criticalDone?.TrySetResult();
            lock (_folderKeyMaintenanceGate)
            {
                // Clears the flag only if no newer claim has taken the owner number since this
                // pass claimed it.
                if (_folderKeyMaintenanceOwner == worker)
                {
                    _folderKeyMaintInProgress = false;
                }
            }
        }
    }
}
