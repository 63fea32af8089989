/*
 * Handles the key traffic behind encrypted clipboard sync: it publishes this device's public key,
 * reads the relay's clipboard E2E policy, resolves the canonical account id, imports and
 * acknowledges the account key envelope addressed to this device, wraps the account key for
 * devices waiting on it, and rotates to a new key version. A rotation runs
 * MintAndRotateAccountKeyAsync first; only if it succeeds does it cache the returned policy, wrap
 * the new key for pending devices, and then import and acknowledge this device's own envelope, in
 * that order. The methods share state: the cached policy with its fetch time and readiness
 * failure, the last published public key and store generation, and the envelope acknowledgement
 * cache scoped by server, account and device. Each request sent directly here is wrapped in
 * GuardClipboardOperationAsync and bounded by a maintenance timeout.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Keeps the OS clipboard aligned across every online device on the account, end-to-end encrypted.
///
/// The <c>AccountKey</c> is a per-ACCOUNT secret that travels device-to-device only as envelopes
/// wrapped to the target device's published public key, so only that device's PRIVATE key opens it.
/// If this device lacks the current account key while the policy is clipboard E2E-enabled,
/// clipboard sync pauses; it must never fall back to sending or reading plaintext.
/// </summary>
public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Rotates the account to a new key version when the current one is unreachable or when devices
    /// hold different keys under it, then redistributes the new key. keyConflict only selects the
    /// log wording; both cases take the same rotation path.
    /// </summary>
    private async Task DriveAccountRekeyAsync(HttpClient client, string serverUrl, int staleVersion, bool keyConflict = false)
    {
        // The attempt time is recorded before anything else, so even an attempt that returns early
        // for a missing account id still counts as an attempt.
        _lastRekeyAttemptUtc = DateTime.UtcNow;
        if (keyConflict)
        {
            DiagLog.Warn("CLIPBOARD", $"account key v{staleVersion} diverged between devices — driving atomic re-key");
            _log("Clipboard: this account's devices disagree on the shared key — rotating to a fresh key for this account.");
        }
        else
        {
            DiagLog.Warn("CLIPBOARD", $"account key v{staleVersion} unreachable (last holder lost) — driving atomic re-key");
            _log("Clipboard: the device that held the shared key is gone — rotating to a fresh key for this account.");
        }

        using var cts = CreateMaintenanceRequestTimeout();
        if (string.IsNullOrWhiteSpace(AccountId))
            return;

        // The candidate is the next version after the stale one, with a floor of 1: stale v3 gives
        // v4, and stale 0 or any negative value gives v1.
        var candidateVersion = Math.Max(1, staleVersion + 1);
        AccountKey? mintedCandidate = null;
        var rotateRefused = false;
        ClipboardE2ePolicyDto? policy = null;
        // The lambda copies the minted key, the refusal flag and the returned policy into locals,
        // so the code after the background run can decide what to keep.
        var outcome = await CurrentClipboardOperation.RunBackgroundAsync(async () =>
        {
            var attempt = await MintAndRotateAccountKeyAsync(client, serverUrl, staleVersion, candidateVersion, cts.Token);
            mintedCandidate = attempt.MintedCandidate;
            rotateRefused = attempt.RotateRefused;
            policy = attempt.Policy;
            return attempt.Outcome;
        }).ConfigureAwait(false);

        // A key minted locally is dropped unless ShouldDiscardRotationCandidate, given the refusal
        // flag, the returned policy version and the candidate version, says it should stay. This
        // keeps an unconfirmed candidate from lingering in the key store.
        if (mintedCandidate is not null &&
            ClipboardE2e.ShouldDiscardRotationCandidate(true, rotateRefused, policy?.KeyVersion, candidateVersion))
        {
            DiscardUnconfirmedAccountKey(AccountId, candidateVersion, mintedCandidate);
        }

        if (!outcome.Succeeded || policy is null)
        {
            // A failed rollback leaves it unclear whether the server took the candidate. The
            // cached policy is therefore forced to E2E-enabled at a version no lower than the
            // candidate, so clipboard use stays gated on keys. For example, a returned v3 with
            // candidate v4 is cached as v4.
            if (outcome.State == ClipboardPolicyMutationState.RollbackFailed && policy is not null)
            {
                _policy = policy with
                {
                    ClipboardE2eEnabled = true,
                    KeyVersion = Math.Max(policy.KeyVersion, candidateVersion),
                };
                _policyFetchedAtUtc = DateTime.UtcNow;
                ReportClipboardKeyStoreUnavailable("rekey-custody");
                return;
            }
            // The rollback failed and no policy came back, so a policy is built from the candidate
            // version alone. Any other failure leaves the cached policy untouched.
            if (outcome.State == ClipboardPolicyMutationState.RollbackFailed)
            {
                _policy = new ClipboardE2ePolicyDto(true, false, candidateVersion);
                _policyFetchedAtUtc = DateTime.UtcNow;
                ReportClipboardKeyStoreUnavailable("rekey-custody-unknown-response");
            }
            return;
        }

        _policy = policy;
        _policyFetchedAtUtc = DateTime.UtcNow;
        // Keyless recovery state is cleared only once the rotation succeeded with a returned
        // policy.
        ClearKeylessRecoveryState();
        // Devices waiting for the new version receive the key wrapped to their public keys. This
        // happens before this device acknowledges its own envelope.
        await CurrentClipboardOperation.RunBackgroundAsync(() => FulfillPendingGrantsAsync(client, serverUrl));
        // This device then fetches, imports and acknowledges its own envelope for the new version;
        // failures there are deferred rather than thrown.
        await AcknowledgeOwnMintedEnvelopeAsync(client, serverUrl, policy.KeyVersion);
        DiagLog.Ok("CLIPBOARD", $"re-keyed account clipboard to v{policy.KeyVersion} and redistributed");
        _log($"Clipboard: rotated to a fresh shared key (v{policy.KeyVersion}).");
    }

    /// <summary>
    /// Publishes this device's public key together with its envelope capability flags. It skips the
    /// request when the same key was already published from the same secure-store generation.
    /// </summary>
    private async Task EnsureDeviceE2eKeyPublishedAsync(HttpClient client, string serverUrl)
    {
        string publicKey;
        long backendGeneration = _keyStore.SecureStoreBackendGeneration;
        using (var keyPair = _keyStore.GetOrCreateDeviceKeyPair())
        {
            publicKey = keyPair.ExportPublicKeyBase64();
        }
        // The generation is read again after the key pair is obtained, so the value recorded on
        // success belongs to the store that produced the key.
        backendGeneration = _keyStore.SecureStoreBackendGeneration;

        if (!ShouldPublishDeviceE2eKey(_publishedDeviceE2ePublicKey, _publishedDeviceE2eBackendGeneration, publicKey, backendGeneration))
            return;

        using var cts = CreateMaintenanceRequestTimeout();
        using var resp = await GuardClipboardOperationAsync(() =>
            client.PostAsJsonAsync(
                serverUrl + "/me/device-e2e-key",
                new
                {
                    publicKey,
                    supportsAccountKeyEnvelopes = true,
                    supportsEnvelopeAck = true,
                    supportsRecipientFingerprint = true,
                    supportsClipboardPolicy = true,
                },
                cts.Token));
        // The published key and generation are recorded only on success, so any failed or refused
        // post is retried on the next call.
        if (resp.IsSuccessStatusCode)
        {
            _publishedDeviceE2ePublicKey = publicKey;
            _publishedDeviceE2eBackendGeneration = backendGeneration;
            DiagLog.Ok("CLIPBOARD", "published device e2e public key");
        }
    }

    /// <summary>
    /// Republish when the store generation changed or the key text differs under ordinal
    /// comparison. A null published key never equals a real key, so a device that has never
    /// published always publishes; same key and generation gives false.
    /// </summary>
    internal static bool ShouldPublishDeviceE2eKey(
        string? publishedPublicKey,
        long publishedBackendGeneration,
        string currentPublicKey,
        long currentBackendGeneration)
        => publishedBackendGeneration != currentBackendGeneration ||
           !string.Equals(publishedPublicKey, currentPublicKey, StringComparison.Ordinal);

    /// <summary>
    /// True when no policy is cached, E2E is off, or the cached version is below keyVersion. For
    /// example, cached v3 with keyVersion 4 gives true.
    /// </summary>
    private bool CachedPolicyPredates(int keyVersion)
    {
        var policy = _policy;
        return policy is null || !policy.ClipboardE2eEnabled || policy.KeyVersion < keyVersion;
    }

    /// <summary>
    /// Returns the cached policy while it is younger than PolicyRefreshWindow or while a failure
    /// back-off is active. forceRefresh bypasses both and gets null on failure instead of a stale
    /// policy.
    /// </summary>
    private async Task<ClipboardE2ePolicyDto?> FetchPolicyThrottledAsync(HttpClient client, string serverUrl, bool forceRefresh = false)
    {
        if (!forceRefresh && _policy is not null && DateTime.UtcNow - _policyFetchedAtUtc < PolicyRefreshWindow)
            return _policy;
        // During back-off the cached value is returned even if it is null.
        if (!forceRefresh && ClipboardUtcNow < _policyRetryNotBeforeUtc)
            return _policy;

        using var cts = CreateMaintenanceRequestTimeout();
        var policy = await FetchPolicyCoreAsync(client, serverUrl, forceRefresh, cts);
        var now = ClipboardUtcNow;
        // The back-off is driven by the readiness failure that FetchPolicyCoreAsync records, not
        // by whether a policy came back.
        if (_policyReadinessFailure is null)
        {
            _consecutivePolicyReadFailures = 0;
            _policyRetryNotBeforeUtc = DateTime.MinValue;
        }
        else
        {
            // The first three consecutive failures, or any failure inside the held-publish fast
            // window, retry after HeldPublishPolicyRefreshInterval. From the fourth failure on,
            // the wait grows to the full PolicyRefreshWindow. Any success resets the count to
            // zero.
            _consecutivePolicyReadFailures++;
            var fastRetry = InHeldPublishFastPolicyWindow(now) || _consecutivePolicyReadFailures <= 3;
            _policyRetryNotBeforeUtc = now.Add(fastRetry ? HeldPublishPolicyRefreshInterval : PolicyRefreshWindow);
        }
        return policy;
    }

    /// <summary>
    /// Fetches the policy and records the outcome in _policyReadinessFailure: null on success,
    /// otherwise a reason code. A successful fetch replaces the cache and its timestamp.
    /// </summary>
    private async Task<ClipboardE2ePolicyDto?> FetchPolicyCoreAsync(HttpClient client, string serverUrl, bool forceRefresh, CancellationTokenSource cts)
    {
        try
        {
            using var resp = await GuardClipboardOperationAsync(() =>
                client.GetAsync(serverUrl + "/me/clipboard-e2e-policy", cts.Token));
            if (!resp.IsSuccessStatusCode)
            {
                // 401 and 403 are reported as auth required; every other non-success status counts
                // as unavailable.
                var authRequired = resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
                _policyReadinessFailure = authRequired
                    ? "account_e2e_policy_auth_required"
                    : "account_e2e_policy_unavailable";
                DiagLog.Warn("CLIPBOARD", $"policy admission refused (HTTP {(int)resp.StatusCode})");
                // Without forceRefresh, the caller keeps the last good policy through a refusal.
                return forceRefresh ? null : _policy;
            }

            var policy = await GuardClipboardOperationAsync(() =>
                resp.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(cts.Token));
            if (policy is null)
            {
                _policyReadinessFailure = "account_e2e_policy_invalid";
                return forceRefresh ? null : _policy;
            }

            _policy = policy;
            _policyFetchedAtUtc = DateTime.UtcNow;
            _policyReadinessFailure = null;
        }
        catch (JsonException)
        {
            // Every failure handler here awaits RequireCurrentClipboardOperationAsync before it
            // writes the reason code.
            await RequireCurrentClipboardOperationAsync();
            _policyReadinessFailure = "account_e2e_policy_invalid";
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellations from this request's own timeout are mapped to a timeout;
            // cancellations from other tokens propagate.
            await RequireCurrentClipboardOperationAsync();
            _policyReadinessFailure = "account_e2e_policy_timeout";
        }
        catch (HttpRequestException)
        {
            await RequireCurrentClipboardOperationAsync();
            _policyReadinessFailure = "account_e2e_policy_unreachable";
        }

        // A forced refresh reports any failure as null, even when a cached policy exists.
        if (forceRefresh && _policyReadinessFailure is not null)
            return null;
        return _policy;
    }

    /// <summary>
    /// Resolves the account user id from /me/quota once. Once a non-blank id is stored, later calls
    /// return immediately.
    /// </summary>
    private async Task EnsureAccountUserIdAsync(HttpClient client, string serverUrl)
    {
        if (!string.IsNullOrWhiteSpace(_serverAccountUserId))
            return;

        try
        {
            using var cts = CreateMaintenanceRequestTimeout();
            using var resp = await GuardClipboardOperationAsync(() =>
                client.GetAsync(serverUrl + "/me/quota", cts.Token));
            if (!resp.IsSuccessStatusCode)
            {
                var status = ((int)resp.StatusCode).ToString();
                LogSyncErrorThrottled($"Clipboard: relay could not confirm this account id (HTTP {(int)resp.StatusCode}); clipboard is paused.");
                // Telemetry is emitted only when the notice tracker allows a report for this
                // status code, which throttles repeat reports of the same failure.
                if (_principalUnresolvedNotice.ShouldReport(status))
                {
                    Telemetry.CaptureNotice(
                        $"clipboard paused: /me/quota did not confirm the account id (HTTP {(int)resp.StatusCode})",
                        "launcher",
                        new[] { "clipboard-principal-unresolved", status });
                }
                return;
            }

            var quota = await GuardClipboardOperationAsync(() =>
                resp.Content.ReadFromJsonAsync<MeQuotaDto>(cts.Token));
            // A missing or blank user id leaves the field unset, so the next call tries again.
            var userId = (quota?.UserId ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(userId))
            {
                _serverAccountUserId = userId;
                _principalUnresolvedNotice.Reset();
            }
        }
        catch (Exception ex)
        {
            // Every exception is caught here; transient connectivity failures go only to the
            // diagnostic log, and anything else goes to the throttled user log.
            await RequireCurrentClipboardOperationAsync();
            if (IsTransientConnectivityException(ex))
                DiagLog.Warn("CLIPBOARD", "canonical account id unresolved (transient): " + FormatExceptionForLog(ex));
            else
                LogSyncErrorThrottled("Clipboard: could not resolve canonical account id: " + FormatExceptionForLog(ex));
        }
    }

    /// <summary>
    /// Imports and acknowledges this device's envelope for a freshly rotated version, passing false
    /// so a key conflict found here does not trigger account mutation.
    /// </summary>
    private async Task AcknowledgeOwnMintedEnvelopeAsync(HttpClient client, string serverUrl, int keyVersion)
    {
        try
        {
            await GuardClipboardOperationAsync(() =>
                TryFetchAccountKeyEnvelopeAsync(client, serverUrl, keyVersion, false));
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            // Maintenance cancellation still propagates; any other failure is logged and left for
            // periodic upkeep to retry.
            _maintenanceCancellation.Value.ThrowIfCancellationRequested();
            DiagLog.Warn("CLIPBOARD", $"own envelope v{keyVersion} ACK deferred to upkeep: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Fetches the envelope for keyVersion addressed to this device, imports it durably, and posts
    /// an acknowledgement. A local cache keyed by scope, version, published key, key fingerprint
    /// and envelope identity skips repeated work.
    /// </summary>
    private async Task TryFetchAccountKeyEnvelopeAsync(HttpClient client, string serverUrl, int keyVersion, bool allowAccountMutation)
    {
        var accountId = AccountId;
        if (string.IsNullOrWhiteSpace(accountId))
            return;

        // The scope joins the server URL without trailing slashes, the account id and the device
        // id with newlines, so receipts from different servers or devices never match each other.
        var receiptScope = serverUrl.TrimEnd('/') + "\n" + accountId + "\n" + DeviceId;
        var localKey = _keyStore.ReadAccountKey(accountId, keyVersion);
        // The fingerprint is the uppercase hex SHA-256 of the stored key bytes, or empty when no
        // key is stored.
        var localFingerprint = localKey.State == SecureStoreState.Found
            ? Convert.ToHexString(SHA256.HashData(localKey.Value.AsSpan()))
            : string.Empty;
        // Without an available store or a stored key, cached receipts no longer describe anything
        // durable, so the cache is cleared.
        if (!_keyStore.IsSecureStoreAvailable || localKey.State != SecureStoreState.Found)
            _envelopeAcknowledgementCache.Clear();

        // The request is skipped only when the store is available, no recipient import is pending,
        // and the cache holds a fresh receipt for this exact identity.
        if (_keyStore.IsSecureStoreAvailable &&
            !_keyStore.IsAccountRecipientPending(accountId, serverUrl, DeviceId, keyVersion) &&
            _envelopeAcknowledgementCache.IsFresh(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, localFingerprint, DateTimeOffset.UtcNow))
        {
            return;
        }

        using var cts = CreateMaintenanceRequestTimeout();
        using var resp = await GuardClipboardOperationAsync(() =>
            client.GetAsync($"{serverUrl}/me/account-key-envelope?keyVersion={keyVersion}", cts.Token));
        // 204 means no envelope is waiting for this device; like any other non-success status, it
        // ends the call silently.
        if (resp.StatusCode == HttpStatusCode.NoContent)
            return;
        if (!resp.IsSuccessStatusCode)
            return;

        var dto = await GuardClipboardOperationAsync(() =>
            resp.Content.ReadFromJsonAsync<AccountKeyEnvelopeDto>(cts.Token));
        // An envelope missing any wrap or identity field, carrying a different version, or with a
        // revision of zero or less is ignored.
        if (dto is null ||
            dto.KeyVersion != keyVersion ||
            string.IsNullOrWhiteSpace(dto.Ciphertext) ||
            string.IsNullOrWhiteSpace(dto.EphemeralPublicKey) ||
            string.IsNullOrWhiteSpace(dto.Nonce) ||
            string.IsNullOrWhiteSpace(dto.EnvelopeFingerprint) ||
            string.IsNullOrWhiteSpace(dto.RecipientPublicKeyFingerprint) ||
            dto.RecipientPublicKeyRevision <= 0L)
        {
            return;
        }

        // The envelope identity is a SHA-256 hash of the DTO serialized again, so receipts are
        // tied to this exact server response.
        var envelopeIdentity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dto))));
        var alreadyImported =
            !_keyStore.IsAccountRecipientPending(accountId, serverUrl, DeviceId, keyVersion) &&
            _envelopeAcknowledgementCache.IsImported(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, localFingerprint, envelopeIdentity);
        // An envelope already imported and acknowledged only has its receipt timestamp refreshed,
        // and no request is sent.
        if (alreadyImported &&
            _envelopeAcknowledgementCache.IsAcknowledged(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, localFingerprint, envelopeIdentity))
        {
            _envelopeAcknowledgementCache.Acknowledged(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, localFingerprint, envelopeIdentity, DateTimeOffset.UtcNow);
            return;
        }

        var keyConflict = false;
        var storeRefused = false;
        // An envelope imported but not yet acknowledged skips the import and rebuilds the
        // acknowledgement from the DTO fields.
        var acknowledgement = alreadyImported
            ? new AccountKeyEnvelopeAcknowledgement(dto.KeyVersion, dto.EnvelopeFingerprint, dto.RecipientPublicKeyFingerprint, dto.RecipientPublicKeyRevision)
            : ImportAccountKeyEnvelopeForAcknowledgement(
                _keyStore,
                accountId,
                DeviceId,
                new AccountKeyEnvelopeImport(dto.KeyVersion, dto.EphemeralPublicKey, dto.Ciphertext, dto.Nonce, dto.EnvelopeFingerprint, dto.RecipientPublicKeyFingerprint, dto.RecipientPublicKeyRevision),
                out keyConflict,
                out storeRefused,
                serverUrl);

        // A refusal by the store marks device custody unavailable and stops before any
        // acknowledgement.
        if (storeRefused)
        {
            _deviceCustodyUnavailable = true;
            ReportClipboardKeyStoreUnavailable("envelope-import");
            return;
        }
        if (keyConflict)
        {
            await HandleAccountKeyConflictAsync(client, serverUrl, dto.KeyVersion, allowAccountMutation);
            return;
        }
        // Conflict state is cleared only after an import that found no conflicting key.
        ClearAccountKeyConflictState();
        if (acknowledgement is null)
        {
            LogSyncErrorThrottled($"Clipboard: account key envelope v{dto.KeyVersion} did not pass current-identity durable import; acknowledgement withheld.");
            return;
        }

        // The key is read back after the import, and the recorded import receipt uses the
        // fingerprint of what the store actually holds.
        await RequireCurrentClipboardOperationAsync();
        var imported = _keyStore.ReadAccountKey(accountId, keyVersion);
        if (imported.State != SecureStoreState.Found)
            return;
        var importedFingerprint = Convert.ToHexString(SHA256.HashData(imported.Value.AsSpan()));
        _envelopeAcknowledgementCache.Imported(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, importedFingerprint, envelopeIdentity);

        try
        {
            using var ackCts = CreateMaintenanceRequestTimeout();
            using var ack = await GuardClipboardOperationAsync(() =>
                client.PostAsJsonAsync(serverUrl + "/me/account-key-envelope/ack", acknowledgement, ackCts.Token));
            // Failure warnings are throttled per status code; the import receipt stays, so the
            // next pass retries only the acknowledgement.
            if (!ack.IsSuccessStatusCode)
            {
                if (_envelopeAcknowledgementCache.ShouldReportFailure("HTTP-" + ((int)ack.StatusCode).ToString()))
                    DiagLog.Warn("CLIPBOARD", $"account key v{dto.KeyVersion} imported; exact envelope ACK pending HTTP {(int)ack.StatusCode}");
                return;
            }

            // The acknowledgement is cached only if the stored key still matches the one imported,
            // so a key replaced during the request is not marked acknowledged.
            await RequireCurrentClipboardOperationAsync();
            var current = _keyStore.ReadAccountKey(accountId, keyVersion);
            if (current.State == SecureStoreState.Found)
            {
                var currentFingerprint = Convert.ToHexString(SHA256.HashData(current.Value.AsSpan()));
                if (currentFingerprint == importedFingerprint)
                    _envelopeAcknowledgementCache.Acknowledged(receiptScope, keyVersion, _publishedDeviceE2ePublicKey, currentFingerprint, envelopeIdentity, DateTimeOffset.UtcNow);
            }
            // The success line is logged only when the key was newly stored or changed, not on a
            // repeat acknowledgement of the same key.
            if (localKey.State != SecureStoreState.Found || localFingerprint != importedFingerprint)
                DiagLog.Ok("CLIPBOARD", $"durably imported and acknowledged account key v{dto.KeyVersion}");
        }
        catch (Exception ex) when (IsTransientConnectivityException(ex))
        {
            await RequireCurrentClipboardOperationAsync();
            if (_envelopeAcknowledgementCache.ShouldReportFailure("transient"))
                DiagLog.Warn("CLIPBOARD", $"account key v{dto.KeyVersion} imported; exact envelope ACK will retry");
        }
    }

    /// <summary>
    /// This overload passes no server URL, so with a verified recipient lane the import always
    /// returns null.
    /// </summary>
    internal static AccountKeyEnvelopeAcknowledgement? ImportAccountKeyEnvelopeForAcknowledgement(
        FolderKeyStore keyStore,
        string accountId,
        string deviceId,
        AccountKeyEnvelopeImport envelope)
        => ImportAccountKeyEnvelopeForAcknowledgement(keyStore, accountId, deviceId, envelope, out _, null);

    /// <summary>
    /// Convenience overload that discards the store-refused flag.
    /// </summary>
    internal static AccountKeyEnvelopeAcknowledgement? ImportAccountKeyEnvelopeForAcknowledgement(
        FolderKeyStore keyStore,
        string accountId,
        string deviceId,
        AccountKeyEnvelopeImport envelope,
        out bool keyConflict,
        string? serverUrl = null)
        => ImportAccountKeyEnvelopeForAcknowledgement(keyStore, accountId, deviceId, envelope, out keyConflict, out _, serverUrl);

    /// <summary>
    /// Opens an envelope with this device's private key, stores the account key durably, and
    /// returns the acknowledgement only if the read-back matches. Otherwise it returns null,
    /// setting keyConflict when a different key already holds that slot and storeRefused when the
    /// store failed.
    /// </summary>
    internal static AccountKeyEnvelopeAcknowledgement? ImportAccountKeyEnvelopeForAcknowledgement(
        FolderKeyStore keyStore,
        string accountId,
        string deviceId,
        AccountKeyEnvelopeImport envelope,
        out bool keyConflict,
        out bool storeRefused,
        string? serverUrl)
    {
        keyConflict = false;
        storeRefused = false;
        try
        {
            using var deviceKeyPair = keyStore.GetOrCreateDeviceKeyPair();
            // An envelope wrapped to a different public key of this device returns null without
            // setting either flag.
            if (!FolderKeyGrantIdentity.FingerprintsMatch(
                    FolderKeyGrantIdentity.FingerprintPublicKey(deviceKeyPair.ExportPublicKeyBase64()),
                    envelope.RecipientPublicKeyFingerprint))
            {
                return null;
            }

            // The unwrap is bound to the account, version and device id, so an envelope built for
            // another combination fails with a CryptographicException.
            var unwrapped = AccountKeyEnvelope.Unwrap(
                new AccountKeyEnvelope.Sealed(envelope.EphemeralPublicKey, envelope.Ciphertext, envelope.Nonce),
                deviceKeyPair,
                accountId,
                envelope.KeyVersion,
                deviceId);
            var existing = keyStore.ReadAccountKey(accountId, envelope.KeyVersion);
            // The comparison runs in constant time. An existing key with different bytes is a
            // conflict and is never overwritten.
            if (existing.State == SecureStoreState.Found &&
                !CryptographicOperations.FixedTimeEquals(existing.Value.AsSpan(), unwrapped.AsSpan()))
            {
                keyConflict = true;
                return null;
            }

            // With a verified recipient lane, the store performs the import and needs the server
            // URL. Otherwise the key is written directly, but only into an empty slot.
            if (keyStore.HasVerifiedRecipientLane)
            {
                if (serverUrl is null || !keyStore.ImportAccountRecipient(accountId, serverUrl, deviceId, envelope))
                    return null;
            }
            else
            {
                // A failed read means the slot's state is unknown, so the import is refused rather
                // than risk a write.
                if (existing.IsFailure)
                {
                    storeRefused = true;
                    return null;
                }
                if (existing.State == SecureStoreState.NotFound)
                    keyStore.StoreAccountKey(accountId, envelope.KeyVersion, unwrapped);
            }

            // The read-back must equal the unwrapped key; a missing or different value returns
            // null.
            var stored = keyStore.TryGetAccountKey(accountId, envelope.KeyVersion);
            if (stored is null || !CryptographicOperations.FixedTimeEquals(unwrapped.AsSpan(), stored.AsSpan()))
                return null;

            return new AccountKeyEnvelopeAcknowledgement(envelope.KeyVersion, envelope.EnvelopeFingerprint, envelope.RecipientPublicKeyFingerprint, envelope.RecipientPublicKeyRevision);
        }
        catch (SecureStoreException ex) when (ex.IsSlotConflict)
        {
            // A slot conflict reported by the store counts as a key conflict; any other store
            // exception counts as a refusal.
            keyConflict = true;
            return null;
        }
        catch (SecureStoreException)
        {
            storeRefused = true;
            return null;
        }
        catch (CryptographicException)
        {
            // A failed unwrap sets neither flag, so the caller only withholds the acknowledgement.
            return null;
        }
    }

    /// <summary>
    /// Wraps the locally held account key to every device the server lists as waiting, then sends
    /// all envelopes in one PUT.
    /// </summary>
    private async Task FulfillPendingGrantsAsync(HttpClient client, string serverUrl)
    {
        var accountId = AccountId;
        if (string.IsNullOrWhiteSpace(accountId))
            return;

        using var getCts = CreateMaintenanceRequestTimeout();
        using var resp = await GuardClipboardOperationAsync(() =>
            GetPendingAccountKeyGrantsAsync(client, serverUrl, getCts.Token));
        if (!resp.IsSuccessStatusCode)
            return;

        var grants = await GuardClipboardOperationAsync(() =>
            resp.Content.ReadFromJsonAsync<PendingGrantsDto>(getCts.Token));
        // Nothing is done when no devices are waiting.
        if (grants?.Devices is not { Count: > 0 })
            return;

        // The key for the grant's version must be stored here; a failed read is reported, with
        // corruption told apart, while a plain absence returns quietly.
        var stored = _keyStore.ReadAccountKey(accountId, grants.KeyVersion);
        if (stored.State != SecureStoreState.Found)
        {
            if (stored.IsFailure)
                ReportClipboardKeyStoreUnavailable(stored.State == SecureStoreState.Corrupt ? "grant-corrupt" : "grant");
            return;
        }
        NoteClipboardKeyStoreAnswered();
        var key = stored.Value;

        var envelopes = new List<object>();
        foreach (var device in grants.Devices)
        {
            // Entries with a blank device id or public key are skipped.
            if (string.IsNullOrWhiteSpace(device.DeviceId) || string.IsNullOrWhiteSpace(device.E2ePublicKey))
                continue;
            try
            {
                var fingerprint = FolderKeyGrantIdentity.FingerprintPublicKey(device.E2ePublicKey);
                // The public key's fingerprint must match the fingerprint the server declared and
                // the revision must be positive. This keeps the key from being wrapped to a public
                // key that changed since the grant was listed.
                if (!FolderKeyGrantIdentity.FingerprintsMatch(fingerprint, device.RecipientPublicKeyFingerprint) ||
                    device.RecipientPublicKeyRevision <= 0L)
                {
                    LogSyncErrorThrottled("Clipboard: pending grant identity changed for device " + device.DeviceId + "; refreshing before wrap.");
                    continue;
                }

                // The envelope is bound to account, version and device id, matching the Unwrap
                // binding on the receiving side.
                var sealedKey = AccountKeyEnvelope.Wrap(key, device.E2ePublicKey, accountId, grants.KeyVersion, device.DeviceId);
                envelopes.Add(new
                {
                    deviceId = device.DeviceId,
                    ephemeralPublicKey = sealedKey.EphemeralPublicKeyBase64,
                    ciphertext = sealedKey.CiphertextBase64,
                    nonce = sealedKey.NonceBase64,
                    recipientPublicKeyFingerprint = fingerprint,
                    recipientPublicKeyRevision = device.RecipientPublicKeyRevision,
                });
            }
            catch (Exception ex)
            {
                // A wrap failure for one device is logged and the loop continues with the
                // remaining devices.
                await RequireCurrentClipboardOperationAsync();
                LogSyncErrorThrottled("Clipboard: failed to wrap account key for device " + device.DeviceId + ": " + FormatExceptionForLog(ex));
            }
        }
        // When no envelope was built, no PUT is sent; a failed PUT is not logged.
        if (envelopes.Count == 0)
            return;

        using var putCts = CreateMaintenanceRequestTimeout();
        using var put = await GuardClipboardOperationAsync(() =>
            PutAccountKeyGrantsAsync(client, serverUrl, grants.KeyVersion, envelopes, putCts.Token));
        if (put.IsSuccessStatusCode)
            DiagLog.Ok("CLIPBOARD", $"wrapped account key v{grants.KeyVersion} to {envelopes.Count} device(s)");
    }
}
