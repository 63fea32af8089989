/*
 * Keeps this device's end-to-end clipboard encryption in step with the relay and the rest of the
 * account's devices. A maintenance pass resolves the account, publishes the device key and fetches
 * the policy. If the account is not yet encrypted, it may drive auto-enable; if it is, it makes
 * sure this device holds the account key, fetching envelopes, recovering when keyless and
 * fulfilling pending grants. Enable and rekey decisions are staggered by this device's rank in an
 * ordinal-sorted device list. Peer-readiness checks back off exponentially under a generation
 * counter. A key store that does not answer pauses clipboard with one log line, and it resumes
 * only after a quiet window.
 */
using System.Net.Http.Json;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Acts only when a connectivity retry was scheduled and no auth failure or revocation is
    /// recorded, so a network change never clears backoff caused by those states. Resetting the due
    /// times to DateTime.MinValue puts them in the past, so the next clipboard tick can act at
    /// once.
    /// </summary>
    internal void NotifyConnectivityChanged()
    {
        if (!_connectivityRetryScheduled || _consecutiveAuthFailures != 0 || _deviceRevokedSignaled)
        {
            return;
        }

        _connectivityRetryScheduled = false;
        _clipboardBackoffUntil = DateTime.MinValue;
        _nextClipboardTickDueUtc = DateTime.MinValue;
        _consecutiveConnectivityFailures = 0;
        _consecutivePollTimeouts = 0;
    }

    /// <summary>
    /// Rewinds every policy and maintenance time gate to DateTime.MinValue so the next tick
    /// refetches and re-checks at once, then starts readiness preparation unless clipboard is off
    /// or paused for having no peers.
    /// </summary>
    internal void NotifyAccountDevicesChanged()
    {
        _policyFetchedAtUtc = DateTime.MinValue;
        _policyRetryNotBeforeUtc = DateTime.MinValue;
        _nextCandidatePolicyRefreshUtc = DateTime.MinValue;
        _nextHeldPublishPolicyRefreshUtc = DateTime.MinValue;
        _nextReadyMaintenanceUtc = DateTime.MinValue;
        _nextClipboardTickDueUtc = DateTime.MinValue;
        if (IsEnabled && !IsPausedForZeroPeerDevices)
        {
            // The task is discarded, not awaited, so the caller returns at once and any fault
            // surfaces only inside PrepareE2eReadinessAsync.
            _ = PrepareE2eReadinessAsync();
        }
    }

    internal DateTime NextPeerReadinessEnsureUtcForQa => _nextPeerReadinessEnsureUtc;

    /// <summary>
    /// Doubling backoff in minutes, capped at ImageApplyVerificationAttempts minutes: pass 1 gives
    /// 1&lt;&lt;0 = 1, pass 2 gives 2, pass 3 gives 4, pass 4 gives 8, and pass 5 or later gives
    /// 1&lt;&lt;4 = 16 before the cap. A count of 0 or less clamps to 1 minute.
    /// </summary>
    internal static TimeSpan PeerReadinessRetryDelay(int unresolvedPasses) =>
        TimeSpan.FromMinutes(Math.Min(
            ImageApplyVerificationAttempts,
            1 << Math.Clamp(unresolvedPasses - 1, 0, 4)));

    /// <summary>
    /// A null key counts as empty. Repeating the same non-empty roster without a device add is a
    /// no-op, so backoff keeps growing. An empty key, a changed roster or an added device always
    /// resets the backoff.
    /// </summary>
    internal void NotePeerClipboardReadinessRoster(string? notReadyPeersKey, bool deviceAdded)
    {
        notReadyPeersKey ??= string.Empty;
        lock (_peerReadinessBackoffGate)
        {
            if (!deviceAdded &&
                notReadyPeersKey.Length > 0 &&
                string.Equals(notReadyPeersKey, _peerReadinessNotReadyKey, StringComparison.Ordinal))
            {
                return;
            }

            _peerReadinessNotReadyKey = notReadyPeersKey;
            // Bumping the generation tells an in-flight EnsurePeerClipboardReadinessAsync not to
            // write its backoff over this reset when it finishes.
            _peerReadinessResetGeneration++;
            Interlocked.Exchange(ref _peerReadinessUnresolvedPasses, 0);
            _nextPeerReadinessEnsureUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Builds a canonical roster key: each peer becomes "id\tplatform", with a null platform as
    /// empty. Entries are sorted ordinally and joined by newlines, so the same set in any order
    /// gives the same key. For example, ("b","ios") and ("a",null) give "a\t\nb\tios".
    /// </summary>
    internal static string PeerClipboardNotReadyKey(
        IEnumerable<(string DeviceId, string? Platform)> notReadyPeers) =>
        string.Join(
            "\n",
            notReadyPeers
                .Select(static peer => peer.DeviceId + "\t" + (peer.Platform ?? string.Empty))
                .Order(StringComparer.Ordinal));

    // Unforced passes respect an exponential backoff until the not-ready roster changes,
    // a device is added, or readiness succeeds.
    internal async Task<bool> EnsurePeerClipboardReadinessAsync(bool force = false)
    {
        // Returns false without any network work while custody is paused or E2E is not active.
        if (Volatile.Read(ref _custodyPaused) || !E2eActive)
        {
            return false;
        }
        // Only unforced callers are held back by the backoff deadline; force skips it.
        if (!force && DateTime.UtcNow < _nextPeerReadinessEnsureUtc)
        {
            return false;
        }
        // Single-flight guard: a second caller gets false at once rather than waiting for the
        // running pass.
        if (Interlocked.CompareExchange(ref _peerReadinessEnsuring, 1, 0) != 0)
        {
            return false;
        }

        // The generation is captured before any await, so the finally block can tell whether the
        // roster was reset during the pass.
        long generationAtStart;
        lock (_peerReadinessBackoffGate)
        {
            generationAtStart = _peerReadinessResetGeneration;
        }
        try
        {
            if (!force)
            {
                lock (_peerReadinessBackoffGate)
                {
                    // A provisional deadline 5 seconds out makes unforced callers that arrive
                    // during the pass return at the deadline check. The finally block replaces it.
                    _nextPeerReadinessEnsureUtc = DateTime.UtcNow.AddSeconds(5);
                }
            }
            await PrepareE2eReadinessAsync();
            // If the runtime option allows E2E and the policy reports full device support but not
            // yet enabled, the result is whether enabling succeeded. Otherwise it is whether the
            // policy says enabled, and a null _policy gives false.
            if (LauncherRuntimeOptions.ClipboardE2eEnabled &&
                _policy is { ClipboardE2eEnabled: false, AllDevicesSupport: true })
            {
                return await EnableAccountClipboardE2eAsync();
            }
            return _policy is { ClipboardE2eEnabled: true };
        }
        finally
        {
            // Forced passes leave the backoff alone. Each unforced pass that saw no reset
            // increments the count and pushes the deadline; the third such pass, for example,
            // waits 4 minutes.
            if (!force)
            {
                lock (_peerReadinessBackoffGate)
                {
                    if (_peerReadinessResetGeneration == generationAtStart)
                    {
                        _nextPeerReadinessEnsureUtc = DateTime.UtcNow +
                            PeerReadinessRetryDelay(
                                Interlocked.Increment(ref _peerReadinessUnresolvedPasses));
                    }
                }
            }
            // Released in finally so an exception cannot leave later passes locked out.
            Interlocked.Exchange(ref _peerReadinessEnsuring, 0);
        }
    }

    internal Task WaitForReadyMaintenanceForQaAsync() => _readyMaintenanceTask;

    /// <summary>
    /// Swaps both clients for ones over the given handler with disposeHandler false, so the caller
    /// keeps ownership of the handler. Timeouts are infinite because the requests shown here take
    /// their deadlines from linked cancellation tokens. Long polling is turned off.
    /// </summary>
    internal void SetHttpHandlerForQa(HttpMessageHandler handler)
    {
        _httpClient.Dispose();
        _maintenanceHttpClient.Dispose();
        _longPollAllowed = false;
        _registerTransportForQa = handler;
        _httpClientFactoryForQa = () => new HttpClient(handler, false)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _httpClient = _httpClientFactoryForQa();
        _maintenanceHttpClient = new HttpClient(handler, false) { Timeout = Timeout.InfiniteTimeSpan };
    }

    // The per-request deadline is linked to the maintenance cancellation token.
    private CancellationTokenSource CreateMaintenanceRequestTimeout()
    {
        // The returned source cancels on whichever comes first, maintenance cancellation or
        // ShortRequestTimeout. Callers dispose it with using.
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(_maintenanceCancellation.Value);
        timeout.CancelAfter(ShortRequestTimeout);
        return timeout;
    }

    /// <summary>
    /// By default a pass may mutate the account and fulfil grants; a caller passes false to run a
    /// read-mostly pass.
    /// </summary>
    private System.Threading.Tasks.Task MaintainClipboardE2eAsync(
        System.Net.Http.HttpClient client,
        string serverUrl,
        bool allowAccountMutation = true,
        bool fulfillPendingGrants = true) =>
        CurrentClipboardOperation.RunBackgroundAsync(() =>
            MaintainClipboardE2eCoreAsync(
                client,
                serverUrl,
                allowAccountMutation,
                fulfillPendingGrants));

    private async Task MaintainClipboardE2eCoreAsync(
        System.Net.Http.HttpClient client,
        string serverUrl,
        bool allowAccountMutation,
        bool fulfillPendingGrants = true)
    {
        if (!E2eActive)
        {
            return;
        }

        try
        {
            // Cleared at the start of each pass. The SecureStoreException handler below sets it,
            // so later checks reflect fresh custody failures.
            _deviceCustodyUnavailable = false;
            // Order matters: the account id and device key publication come before the policy
            // read, and a null policy ends the pass.
            await GuardClipboardOperationAsync(() => EnsureAccountUserIdAsync(client, serverUrl));
            await CurrentClipboardOperation.RunBackgroundAsync(() => EnsureDeviceE2eKeyPublishedAsync(client, serverUrl));
            var fetched = await GuardClipboardOperationAsync(() =>
                FetchPolicyThrottledAsync(client, serverUrl));
            if (fetched is null)
            {
                return;
            }
            var policy = fetched;
            // A KeyVersion of 0 or less counts as not encrypted, the same as a disabled policy.
            if (!policy.ClipboardE2eEnabled || policy.KeyVersion <= 0)
            {
                // Not encrypted yet: only a pass that may mutate the account drives auto-enable.
                if (allowAccountMutation)
                {
                    await GuardClipboardOperationAsync(() =>
                        TryAutoEnableAccountE2eAsync(client, serverUrl, policy));
                }
                return;
            }
            // The account is already encrypted, so any auto-enable candidacy dwell is dropped.
            ClearEnableCandidateState();

            var accountId = AccountId;
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return;
            }

            // A failed read while this device is a pending recipient gets one envelope fetch and a
            // re-read before the failure is treated as real.
            var held = _keyStore.ReadAccountKey(accountId, policy.KeyVersion);
            if (held.IsFailure && _keyStore.IsAccountRecipientPending(accountId, serverUrl, DeviceId, policy.KeyVersion))
            {
                await GuardClipboardOperationAsync(() =>
                    TryFetchAccountKeyEnvelopeAsync(client, serverUrl, policy.KeyVersion, allowAccountMutation));
                held = _keyStore.ReadAccountKey(accountId, policy.KeyVersion);
            }
            // Still pending after the fetch: the pass ends quietly, without a key-store report.
            if (held.IsFailure && _keyStore.IsAccountRecipientPending(accountId, serverUrl, DeviceId, policy.KeyVersion))
            {
                ClearKeylessRecoveryState();
                return;
            }
            // Any other read failure is reported as the store being unreachable. A Corrupt state
            // gets its own operation tag.
            if (held.IsFailure)
            {
                ReportClipboardKeyStoreUnavailable(
                    held.State == SecureStoreState.Corrupt ? "maintenance-corrupt" : "maintenance");
                ClearKeylessRecoveryState();
                return;
            }
            if (held.State == SecureStoreState.NotFound)
            {
                // A legacy key is adopted only once the account binding is established. Otherwise,
                // or if adoption fails, the relay envelope is fetched instead.
                if (!(_accountBindingEstablished &&
                      _keyStore.TryAdoptLegacyAccountKey(accountId, policy.KeyVersion)))
                {
                    await GuardClipboardOperationAsync(() =>
                        TryFetchAccountKeyEnvelopeAsync(client, serverUrl, policy.KeyVersion, allowAccountMutation));
                }
                var afterFetch = _keyStore.ReadAccountKey(accountId, policy.KeyVersion);
                // When _deviceCustodyUnavailable is set, the report is skipped, but recovery state
                // is still cleared and the pass ends.
                if (afterFetch.IsFailure || !_keyStore.IsSecureStoreAvailable || _deviceCustodyUnavailable)
                {
                    if (!_deviceCustodyUnavailable)
                    {
                        ReportClipboardKeyStoreUnavailable(
                            afterFetch.State == SecureStoreState.Corrupt ? "maintenance-corrupt" : "maintenance");
                    }
                    ClearKeylessRecoveryState();
                    return;
                }
                // The store answered but holds no key, so the refusal episode is cleared. Only a
                // mutating pass goes on to keyless recovery.
                if (afterFetch.State == SecureStoreState.NotFound)
                {
                    _clipboardKeyStoreEpisode.Clear();
                    NoteClipboardKeyStoreAnswered();
                    // Still nothing held: join the keyless recovery rather than seal under a fresh key.
                    if (!allowAccountMutation)
                    {
                        return;
                    }
                    await GuardClipboardOperationAsync(() =>
                        TryRecoverKeylessAccountAsync(client, serverUrl, policy.KeyVersion));
                    return;
                }
                // A key is now held. This pass returns without the refresh fetch and grant
                // fulfilment below, and those wait for the next pass.
                _clipboardKeyStoreEpisode.Clear();
                NoteClipboardKeyStoreAnswered();
                // The fetch adopted a relay envelope: no keyless dwell survives.
                ClearKeylessRecoveryState();
                return;
            }
            else
            {
                // The key was already held, so the store has answered and the pass goes on to
                // refresh the envelope and fulfil grants.
                NoteClipboardKeyStoreAnswered();
                ClearKeylessRecoveryState();
            }
            try
            {
                // Transient network errors on this refresh fetch are swallowed, so grant
                // fulfilment below can still run. Cancellation of the maintenance token still
                // throws.
                await GuardClipboardOperationAsync(() =>
                    TryFetchAccountKeyEnvelopeAsync(client, serverUrl, policy.KeyVersion, allowAccountMutation));
            }
            catch (Exception ex) when (IsTransientConnectivityException(ex))
            {
                await RequireCurrentClipboardOperationAsync();
                _maintenanceCancellation.Value.ThrowIfCancellationRequested();
            }
            // Grants are not fulfilled while a key conflict is recorded for this same key version.
            if (fulfillPendingGrants && _accountKeyConflictVersion != policy.KeyVersion)
            {
                await CurrentClipboardOperation.RunBackgroundAsync(() =>
                    FulfillPendingGrantsAsync(client, serverUrl));
            }
        }
        catch (SecureStoreException)
        {
            // The store threw rather than answering, so custody is marked unavailable for the
            // checks above and the condition is reported.
            await RequireCurrentClipboardOperationAsync();
            _deviceCustodyUnavailable = true;
            ReportClipboardKeyStoreUnavailable("device-publication");
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            if (IsTransientConnectivityException(ex))
            {
                // Ordinary network disappearance belongs to the reconnect/wake path. Do not
                // emit diagnostic telemetry from a background maintenance poll.
                return;
            }
            // Only non-transient failures reach the throttled log.
            LogSyncErrorThrottled("Clipboard E2E maintenance skipped: " + FormatExceptionForLog(ex));
        }
    }

    // The key store not answering at all is a different fact from it answering "no key here":
    // nothing is cleared or re-keyed while this persists.
    internal void ReportClipboardKeyStoreUnavailable(string operation)
    {
        // Every refusal pushes the quiet window before the resume log forward.
        Interlocked.Exchange(ref _clipboardKeyStoreLastRefusalMs, MonotonicMsForQa());
        // Exchange returns the previous flag, so only the first refusal of a paused stretch logs
        // the pause message. Telemetry is gated separately, per operation, by the episode tracker.
        if (Interlocked.Exchange(ref _clipboardKeyStorePausedLogged, 1) != 1)
        {
            _log("Clipboard is paused: this device cannot reach its protected key store, so clips cannot be encrypted or decrypted. Nothing was skipped, replaced or re-keyed; it resumes on its own once the store answers again.");
        }
        if (_clipboardKeyStoreEpisode.ShouldReport(operation))
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Clipboard {operation} is paused because this device's protected key store is unreachable. " +
                "Clips can neither be sealed nor opened; no key was replaced and no event was retired.",
                "launcher-clipboard",
                ["clipboard-key-store-unavailable", operation]);
        }
    }

    internal void NoteClipboardKeyStoreAnswered()
    {
        // Returns at once when no pause was logged, so ordinary reads cost nothing here.
        if (Volatile.Read(ref _clipboardKeyStorePausedLogged) == 0)
        {
            return;
        }
        // Recovery needs a settled quiet window, not merely an early test read.
        if (MonotonicMsForQa() - Interlocked.Read(ref _clipboardKeyStoreLastRefusalMs) <
            (long)KeyStoreResumeQuietWindow.TotalMilliseconds)
        {
            return;
        }
        // The exchange lets exactly one concurrent caller log the resume, once the time since the
        // last refusal reaches KeyStoreResumeQuietWindow.
        if (Interlocked.Exchange(ref _clipboardKeyStorePausedLogged, 0) != 0)
        {
            _log("Clipboard resumed: this device's protected key store answers again.");
        }
    }

    private async Task HandleAccountKeyConflictAsync(
        System.Net.Http.HttpClient client,
        string serverUrl,
        int keyVersion,
        bool allowAccountMutation)
    {
        var now = DateTime.UtcNow;
        // The first sighting of a conflicting version records when it started and emits the
        // warning and telemetry once. Later calls for the same version skip this, so the dwell
        // keeps counting from the first sighting.
        if (_accountKeyConflictVersion != keyVersion)
        {
            _accountKeyConflictVersion = keyVersion;
            _accountKeyConflictSinceUtc = now;
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                "CLIPBOARD",
                $"account key v{keyVersion} held here differs from the relay's envelope; local key kept, re-key pending");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"This device holds a different clipboard account key v{keyVersion} than the one another " +
                "device sealed for it, so their clips cannot be opened here. The local key was kept; the " +
                "account will rotate to a fresh key version.",
                "launcher-clipboard",
                ["e2e-account-key-conflict"]);
        }
        if (!allowAccountMutation)
        {
            return;
        }
        // Rekeying waits until the conflict dwell and the time since the last rekey attempt
        // satisfy the timing, with a per-device stagger slot derived from DeviceId.
        if (!ClipboardE2e.ShouldRekeyOnAccountKeyConflict(
                now - _accountKeyConflictSinceUtc,
                now - _lastRekeyAttemptUtc,
                ClipboardE2e.ConflictStaggerSlot(DeviceId),
                AccountKeyRecoveryTiming))
        {
            return;
        }
        // The policy is re-read just before rekeying. If it is disabled or has already moved past
        // keyVersion, the rekey is dropped rather than rotating an outdated version.
        var decisionPolicy = await FetchPolicyThrottledAsync(client, serverUrl);
        if (decisionPolicy is null || !decisionPolicy.ClipboardE2eEnabled ||
            decisionPolicy.KeyVersion != keyVersion)
        {
            return;
        }
        await DriveAccountRekeyAsync(client, serverUrl, keyVersion, keyConflict: true);
    }

    // Roll back an unconfirmed save only when the slot still holds the exact bytes this
    // process minted, compared in fixed time; a foreign writer's different key is left untouched.
    private void DiscardUnconfirmedAccountKey(string accountId, int keyVersion, VellaTor.Core.Crypto.AccountKey minted)
    {
        try
        {
            // When the stored bytes are missing or differ from the minted key, nothing is cleared.
            var stored = _keyStore.TryGetAccountKey(accountId, keyVersion);
            // Stored != minted, or nothing stored: leave whatever is there untouched.
            if (stored is null || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(stored.AsSpan(), minted.AsSpan()))
            {
                return;
            }
            // A failed clear only logs a warning. So does a SecureStoreException below, which is
            // not rethrown.
            if (!_keyStore.ClearAccountKey(accountId, keyVersion))
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("CLIPBOARD",
                    $"unconfirmed account key v{keyVersion} could not be cleared");
            }
        }
        catch (SecureStoreException)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("CLIPBOARD",
                $"unconfirmed account key v{keyVersion} could not be cleared");
        }
    }

    private void ClearAccountKeyConflictState()
    {
        _accountKeyConflictVersion = 0;
        _accountKeyConflictSinceUtc = DateTime.MinValue;
    }

    private void ClearKeylessRecoveryState()
    {
        // Zero and DateTime.MinValue mean no keyless dwell is in progress;
        // TryRecoverKeylessAccountAsync restarts one on the next mismatch.
        _keylessVersion = 0;
        _keylessSinceUtc = DateTime.MinValue;
    }

    private void ClearEnableCandidateState()
    {
        _enableCandidateSinceUtc = DateTime.MinValue;
    }

    // --- Account-enable driving ---------------------------------------------
    private async Task TryAutoEnableAccountE2eAsync(
        System.Net.Http.HttpClient client,
        string serverUrl,
        ClipboardE2ePolicyDto policy)
    {
        // If any device lacks support, candidacy is dropped, so the dwell restarts from zero when
        // support returns.
        if (!policy.AllDevicesSupport)
        {
            ClearEnableCandidateState();
            return;
        }
        // The candidacy dwell starts only once and keeps running across passes until it is
        // cleared.
        if (_enableCandidateSinceUtc == DateTime.MinValue)
        {
            _enableCandidateSinceUtc = DateTime.UtcNow;
        }
        var rank = await GuardClipboardOperationAsync(() =>
            ResolveEnableRankAsync(client, serverUrl));
        var now = DateTime.UtcNow;
        if (!ClipboardE2e.ShouldDriveAccountEnable(
                LauncherRuntimeOptions.ClipboardE2eEnabled,
                true,
                false,
                rank,
                now - _enableCandidateSinceUtc,
                now - _lastEnableAttemptUtc,
                AccountEnableTiming))
        {
            // When the decision is no, a ranked candidate may still pull the next policy fetch
            // forward.
            ScheduleCandidatePolicyRefresh(rank, now - _enableCandidateSinceUtc);
            return;
        }
        // The attempt time is stamped before enabling, so a failed enable is still spaced by the
        // timing. Only success clears candidacy; a failure keeps the dwell running.
        _lastEnableAttemptUtc = now;
        VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("CLIPBOARD",
            "fleet fully E2E-capable — auto-enabling account clipboard encryption");
        var enabled = await GuardClipboardOperationAsync(() => EnableAccountClipboardE2eAsync());
        if (enabled)
        {
            ClearEnableCandidateState();
        }
    }

    // A fresh candidate with a positive rank refreshes the policy sooner than the ordinary
    // interval, for at most the fast-policy window.
    private void ScheduleCandidatePolicyRefresh(
        int rank,
        TimeSpan candidateFor)
    {
        // Rank 0 and unresolved ranks (negative) never get the fast refresh, and neither does a
        // candidate older than CandidateFastPolicyWindow.
        if (rank <= 0 || candidateFor >= CandidateFastPolicyWindow)
        {
            return;
        }
        var now = ClipboardUtcNow;
        if (now < _nextCandidatePolicyRefreshUtc)
        {
            return;
        }
        // Clearing _policyFetchedAtUtc marks the policy as not fetched, as
        // NotifyAccountDevicesChanged also does, and the next allowed fast refresh is spaced by
        // CandidatePolicyRefreshInterval.
        _nextCandidatePolicyRefreshUtc = now.Add(CandidatePolicyRefreshInterval);
        _policyFetchedAtUtc = DateTime.MinValue;
    }

    // Our 0-based index among enabled non-revoked fleet devices, ordered by deviceId.
    // Negative = unresolved or we are not in the fleet.
    private async Task<int> ResolveEnableRankAsync(System.Net.Http.HttpClient client, string serverUrl)
    {
        // A failed response or an empty list gives -1. The request is bounded by the maintenance
        // timeout, and cancellation propagates as an exception.
        using var cts = CreateMaintenanceRequestTimeout();
        using var resp = await GuardClipboardOperationAsync(() =>
            client.GetAsync(serverUrl + "/me/devices", cts.Token));
        if (!resp.IsSuccessStatusCode)
        {
            return -1;
        }
        var dto = await GuardClipboardOperationAsync(() =>
            resp.Content.ReadFromJsonAsync<MeDevicesDto>(cts.Token));
        var devices = dto?.Devices;
        if (devices is null || devices.Count == 0)
        {
            return -1;
        }
        // Disabled, revoked and blank entries are dropped, and duplicates collapse. For example,
        // "c", "a" and "b" sort to a, b, c, so device "b" gets rank 1. A device missing from the
        // filtered list, such as a revoked self, gets -1.
        var fleet = devices
            .Where(d => d is not null && d.ClipboardEnabled && !d.IsRevoked && !string.IsNullOrWhiteSpace(d.DeviceId))
            .Select(d => d.DeviceId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        return fleet.FindIndex(id => string.Equals(id, DeviceId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The platform is trimmed and matched without regard to case against "android" or "ios"; null
    /// gives false.
    /// </summary>
    internal static bool RequiresManualClipboardCopyOnTarget(string? platform) =>
        string.Equals(platform?.Trim(), "android", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(platform?.Trim(), "ios", StringComparison.OrdinalIgnoreCase);

    private async Task<ClipboardTargetRoster> ResolveClipboardTargetRosterAsync(
        System.Net.Http.HttpClient client,
        string serverUrl,
        CancellationToken cancellationToken)
    {
        // There is no per-request timeout here; only the caller's token bounds the request. A
        // failed response gives an empty roster.
        using var resp = await client.GetAsync(serverUrl + "/me/devices", cancellationToken);
        var ready = new Dictionary<string, string?>(StringComparer.Ordinal);
        var incompatible = new HashSet<string>(StringComparer.Ordinal);
        var pending = new HashSet<string>(StringComparer.Ordinal);
        var offline = new HashSet<string>(StringComparer.Ordinal);
        if (!resp.IsSuccessStatusCode)
        {
            return new ClipboardTargetRoster(ready, incompatible, pending, offline);
        }
        var dto = await resp.Content.ReadFromJsonAsync<MeDevicesDto>(cancellationToken);
        var devices = dto?.Devices ?? [];
        foreach (var device in devices)
        {
            // This device, disabled, revoked and blank-id entries are skipped, so the roster holds
            // peers only.
            if (device is null || !device.ClipboardEnabled || device.IsRevoked ||
                string.IsNullOrWhiteSpace(device.DeviceId) ||
                string.Equals(device.DeviceId, DeviceId, StringComparison.Ordinal))
            {
                continue;
            }
            // Only an explicit false marks a peer incompatible. A null support flag falls through
            // to the ready or pending checks.
            if (device.ClipboardE2eSupported == false)
            {
                incompatible.Add(device.DeviceId);
            }
            else if (device.ClipboardE2eReady)
            {
                ready[device.DeviceId] = device.Platform;
            }
            else
            {
                pending.Add(device.DeviceId);
            }
            // Offline status is independent of the other sets, so a peer can be both ready and
            // offline. A null IsOnline is not treated as offline.
            if (device.IsOnline == false)
            {
                offline.Add(device.DeviceId);
            }
        }
        return new ClipboardTargetRoster(ready, incompatible, pending, offline);
    }

    // Account encrypted while this install holds no key for the policy's version: once the
    // keyless dwell outlasts the rank-staggered deadline, join the deterministic rekey.
    private async Task TryRecoverKeylessAccountAsync(
        System.Net.Http.HttpClient client,
        string serverUrl,
        int keyVersion)
    {
        // The keyless dwell starts the first time a version is seen and restarts if the policy
        // version changes.
        if (_keylessVersion != keyVersion)
        {
            _keylessVersion = keyVersion;
            _keylessSinceUtc = DateTime.UtcNow;
        }
        var rank = await GuardClipboardOperationAsync(() =>
            ResolveKeylessRankAsync(client, serverUrl, keyVersion));
        var now = DateTime.UtcNow;
        // The rekey runs only once the rank-staggered dwell and the time since the last rekey
        // attempt satisfy AccountKeyRecoveryTiming; a negative rank is passed through as
        // unresolved.
        if (!ClipboardE2e.ShouldDriveAccountRekey(true, false, rank,
                now - _keylessSinceUtc,
                now - _lastRekeyAttemptUtc,
                AccountKeyRecoveryTiming))
        {
            return;
        }
        await GuardClipboardOperationAsync(() =>
            DriveAccountRekeyAsync(client, serverUrl, keyVersion, keyConflict: false));
    }

    private async Task<int> ResolveKeylessRankAsync(
        System.Net.Http.HttpClient client,
        string serverUrl,
        int keyVersion)
    {
        using var cts = CreateMaintenanceRequestTimeout();
        using var resp = await GuardClipboardOperationAsync(() =>
            client.GetAsync(serverUrl + "/me/account-key/pending-grants", cts.Token));
        // Returns -1 when the request fails, the list is for a different key version, or it is
        // empty.
        if (!resp.IsSuccessStatusCode)
        {
            return -1;
        }
        var dto = await GuardClipboardOperationAsync(() =>
            resp.Content.ReadFromJsonAsync<PendingGrantsDto>(cts.Token));
        if (dto is null || dto.KeyVersion != keyVersion || dto.Devices is not { Count: > 0 } devices)
        {
            return -1;
        }
        // Blank ids are dropped, duplicates collapse and the rest are sorted ordinally. For
        // example, "d", "b" and "d" give b, d, so device "d" gets rank 1, and a device not in the
        // list gets -1.
        var keyless = devices
            .Select(d => d.DeviceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        return keyless.FindIndex(id => string.Equals(id, DeviceId, StringComparison.Ordinal));
    }
}
