/*
 * Turns clipboard sync failures into backoff deadlines, relay-health updates, user hints and log
 * or telemetry entries, and resets that state when the relay, the account or the session recovers.
 * HTTP statuses go through NotifyStatusHintAsync or the transient poll handlers. Each of these
 * raises a consecutive-failure counter, turns it into a delay with GetStatusBackoff,
 * GetConnectivityBackoff or GetPollTimeoutBackoff, and stores the resulting deadline in
 * _clipboardBackoffUntil. Exceptions are mapped to messages by GetExceptionHint and to log text by
 * FormatExceptionForLog, and every user-facing message passes through ShowHint's rate limit.
 * MarkRelayHealthy, NoteAuthSuccess and NotifySessionRepaired clear the counters, flags and
 * identity-scoped state that the failure paths build up.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Input;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Cross-platform clipboard sync worker.
///
/// Loop:
///   * Read local clipboard. If seed pending, publish only when the
///     post-enable baseline says this is a new post-enable copy; otherwise
///     consume the first read silently.
///   * Poll the server for the latest clipboard event from any peer. If it's
///     new and we didn't publish it ourselves, apply it to the local clipboard.
///
/// Echo safety: hashes of both local-published and remote-applied payloads
/// are remembered so we never loop our own writes back.
/// </summary>
public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Clears _connectivityRetryScheduled before classifying the status. A 401 or 403 extends the
    /// auth-failure streak, and any other status ends it. Statuses other than 401, 403, 404, 429
    /// and 5xx change nothing beyond those two resets.
    /// </summary>
    private async Task NotifyStatusHintAsync(HttpStatusCode statusCode)
    {
        _connectivityRetryScheduled = false;

        if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            _consecutiveAuthFailures++;
            // GetStatusBackoff always returns a value for 401 and 403, so the 5-second fallback is
            // not reached. Failures 1 to 5 give 5, 10, 20, 40 and 60 seconds, and failure 6 onward
            // gives TerminalAuthParkInterval.
            var statusBackoff = GetStatusBackoff(statusCode, _consecutiveAuthFailures) ?? TimeSpan.FromSeconds(5);
            var backoffSeconds = statusBackoff.TotalSeconds;
            _clipboardBackoffUntil = ClipboardUtcNow.Add(statusBackoff);
            // The cause is written to the diagnostic log only on the first failure of a streak, so
            // repeated rejections do not flood it.
            if (_consecutiveAuthFailures == 1)
            {
                var cause = statusCode == HttpStatusCode.Forbidden
                    ? $"http=403 account bearer rejected (folder metadata={ActiveFolderId})"
                    : $"http=401 account token rejected; refresh/re-register failed (folder metadata={ActiveFolderId})";
                DiagLog.Warn("CLIPBOARD", $"auth pending recovery: {cause}");
            }

            // Dead-end only once the account session itself is gone. A missing
            // folder is NOT fatal: folders can be added while the app runs,
            // and clipboard auth needs nothing tied to one — it keeps polling
            // and backs off. SignalAuthDeadEnd is terminal for this
            // clipboard run, so it must not be emitted at 1-2 failures: one
            // in-run refresh can recover the session.
            if (_consecutiveAuthFailures >= 3
                && ShouldSignalAuthDeadEnd(await this.ClipboardStorageAsync(_auth.HasLiveAccountSession), ResolveClipboardFolder() is not null, deviceRevoked: false))
            {
                // This runs on every failure from the third one on, but SignalAuthDeadEnd's own
                // flag lets the callback fire only once until NoteAuthSuccess or
                // NotifySessionRepaired clears it.
                SignalAuthDeadEnd();
            }

            // Park notice: after this many consecutive terminal-class failures
            // the loop parks (see TerminalAuthParkInterval) instead of hammering.
            if (_consecutiveAuthFailures == 6)
            {
                // The equality test makes the park notice and its telemetry fire once per streak,
                // at the same count where GetStatusBackoff switches to the slow park interval.
                DiagLog.Warn(
                    "CLIPBOARD",
                    $"parked after 6 consecutive HTTP {(int)statusCode} — " +
                    $"re-probing every {TerminalAuthParkInterval.TotalMinutes:0} min until sign-in");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    $"Clipboard auth parked after 6 consecutive HTTP {(int)statusCode} " +
                    $"responses; polling drops to once per {TerminalAuthParkInterval.TotalMinutes:0} min until the user signs in again.",
                    "launcher-clipboard",
                    new[] { "launcher-clipboard-auth-parked" });
            }

            // The hint wording depends on whether a clipboard folder resolves right now, and it
            // shows the same number of seconds that was just stored as the pause.
            ShowHint(GetAuthFailureHint(ResolveClipboardFolder() is not null, backoffSeconds));
            return;
        }

        // Any non-auth status breaks the streak, so a later 401 starts again at the 5-second step
        // and must reach the third failure again before a dead end is considered.
        _consecutiveAuthFailures = 0;
        if (statusCode == HttpStatusCode.TooManyRequests)
        {
            // The count passed here is zero, but for 429 GetStatusBackoff returns RateLimitBackoff
            // whatever the count, so the stored pause matches the seconds shown in the hint.
            var rateBackoff = GetStatusBackoff(statusCode, _consecutiveAuthFailures) ?? RateLimitBackoff;
            _clipboardBackoffUntil = ClipboardUtcNow.Add(rateBackoff);
            ShowHint($"Clipboard: server rate limit reached - pausing for {RateLimitBackoff.TotalSeconds:0}s.");
            return;
        }

        if (statusCode == HttpStatusCode.NotFound)
        {
            // A 404 marks the relay unhealthy but sets no backoff, so the polling schedule is not
            // slowed by this branch.
            _setRelayHealth?.Invoke(false, "Shell_RelayClipboardRouteUnavailable");
            ShowHint("Clipboard: the server did not recognise the clipboard endpoint. The relay may be out of date, or something in front of it is not routing /clipboard.");
            // Telemetry for the missing route is sent once, and MarkRelayHealthy clears the flag,
            // so a later 404 after a healthy exchange reports again.
            if (!_clipboardRouteMissingReported)
            {
                _clipboardRouteMissingReported = true;
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "clipboard endpoint answered HTTP 404 — relay too old, or a proxy is not routing /clipboard",
                    "launcher-clipboard",
                    new[] { "clipboard-route-404" });
            }
            return;
        }

        // 5xx shares the connectivity counter with network failures and
        // HandleTransientPollStatusFailure. For example, a third consecutive failure gives 5 × 2²
        // = 20 seconds, and the fifth or any later one is capped at 60.
        if ((int)statusCode >= 500)
        {
            _consecutiveConnectivityFailures++;
            var statusBackoff = GetStatusBackoff(statusCode, _consecutiveConnectivityFailures) ?? GetPollTimeoutBackoff(_consecutiveConnectivityFailures);
            _clipboardBackoffUntil = ClipboardUtcNow.Add(statusBackoff);
            _setRelayHealth?.Invoke(false, "Shell_RelayUnhealthy");
            ShowHint($"Clipboard: server temporarily unavailable (HTTP {(int)statusCode}) - retrying in {statusBackoff.TotalSeconds:0}s.");
        }
    }

    /// <summary>
    /// Registration needs a non-blank token that differs, by ordinal comparison, from the last
    /// token the server rejected. With no rejected token recorded, any non-blank token passes.
    /// </summary>
    internal static bool ShouldAttemptRegistration(string? apiToken, string? rejectedApiToken)
        => !string.IsNullOrWhiteSpace(apiToken)
            && !string.Equals(apiToken, rejectedApiToken, StringComparison.Ordinal);

    /// <summary>
    /// Order sets priority: a missing account session is reported before a missing folder, and only
    /// an account with both gets the "starting shortly" text.
    /// </summary>
    internal static string ClipboardIdleNotice(bool hasLiveAccountSession, bool hasConfiguredFolder)
    {
        if (!hasLiveAccountSession)
        {
            return "Clipboard idle: sign in to your account to enable clipboard sync.";
        }

        if (!hasConfiguredFolder)
        {
            return "Clipboard idle: add a synced folder to turn on clipboard sync for this device.";
        }

        return "Clipboard idle: preparing this device's session — clipboard sync will start shortly.";
    }

    /// <summary>
    /// Cases: a revoked device is a dead end, and so is a lost session. With a live session, the
    /// result is true only when a folder is configured, so a folderless account keeps polling.
    /// </summary>
    internal static bool ShouldSignalAuthDeadEnd(
        bool hasLiveAccountSession,
        bool hasConfiguredFolder,
        bool deviceRevoked)
    {
        if (deviceRevoked)
        {
            return true;
        }
        if (!hasLiveAccountSession)
        {
            // Session lost AND refresh failed — sign-in required, not
            // recoverable by polling.
            return true;
        }
        // Session still usable: only a configured folder warrants the toast;
        // a folderless account keeps polling.
        return hasConfiguredFolder;
    }

    /// <summary>
    /// backoffSeconds is printed with default double formatting, so 20 shows as "20s". Without a
    /// folder, no pause length is mentioned.
    /// </summary>
    internal static string GetAuthFailureHint(bool hasFolder, double backoffSeconds)
        => hasFolder
            ? $"Clipboard: auth failed — pausing for {backoffSeconds}s. Re-join the folder if this persists."
            : "Clipboard: sign-in required — sign in to your account to resume clipboard sync.";

    /// <summary>
    /// Returns null for statuses it does not classify, such as 404 or 2xx, and callers then supply
    /// their own fallback delay.
    /// </summary>
    internal static TimeSpan? GetStatusBackoff(HttpStatusCode statusCode, int consecutiveFailures)
    {
        if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Math.Max treats a zero or negative count as the first failure, so the shortest step
            // is used rather than a shift by -1.
            var authFailures = Math.Max(1, consecutiveFailures);
            // Once the fast-retry phase is exhausted, re-probe at a slow
            // cadence instead of going silent: the moment the user signs
            // in again, the next probe must observe it.
            if (authFailures >= 6)
            {
                return TerminalAuthParkInterval;
            }

            // The shift is capped at 4, so the raw value stops at 5 × 16 = 80 and is then clamped
            // to 60 seconds. The 5xx branch below uses the same steps.
            return TimeSpan.FromSeconds(Math.Min(60, 5 * (1 << Math.Min(authFailures - 1, 4))));
        }
        else if (statusCode == HttpStatusCode.TooManyRequests)
        {
            return RateLimitBackoff;
        }
        else if ((int)statusCode >= 500)
        {
            var serverFailures = Math.Max(1, consecutiveFailures);
            return TimeSpan.FromSeconds(Math.Min(60, 5 * (1 << Math.Min(serverFailures - 1, 4))));
        }

        return null;
    }

    /// <summary>
    /// Doubles from 1 second: failures 1 to 6 give 1, 2, 4, 8, 16 and 32 seconds, and from the
    /// seventh the shift stays at 6 (64 seconds), which is clamped to 60.
    /// </summary>
    internal static TimeSpan GetConnectivityBackoff(int consecutiveConnectivityFailures)
    {
        var failures = Math.Max(1, consecutiveConnectivityFailures);
        return TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Min(failures - 1, 6)));
    }

    /// <summary>
    /// Same sequence as GetConnectivityBackoff (1, 2, 4 … 32, then 60 seconds), applied to the
    /// separate poll-timeout counter.
    /// </summary>
    internal static TimeSpan GetPollTimeoutBackoff(int consecutivePollTimeouts)
    {
        var failures = Math.Max(1, consecutivePollTimeouts);
        return TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Min(failures - 1, 6)));
    }

    /// <summary>
    /// Tests run in order and the first match wins. Every hint built here leaves RelayHealthy and
    /// RelayDetail null and carries only a message, or no message at all for unrecognised
    /// exceptions.
    /// </summary>
    internal static ClipboardExceptionHint GetExceptionHint(Exception ex, string operation)
    {
        if (ex is ClipboardEncryptionUnavailableException)
        {
            return new ClipboardExceptionHint(null, null, VellaTor.Core.Localization.Loc.T("Send_ClipboardE2EUnavailable"));
        }

        if (ex is ClipboardBundleFormatException)
        {
            return new ClipboardExceptionHint(null, null, VellaTor.Core.Localization.Loc.T("Send_ClipboardCaptureFailed"));
        }

        if (ex is HttpRequestException)
        {
            var reason = GetNetworkFailureReason(ex);
            var message = string.IsNullOrWhiteSpace(reason)
                ? "Clipboard: server unreachable. Check the Server URL and that the server is running."
                : $"Clipboard: server unreachable ({reason}). Syncing will retry automatically.";
            return new ClipboardExceptionHint(null, null, message);
        }

        // This check must come before the next one: a cancellation during a server call is read as
        // a timeout, while the same exception from any other operation is read as a local
        // cancellation.
        if (ex is TaskCanceledException && IsServerOperation(operation))
        {
            return new ClipboardExceptionHint(null, null, "Clipboard: server did not respond in time; syncing will retry automatically.");
        }

        if (ex is TaskCanceledException)
        {
            return new ClipboardExceptionHint(null, null, "Clipboard: local clipboard operation was canceled. Try copying again if this persists.");
        }

        // An all-null hint tells NotifyExceptionHint to show nothing.
        return new ClipboardExceptionHint(null, null, null);
    }

    /// <summary>
    /// Shows the mapped message through ShowHint's rate limit. Relay health is touched only when
    /// the hint carries a value for it.
    /// </summary>
    private void NotifyExceptionHint(Exception ex, string operation)
    {
        var hint = GetExceptionHint(ex, operation);
        if (hint.Message is null)
        {
            return;
        }

        if (hint.RelayHealthy.HasValue)
        {
            _setRelayHealth?.Invoke(hint.RelayHealthy, hint.RelayDetail);
        }

        ShowHint(hint.Message);
    }

    /// <summary>
    /// Plain string equality against the operation-name constants, so a caller must pass one of
    /// those exact values for a timeout to be treated as a server timeout.
    /// </summary>
    private static bool IsServerOperation(string operation)
        => operation == OperationPublishClipboard
            || operation == OperationPollLatestClipboard
            || operation == OperationReadLatestPayload
            || operation == OperationRegisterClipboardSession
            || operation == OperationRefreshClipboardSession;

    /// <summary>
    /// These three predicates limit transient handling to the latest-clipboard poll. Publish,
    /// registration and other operations are not treated as transient here.
    /// </summary>
    internal static bool IsTransientPollTimeout(Exception ex, string operation)
        => operation == OperationPollLatestClipboard && ex is TaskCanceledException;

    internal static bool IsTransientPollHttpFailure(Exception ex, string operation)
        => operation == OperationPollLatestClipboard && ex is HttpRequestException;

    internal static bool IsTransientPollStatusFailure(HttpStatusCode statusCode, string operation)
        => operation == OperationPollLatestClipboard && (int)statusCode >= 500;

    /// <summary>
    /// Uses its own timeout counter rather than the connectivity counter and recreates the HTTP
    /// client. Only a throttled log line is written, with no toast, however many timeouts occur.
    /// </summary>
    private void HandleTransientPollTimeout()
    {
        _connectivityRetryScheduled = true;
        _consecutivePollTimeouts++;
        ResetClipboardHttpClient();
        var retryIn = GetPollTimeoutBackoff(_consecutivePollTimeouts);
        _clipboardBackoffUntil = ClipboardUtcNow.Add(retryIn);
        LogSyncErrorThrottled($"Clipboard poll timed out; reconnecting automatically (attempt {_consecutivePollTimeouts}, retry in {retryIn.TotalSeconds:0}s).");
    }

    /// <summary>
    /// When failureAlreadyReported is true, the reason suffix is dropped and the short message is
    /// used, so the same failure is not described twice.
    /// </summary>
    private void HandleTransientPollHttpFailure(Exception ex, bool failureAlreadyReported = false)
    {
        _connectivityRetryScheduled = true;
        _consecutiveConnectivityFailures++;
        ResetClipboardHttpClient();
        var retryIn = GetConnectivityBackoff(_consecutiveConnectivityFailures);
        _clipboardBackoffUntil = ClipboardUtcNow.Add(retryIn);
        var reason = GetNetworkFailureReason(ex);
        var reasonDetail = failureAlreadyReported || string.IsNullOrWhiteSpace(reason) ? string.Empty : $" ({reason})";

        // Attempts 1 and 2 log the short "connection dropped" line. From attempt 3 the log adds
        // the exception chain and a user hint is also shown.
        if (_consecutiveConnectivityFailures < 3 || failureAlreadyReported)
        {
            LogSyncErrorThrottled($"Clipboard relay connection dropped{reasonDetail}; reconnecting automatically (attempt {_consecutiveConnectivityFailures}, retry in {retryIn.TotalSeconds:0}s).");
        }
        else
        {
            LogSyncErrorThrottled($"Clipboard poll network failure{reasonDetail}; reconnecting automatically (attempt {_consecutiveConnectivityFailures}, retry in {retryIn.TotalSeconds:0}s): {FormatExceptionForLog(ex)}");
        }

        if (_consecutiveConnectivityFailures >= 3)
        {
            NotifyExceptionHint(ex, OperationPollLatestClipboard);
        }
    }

    /// <summary>
    /// Shares the connectivity counter with network failures, so a run mixing dropped connections
    /// and 5xx replies keeps growing one backoff: 5, 10, 20, 40, then 60 seconds.
    /// </summary>
    private void HandleTransientPollStatusFailure(HttpStatusCode statusCode, string body)
    {
        _connectivityRetryScheduled = true;
        _consecutiveConnectivityFailures++;
        ResetClipboardHttpClient();
        var retryIn = GetStatusBackoff(statusCode, _consecutiveConnectivityFailures) ?? GetPollTimeoutBackoff(_consecutiveConnectivityFailures);
        _clipboardBackoffUntil = ClipboardUtcNow.Add(retryIn);
        LogSyncErrorThrottled(FormatTransientPollStatusLog((int)statusCode, _consecutiveConnectivityFailures, retryIn.TotalSeconds, body));
        // Relay health is marked down and a toast is shown only from the third consecutive
        // failure, so brief outages stay in the log.
        if (_consecutiveConnectivityFailures >= 3)
        {
            _setRelayHealth?.Invoke(false, "Shell_RelayUnhealthy");
            ShowHint($"Clipboard: server temporarily unavailable (HTTP {(int)statusCode}). Syncing will retry automatically.");
        }
    }

    /// <summary>
    /// For example, (503, 2, 10, body) gives the generic "paused" text. (503, 3, 20, body) includes
    /// HTTP 503 and DescribeClipboardResponse's summary of the body with "retry in 20s".
    /// </summary>
    internal static string FormatTransientPollStatusLog(int statusCode, int attempt, double retrySeconds, string? body)
    {
        if (attempt < 3)
        {
            return $"Clipboard poll paused; server temporarily unavailable — " +
                   $"reconnecting automatically (attempt {attempt}, retry in {retrySeconds:0}s).";
        }

        var responseSummary = DescribeClipboardResponse(body);
        return $"Clipboard poll server returned HTTP {statusCode} ({responseSummary}); " +
               $"reconnecting automatically (attempt {attempt}, retry in {retrySeconds:0}s).";
    }

    /// <summary>
    /// Advances the same connectivity backoff as a network failure, but does not reset the HTTP
    /// client, write a log line or show a hint.
    /// </summary>
    private void PauseAfterConnectivityFailure()
    {
        _connectivityRetryScheduled = true;
        _consecutiveConnectivityFailures++;
        _clipboardBackoffUntil = ClipboardUtcNow.Add(GetConnectivityBackoff(_consecutiveConnectivityFailures));
    }

    internal static bool IsMalformedClipboardEvent(ClipboardEventPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // A blank content type is treated as text, so an event without one is judged by its Text
        // field.
        var contentType = string.IsNullOrWhiteSpace(payload.ContentType)
            ? ContentTypeText
            : payload.ContentType;
        // A PNG event is malformed when its base64 payload is blank, and any other type is
        // malformed when its Text is blank. A null payload throws before either test.
        return contentType == ContentTypeImagePng
            ? string.IsNullOrWhiteSpace(payload.PayloadBase64)
            : string.IsNullOrWhiteSpace(payload.Text);
    }

    private async Task QuarantineMalformedClipboardEventAsync(
        HttpClient client,
        string serverUrl,
        ClipboardEventPayload payload,
        string reason,
        long generation)
    {
        // A run whose generation has been superseded, for example by NotifySessionRepaired, does
        // nothing here.
        if (!IsAutomaticRunCurrent(generation)) return;
        // Do not consume the event until the Skipped acknowledgement is
        // written.
        _log("Clipboard: malformed or empty event quarantined; waiting for terminal skip acknowledgement.");
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"clipboard quarantined malformed event {payload.Id}",
            "launcher-clipboard",
            new[] { "clipboard-malformed-event-quarantined" });
        // The event is marked seen only after the skip acknowledgement succeeds. If it fails,
        // _lastClipboardEventId is not advanced and the event stays unconsumed.
        if (await TryNotifySkippedAsync(client, serverUrl, payload.Id, reason, generation))
        {
            await CompleteAutomaticEventAsync(generation, payload.Id);
        }
    }

    private void MarkRelayHealthy()
    {
        _connectivityRetryScheduled = false;
        // The "restored" line is logged only when there was a failure or timeout to recover from,
        // so steady healthy polls stay quiet.
        if (_consecutiveConnectivityFailures > 0 || _consecutivePollTimeouts > 0)
        {
            _log("Clipboard relay connection restored.");
        }

        NoteSyncSuccess();
        _consecutiveConnectivityFailures = 0;
        _consecutivePollTimeouts = 0;
        // Re-enables the one-time 404 telemetry for the next outage.
        _clipboardRouteMissingReported = false;
        _setRelayHealth?.Invoke(true, null);
    }

    /// <summary>
    /// The generation check and MarkClipboardEventSeen run under _automaticConsentGate, the lock
    /// NotifySessionRepaired holds while it bumps the generation. A stale run therefore cannot mark
    /// an event seen after a repair has started.
    /// </summary>
    private async Task CompleteAutomaticEventAsync(
        long generation,
        long eventId,
        string? contentType = null,
        string? contentHash = null,
        string? secondaryContentHash = null)
    {
        await RequireCurrentClipboardOperationAsync();
        string scope;
        lock (_automaticConsentGate)
        {
            if (!IsAutomaticRunCurrent(generation)) return;
            CurrentClipboardOperation.CheckMemory();
            // The apply scope is captured inside the lock, so the proof entries cleared below
            // belong to the same run that passed the generation check.
            scope = ClipboardApplyScope;
            MarkClipboardEventSeen(eventId);
        }
        // Each proof is cleared only when both a content type and its hash were given. The
        // secondary hash is cleared separately, and the clears run outside the lock.
        if (contentType is not null && contentHash is not null)
        {
            await this.ClipboardStorageAsync(() => _applyProofStore.TryClear(scope, eventId, contentType, contentHash));
        }

        if (contentType is not null && secondaryContentHash is not null)
        {
            await this.ClipboardStorageAsync(() => _applyProofStore.TryClear(scope, eventId, contentType, secondaryContentHash));
        }
    }

    private void MarkClipboardEventSeen(long eventId)
    {
        // Keeps a high-water mark, so a lower id arriving out of order, for example 7 after 9,
        // leaves the value at 9.
        _lastClipboardEventId = Math.Max(_lastClipboardEventId, eventId);
    }

    /// <summary>
    /// Clears the dead-end, revocation, rejected-token and sign-in notice flags on every success.
    /// The published device E2E key, its backend generation and the envelope acknowledgement cache
    /// are reset only after a failure streak, matching NotifySessionRepaired's reset values.
    /// </summary>
    private void NoteAuthSuccess()
    {
        _unauthorizedSinceAuthSuccess = 0;
        var wasFailing = _consecutiveAuthFailures > 0;
        if (_consecutiveAuthFailures > 0)
        {
            DiagLog.Ok("CLIPBOARD", $"auth recovered after {_consecutiveAuthFailures} failure(s)");
            _consecutiveAuthFailures = 0;
        }
        _authDeadEndSignaled = false;
        _deviceRevokedSignaled = false;
        _rejectedApiToken = null;
        _signInNoticeLogged = false;
        if (wasFailing)
        {
            _publishedDeviceE2ePublicKey = string.Empty;
            _envelopeAcknowledgementCache.Clear();
            _publishedDeviceE2eBackendGeneration = -1;
        }
    }

    /// <summary>
    /// Counts attempts per event id and resets the count when the id changes. Attempts 1, 30, 60
    /// and so on return true, and a new id returns true on its first attempt.
    /// </summary>
    internal static bool ShouldReportUndecryptableWait(long eventId, ref long trackedEventId, ref int attempts)
    {
        if (eventId != trackedEventId)
        {
            trackedEventId = eventId;
            attempts = 0;
        }

        attempts++;
        return attempts == 1 || attempts % 30 == 0;
    }

    /// <summary>
    /// The callback fires once until the flag is cleared. Its exceptions are logged without payload
    /// and not rethrown, so the status handling that called this continues.
    /// </summary>
    private void SignalAuthDeadEnd()
    {
        if (_authDeadEndSignaled)
        {
            return;
        }

        _authDeadEndSignaled = true;
        try
        {
            _onAuthDeadEnd?.Invoke();
        }
        catch (Exception ex)
        {
            LogClipboardExceptionWithoutPayload("auth-dead-end-callback", ex);
        }
    }

    internal static UndecryptableEventAction DecideUndecryptableEventAction(
        EncryptedOpenResult openResult,
        long eventId,
        DateTime nowUtc,
        ref long trackedEventId,
        ref DateTime firstSeenUtc)
    {
        // A secure-storage outage can resolve later. Never let local keyring
        // failure age the event into a retired state; keep it held.
        if (openResult == EncryptedOpenResult.KeyStoreUnavailable)
        {
            // Resetting the tracking during a keystore outage means outage time is not counted.
            // Once the keystore returns, the wait limit starts from a fresh first sighting.
            trackedEventId = 0;
            firstSeenUtc = default;
            return UndecryptableEventAction.HoldForKeyStore;
        }

        if (!ShouldGiveUpUndecryptableWait(eventId, nowUtc, ref trackedEventId, ref firstSeenUtc))
            return UndecryptableEventAction.HoldForKeyDelivery;

        return UndecryptableEventAction.Retire;
    }

    /// <summary>
    /// A new event id, or a cleared first-seen time, starts the clock and returns false. Otherwise
    /// the result is true once the elapsed time reaches UndecryptableWaitLimit, for example at
    /// first-seen plus the limit or later.
    /// </summary>
    internal static bool ShouldGiveUpUndecryptableWait(
        long eventId,
        DateTime nowUtc,
        ref long trackedEventId,
        ref DateTime firstSeenUtc)
    {
        if (eventId != trackedEventId || firstSeenUtc == default)
        {
            trackedEventId = eventId;
            firstSeenUtc = nowUtc;
            return false;
        }

        return nowUtc - firstSeenUtc >= UndecryptableWaitLimit;
    }

    /// <summary>
    /// Seals this install's legacy account keystore file to <paramref name="ownerUserId"/>.
    /// A failed seal means the file could not be claimed — the caller must not
    /// trust the session as usable.
    /// No keystore reference = no account keys ⇒ nothing to claim ⇒ true.
    /// </summary>
    public bool PinLegacyAccountKeysToOwner(string? ownerUserId)
    {
        // With no keystore or no owner id there is nothing to pin, so the session is not blocked.
        if (_keyStore is null || string.IsNullOrWhiteSpace(ownerUserId))
        {
            return true;
        }

        return _keyStore.PinLegacyAccountKeysTo(ownerUserId);
    }

    /// <summary>
    /// Cancels ready maintenance and bumps the automatic-run generation under
    /// _automaticConsentGate, so in-flight automatic work fails its IsAutomaticRunCurrent checks.
    /// The rest of the method then clears per-session counters, backoff, policy, long-poll and
    /// dedup state.
    /// </summary>
    public void NotifySessionRepaired()
    {
        _unauthorizedSinceAuthSuccess = 0;
        lock (_automaticConsentGate)
        {
            _readyMaintenanceCancellation?.Cancel();
        }
        lock (_automaticConsentGate)
        {
            Interlocked.Increment(ref _automaticRunGeneration);
        }

        Interlocked.Increment(ref _clipboardSessionGeneration);
        _consecutiveAuthFailures = 0;
        _authDeadEndSignaled = false;
        _deviceRevokedSignaled = false;
        _clipboardBackoffUntil = DateTime.MinValue;
        _consecutiveSessionPersistRefusals = 0;
        _sessionPersistRetryUtc = DateTime.MinValue;
        _consecutivePermanentSessionPersistRefusals = 0;
        SetRegistrationStopped(false);
        _consecutiveOwnerStampRefusals = 0;
        _ownerStampReportUtc = DateTime.MinValue;
        _rejectedApiToken = null;
        _signInNoticeLogged = false;
        // The repaired session may name a different user: drop identity-scoped
        // ID/account evidence so the next decision re-proves it.
        _effectiveDeviceId = string.Empty;
        _serverAccountUserId = string.Empty;
        _principalUnresolvedNotice.Reset();
        _policy = null;
        _policyReadinessFailure = null;
        _deviceCustodyUnavailable = false;
        // Moves the paused-logged flag from 1 to 2 only when it is currently 1, and leaves any
        // other value unchanged.
        Interlocked.CompareExchange(ref _clipboardKeyStorePausedLogged, 2, 1);
        _policyFetchedAtUtc = DateTime.MinValue;
        _policyRetryNotBeforeUtc = DateTime.MinValue;
        _consecutivePolicyReadFailures = 0;
        ClearHeldPublish();
        _clipboardPublishEncryptionEpisode.Clear();
        CancelLongPollRequest();
        _longPollObservation = null;
        _longPollRetryAfterUtc = DateTime.MinValue;
        _longPollCapability = null;
        _lastLocalPublication = null;
        // Bumping the receive epoch distinguishes long-poll results received before the repair
        // from those received after it.
        Interlocked.Increment(ref _longPollReceiveEpoch);

        // A new session will enumerate its event feed from zero. A very
        // long-running launcher can carry an id above any fresh replacement
        // server's id, which would otherwise trap post-login auto-apply on
        // "already seen".
        _lastClipboardEventId = 0;
        _undecryptableEventId = 0;
        _undecryptableEventAttempts = 0;
        _undecryptableFirstSeenEventId = 0;
        _undecryptableFirstSeenUtc = default;
        _lastLocalClipboardHash = string.Empty;
        _lastAppliedRemoteHash = string.Empty;
        _pendingLocalPublish = null;
        // Per-sender removal-grace is identity-scoped: a user change must not
        // inherit the prior account's not-ready window.
        _senderNotReadySince = null;
        // While sync is enabled the post-enable baseline is re-armed. Otherwise every baseline
        // field is cleared and the arming epoch bumped, so a capture started earlier no longer
        // matches the current epoch.
        if (IsEnabled)
        {
            ArmPostEnableBaseline();
        }
        else
        {
            _baselineLocalClipboardOnNextRead = false;
            _baselineArmedRevision = null;
            _postEnableBaseline = null;
            Interlocked.Increment(ref _postEnableArmingEpoch);
        }

        _processedLocalRevision = null;
        _tooLargeRevision = null;
        _nextHeldPublishPolicyRefreshUtc = DateTime.MinValue;
        _nextClipboardTickDueUtc = DateTime.MinValue;
        _nextReadyMaintenanceUtc = DateTime.MinValue;
        ClearKeylessRecoveryState();
        ClearAccountKeyConflictState();
        ClearEnableCandidateState();
        _lastRekeyAttemptUtc = DateTime.MinValue;
        _lastEnableAttemptUtc = DateTime.MinValue;
        _publishedDeviceE2ePublicKey = string.Empty;
        _envelopeAcknowledgementCache.Clear();
        _publishedDeviceE2eBackendGeneration = -1;
    }

    private void ShowHint(string message)
    {
        // When the policy says log only, the message goes to the throttled log and the timestamp
        // is left alone, so the toast window is measured from the last toast actually shown.
        var now = DateTime.UtcNow;
        if (ClipboardHintPolicy.Decide(now, _lastClipboardHintAtUtc) == ClipboardHintDelivery.LogOnly)
        {
            LogSyncErrorThrottled(message);
            return;
        }

        _lastClipboardHintAtUtc = now;
        _showToast(ToastTitle, message);
    }

    /// <summary>
    /// Only type names and the socket or timeout reason are included, never exception messages. For
    /// example, an HttpRequestException wrapping a SocketException gives "HttpRequestException |
    /// network=&lt;code&gt; | SocketException".
    /// </summary>
    internal static string FormatExceptionForLog(Exception ex)
    {
        var reason = GetNetworkFailureReason(ex);
        // Both the outer wrapper and its inner (for example an
        // HttpRequestException or socket exception) describe the same
        // underlying failure. Each exception type is logged once, in chain order.
        var parts = new List<string>();
        var seenFrames = new HashSet<string>(StringComparer.Ordinal);
        void AddFrame(Exception frame)
        {
            var typeName = frame.GetType().Name;
            // Deduplication is by type name, so a chain with two nested HttpRequestExceptions
            // lists that type once.
            if (seenFrames.Add(typeName)) parts.Add(typeName);
        }

        AddFrame(ex);
        if (!string.IsNullOrWhiteSpace(reason)) parts.Add($"network={reason}");
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException) AddFrame(inner);
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Reports a clipboard fault without carrying any part of its payload.
    /// Transport failures are recorded as breadcrumbs rather than captured faults.
    /// </summary>
    internal static void LogClipboardExceptionWithoutPayload(string step, Exception ex)
    {
        // Failures that TransientNetworkClassifier counts as transport failures go to the
        // diagnostic log and a telemetry breadcrumb. All other failures go through DiagLog.Fail.
        if (ShouldCaptureClipboardException(ex))
        {
            DiagLog.Fail("CLIPBOARD", step, FormatExceptionForLog(ex));
        }
        else
        {
            var entry = $"[CLIPBOARD] {step} result=FAIL reason={FormatExceptionForLog(ex)}";
            DiagLog.Write(entry);
            VellaTor.Core.Diagnostics.Telemetry.AddBreadcrumb(entry, "diag", Sentry.BreadcrumbLevel.Info);
        }
    }

    internal static bool ShouldCaptureClipboardException(Exception ex)
    {
        return !VellaTor.Core.Diagnostics.TransientNetworkClassifier.IsTransportFailure(ex);
    }

    internal static string FormatPublishExceptionLog(Exception ex)
    {
        // Transient connectivity failures get a short reconnect line instead of the exception
        // chain.
        if (!IsTransientConnectivityException(ex))
        {
            return "Clipboard publish failed: " + FormatExceptionForLog(ex);
        }

        return "Clipboard publish interrupted; reconnecting automatically.";
    }

    /// <summary>
    /// Walks the inner-exception chain and returns the first match: a SocketException's error-code
    /// name, or "timeout" for a TimeoutException. Null means neither type was found.
    /// </summary>
    internal static string? GetNetworkFailureReason(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is System.Net.Sockets.SocketException socket)
            {
                return socket.SocketErrorCode.ToString();
            }

            if (current is TimeoutException)
            {
                return "timeout";
            }
        }

        return null;
    }

    internal static bool IsTransientConnectivityException(Exception ex)
    {
        // A match anywhere in the chain counts, so a generic wrapper around an IOException is
        // still treated as transient.
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException
                or IOException
                or System.Net.Sockets.SocketException
                or TimeoutException
                or TaskCanceledException
                or OperationCanceledException)
            {
                return true;
            }
        }

        return false;
    }

    private bool E2eActive => LauncherRuntimeOptions.ClipboardE2eEnabled && _keyStore is not null;

    /// <summary>
    /// Requires E2E to be active locally and a fetched policy that enables E2E with a key version
    /// above zero. A null policy gives false.
    /// </summary>
    private bool AccountIsE2eMode
        => E2eActive && _policy is { ClipboardE2eEnabled: true, KeyVersion: > 0 };

    /// <summary>
    /// Returns false without reading the keystore when the policy, key version, account id or
    /// keystore is missing. Otherwise the key only counts when the store reports it as Found.
    /// </summary>
    private bool HoldsCurrentAccountKey()
    {
        var policy = _policy;
        if (policy is null || policy.KeyVersion <= 0 || string.IsNullOrWhiteSpace(AccountId) || _keyStore is null)
        {
            return false;
        }

        return _keyStore.ReadAccountKey(AccountId, _policy.KeyVersion).State == SecureStoreState.Found;
    }

    private bool ShouldHoldPublishUntilKeyArrives()
    {
        // HoldsCurrentAccountKey is evaluated only when the account is in E2E mode, so non-E2E
        // accounts skip the keystore read.
        if (ClipboardE2e.DecidePublishMode(AccountIsE2eMode, AccountIsE2eMode && HoldsCurrentAccountKey()) == ClipboardE2e.PublishMode.Encrypt)
        {
            _clipboardPublishEncryptionEpisode.Clear();
            _heldPublishSinceUtc = null;
            return false;
        }

        ReportAutomaticPublishEncryptionHold();
        var now = ClipboardUtcNow;
        // The hold start time is set on the first held publish only, so later calls keep measuring
        // from the original hold.
        _heldPublishSinceUtc ??= now;

        // Inside the fast window, zeroing _policyFetchedAtUtc forces a policy refetch, at most
        // once per HeldPublishPolicyRefreshInterval, so a newly delivered key version can end the
        // hold sooner.
        if (InHeldPublishFastPolicyWindow(now) && now >= _nextHeldPublishPolicyRefreshUtc)
        {
            _nextHeldPublishPolicyRefreshUtc = now.Add(HeldPublishPolicyRefreshInterval);
            _policyFetchedAtUtc = DateTime.MinValue;
        }

        return true;
    }

    /// <summary>
    /// Records the clipboard revision and the time at arming, drops any previous baseline and its
    /// capture-failure state, and bumps the arming epoch so baseline work armed before this call no
    /// longer matches the current epoch.
    /// </summary>
    private void ArmPostEnableBaseline()
    {
        _baselineLocalClipboardOnNextRead = true;
        _baselineArmedRevision = TryReadClipboardRevisionNow();
        _baselineArmedAtUtc = ClipboardUtcNow;
        _postEnableBaseline = null;
        _postEnableCaptureFailures = 0;
        _postEnableCaptureRetryNotBeforeUtc = DateTime.MinValue;
        Interlocked.Increment(ref _postEnableArmingEpoch);
    }
}
