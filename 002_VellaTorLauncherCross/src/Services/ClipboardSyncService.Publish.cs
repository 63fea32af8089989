/*
 * Manages the publish and receive side of account clipboard sync: a one-time baseline read after
 * sync is enabled, bookkeeping for held publishes, sealing local clips into encrypted publish
 * bodies, and opening encrypted clips that arrive. The publish path runs from a snapshot key to
 * ResolvePendingLocalPublish, which reuses or builds a body through BuildClipboardPublishBody and
 * CreateLocalPublishBody, then to PostAutomaticClipboardWithPlainFallbackAsync. Relay answers are
 * mapped by ClassifyPublishRefusal, ResolveClipboardPublishConflict and TrackSenderNotReady. A
 * publish never falls back to plaintext when no account key is ready; it throws
 * ClipboardEncryptionUnavailableException instead. Key readiness is derived from the policy, the
 * resolved account id and the protected key store, and QueueReadyMaintenance keeps it current on a
 * clock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Input.Platform;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;
using VellaTor.Core;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Reads the local clipboard once after sync is armed and records it as the post-enable
    /// baseline under the tag "tick_start". It returns early when the baseline is not armed, is
    /// already recorded, is inside its retry backoff, or another capture is in flight.
    /// </summary>
    private async Task CapturePostEnableBaselineAsync()
    {
        if (!_baselineLocalClipboardOnNextRead || _postEnableBaseline is not null)
        {
            return;
        }
        if (ClipboardUtcNow < _postEnableCaptureRetryNotBeforeUtc)
        {
            return;
        }
        // Acts as a single-flight flag. Only the caller that flips it from 0 to 1 proceeds, and
        // the finally block puts it back to 0 on every exit path, including early returns.
        if (Interlocked.CompareExchange(ref _postEnableCaptureInFlight, 1, 0) != 0)
        {
            return;
        }

        // Taken before any await so that a re-arm during the read can be detected afterwards and
        // its result dropped.
        var armingEpoch = Interlocked.Read(ref _postEnableArmingEpoch);
        try
        {
            var generation = Volatile.Read(ref _automaticRunGeneration);
            using var scope = BeginClipboardOperation();
            await CurrentClipboardOperation.AdmitAsync();
            // Checked again after admission because admission can wait, and the automatic run may
            // have been replaced in the meantime.
            if (!IsAutomaticRunCurrent(generation))
            {
                return;
            }
            await RequireCurrentClipboardOperationAsync();
            var local = await GuardClipboardOperationAsync(() =>
            {
                // The resolver can return null when no clipboard is available; that case is
                // treated like a failed read.
                var clipboardNow = _clipboardResolver();
                return clipboardNow is null
                    ? Task.FromResult<LocalClipboardSnapshot?>(null)
                    : TryReadLocalClipboardAsync(clipboardNow);
            });
            if (local is null)
            {
                // An empty read starts the backoff. DeferPostEnableCapture ignores the call if the
                // arming epoch has already moved on.
                DeferPostEnableCapture(armingEpoch);
            }

            // Every precondition is checked again after the awaits: the run, the epoch or the
            // baseline may have changed while the clipboard was being read.
            if (local is null
                || !IsAutomaticRunCurrent(generation)
                || armingEpoch != Interlocked.Read(ref _postEnableArmingEpoch)
                || !_baselineLocalClipboardOnNextRead
                || _postEnableBaseline is not null)
            {
                return;
            }

            RecordPostEnableBaseline(local, "tick_start");
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DeferPostEnableCapture(armingEpoch);
            DiagLog.Warn("CLIPBOARD", "post-enable baseline read deferred: " + ex.GetType().Name);
            // The failure counter is incremented by DeferPostEnableCapture, so the notice goes out
            // only for the first counted failure. Later failures in the same arming only log a
            // warning.
            if (_postEnableCaptureFailures == 1)
            {
                Telemetry.CaptureNotice(
                    "post-enable clipboard baseline read failed (" + ex.GetType().Name + "); retrying with backoff",
                    "launcher-clipboard",
                    "post-enable-baseline-read-failed",
                    ex.GetType().Name);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _postEnableCaptureInFlight, 0);
        }
    }

    /// <summary>
    /// Counts a failed capture and sets the earliest next attempt, but only for the current arming
    /// epoch. The first failure waits 1 s and each later one waits 5 s. For example, failures at t
    /// and t+1 s give retry times of t+1 s and t+6 s.
    /// </summary>
    private void DeferPostEnableCapture(long epoch)
    {
        if (epoch != Interlocked.Read(ref _postEnableArmingEpoch))
        {
            return;
        }

        _postEnableCaptureFailures++;
        _postEnableCaptureRetryNotBeforeUtc = ClipboardUtcNow.Add(
            _postEnableCaptureFailures == 1
                ? TimeSpan.FromSeconds(1)
                : TimeSpan.FromSeconds(5));
    }

    private long PostEnableArmAgeMs() => (long)(ClipboardUtcNow - _baselineArmedAtUtc).TotalMilliseconds;

    /// <summary>
    /// Produces a log-friendly "true" or "false" depending on whether the revision changed, or
    /// "unknown" when either revision is missing.
    /// </summary>
    private static string RevisionMoved(ClipboardRevision? before, ClipboardRevision? after)
        => before is { } left && after is { } right ? (left != right ? "true" : "false") : "unknown";

    /// <summary>
    /// Builds a fingerprint from the witness revision, the snapshot hash, the SHA-256 of the plain
    /// text and the image hash. PlainText is preferred over Text. Convert.ToHexString yields 64
    /// uppercase hex digits. Empty text or image hash becomes null, so a missing value and an empty
    /// value compare the same.
    /// </summary>
    private static ClipboardSharingPolicy.PostEnableFingerprint PostEnableFingerprintOf(LocalClipboardSnapshot local)
    {
        var plain = local.PlainText ?? local.Text;
        return new ClipboardSharingPolicy.PostEnableFingerprint(
            local.Witness?.Revision,
            local.Hash,
            string.IsNullOrEmpty(plain) ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plain))),
            string.IsNullOrEmpty(local.ImageHash) ? null : local.ImageHash);
    }

    /// <summary>
    /// Repeating the same snapshot key keeps the running hold and its start time. A different key
    /// clears everything first, so the hold timing starts over for the new content.
    /// </summary>
    private void NoteHeldPublishCandidate(string snapshotKey)
    {
        if (string.Equals(_heldPublishSnapshotKey, snapshotKey, StringComparison.Ordinal))
        {
            return;
        }
        ClearHeldPublish();
        _heldPublishSnapshotKey = snapshotKey;
    }

    /// <summary>
    /// Forgets the held candidate and its start time together.
    /// </summary>
    private void ClearHeldPublish()
    {
        _heldPublishSinceUtc = null;
        _heldPublishSnapshotKey = null;
        // Force a policy refresh on the next poll so the readiness edge does
        // not wait out the rate limit.
        _nextHeldPublishPolicyRefreshUtc = DateTime.MinValue;
    }

    /// <summary>
    /// True only while a hold has started and less than HeldPublishFastPolicyWindow has passed
    /// since it began.
    /// </summary>
    private bool InHeldPublishFastPolicyWindow(DateTime now)
        => _heldPublishSinceUtc is { } heldSince
           && now - heldSince < HeldPublishFastPolicyWindow;

    /// <summary>
    /// A non-blocking peek. It returns the revision only if the read task has already completed
    /// successfully; a pending, faulted or throwing read yields null without waiting.
    /// </summary>
    private ClipboardRevision? TryReadClipboardRevisionNow()
    {
        try
        {
            var task = ReadClipboardRevisionAsync();
            return task.IsCompletedSuccessfully ? task.Result : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs at most once per episode, as decided by ShouldReport. One localized message goes to
    /// telemetry, the log and a toast.
    /// </summary>
    private void ReportAutomaticPublishEncryptionHold()
    {
        if (!_clipboardPublishEncryptionEpisode.ShouldReport("clipboard-automatic-publish-encryption-not-ready"))
        {
            return;
        }

        Telemetry.CaptureNotice(
            "Automatic clipboard publish held because encryption is not ready; no plaintext fallback.",
            "launcher-clipboard",
            "clipboard-automatic-publish-encryption-not-ready");
        var message = Loc.T("ClipboardSync_EncryptionPausedMessage");
        _log(message);
        _showToast(
            Loc.T("ClipboardSync_EncryptionPausedTitle"),
            message);
    }

    private string AccountId
    {
        get
        {
            return ResolveEffectiveAccountId(_serverAccountUserId, ConfiguredUserId);
        }
    }

    /// <summary>
    /// Returns the server-reported account id, trimmed, with null turned into an empty string. An
    /// empty id makes the key lookups below report that no key is ready.
    /// </summary>
    internal static string ResolveEffectiveAccountId(string serverAccountUserId, string configuredUserId)
    {
        return (serverAccountUserId ?? string.Empty).Trim();
    }

    /// <summary>
    /// Keeps publish retries idempotent. A pending attempt for the same snapshot key is returned
    /// unchanged, so its client event id and sealed body are reused. Any other key gets a new id
    /// from the factory (a 32-hex-digit Guid by default) and a newly built body.
    /// </summary>
    internal static ClipboardPublishAttempt ResolvePendingLocalPublish(
        ClipboardPublishAttempt? pending,
        string snapshotKey,
        Func<string, ClipboardPublishBody> bodyFactory,
        Func<string>? clientEventIdFactory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshotKey);
        ArgumentNullException.ThrowIfNull(bodyFactory);
        clientEventIdFactory ??= static () => Guid.NewGuid().ToString("N");

        if (pending is not null && string.Equals(pending.SnapshotKey, snapshotKey, StringComparison.Ordinal))
        {
            return pending;
        }

        var clientEventId = clientEventIdFactory();
        // A blank idempotency key would let retries look like distinct events, so it is rejected
        // before the body is built.
        if (string.IsNullOrWhiteSpace(clientEventId))
        {
            throw new InvalidOperationException("Clipboard publish idempotency key factory returned an empty value.");
        }

        return new ClipboardPublishAttempt(snapshotKey, bodyFactory(clientEventId));
    }

    /// <summary>
    /// Joins device, account, content type and content hash with the U+001F unit separator. A
    /// change in any part, such as an account switch with the same text copied, yields a new key
    /// and therefore a new publish attempt.
    /// </summary>
    private string GetLocalPublishSnapshotKey(LocalClipboardSnapshot local)
        => string.Join(
            "\u001f",
            DeviceId,
            _serverAccountUserId,
            local.ContentType,
            local.Hash);

    /// <summary>
    /// Only 400 and 413 count as terminal refusals here.
    /// </summary>
    internal static bool IsTerminalPublishRefusal(HttpStatusCode status)
        => status is HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge;

    /// <summary>
    /// Maps a relay rejection to a localized toast and a short kind code. The checks run in a fixed
    /// order and the first match wins.
    /// </summary>
    internal static PublishRefusal ClassifyPublishRefusal(HttpStatusCode status, string body, bool image)
    {
        body = body.Trim();
        // The relay's rejections may arrive as a JSON string literal; unwrap
        // it. An unparseable body degrades to an empty one and lands in the
        // generic class with the original status preserved.
        if (body.StartsWith('"'))
        {
            try
            {
                body = JsonSerializer.Deserialize<string>(body) ?? string.Empty;
            }
            catch (JsonException)
            {
                body = string.Empty;
            }
        }

        // Checked before the generic "too_large": the relay reports the exact
        // effective image cap, which maps to the localized item-specific notice.
        if (image
            && body.Length > RelayImageTooLargePrefix.Length + RelayImageTooLargeSuffix.Length
            && body.StartsWith(RelayImageTooLargePrefix, StringComparison.OrdinalIgnoreCase)
            && body.EndsWith(RelayImageTooLargeSuffix, StringComparison.Ordinal)
            && int.TryParse(
                body.AsSpan(
                    RelayImageTooLargePrefix.Length,
                    body.Length - RelayImageTooLargePrefix.Length - RelayImageTooLargeSuffix.Length),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var limitBytes)
            && limitBytes > 0)
        {
            return new PublishRefusal(
                BuildClipboardTooLargeToast(limitBytes),
                "too_large");
        }

        if (body.Contains("Rich clipboard extension", StringComparison.OrdinalIgnoreCase))
        {
            return new PublishRefusal(
                Loc.T("Clipboard_RelayRefusedItem"),
                "rich_extension");
        }

        if (status == HttpStatusCode.RequestEntityTooLarge
            || body.Contains("too large", StringComparison.OrdinalIgnoreCase))
        {
            return new PublishRefusal(
                Loc.T("Send_ClipboardSendRefused"),
                "too_large");
        }

        // Keyword fallbacks are tested in order, so a body mentioning both "empty" and "base64" is
        // classified "empty".
        var kind = body.Contains("empty", StringComparison.OrdinalIgnoreCase) ? "empty"
            : body.Contains("base64", StringComparison.OrdinalIgnoreCase) ? "bad_base64"
            : body.Contains("envelope", StringComparison.OrdinalIgnoreCase) ? "bad_envelope"
            : "other";
        return new PublishRefusal(Loc.T("Clipboard_RelayRefusedItem"), kind);
    }
    /// <summary>
    /// The fingerprint embeds kind, status and reason, so each distinct combination is reported as
    /// its own notice. The QA hook, if set, receives the same fingerprint first.
    /// </summary>
    private static void ReportPublishRefusal(string kind, int status, string reason)
    {
        var fingerprint = $"clipboard-{kind}-publish-refused:{status}:{reason}";
        PublishRefusalReportedForQa?.Invoke(fingerprint, reason);
        Telemetry.CaptureNotice(
            $"clipboard {kind} publish refused by relay (HTTP {status}, {reason})",
            "launcher-clipboard",
            fingerprint);
    }

    private static string BuildClipboardTooLargeToast(long limitBytes)
        => Loc.TF(
            "Clipboard_TooLargeNotSynced",
            RelayTransferLimits.Describe(limitBytes));

    /// <summary>
    /// A toast is shown only for a success status. A null response or a failing status returns
    /// false and shows nothing.
    /// </summary>
    internal static bool TryShowLocalPublishToast(
        HttpResponseMessage? publish,
        LocalClipboardDeliveryState deliveryState,
        string contentLabel,
        string platformName,
        Action<string, string> showToast)
    {
        if (publish?.IsSuccessStatusCode != true)
        {
            return false;
        }

        showToast(ToastTitle, BuildLocalPublishToast(contentLabel, platformName, deliveryState));
        return true;
    }

    /// <summary>
    /// Derives delivery status from recent history. The result is Unknown when the event id is
    /// missing or not positive, the history fails validation, or the device id is blank. It is
    /// Waiting when this device's event is listed but has no apply record, and Applied once any
    /// apply references it.
    /// </summary>
    internal static LocalClipboardDeliveryState ResolveLocalPublishDeliveryState(
        long? publishedEventId,
        ClipboardRecentResponse? recent,
        string? currentDeviceId)
    {
        if (publishedEventId is not > 0
            || !TransferSourcePayloadValidator.IsValidClipboardHistory(recent)
            || string.IsNullOrWhiteSpace(currentDeviceId))
        {
            return LocalClipboardDeliveryState.Unknown;
        }

        // For example, with published id 42, an event 42 whose origin is this device, and an apply
        // row with EventId 42, the result is Applied. Without that apply row it is Waiting.
        var evt = recent!.Events.FirstOrDefault(item => item.Id == publishedEventId.Value);
        if (evt is null || !string.Equals(evt.OriginDeviceId, currentDeviceId, StringComparison.Ordinal))
        {
            // A stale stream/current-device pair must not turn an unrelated or
            // replayed row into this copy's delivery status.
            return LocalClipboardDeliveryState.Unknown;
        }

        if (!recent.Applies.Any(item => item.EventId == publishedEventId.Value))
        {
            return LocalClipboardDeliveryState.Waiting;
        }

        return LocalClipboardDeliveryState.Applied;
    }

    internal static string BuildLocalPublishToast(
        string contentLabel,
        string platformName,
        LocalClipboardDeliveryState deliveryState)
    {
        // Unknown and any other unlisted state read as "delivery unconfirmed".
        var state = deliveryState switch
        {
            LocalClipboardDeliveryState.Waiting => Loc.T("Transfers_Status_WaitingForDevice"),
            LocalClipboardDeliveryState.Applied => Loc.T("Transfers_Status_AppliedAutomatically"),
            _ => Loc.T("Transfers_Status_DeliveryUnconfirmed"),
        };
        // The copy confirmation, followed by the delivery state.
        return $"Copied {contentLabel} on {platformName}. {state}.";
    }

    /// <summary>
    /// Always produces a sealed body or throws. When TryGetActiveAccountKey fails, a null key is
    /// passed on, which makes CreateLocalPublishBody throw ClipboardEncryptionUnavailableException.
    /// That exception triggers the encryption-hold report and is rethrown, so no body is returned.
    /// </summary>
    private ClipboardPublishBody BuildClipboardPublishBody(LocalClipboardSnapshot local, string clientEventId)
    {
        try
        {
            var encrypt = TryGetActiveAccountKey(out var key, out var keyVersion, out var accountId);
            // Seal with the resolved canonical account id.
            return CreateLocalPublishBody(
                local,
                clientEventId,
                _platformToken,
                DeviceId,
                encrypt ? key : null,
                keyVersion,
                accountId,
                AccountIsE2eMode);
        }
        catch (ClipboardEncryptionUnavailableException)
        {
            ReportAutomaticPublishEncryptionHold();
            throw;
        }
        catch (Exception ex)
        {
            LogSyncErrorThrottled(
                "Clipboard: failed to seal payload for E2E publish: " + FormatExceptionForLog(ex));
            throw;
        }
    }

    /// <summary>
    /// Retries a text publish once without its rich payload. This happens only when the body has a
    /// non-blank PayloadBase64 and the relay answers 400, 413, 415 or 422. The first response is
    /// disposed, the plain-only body is handed to rememberPlainOnly so later retries can reuse it,
    /// and the second response is returned whatever its status.
    /// </summary>
    internal static async Task<HttpResponseMessage> PostAutomaticClipboardWithPlainFallbackAsync(
        ClipboardPublishBody body,
        Func<ClipboardPublishBody, Task<HttpResponseMessage>> publishAsync,
        Action<ClipboardPublishBody> rememberPlainOnly)
    {
        var response = await publishAsync(body);
        if (body.ContentType != ContentTypeText
            || string.IsNullOrWhiteSpace(body.PayloadBase64)
            || response.StatusCode is not (HttpStatusCode.BadRequest
                or HttpStatusCode.RequestEntityTooLarge
                or HttpStatusCode.UnsupportedMediaType
                or HttpStatusCode.UnprocessableEntity))
        {
            return response;
        }

        response.Dispose();
        var plainOnly = body with { PayloadBase64 = null };
        rememberPlainOnly(plainOnly);
        return await publishAsync(plainOnly);
    }

    /// <summary>
    /// Seals a snapshot with the account key, refusing with ClipboardEncryptionUnavailableException
    /// if the key, a positive key version or the account id is missing. Rich text is sealed twice
    /// under distinct contexts, "account-clipboard-sync-v1" for the plain value and
    /// "account-clipboard-rich-v1" for the rich value, both with the same event id.
    /// </summary>
    internal static ClipboardPublishBody CreateLocalPublishBody(
        LocalClipboardSnapshot local,
        string clientEventId,
        string platform,
        string deviceId,
        AccountKey? key,
        int keyVersion,
        string accountId,
        bool accountIsE2eMode)
    {
        if (key is null || keyVersion <= 0 || string.IsNullOrWhiteSpace(accountId))
        {
            throw new ClipboardEncryptionUnavailableException();
        }

        // A rich copy seals its plain flavor as the main value and marks the
        // rich intent on the client event id.
        var richActualText = local.IsRich;
        // The rich marker is applied to the event id before sealing, so the marker becomes part of
        // what is sealed and is also sent as the client event id.
        var sealEventId = richActualText
            ? TargetedClipboardSendService.MarkRichIntent(clientEventId)
            : clientEventId;
        // A rich snapshot is expected to carry PlainText; the plain flavor becomes the main sealed
        // value.
        var sealedText = richActualText ? local.PlainText! : local.Text;
        var sealedImage = local.ContentType == ContentTypeImagePng ? local.ImageBase64 : null;
        var sealed_ = ClipboardE2e.Seal(
            local.ContentType, sealedText, sealedImage, key, keyVersion, accountId,
            sealEventId, platform, deviceId, "account-clipboard-sync-v1");

        // For a non-rich clip, this slot carries the sealed payload from the main seal, such as
        // the image data for PNG. For a rich clip, it is replaced by the sealed rich text.
        var richBundlePayload = sealed_.PayloadBase64;
        if (richActualText)
        {
            // The rich flavor is sealed separately under its own context
            // "account-clipboard-rich-v1" on the same clip channel.
            var rich = ClipboardE2e.Seal(
                ContentTypeText, local.Text, null, key, keyVersion, accountId,
                sealEventId, platform, deviceId, "account-clipboard-rich-v1");
            richBundlePayload = rich.Text;
        }

        return new ClipboardPublishBody(
            sealed_.Text,
            sealed_.ContentType,
            richBundlePayload,
            platform,
            deviceId,
            true,
            sealed_.ClientEventId,
            sealed_.KeyVersion,
            false);
    }

    /// <summary>
    /// Resets all out values first, so a false return never exposes a partial key. It succeeds only
    /// when E2E is active, the policy enables clipboard E2E with a positive key version, the
    /// account id is non-blank, and the store reports Found.
    /// </summary>
    private bool TryGetActiveAccountKey(out AccountKey? key, out int keyVersion, out string accountId)
    {
        key = null;
        keyVersion = 0;
        accountId = string.Empty;
        if (!E2eActive || _policy is null || !_policy.ClipboardE2eEnabled || _policy.KeyVersion <= 0)
        {
            return false;
        }

        var resolvedAccountId = AccountId;
        if (string.IsNullOrWhiteSpace(resolvedAccountId))
        {
            return false;
        }

        var read = _keyStore.ReadAccountKey(resolvedAccountId, _policy.KeyVersion);
        // A protected-store failure is not an absent key; anything but Found
        // holds the publish.
        if (read.State != SecureStoreState.Found)
        {
            return false;
        }

        key = read.Value;
        keyVersion = _policy.KeyVersion;
        accountId = resolvedAccountId;
        return true;
    }

    /// <summary>
    /// Returns the first applicable reason code, checked in this order: no store, unavailable
    /// custody or store, no policy, then key-specific states. When the key reads as Found, or E2E
    /// is disabled in the policy, the generic "account_e2e_unavailable" is returned.
    /// </summary>
    private string ResolveTargetedAccountE2eFailure()
    {
        if (_keyStore is null)
        {
            return "account_e2e_unavailable";
        }
        if (_deviceCustodyUnavailable || !_keyStore.IsSecureStoreAvailable)
        {
            return "sender_key_store_unavailable";
        }
        if (_policy is null)
        {
            return _policyReadinessFailure ?? "account_e2e_policy_unavailable";
        }
        if (_policy.ClipboardE2eEnabled
            && _policy.KeyVersion > 0
            && !string.IsNullOrWhiteSpace(AccountId))
        {
            var keyRead = _keyStore.ReadAccountKey(AccountId, _policy.KeyVersion);
            // A pending recipient envelope means this device is the
            // account-key recipient but the key has not been derived yet.
            if (keyRead.IsFailure
                && _keyStore.IsAccountRecipientPending(AccountId, ServerUrl, DeviceId, _policy.KeyVersion))
            {
                return "account_key_envelope_pending";
            }
            if (keyRead.IsFailure) return "sender_key_store_unavailable";
            if (keyRead.State == SecureStoreState.NotFound)
                return "account_key_envelope_pending";
        }
        return "account_e2e_unavailable";
    }

    /// <summary>
    /// Returns null when the item has no note or E2E is off. The opener is created on first use and
    /// then reused, reading keys straight from the key store.
    /// </summary>
    internal string? TryOpenHistoryNote(ClipboardRecentEventDto item)
    {
        if (item.Note is null || !E2eActive)
        {
            return null;
        }

        _historyNoteOpener ??= new ClipboardHistoryNoteOpener(
            _keyStore.ReadAccountKey,
            static (reason, fingerprint) => DiagLog.Notice("CLIPBOARD", reason, fingerprint));

        return _historyNoteOpener.TryOpen(item, AccountId);
    }

    /// <summary>
    /// Tries to decrypt an incoming clip. On any result other than Opened, opened stays the
    /// original payload. KeyNotHeld and KeyStoreUnavailable mean the clip is held for later, while
    /// Invalid means it is skipped.
    /// </summary>
    private EncryptedOpenResult TryOpenEncryptedEvent(ClipboardEventPayload payload, out ClipboardEventPayload opened)
    {
        opened = payload;
        if (!E2eActive)
        {
            LogSyncErrorThrottled(
                "Clipboard: received an encrypted clip but clipboard E2E is not active on this device — skipping it.");
            return EncryptedOpenResult.Invalid;
        }

        var accountId = AccountId;
        if (string.IsNullOrWhiteSpace(accountId))
        {
            LogSyncErrorThrottled(
                $"Clipboard: encrypted clip (key v{payload.KeyVersion}) received before the canonical account id was resolved — holding it until the account id is in place.");
            return EncryptedOpenResult.KeyNotHeld;
        }

        var stored = _keyStore.ReadAccountKey(accountId, payload.KeyVersion);
        if (stored.State != SecureStoreState.Found)
        {
            // A store failure may hide a key that is already present, so the
            // clip is held rather than skipped.
            if (stored.IsFailure)
            {
                LogSyncErrorThrottled(
                    $"Clipboard: encrypted clip (key v{payload.KeyVersion}) is on hold because " +
                    $"this device's protected key store is {stored.State}; the key may " +
                    "already be here. Nothing is skipped or acknowledged until the " +
                    "store answers again.");
                return EncryptedOpenResult.KeyStoreUnavailable;
            }

            LogSyncErrorThrottled(
                $"Clipboard: encrypted clip (key v{payload.KeyVersion}) received but the account key has not reached this device yet; waiting for key delivery.");
            return EncryptedOpenResult.KeyNotHeld;
        }

        var key = stored.Value;
        try
        {
            var (text, imageBase64) = ClipboardE2e.Open(payload, key, accountId);
            string? decryptedRichBundle = null;
            // Set for text clips that either carry a rich payload or have the rich intent marker
            // in their event id. It stays true even if opening the rich extension fails below, so
            // receivers can tell that a rich flavor was expected but missing.
            var richFormatExpected = string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal)
                && (!string.IsNullOrWhiteSpace(payload.PayloadBase64)
                    || TargetedClipboardSendService.HasRichIntent(payload.ClientEventId));
            if (!string.IsNullOrWhiteSpace(payload.PayloadBase64)
                && string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal))
            {
                // The rich flavor is optional; if it cannot be opened the plain
                // text is used.
                try
                {
                    decryptedRichBundle = ClipboardE2e.OpenRichTextExtension(payload, key, accountId);
                }
                catch (Exception richFailure) when (
                    richFailure is CryptographicException or FormatException or DecoderFallbackException)
                {
                    _log("Clipboard: optional Rich extension for event " + payload.Id
                         + " could not be opened; continuing with plain text. " + FormatExceptionForLog(richFailure));
                }
            }

            // The opened copy is marked unencrypted and carries the plaintext, the image base64 in
            // PayloadBase64, and any decrypted rich bundle.
            opened = payload with
            {
                Text = text,
                PayloadBase64 = imageBase64,
                Encrypted = false,
                DecryptedRichBundleBase64 = decryptedRichBundle,
                RichFormatExpected = richFormatExpected,
            };
            return EncryptedOpenResult.Opened;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or DecoderFallbackException)
        {
            LogSyncErrorThrottled(
                $"Clipboard: discarding an un-openable encrypted clip (key v{payload.KeyVersion}) — we hold a v{payload.KeyVersion} key and the account id is resolved, so the sender used a different v{payload.KeyVersion} key (split-brain) or the clip was tampered with: {FormatExceptionForLog(ex)}");
            return EncryptedOpenResult.Invalid;
        }
    }

    /// <summary>
    /// Accepts a rich bundle only when it decodes and its own plain part matches the authenticated
    /// plain text exactly, using ordinal comparison. On success the caller owns the bundle and must
    /// dispose it. A mismatched bundle is disposed here.
    /// </summary>
    internal static bool TryDecodeMatchingRichExtension(
        string? richExtension,
        string? authenticatedPlainText,
        out ClipboardBundle? bundle)
    {
        bundle = null;
        // A flavor without its accompanying plain copy is malformed: there is
        // no authenticated pair to roll back to.
        if (authenticatedPlainText is null
            || !TryDecodeRichClipboardValue(richExtension, out var decoded)
            || decoded is null)
        {
            return false;
        }

        // The flavor's own plain part must be the same authenticated value the
        // envelope carried; any mismatch stays fail-closed.
        if (!string.Equals(decoded.PlainText, authenticatedPlainText, StringComparison.Ordinal))
        {
            decoded.Dispose();
            return false;
        }

        bundle = decoded;
        return true;
    }

    /// <summary>
    /// Decision table: with E2E off, plaintext is accepted as legacy. With E2E on, plaintext is
    /// held while the policy is unconfirmed, accepted as legacy when the confirmed policy disables
    /// clipboard E2E, and rejected when it enables it.
    /// </summary>
    internal static PlaintextClipboardEventDecision DecidePlaintextEventDecision(
        bool e2eActive,
        bool policyConfirmed,
        bool policyEnabled)
    {
        if (!e2eActive)
        {
            return PlaintextClipboardEventDecision.AcceptLegacy;
        }
        // Plaintext is never adopted while the policy is still unconfirmed.
        if (!policyConfirmed)
        {
            return PlaintextClipboardEventDecision.HoldUntilPolicyConfirmed;
        }
        if (!policyEnabled)
        {
            return PlaintextClipboardEventDecision.AcceptLegacy;
        }
        return PlaintextClipboardEventDecision.RejectE2ePlaintext;
    }

    /// <summary>
    /// Turns a relay error body into a short log phrase. Substrings are tested in order and the
    /// first match wins; blank bodies and unmatched bodies get generic phrases.
    /// </summary>
    internal static string DescribeClipboardResponse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return "no server detail";
        }
        if (body.Contains("device_revoked", StringComparison.OrdinalIgnoreCase))
        {
            return "device revoked";
        }
        if (body.Contains("device_session_mismatch", StringComparison.OrdinalIgnoreCase))
        {
            return "device/session mismatch";
        }
        if (body.Contains("clipboard_e2e_required", StringComparison.OrdinalIgnoreCase))
        {
            return "encryption required";
        }
        if (body.Contains("clipboard_recipient_unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return "recipient unavailable";
        }
        return "server rejected request";
    }

    /// <summary>
    /// "clipboard_e2e_required" leads to a retry with a freshly built body, and
    /// "clipboard_sender_not_ready" to a retry once the sender is ready. Anything else, including a
    /// null body, suppresses publishing until the clipboard changes.
    /// </summary>
    internal static ClipboardPublishConflictResolution ResolveClipboardPublishConflict(string? body)
        => body?.Contains("clipboard_e2e_required", StringComparison.OrdinalIgnoreCase) == true
            ? ClipboardPublishConflictResolution.RetryWithFreshBody
            : body?.Contains("clipboard_sender_not_ready", StringComparison.OrdinalIgnoreCase) == true
                ? ClipboardPublishConflictResolution.RetryWhenSenderReady
                : ClipboardPublishConflictResolution.SuppressUntilClipboardChanges;

    /// <summary>
    /// Expiry is inclusive: elapsed time exactly equal to SenderNotReadyRetryWindow counts as
    /// expired.
    /// </summary>
    internal static bool SenderNotReadyRetryExpired(DateTime sinceUtc, DateTime nowUtc)
        => nowUtc - sinceUtc >= SenderNotReadyRetryWindow;

    /// <summary>
    /// True only for an encrypted attempt sealed under a key version other than the current one. A
    /// null attempt or an unencrypted body gives false.
    /// </summary>
    internal static bool SealedWithStaleKey(ClipboardPublishAttempt? attempt, int currentKeyVersion)
        => attempt?.Body is { Encrypted: true } body && attempt.Body.KeyVersion != currentKeyVersion;

    /// <summary>
    /// Tracks one sender-not-ready episode per snapshot key. A new key, or no running episode,
    /// starts the clock and sets episodeStarted. Retries continue until the window elapses, then
    /// the episode is cleared and publishing is suppressed. For example, a call at t0 returns a
    /// retry with episodeStarted true, and a call at t0 + window suppresses.
    /// </summary>
    private ClipboardPublishConflictResolution TrackSenderNotReady(
        string? snapshotKey,
        out bool episodeStarted)
    {
        var now = ClipboardUtcNow;
        episodeStarted = false;
        // Without a key there is nothing to tie an episode to, so the publish is suppressed
        // immediately.
        if (snapshotKey is null)
        {
            return ClipboardPublishConflictResolution.SuppressUntilClipboardChanges;
        }

        if (_senderNotReadySince is not var (startedFor, since)
            || !string.Equals(startedFor, snapshotKey, StringComparison.Ordinal))
        {
            since = now;
            _senderNotReadySince = (snapshotKey, since);
            episodeStarted = true;
        }

        if (!SenderNotReadyRetryExpired(since, now))
        {
            return ClipboardPublishConflictResolution.RetryWhenSenderReady;
        }

        // Clearing the episode means a later conflict for the same key starts a fresh window.
        _senderNotReadySince = null;
        Telemetry.CaptureNotice(
            "clipboard publish: sender still not ready after the retry window",
            "launcher",
            "clipboard-sender-not-ready-expired");
        return ClipboardPublishConflictResolution.SuppressUntilClipboardChanges;
    }

    /// <summary>
    /// A bundle format error becomes a false result with a null bundle. Exceptions of other types
    /// are not caught here.
    /// </summary>
    internal static bool TryDecodeRichClipboardValue(string? decryptedText, out ClipboardBundle? bundle)
    {
        try
        {
            return TargetedClipboardSendService.TryDecodeBundle(decryptedText, out bundle);
        }
        catch (ClipboardBundleFormatException)
        {
            bundle = null;
            return false;
        }
    }

    /// <summary>
    /// Requires, besides an enabled policy and a Found key, that the current key version is not the
    /// one flagged as conflicting. It also requires that this device's E2E public key has been
    /// published from the key store's current backend generation, so a backend change counts as not
    /// ready. The store is read on every call.
    /// </summary>
    private bool HasReadyClipboardKey() =>
        E2eActive
        && _policy is { ClipboardE2eEnabled: true, KeyVersion: > 0 } policy
        && !_deviceCustodyUnavailable
        && _accountKeyConflictVersion != policy.KeyVersion
        && !string.IsNullOrWhiteSpace(_publishedDeviceE2ePublicKey)
        && _publishedDeviceE2eBackendGeneration == _keyStore.SecureStoreBackendGeneration
        && _keyStore.ReadAccountKey(AccountId, policy.KeyVersion).State == SecureStoreState.Found;

    /// <summary>
    /// Starts background key upkeep when no upkeep task is running and the interval has passed. The
    /// next due time is set before the task launches, so a failing run waits a full interval
    /// instead of retrying at once.
    /// </summary>
    private void QueueReadyMaintenance(string serverUrl, string accessToken)
    {
        if (!_readyMaintenanceTask.IsCompleted || ClipboardUtcNow < _nextReadyMaintenanceUtc)
        {
            return;
        }
        _nextReadyMaintenanceUtc = ClipboardUtcNow.Add(ReadyMaintenanceInterval);
        // The operation current at queue time is captured here. The task ends early if that
        // operation is no longer current when it starts, and it logs failures only while that
        // operation is still current.
        var parentBeforeLock = _clipboardOperation.Value;
        CancellationTokenSource cancellation;
        lock (_automaticConsentGate)
        {
            parentBeforeLock.CheckMemory();
            cancellation = new CancellationTokenSource();
            // The cancellation source is published under the gate so that other code holding the
            // same gate can cancel this run.
            _readyMaintenanceCancellation = cancellation;
        }
        _readyMaintenanceTask = Task.Run(async () =>
        {
            try
            {
                if (!IsReenteredOperationCurrent(parentBeforeLock))
                {
                    return;
                }
                _maintenanceCancellation.Value = cancellation.Token;
                // Deliberately detached from the automatic run: routine upkeep
                // is clock scheduled and keeps running while idle.
                using var scope = BeginClipboardOperation();
                await CurrentClipboardOperation.AdmitAsync();
                ApplyClipboardHeaders(_maintenanceHttpClient, accessToken);
                // Upkeep uses its own HTTP client and headers. It may fulfil pending grants but is
                // not allowed to mutate the account.
                await MaintainClipboardE2eCoreAsync(
                    _maintenanceHttpClient,
                    serverUrl,
                    allowAccountMutation: false,
                    fulfillPendingGrants: true);
                parentBeforeLock.Check();
            }
            catch (OperationCanceledException)
            {
                // Shutdown — quiet by design.
            }
            catch (Exception ex)
            {
                if (IsReenteredOperationCurrent(parentBeforeLock))
                {
                    DiagLog.Warn("CLIPBOARD", "ready upkeep deferred: " + ex.GetType().Name);
                }
            }
            finally
            {
                lock (_automaticConsentGate)
                {
                    // The shared field is cleared only if it still refers to this run's source, so
                    // a newer run's source is left in place. This run's own source is always
                    // disposed.
                    if (ReferenceEquals(_readyMaintenanceCancellation, cancellation))
                    {
                        _readyMaintenanceCancellation = null;
                    }
                    cancellation.Dispose();
                }
            }
        });
    }
}
