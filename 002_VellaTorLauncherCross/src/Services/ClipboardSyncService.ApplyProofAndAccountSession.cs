/*
 * Applies a remote clipboard event to the local clipboard under a stored apply proof, and manages
 * the account session and device identity that relay calls depend on.
 * ApplyRemoteClipboardWithProofAsync loads any proof for the event and lets ClipboardApplyRecovery
 * choose an action. For a fresh event it saves a started proof before the native write, then
 * records the readback result through SaveObservedApplyProof. Session resolution tries the stored
 * session, then a refresh, then a fresh token from folder sessions. Persist refusals drive
 * counters and backoff deadlines: success resets them, repeated refusals lengthen them, and three
 * consecutive invalid sessions after a register stop registration.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using Avalonia.Input.Platform;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Returns Waiting whenever the run is no longer current, Skipped with a reason code when the
    /// event must not be written, AcknowledgementOnly or Applied from recovery, or the outcome
    /// mapped from the saved proof. The started proof is always saved before applyAsync runs, so an
    /// interrupted write leaves a record that a later run resolves without writing again blindly.
    /// </summary>
    private async Task<ClipboardAutomaticApplyOutcome> ApplyRemoteClipboardWithProofAsync(
        IClipboard clipboard,
        long eventId,
        string contentType,
        string contentHash,
        string? baselineLocalHash,
        Func<LocalClipboardSnapshot, bool> isNewerLocal,
        Func<Task> applyAsync,
        Func<Task<bool>> verifyAfterApplyAsync,
        Func<Task<bool>> verifyOnlyAsync,
        long automaticGeneration,
        Func<Task<LocalClipboardSnapshot?>>? readLocalClipboardAsync = null)
    {
        // The operation and generation checks repeat after each await below. A stale generation
        // ends with Waiting rather than a skip, which leaves the event for the current run.
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(automaticGeneration))
            return ClipboardAutomaticApplyOutcome.Waiting;
        // By default the local clipboard is read from the same IClipboard that the apply targets.
        readLocalClipboardAsync ??= () => TryReadLocalClipboardAsync(clipboard);

        var scope = ClipboardApplyScope;
        // The out value is packed into a tuple so both the load flag and the stored proof come
        // back through the storage delegate.
        var (proofLoaded, proof) = await ClipboardStorageAsync(() =>
            (_applyProofStore.TryLoad(
                scope,
                eventId,
                contentType,
                contentHash,
                out var stored), stored));
        // A failed load is different from "no proof". Because the event's state is unknown, it is
        // skipped rather than risk a second native write.
        if (!proofLoaded)
        {
            _log("Clipboard: apply proof is unavailable; event will be skipped without another native write.");
            return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
        }
        if (proof is null)
        {
            // With no proof under the current hashed scope, the old plain scope key is checked
            // too. A proof found there, or a failed legacy load, skips the event. Only when both
            // lookups find nothing does Decide see a null proof.
            var legacyScope = LegacyClipboardApplyScope;
            var (legacyLoaded, legacyProof) = await ClipboardStorageAsync(() =>
                (_applyProofStore.TryLoad(
                    legacyScope,
                    eventId,
                    contentType,
                    contentHash,
                    out var stored), stored));
            if (!legacyLoaded || legacyProof is not null)
                return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
        }

        var now = DateTime.UtcNow;
        // Actions not handled in the switch fall through to the fresh apply path below.
        var recovery = ClipboardApplyRecovery.Decide(
            proof,
            scope,
            eventId,
            contentType,
            contentHash,
            now);
        switch (recovery)
        {
            case ClipboardApplyRecoveryAction.AcknowledgeOnly:
                return ClipboardAutomaticApplyOutcome.AcknowledgementOnly;
            case ClipboardApplyRecoveryAction.SkipLocalNewer:
                return ClipboardAutomaticApplyOutcome.Skipped("local_newer_content");
            case ClipboardApplyRecoveryAction.SkipUnverified:
                return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
            case ClipboardApplyRecoveryAction.ReverifyOnly:
            {
                // Reverification reads the clipboard back and never calls applyAsync.
                var readbackMatches = await GuardClipboardOperationAsync(
                    () => TryVerifyReadbackAsync(verifyOnlyAsync));
                await RequireCurrentClipboardOperationAsync();
                if (!IsAutomaticRunCurrent(automaticGeneration))
                    return ClipboardAutomaticApplyOutcome.Waiting;
                // The local clipboard is read only when the readback fails, so isNewerLocal can
                // tell a lost write from newer local content. On a match it receives null.
                var current = readbackMatches
                    ? null
                    : await GuardClipboardOperationAsync(readLocalClipboardAsync);
                await RequireCurrentClipboardOperationAsync();
                if (!IsAutomaticRunCurrent(automaticGeneration))
                    return ClipboardAutomaticApplyOutcome.Waiting;
                // Uses the time captured before the readback, unlike the fresh apply path, which
                // takes a new timestamp.
                var next = ClipboardApplyRecovery.ObserveReadback(
                    proof,
                    readbackMatches,
                    isNewerLocal(current),
                    now);
                return await ClipboardStorageAsync(() => SaveObservedApplyProof(next));
            }
            default:
                break;
        }

        // Without a baseline hash there is nothing to compare the current local clipboard against,
        // so the event stays Waiting and nothing is written.
        if (string.IsNullOrWhiteSpace(baselineLocalHash))
            return ClipboardAutomaticApplyOutcome.Waiting;
        var latestLocal = await GuardClipboardOperationAsync(readLocalClipboardAsync);
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(automaticGeneration))
            return ClipboardAutomaticApplyOutcome.Waiting;
        // An unreadable local clipboard also waits instead of being treated as unchanged.
        if (latestLocal is null)
            return ClipboardAutomaticApplyOutcome.Waiting;
        if (isNewerLocal(latestLocal))
        {
            // Newer local content wins. A terminal proof is recorded so a later run of this event
            // finds it instead of starting the apply again.
            var newerProof = ClipboardApplyRecovery.Start(
                    scope,
                    eventId,
                    contentType,
                    contentHash,
                    now) with {
                        State = ClipboardApplyProofState.Terminal,
                        TerminalReason = ClipboardApplyTerminalReason.LocalNewerContent
                    };
            await RequireCurrentClipboardOperationAsync();
            // A failed save is only logged. The local content is still kept and the event is still
            // skipped.
            if (!await ClipboardStorageAsync(() => _applyProofStore.TrySave(newerProof)))
            {
                _log("Clipboard: newer local clipboard preserved; apply proof could not be persisted.");
            }
            return ClipboardAutomaticApplyOutcome.Skipped("local_newer_content");
        }
        var started = ClipboardApplyRecovery.Start(
            scope,
            eventId,
            contentType,
            contentHash,
            now);
        // If the started proof cannot be stored, the native write does not happen, so a crash can
        // never leave an unrecorded write.
        if (!await ClipboardStorageAsync(() => _applyProofStore.TrySave(started)))
        {
            _log("Clipboard: apply proof could not be persisted; event will not be natively written.");
            return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
        }

        // Done under _automaticConsentGate so the generation check and the long-poll resets happen
        // as one step. The observation is dropped, the receive epoch is bumped, and any in-flight
        // long poll is cancelled before the clipboard changes.
        lock (_automaticConsentGate)
        {
            if (!IsAutomaticRunCurrent(automaticGeneration))
                return ClipboardAutomaticApplyOutcome.Waiting;
            CurrentClipboardOperation.CheckMemory();
            // ref-proved: cs:clipboard/applied-copy-echo-suppressed, cs:clipboard/poll-failure-resume, cs:clipboard/account-epoch-isolation
            _longPollObservation = null;
            Interlocked.Increment(ref _longPollReceiveEpoch);
            CancelLongPollRequest();
        }
        var didApply = await TryApplyRemoteClipboardAsync(
            OperationApplyRemoteClipboard,
            applyAsync);
        await RequireCurrentClipboardOperationAsync();
        // A failed write returns Waiting with the started proof still stored, so the next run
        // reaches Decide with that proof.
        if (!didApply || !IsAutomaticRunCurrent(automaticGeneration))
            return ClipboardAutomaticApplyOutcome.Waiting;
        // TryVerifyReadbackAsync turns a throwing verifier into a plain mismatch.
        var applied = await GuardClipboardOperationAsync(
            () => TryVerifyReadbackAsync(verifyAfterApplyAsync));
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(automaticGeneration))
            return ClipboardAutomaticApplyOutcome.Waiting;
        var afterApplyLocal = applied
            ? null
            : await GuardClipboardOperationAsync(readLocalClipboardAsync);
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(automaticGeneration))
            return ClipboardAutomaticApplyOutcome.Waiting;
        // A fresh timestamp is taken because the write and readback happen after the earlier now
        // was captured.
        var observed = ClipboardApplyRecovery.ObserveReadback(
            started,
            applied,
            isNewerLocal(afterApplyLocal),
            DateTime.UtcNow);
        return await ClipboardStorageAsync(() => SaveObservedApplyProof(observed));
    }

    /// <summary>
    /// Any exception from the verifier is logged through the throttle and reported as false. The
    /// operation check inside the catch can still throw and end the call.
    /// </summary>
    private async Task<bool> TryVerifyReadbackAsync(Func<Task<bool>> verifyAsync)
    {
        try
        {
            return await GuardClipboardOperationAsync(() => verifyAsync());
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            LogSyncErrorThrottled(
                "Clipboard apply readback unavailable: " +
                FormatExceptionForLog(ex));
            return false;
        }
    }

    /// <summary>
    /// Storage is written first. Any save failure yields apply_unverified whatever the proof state.
    /// Otherwise Applied maps to Applied, Terminal maps to its reason, and every other state stays
    /// Waiting.
    /// </summary>
    private ClipboardAutomaticApplyOutcome SaveObservedApplyProof(ClipboardApplyProof proof)
    {
        RequireCurrentClipboardOperation();
        if (!_applyProofStore.TrySave(proof))
        {
            _log("Clipboard: apply proof could not be updated; event will end with a truthful unverified skip.");
            return ClipboardAutomaticApplyOutcome.Skipped("apply_unverified");
        }
        return proof.State switch
        {
            ClipboardApplyProofState.Applied =>
                ClipboardAutomaticApplyOutcome.Applied,
            ClipboardApplyProofState.Terminal =>
                proof.TerminalReason == ClipboardApplyTerminalReason.LocalNewerContent
                    ? ClipboardAutomaticApplyOutcome.Skipped("local_newer_content")
                    : ClipboardAutomaticApplyOutcome.Skipped("apply_unverified"),
            _ => ClipboardAutomaticApplyOutcome.Waiting
        };
    }

    // ref-proved: cs:clipboard/apply-proof-scope-version
    internal static string BuildClipboardApplyScope(
        string serverUrl,
        string? accountId,
        string deviceId)
    {
        var normalizedServer = serverUrl.Trim().TrimEnd('/');
        // A JSON array keeps the three parts apart even if one contains a separator, and a null
        // account id serializes as null rather than an empty string.
        var payload = JsonSerializer.Serialize(new[]
        {
            normalizedServer,
            accountId,
            deviceId
        });
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        // SHA-256 yields 32 bytes, so the scope is the prefix followed by 64 uppercase hex
        // characters.
        return "relay-v1:" + Convert.ToHexString(digest);
    }

    private string ClipboardApplyScope => BuildClipboardApplyScope(
        ServerUrl,
        _serverAccountUserId,
        DeviceId);

    /// <summary>
    /// Unhashed account and device ids, for example "acct:dev", or ":dev" when no account id is
    /// known.
    /// </summary>
    private string LegacyClipboardApplyScope =>
        (_serverAccountUserId ?? string.Empty) + ":" + DeviceId;

    /// <summary>
    /// Returns false when there is no snapshot or no baseline, or when the clipboard already holds
    /// the expected remote content, matched by hash or, for text, by the text itself. Otherwise
    /// local content counts as newer when its hash differs from the baseline. For example, with
    /// baseline A and expected R, a current value of A gives false and B gives true.
    /// </summary>
    private static bool IsNewerLocalForApply(
        LocalClipboardSnapshot? current,
        string? baselineHash,
        string expectedHash,
        string? expectedText)
    {
        if (current is null || string.IsNullOrWhiteSpace(baselineHash))
            return false;
        if (expectedHash is not null &&
            string.Equals(
                current.Hash,
                expectedHash,
                StringComparison.Ordinal))
        {
            return false;
        }
        if (expectedText is not null &&
            current.ContentType == ContentTypeText &&
            string.Equals(
                current.Text,
                expectedText,
                StringComparison.Ordinal))
        {
            return false;
        }
        return !string.Equals(
            current.Hash,
            baselineHash,
            StringComparison.Ordinal);
    }

    private void LogSyncErrorThrottled(string message)
    {
        // The throttle decides from the message and the time, so repeats of one error do not flood
        // the log.
        if (_syncErrorThrottle.ShouldLog(message, DateTime.UtcNow))
            _log(message);
    }

    private void NoteSyncSuccess()
    {
        // Success is reported to the same throttle that suppresses repeated sync errors.
        _syncErrorThrottle.NoteSuccess();
    }

    private AgentAuthSessionFile? ReadAccountSessionForClipboard()
    {
        // QA-only interleaving hook; see BeforeSessionReadForQa.
        BeforeSessionReadForQa?.Invoke();
        return _auth.ReadAccountSession();
    }

    private AgentAuthSessionFile? ReadClipboardAccountSession()
    {
        // A stored session is returned only when it allows relay to the current ServerUrl.
        // Otherwise null is returned.
        var session = ReadAccountSessionForClipboard();
        if (!_auth.SessionAllowsRelay(session, ServerUrl))
            return null;
        return session;
    }

    private Task<AgentAuthSessionFile?> ResolveClipboardAccountSessionAsync(string serverUrl)
    {
        // Folder paths are copied on the calling thread before the work moves to the thread pool.
        // Missing settings or folders give an empty array.
        var paths = _settings.Raw?.Folders?.Select(folder => folder.LocalPath).ToArray() ?? [];
        return Task.Run(() => ResolveClipboardAccountSessionCoreAsync(
            serverUrl,
            paths));
    }

    private async Task<AgentAuthSessionFile?> ResolveClipboardAccountSessionCoreAsync(
        string serverUrl,
        string[] paths)
    {
        // The stored session is used as-is only if its access token has more than one minute left.
        // A token expiring in 30 seconds falls through to the refresh.
        var session = ReadAccountSessionForClipboard();
        if (session is not null &&
            !string.IsNullOrWhiteSpace(session.AccessToken) &&
            session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1) &&
            _auth.SessionAllowsRelay(session, serverUrl))
        {
            return session;
        }

        // A refresh is tried only while the refresh token itself is unexpired. A refresh that
        // returns an access token is returned directly.
        if (session is not null &&
            !string.IsNullOrWhiteSpace(session.RefreshToken) &&
            session.RefreshTokenExpiresAtUtc > DateTimeOffset.UtcNow)
        {
            var refreshed = await _auth.TryRefreshAccountSessionAsync(serverUrl);
            if (!string.IsNullOrWhiteSpace(refreshed?.AccessToken))
                return refreshed;
        }

        // Every folder session in the requested account — the status worker or a long
        // copy may be the one holding the usable token.
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
            serverUrl, paths);
        // The resolved token is returned only through the re-read stored session, and only if that
        // session holds the same token and allows relay. Otherwise the result is null.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            session = ReadAccountSessionForClipboard();
            if (!string.IsNullOrWhiteSpace(session?.AccessToken) &&
                string.Equals(session.AccessToken, accessToken, StringComparison.Ordinal) &&
                _auth.SessionAllowsRelay(session, serverUrl))
            {
                return session;
            }
        }

        return null;
    }

    private string ResolveSessionDeviceId(AgentAuthSessionFile? session)
    {
        // The device-id file is read on every call, so a change in the active folder takes effect
        // immediately.
        var agentFileDeviceId = ReadActiveAgentDeviceId();
        return ResolveEffectiveDeviceId(
            session?.DeviceId,
            agentFileDeviceId,
            SettingsDeviceId);
    }

    private string? ReadActiveAgentDeviceId()
    {
        var folder = ResolveClipboardFolder();
        // Returns null when the folder has no safe session path or the file cannot be read. A
        // readable file yields its trimmed text, which may be empty.
        if (!FolderSessionPathSafety.IsSafeFolderSessionPath(folder?.LocalPath))
            return null;
        var stateRoot = SyncPathSafety.ResolveServiceDirectoryPath(folder!.LocalPath!);
        var devicePath = Path.Combine(stateRoot, "state", "device-id");
        if (!FolderSessionPathSafety.TryReadTextFile(devicePath, out var raw))
            return null;
        var trimmed = raw?.Trim();
        return trimmed;
    }

    internal static string ResolveEffectiveDeviceId(
        string? sessionDeviceId,
        string? agentFileDeviceId,
        string? settingsDeviceId)
    {
        // The token's own device id is authoritative whenever it is real. A placeholder
        // session id falls back to the identity this device is actually connected under:
        // the active folder's device-id file, then the settings library's id, which can
        // be stale.
        if (!AuthTokenService.IsPlaceholderDeviceId(sessionDeviceId))
        {
            return sessionDeviceId!.Trim();
        }

        if (!AuthTokenService.IsPlaceholderDeviceId(agentFileDeviceId))
        {
            return agentFileDeviceId!.Trim();
        }

        // Only the settings value is trimmed before the placeholder test. The other two are
        // trimmed only after passing it. When all three are placeholders, the result is an empty
        // string.
        var libraryDeviceId = (settingsDeviceId ?? string.Empty).Trim();
        if (!AuthTokenService.IsPlaceholderDeviceId(libraryDeviceId))
        {
            return libraryDeviceId;
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns true on success and throws on any refusal, so callers never see false. A blank
    /// device id falls back to the settings id. A blank owner falls back to the owner in the stored
    /// session.
    /// </summary>
    private bool PersistClipboardAccountSession(
        string accessToken,
        DateTimeOffset accessTokenExpiresAtUtc,
        string? refreshToken,
        DateTimeOffset refreshTokenExpiresAtUtc,
        string? serverUrl,
        string? deviceId = null,
        string? ownerUserId = null)
    {
        RequireCurrentClipboardOperation();
        var normalizedDeviceId = string.IsNullOrWhiteSpace(deviceId)
            ? NullIfBlank(SettingsDeviceId)
            : deviceId.Trim();
        var session = new AgentAuthSessionFile(
            accessToken,
            accessTokenExpiresAtUtc,
            refreshToken,
            refreshTokenExpiresAtUtc,
            normalizedDeviceId,
            NullIfBlank(ownerUserId) ?? ReadAccountSessionForClipboard()?.OwnerUserId,
            RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        // fanOut is set so the new session is written beyond the single account store.
        var refusal = PersistCurrentClipboardAccountSession(session, fanOut: true);
        if (refusal != AuthTokenService.AccountSessionPersistRefusal.None)
        {
            throw new ClipboardSessionPersistRefusedException(refusal);
        }
        return true;
    }

    private AuthTokenService.AccountSessionPersistRefusal
        PersistCurrentClipboardAccountSession(AgentAuthSessionFile session, bool fanOut = false)
    {
        // The current operation's TryMutateAccountSession is passed in, so the store can refuse a
        // write from an operation that is no longer current.
        if (_auth.TryPersistAccountSession(
            session,
            CurrentClipboardOperation.TryMutateAccountSession,
            fanOut,
            out var refusal))
        {
            return AuthTokenService.AccountSessionPersistRefusal.None;
        }
        // Superseded is raised as an exception. Every other refusal is returned for the caller to
        // report.
        if (refusal == AuthTokenService.AccountSessionPersistRefusal.Superseded)
            throw new ClipboardSessionPersistSupersededException();
        return refusal;
    }

    /// <summary>
    /// Reports, at most once per <see cref="SupersededStoreReportInterval"/>, that clipboard
    /// registration is held because the account session store is superseded.
    /// </summary>
    private void NoteRegistrationHeldBySupersededStore()
    {
        var now = ClipboardUtcNow;
        // _supersededStoreReportUtc is the earliest time of the next report. Calls before it
        // return without logging.
        if (now < _supersededStoreReportUtc)
            return;
        _supersededStoreReportUtc = now.Add(SupersededStoreReportInterval);

        const string identifier = "clipboard-register-store-superseded";
        const string humanReason = "clipboard registration held: the account session store is paused or held by another process";
        var identifiers = new[] { identifier };
        DiagLog.Warn(
            "CLIPBOARD", "clipboard registration held: the account session store is paused or held by another process");
        _log("Clipboard: waiting to register until this device's session store is writable again.");
        Telemetry.CaptureNotice(
            humanReason,
            "launcher-clipboard",
            identifiers);
        SessionPersistRefusalCapturedForQa?.Invoke(humanReason, identifiers);
    }

    /// <summary>
    /// True while registration is stopped because this device could not hold a local session.
    /// </summary>
    internal bool RegistrationStopped => Volatile.Read(ref _sessionPersistGaveUp);

    /// <summary>
    /// Raised exactly when <see cref="RegistrationStopped"/> changes.
    /// </summary>
    internal event EventHandler? RegistrationStoppedChanged;

    /// <summary>
    /// Writing the same value again returns early, which keeps the event limited to real changes.
    /// </summary>
    private void SetRegistrationStopped(bool stopped)
    {
        if (Volatile.Read(ref _sessionPersistGaveUp) == stopped)
            return;
        Volatile.Write(ref _sessionPersistGaveUp, stopped);
        try { RegistrationStoppedChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex)
        {
            // A diagnostics bug must never fail a clipboard operation — the field is the
            // source of truth, the event is a repaint nudge.
            LogClipboardExceptionWithoutPayload(
                "registration-stopped-callback",
                ex);
        }
    }

    internal Action<string, string[]>? SessionPersistRefusalCapturedForQa { get; set; }

    // Refusal backoff: 30 s doubling per consecutive refusal, capped at 10 minutes.
    internal static TimeSpan GetSessionPersistRefusalBackoff(int refusals) =>
        TimeSpan.FromSeconds(Math.Min(600, 30 * (1 << Math.Min(Math.Max(1, refusals) - 1, 5))));

    /// <summary>
    /// Handles the outcome of the owner stamp written before the relay register. A success
    /// clears the refusal state; a refusal is retried at the backoff cadence above.
    /// </summary>
    private void NoteOwnerStampRefused(AuthTokenService.AccountSessionPersistRefusal refusal)
    {
        // None means the owner stamp succeeded.
        if (refusal == AuthTokenService.AccountSessionPersistRefusal.None)
        {
            _consecutiveOwnerStampRefusals = 0;
            _ownerStampReportUtc = DateTime.MinValue;
            // Success-clears BOTH counters and their deadlines: a leftover counter from an
            // earlier outage must not carry over to the next refusal.
            _consecutiveSessionPersistRefusals = 0;
            _sessionPersistRetryUtc = DateTime.MinValue;
            _consecutivePermanentSessionPersistRefusals = 0;
            SetRegistrationStopped(false);
            return;
        }
        // Lock contention changes no counter or deadline.
        if (refusal == AuthTokenService.AccountSessionPersistRefusal.LockUnavailable)
        {
            // An expected contention outcome: no deadline, no capture; the next poll retries.
            DiagLog.Warn(
                "CLIPBOARD",
                "account session owner stamp skipped: the shared session lock was unavailable");
            return;
        }
        // Every other refusal goes through the owner-stamp backoff, not the register one.
        ReportClipboardSessionPersistRefused(refusal, afterRegister: false);
    }

    private void ReportClipboardSessionPersistRefused(
        AuthTokenService.AccountSessionPersistRefusal refusal,
        bool afterRegister)
    {
        var now = ClipboardUtcNow;
        TimeSpan backoff;
        // The two paths keep separate counters. After a register, each refusal counts and sets the
        // retry deadline. An owner-stamp refusal inside its report window returns silently and
        // counts nothing.
        if (afterRegister)
        {
            _consecutiveSessionPersistRefusals++;
            // For example, refusal counts 1, 3 and 5 give 30, 120 and 480 seconds. From 6 on, the
            // shift stops at 5, giving 960 seconds, which the cap turns into 600.
            backoff = GetSessionPersistRefusalBackoff(_consecutiveSessionPersistRefusals);
            _sessionPersistRetryUtc = now.Add(backoff);
        }
        else
        {
            if (now < _ownerStampReportUtc)
                return;
            _consecutiveOwnerStampRefusals++;
            backoff = GetSessionPersistRefusalBackoff(_consecutiveOwnerStampRefusals);
            _ownerStampReportUtc = now.Add(backoff);
        }
        var (identifier, humanReason) = refusal switch
        {
            AuthTokenService.AccountSessionPersistRefusal.LockUnavailable =>
                ("lock-unavailable", "another Pelverel process is holding the session store"),
            AuthTokenService.AccountSessionPersistRefusal.LockFault =>
                ("lock-fault", "this device cannot open the session lock file in its Pelverel data folder"),
            AuthTokenService.AccountSessionPersistRefusal.InvalidSession =>
                ("invalid-session", "the relay returned a session the local store cannot keep"),
            _ =>
                ("write-failed", "the local session store could not be written (disk full or file in use)")
        };
        // An invalid session cannot heal by itself, so it gets 3 attempts before
        // registration stops until a local session appears. A write race or lock timeout
        // may heal itself, so it retries indefinitely.
        var permanent = refusal == AuthTokenService.AccountSessionPersistRefusal.InvalidSession;
        // A non-permanent refusal after a register breaks the run of invalid sessions. Owner-stamp
        // refusals leave that run unchanged.
        if (afterRegister && !permanent)
            _consecutivePermanentSessionPersistRefusals = 0;
        if (afterRegister && permanent)
        {
            _consecutivePermanentSessionPersistRefusals++;
            // The third consecutive invalid session after a register stops registration, shows the
            // localized hint, and captures a give-up notice instead of a retry notice.
            if (_consecutivePermanentSessionPersistRefusals >= 3)
            {
                SetRegistrationStopped(true);
                DiagLog.Warn(
                    "CLIPBOARD",
                    $"save clipboard session stopped ({identifier}) after {_consecutivePermanentSessionPersistRefusals} attempts");
                var outcome = Loc.T("ClipboardSync_RegistrationStopped");
                _log($"Clipboard: {humanReason}. {outcome}");
                ShowHint(outcome);
                var captureReason =
                    "clipboard registration stopped: the session could not be saved on this device (" + identifier + ")";
                var giveUpIdentifiers = new[] { "clipboard-session-persist-gave-up", identifier };
                Telemetry.CaptureNotice(
                    captureReason,
                    "launcher-clipboard",
                    giveUpIdentifiers);
                SessionPersistRefusalCapturedForQa?.Invoke(captureReason, giveUpIdentifiers);
                return;
            }
        }
        // The retry path logs the backoff, shows a hint only after a register, and captures a
        // notice.
        DiagLog.Warn(
            "CLIPBOARD",
            $"clipboard session not saved ({identifier}); next attempt in {backoff.TotalSeconds:0}s");
        _log($"Clipboard: this device could not save its clipboard session ({humanReason}). Retrying in {backoff.TotalSeconds:0}s.");
        if (afterRegister)
            ShowHint("Clipboard is paused: this device could not save its clipboard session. It will retry automatically.");
        // Every reported refusal is captured, so a machine that cannot hold the session
        // is still heard from.
        var relayReason = afterRegister
            ? "clipboard session minted by the relay could not be saved on this device (" + identifier + ")"
            : "clipboard session owner could not be saved on this device (" + identifier + ")";
        var diagnosticIdentifiers = new[] { "clipboard-session-persist-refused", identifier };
        Telemetry.CaptureNotice(
            relayReason,
            "launcher-clipboard", diagnosticIdentifiers);
        SessionPersistRefusalCapturedForQa?.Invoke(relayReason, diagnosticIdentifiers);
    }

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private async Task<bool> HandleDeviceSessionMismatchAsync(HttpStatusCode status, string body)
    {
        // Only a 403 whose body contains the marker, in any letter case, counts as a mismatch.
        if (status != HttpStatusCode.Forbidden)
            return false;
        if (string.IsNullOrEmpty(body) ||
            body.IndexOf("device_session_mismatch", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }
        // Within one minute of the last heal, it returns true without clearing again, so repeated
        // mismatches cannot clear the session in a loop.
        if (DateTime.UtcNow - _lastDeviceMismatchHealUtc < TimeSpan.FromMinutes(1))
            return true;
        _lastDeviceMismatchHealUtc = DateTime.UtcNow;
        DiagLog.Warn(
            "CLIPBOARD",
            "device_session_mismatch (sent device=" + DeviceId + ") — clearing local session to re-sign-in");
        // Clear the stale session so the next send re-stamps on the current identity,
        // instead of declaring the clipboard permanently broken.
        _log("Clipboard: device/session mismatch — signing this device in again.");
        // A refused clear aborts the operation by throwing, instead of reporting the mismatch as
        // handled.
        if (!await ClipboardStorageAsync(() => _auth.TryClearAccountSession(
            CurrentClipboardOperation.TryMutateAccountSession)))
        {
            throw new OperationCanceledException(
                "Clipboard session retirement was refused.");
        }
        // Clearing the cached effective id makes the next call resolve the device id again.
        _effectiveDeviceId = string.Empty;
        return true;
    }

    /// <summary>
    /// Matches the marker as a case-insensitive substring of the body, and only on a 403.
    /// </summary>
    internal static bool IsDeviceRevokedResponse(HttpStatusCode status, string body) =>
        status == HttpStatusCode.Forbidden &&
        !string.IsNullOrEmpty(body) &&
        body.IndexOf("device_revoked", StringComparison.OrdinalIgnoreCase) >= 0;

    private async Task<bool> HandleDeviceRevokedAsync(HttpStatusCode status, string body)
    {
        if (!IsDeviceRevokedResponse(status, body))
            return false;
        // This device was reset or its account rejected. Stop the hammering now and
        // explain ONCE.
        _clipboardBackoffUntil = ClipboardUtcNow.Add(DeviceRevokedBackoff);
        // Keep the station's credentials intact. A new relay-paired account credential
        // may already have replaced the failed bearer; only the rejected token is noted.
        _rejectedApiToken = await ClipboardStorageAsync(() => ApiToken);
        if (_deviceRevokedSignaled)
            return true;
        _deviceRevokedSignaled = true;
        DiagLog.Fail(
            "CLIPBOARD", "auth",
            "device_revoked (device=" + DeviceId + ") — account reset or device revoked from another device; parking until re-sign-in");
        _log("Clipboard: this device was reset or revoked from another device — sign in again to reconnect.");
        SignalAuthDeadEnd();
        return true;
    }
}
