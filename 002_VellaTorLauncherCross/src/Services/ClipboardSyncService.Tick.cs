using System.Net;
using System.Net.Http.Json;
using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync.Clipboard;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The automatic pass the timer drives: publish a new local copy, then take the newest event from
/// another device (from the long-poll wake or a poll) and apply it. The closures AutomaticRunClosure..ImageApplyClosure carry one run.
/// </summary>
public sealed partial class ClipboardSyncService
{
    private static readonly TimeSpan AutomaticPassInterval = TimeSpan.FromSeconds(1);

    private sealed record PublishedEventDto(long Id);

    /// <summary>One pass at a time, at most once per interval and never inside a backoff; nothing escapes.</summary>
    private async Task TickAsync()
    {
        if (!IsEnabled || Volatile.Read(ref _custodyPaused) || IsPausedForZeroPeerDevices)
            return;
        var now = ClipboardUtcNow;
        if (now < _nextClipboardTickDueUtc || now < _clipboardBackoffUntil)
            return;
        if (Interlocked.CompareExchange(ref _syncInProgress, 1, 0) != 0)
            return;
        _nextClipboardTickDueUtc = now + AutomaticPassInterval;
        var run = new AutomaticRunClosure { syncService = this, generation = Volatile.Read(ref _automaticRunGeneration) };
        try
        {
            await CapturePostEnableBaselineAsync();
            using (BeginClipboardOperation(requireEnabled: true))
            {
                await CurrentClipboardOperation.AdmitAsync();
                await RunAutomaticPassAsync(run);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (IsAutomaticRunCurrent(run.generation))
            {
                LogSyncErrorThrottled("Clipboard sync error: " + FormatExceptionForLog(ex));
                NotifyExceptionHint(ex, OperationPollLatestClipboard);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _syncInProgress, 0);
        }
    }

    private async Task RunAutomaticPassAsync(AutomaticRunClosure run)
    {
        var serverUrl = ServerUrl;
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            return;
        var session = await ResolveClipboardAccountSessionAsync(serverUrl);
        if (string.IsNullOrWhiteSpace(session?.AccessToken))
        {
            if (!await GuardClipboardOperationAsync(() => RegisterClipboardSessionAsync(serverUrl)))
                return;
            session = await ResolveClipboardAccountSessionAsync(serverUrl);
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
                return;
        }
        _effectiveDeviceId = await ClipboardStorageAsync(() => ResolveEffectiveDeviceId(session));
        var client = _httpClient;
        ApplyClipboardHeaders(client, session.AccessToken);
        await EnsureAccountUserIdAsync(client, serverUrl);
        // Nothing moves under an account identity that does not match the session's.
        if (ClipboardAccountPrincipalPolicy.Decide(_serverAccountUserId, session.OwnerUserId, ConfiguredUserId)
            != ClipboardAccountPrincipalDecision.Allow)
            return;
        _accountBindingEstablished = true;
        // Until the key is ready the pass drives E2E itself (policy, device key, envelopes, enable
        // or rekey); once ready, upkeep runs detached on its own clock.
        if (E2eActive && !HasReadyClipboardKey())
            await MaintainClipboardE2eAsync(client, serverUrl);
        else if (E2eActive)
            QueueReadyMaintenance(serverUrl, session.AccessToken);
        var clipboard = _clipboardResolver();
        if (clipboard is null)
            return;
        if (!await PublishLocalChangeAsync(run, clipboard, client, serverUrl, session.AccessToken))
            return;
        await ReceiveLatestAsync(run, clipboard, client, serverUrl, session.AccessToken);
    }

    /// <summary>
    /// Publishes a local copy made here since the last pass. The content present when sync was
    /// enabled, content this app wrote, and content already published are not copies. False ends the pass.
    /// </summary>
    private async Task<bool> PublishLocalChangeAsync(AutomaticRunClosure run, IClipboard clipboard, HttpClient client, string serverUrl, string accessToken)
    {
        var (local, _) = await ReadChangedLocalClipboardAsync(clipboard);
        if (local is null)
            return true;
        _longPollObservation = ClipboardObservation.From(local);
        if (_baselineLocalClipboardOnNextRead)
        {
            // Until the baseline is taken nothing is published; the baseline itself never is.
            if (_postEnableBaseline is not { } baseline || string.Equals(baseline.Hash, local.Hash, StringComparison.Ordinal))
            {
                MarkLocalProcessed(local);
                return true;
            }
            _baselineLocalClipboardOnNextRead = false;
            _postEnableBaseline = null;
        }
        // The capture labels the user's own copy Unmarked (no app or remote marker on it).
        if (local.Origin is not (ClipboardOrigin.Unmarked or ClipboardOrigin.Local)
            || string.Equals(local.Hash, _lastLocalClipboardHash, StringComparison.Ordinal)
            || string.Equals(local.Hash, _lastAppliedRemoteHash, StringComparison.Ordinal))
        {
            MarkLocalProcessed(local);
            return true;
        }
        var snapshotKey = GetLocalPublishSnapshotKey(local);
        if (ShouldHoldPublishUntilKeyArrives())
        {
            NoteHeldPublishCandidate(snapshotKey);
            return true;
        }

        var publishing = new AutomaticEventClosure { automaticRun = run, clipboard = clipboard, client = client, serverUrl = serverUrl, local = local };
        var attempt = new PublishAttemptClosure
        {
            existingPublish = _pendingLocalPublish!,
            publishOuter = new LocalPublishOuterClosure { publishWrapper = new LocalPublishWrapperClosure { localPublish = new LocalPublishClosure { localPublishKey = snapshotKey, publishEvent = publishing } } },
        };
        attempt.pendingPublish = attempt.ResolvePendingPublish();
        lock (_automaticConsentGate)
        {
            if (!IsAutomaticRunCurrent(run.generation))
                return false;
            _pendingLocalPublish = attempt.pendingPublish;
        }
        using var response = await PostAutomaticClipboardWithPlainFallbackAsync(
            attempt.pendingPublish.Body,
            body => client.PostAsJsonAsync(serverUrl + "/clipboard", body),
            attempt.RememberPlainOnly);
        await RequireCurrentClipboardOperationAsync();
        if (!IsAutomaticRunCurrent(run.generation))
            return false;
        var text = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode)
        {
            var published = System.Text.Json.JsonSerializer.Deserialize<PublishedEventDto>(
                text, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
            lock (_automaticConsentGate)
            {
                _pendingLocalPublish = null;
                _senderNotReadySince = null;
                _lastLocalClipboardHash = local.Hash;
                if (published is { Id: > 0 })
                    _lastLocalPublication = new LocalPublication(published.Id, run.generation, Interlocked.Read(ref _clipboardSessionGeneration));
            }
            ClearHeldPublish();
            MarkLocalProcessed(local);
            MarkRelayHealthy();
            NoteAuthSuccess();
            return true;
        }
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            await RecoverFromUnauthorizedAsync(serverUrl, accessToken);
            await NotifyStatusHintAsync(response.StatusCode);
            return false;
        }
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var resolution = ResolveClipboardPublishConflict(text);
            if (resolution == ClipboardPublishConflictResolution.RetryWhenSenderReady)
                resolution = TrackSenderNotReady(snapshotKey, out _);
            if (resolution == ClipboardPublishConflictResolution.RetryWithFreshBody)
            {
                // The policy moved (encryption on or a new key): the next pass seals afresh.
                _pendingLocalPublish = null;
                _policyFetchedAtUtc = DateTime.MinValue;
            }
            else if (resolution == ClipboardPublishConflictResolution.SuppressUntilClipboardChanges)
            {
                _pendingLocalPublish = null;
                _lastLocalClipboardHash = local.Hash;
                MarkLocalProcessed(local);
            }
            return true;
        }
        if (IsTerminalPublishRefusal(response.StatusCode))
        {
            var image = local.ContentType == ContentTypeImagePng;
            var refusal = ClassifyPublishRefusal(response.StatusCode, text, image);
            ReportPublishRefusal(image ? "image" : "text", (int)response.StatusCode, refusal.Reason);
            _log(refusal.Message);
            (image ? _showImageRefusalToast : _showToast)(ToastTitle, refusal.Message);
            _pendingLocalPublish = null;
            _lastLocalClipboardHash = local.Hash;
            MarkLocalProcessed(local);
            return true;
        }
        await NotifyStatusHintAsync(response.StatusCode);
        return false;
    }

    private void MarkLocalProcessed(LocalClipboardSnapshot local)
    {
        if (local.Witness is not { } witness)
            return;
        _processedLocalRevision = witness.Revision;
        _processedOwnRevision = witness.OwnRevision;
    }

    /// <summary>Takes the long-poll wake's result, if any; a result of an earlier context is dropped.</summary>
    private ReceivedPoll? TakePendingLongPoll()
    {
        var pending = _pendingLongPoll;
        _pendingLongPoll = null;
        Volatile.Write(ref _longPollWoke, 0);
        if (pending is not null && !IsLongPollContextCurrent(pending.Context))
        {
            pending.Response?.Dispose();
            return null;
        }
        return pending;
    }

    /// <summary>
    /// Reads the newest event after the cursor: the wake's refusal or failure is handled as a
    /// poll's; a wake or a due poll asks the relay, then the long-poll wake is armed again.
    /// </summary>
    private async Task ReceiveLatestAsync(AutomaticRunClosure run, IClipboard clipboard, HttpClient client, string serverUrl, string accessToken)
    {
        var pending = TakePendingLongPoll();
        if (pending?.Failure is { } failure)
        {
            HandleTransientPollHttpFailure(failure, failureAlreadyReported: true);
            return;
        }
        var response = pending?.Response;
        if (response is null)
        {
            if (pending is null && ShouldLeaveLatestPollToLongPoll(serverUrl))
                return;
            _lastLatestPollUtc = ClipboardUtcNow;
            try
            {
                response = await SendIdProbeBoundedAsync(client, $"{serverUrl}/clipboard/latest?afterId={_lastClipboardEventId}");
            }
            catch (Exception ex) when (IsTransientPollTimeout(ex, OperationPollLatestClipboard))
            {
                HandleTransientPollTimeout();
                return;
            }
            catch (Exception ex) when (IsTransientPollHttpFailure(ex, OperationPollLatestClipboard))
            {
                HandleTransientPollHttpFailure(ex);
                return;
            }
            if (response is null)
                return;
        }
        using (response)
        {
            await RequireCurrentClipboardOperationAsync();
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (!await RecoverFromUnauthorizedAsync(serverUrl, accessToken))
                    await NotifyStatusHintAsync(response.StatusCode);
                return;
            }
            if (response.StatusCode != HttpStatusCode.NoContent && !response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                if (IsTransientPollStatusFailure(response.StatusCode, OperationPollLatestClipboard))
                    HandleTransientPollStatusFailure(response.StatusCode, body);
                else
                    await NotifyStatusHintAsync(response.StatusCode);
                return;
            }
            var receiving = new AutomaticEventClosure { automaticRun = run, clipboard = clipboard, client = client, serverUrl = serverUrl, applyObservation = _longPollObservation };
            var payload = response.StatusCode == HttpStatusCode.NoContent
                ? null
                : await new LatestPayloadClosure { idResp = response, receiveEvent = receiving }.ReadLatestPayload();
            MarkRelayHealthy();
            NoteAuthSuccess();
            if (payload is not null && payload.Id > _lastClipboardEventId)
            {
                receiving.payload = payload;
                await ApplyAutomaticEventAsync(receiving);
            }
        }
        if (IsAutomaticRunCurrent(run.generation))
            ArmLongPollWake(serverUrl, accessToken, _lastClipboardEventId, run.generation);
    }

    /// <summary>
    /// Opens, checks and applies one remote event, then acknowledges it (applied or skipped) and
    /// moves the cursor past it. An event held for its key or the policy keeps the cursor.
    /// </summary>
    private async Task ApplyAutomaticEventAsync(AutomaticEventClosure e)
    {
        var generation = e.automaticRun.generation;
        var payload = e.payload;
        if (string.Equals(payload.OriginDeviceId, DeviceId, StringComparison.Ordinal))
        {
            await CompleteAutomaticEventAsync(generation, payload.Id);
            return;
        }
        if (IsMalformedClipboardEvent(payload))
        {
            await QuarantineMalformedClipboardEventAsync(e.client, e.serverUrl, payload, "malformed_event", generation);
            return;
        }
        if (payload.Encrypted)
        {
            var sealedPayload = payload;
            var (result, opened) = await ClipboardStorageAsync(() => (TryOpenEncryptedEvent(sealedPayload, out var o), o));
            if (result != EncryptedOpenResult.Opened)
            {
                var action = result == EncryptedOpenResult.Invalid
                    ? UndecryptableEventAction.Retire
                    : DecideUndecryptableEventAction(result, payload.Id, ClipboardUtcNow, ref _undecryptableFirstSeenEventId, ref _undecryptableFirstSeenUtc);
                if (action == UndecryptableEventAction.HoldForKeyStore)
                    ReportClipboardKeyStoreUnavailable("open");
                if (action == UndecryptableEventAction.Retire
                    && await TryNotifySkippedAsync(e.client, e.serverUrl, payload.Id, "undecryptable", generation))
                    await CompleteAutomaticEventAsync(generation, payload.Id);
                return;
            }
            e.payload = payload = opened;
        }
        else
        {
            var decision = DecidePlaintextEventDecision(E2eActive, _policy is not null, _policy?.ClipboardE2eEnabled == true);
            if (decision == PlaintextClipboardEventDecision.HoldUntilPolicyConfirmed)
                return;
            if (decision == PlaintextClipboardEventDecision.RejectE2ePlaintext)
            {
                if (await TryNotifySkippedAsync(e.client, e.serverUrl, payload.Id, "plaintext_rejected", generation))
                    await CompleteAutomaticEventAsync(generation, payload.Id);
                return;
            }
        }
        lock (_automaticConsentGate)
            e.hasNewerLocalPublication = _lastLocalPublication is { } publication
                                         && publication.SessionGeneration == Interlocked.Read(ref _clipboardSessionGeneration)
                                         && publication.EventId > payload.Id;

        if (payload.ContentType == ContentTypeImagePng)
        {
            if (!TryDecodeImagePayload(payload.PayloadBase64, out var bitmap, out var bytes))
            {
                await QuarantineMalformedClipboardEventAsync(e.client, e.serverUrl, payload, "image_undecodable", generation);
                return;
            }
            e.remoteContentType = ContentTypeImagePng;
            e.remoteHash = LauncherHelpers.ComputeHash(payload.PayloadBase64);
            var imageApply = new ImageApplyClosure { imageEvent = e, imageBytes = bytes };
            using (imageApply.image = new ClipboardImagePublication(bitmap, bytes, null, 536870912))
            {
                imageApply.imageApply = await imageApply.ApplyImage();
                await SettleAutomaticApplyAsync(e, imageApply.imageApply, ContentTypeImagePng, e.remoteHash, null, imageApply.NotifyImageSkipped);
            }
            return;
        }

        var text = payload.Text;
        if (!string.IsNullOrWhiteSpace(payload.DecryptedRichBundleBase64)
            && TryDecodeMatchingRichExtension(payload.DecryptedRichBundleBase64, text, out var bundle) && bundle is not null)
        {
            using (bundle)
            {
                e.richBundle = bundle;
                var apply = new RichApplyClosure
                {
                    richEvent = e, plainText = text, plainHash = LauncherHelpers.ComputeHash(text), richHash = bundle.BundleSha256,
                    plainScope = ClipboardApplyScope,
                };
                // A plain proof means an earlier run already fell back to plain text for this event.
                if (!apply.TryLoadPlainProof().Recorded)
                {
                    apply.richApply = await apply.ApplyRich();
                    if (apply.richApply.Kind != ClipboardAutomaticApplyOutcomeKind.Skipped)
                    {
                        await SettleAutomaticApplyAsync(e, apply.richApply, ContentTypeText, apply.richHash, "rich", apply.NotifyRichSkipped);
                        return;
                    }
                }
                apply.plainApply = await apply.ApplyPlain();
                await SettleAutomaticApplyAsync(e, apply.plainApply, ContentTypeText, apply.plainHash, "plain", apply.NotifyPlainSkipped);
            }
            return;
        }

        var hash = LauncherHelpers.ComputeHash(text);
        var textApply = new TextApplyClosure { textEvent = e };
        textApply.textApply = await ApplyRemoteClipboardWithProofAsync(
            e.clipboard, payload.Id, ContentTypeText, hash, e.applyObservation?.Hash,
            current => e.hasNewerLocalPublication || IsNewerLocalForApply(current, e.applyObservation?.Hash, hash, text),
            () => SetClipboardTextAsync(e.clipboard, text, CancellationToken.None),
            async () => string.Equals(await ReadAppliedTextAsync(e.clipboard), text, StringComparison.Ordinal),
            async () => string.Equals(await ReadAppliedTextAsync(e.clipboard), text, StringComparison.Ordinal),
            generation);
        await SettleAutomaticApplyAsync(e, textApply.textApply, ContentTypeText, hash, payload.RichFormatExpected ? "plain" : null, textApply.NotifyTextSkipped);
    }

    /// <summary>
    /// Applied (or already there): the applied receipt, then the cursor moves and the content is
    /// known as this device's. Skipped: the skipped receipt, then the cursor. Waiting: nothing yet.
    /// </summary>
    private async Task SettleAutomaticApplyAsync(
        AutomaticEventClosure e, ClipboardAutomaticApplyOutcome outcome, string contentType, string hash, string? appliedFormat, Func<Task<bool>> notifySkipped)
    {
        var generation = e.automaticRun.generation;
        switch (outcome.Kind)
        {
            case ClipboardAutomaticApplyOutcomeKind.Applied:
            case ClipboardAutomaticApplyOutcomeKind.AcknowledgementOnly:
                lock (_automaticConsentGate)
                {
                    if (!IsAutomaticRunCurrent(generation)) return;
                    _lastAppliedRemoteHash = hash;
                    _lastLocalClipboardHash = hash;
                }
                if (await TryNotifyAppliedAsync(e.client, e.serverUrl, e.payload.Id, contentType, generation, appliedFormat))
                {
                    // A fresh arrival from another device raises its card; an acknowledgement of an earlier apply does not.
                    if (outcome.Kind == ClipboardAutomaticApplyOutcomeKind.Applied)
                    {
                        var origin = OriginDeviceName(e.payload.OriginDeviceId);
                        _showArrivalToast(ToastTitle, Loc.TF("Clipboard_ReceivedFrom",
                            string.IsNullOrWhiteSpace(origin) ? DevicePlatform.DisplayName(e.payload.OriginPlatform) : origin));
                    }
                    await CompleteAutomaticEventAsync(generation, e.payload.Id, contentType, hash);
                }
                break;
            case ClipboardAutomaticApplyOutcomeKind.Skipped:
                if (await notifySkipped())
                    await CompleteAutomaticEventAsync(generation, e.payload.Id, contentType, hash);
                break;
        }
    }
}
