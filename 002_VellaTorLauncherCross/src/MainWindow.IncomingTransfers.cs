/*
 * Turns relay inbox polls, delivery-receipt replays and upload refusals into the rows, toasts and
 * telemetry that the receive side of the window shows. A poll runs behind a gate so only one lists
 * the inbox at a time. It replays owed delivery receipts first, then fetches the inbox and binds
 * already-saved files to the relay's metadata. Last, it rebuilds the incoming list on the UI
 * thread and starts auto-receive for each unseen id. Failures pass through fingerprint-keyed dedup
 * that is shared state under one lock, and an observed success clears it by prefix. Each step
 * rechecks the captured transfer context so work started for a previous account or relay is
 * dropped.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// Refresh the relay Transfers page after a receiver reports a terminal outcome; a failed
    /// refresh is logged and reported because the row may still offer a stale action.
    private void RefreshTransfersAfterTerminalOutcome(string transferId)
    {
        // The refresh task is not awaited. The continuation runs only when it faults, so a
        // successful or cancelled refresh reports nothing, and it runs on the default scheduler
        // rather than the UI thread.
        RefreshTransfersAsync().ContinueWith(task =>
        {
            // The base exception's type name also becomes part of the telemetry fingerprint, so
            // every failure of the same exception type groups together. A faulted task with no
            // exception object yields "unknown".
            var cause = task.Exception?.GetBaseException().GetType().Name ?? "unknown";
            DiagLog.Warn("TRANSFERS", $"post-terminal refresh failed transfer={transferId} cause={cause}");
            Telemetry.CaptureNotice(
                "The Transfers list could not be refreshed after a transfer reached a terminal "
                    + "state, so its row may keep offering an action the transfer can no longer take.",
                TransfersRoute, "post-terminal-refresh-failed-" + cause);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// Continuous failure of delivery-receipt polling must not look like a file that is simply
    /// waiting for the recipient. After three consecutive failures that are not a known outage,
    /// the stall is reported once until the streak is cleared.
    void NoteDeliveryReceiptPollFailed(string transferId, string cause)
    {
        DiagLog.Warn("SEND", $"delivery receipt poll failed transfer={transferId}: {cause}");

        // The streak counts consecutive failures and keeps climbing past three. The reported flag
        // is what stops a repeat notice: the first, second and third failures give streaks 1, 2
        // and 3, and only the third can report.
        var streak = ++_deliveryReceiptFailureStreak;
        if (streak < 3 || _deliveryReceiptStallReported)
            return;
        // This check comes after the threshold and does not set the flag. A known outage at streak
        // 3 stays silent, but a later non-outage failure in the same streak can still report.
        if (DeliveryReceiptPollCause.IsKnownOutage(cause))
            return;

        _deliveryReceiptStallReported = true;
        Telemetry.CaptureNotice(
            "Delivery-receipt polling keeps failing, so a sent file is stuck on \"waiting for the recipient\": "
                + "neither a completed delivery nor an expired-unfetched transfer can be reported to the sender.",
            TransfersRoute, "delivery-receipt-poll-stalled-" + cause);
    }

    /// <summary>
    /// Resetting both fields means a new streak must again reach three failures before a single
    /// stall notice can be sent.
    /// </summary>
    private void ClearDeliveryReceiptPollFailure()
    {
        _deliveryReceiptFailureStreak = 0;
        _deliveryReceiptStallReported = false;
    }

    /// Map a manual-transfer upload refusal to actionable copy. An envelope that is too large for
    /// the relay and an unambiguous over-limit body with the requested size get a specific message;
    /// every other refusal returns null so the caller keeps its generic copy.

    internal static string? DescribeUploadLimitRefusal(string body, string fileName)
    {
        // An empty or blank body carries no reason, so the caller's generic copy is kept.
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            // A body that is not JSON throws JsonException, which the catch below turns into null.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return null;
            if (!root.TryGetProperty("reason", out var reason)
                || reason.ValueKind != JsonValueKind.String)
                return null;

            var r = reason.GetString();

            // The envelope refusal is worded without sizes, so no numeric fields are read for it.
            if (r == "multipart_envelope_too_large")
                return Loc.TF("Send_Reject_RelayLimitTooSmall", fileName);

            if (r != "max_upload_size_exceeded")
                return null;

            // requestedBytes must be present and fit in a 64-bit integer. Without it, even a
            // max_upload_size_exceeded refusal falls back to the generic copy.
            if (!root.TryGetProperty("requestedBytes", out var reqEl)
                || !reqEl.TryGetInt64(out var requestedBytes))
                return null;

            // When the relay reported no usable limit, the locally computed effective limit is
            // shown instead. For example, requestedBytes 5000 with maxBytes 4000 describes 5000
            // against 4000.
            var reported = ReportedLimit(root);

            return Loc.TF("Send_Reject_TooLarge",
                fileName,
                RelayTransferLimits.Describe(requestedBytes),
                RelayTransferLimits.Describe(reported ?? RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer()));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Effective per-transfer limit the relay reported.
    /// Prefers maxUploadBytes, falls back to maxBytes

    private static long? ReportedLimit(JsonElement root)
    {
        // Order matters. maxUploadBytes is tried first, and a zero, negative or non-integer value
        // there falls through to maxBytes, so {"maxUploadBytes":0,"maxBytes":4000} yields 4000.
        foreach (var property in new[] { "maxUploadBytes", "maxBytes" })
        {
            if (root.TryGetProperty(property, out var element)
                && element.TryGetInt64(out var value)
                && value > 0)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Picks user-facing copy for a failed relay request in this order: blank body gives the status
    /// message; a plain-text policy code gives its localized text; a JSON reasonCode or code gives
    /// its localized text; anything else gives the status message.
    /// </summary>
    private static string ExtractFriendlyErrorMessage(string body, HttpStatusCode statusCode)
    {
        if (string.IsNullOrWhiteSpace(body))
            return HttpFailurePresentation.Message(statusCode);

        var trimmedBody = body.Trim();
        // A body that is exactly a policy code, such as contact_blocked, is matched before any
        // JSON parsing.
        var policyResource = PolicyRefusalResource(trimmedBody);
        if (policyResource is not null)
            return Loc.T(policyResource);

        try
        {
            // Start by trying to parse JSON error response
            using var jsonDoc = JsonDocument.Parse(body);
            if (jsonDoc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // reasonCode wins whenever it is a string. If it holds an unrecognized value, code
                // is not consulted and the status message is used.
                var code = jsonDoc.RootElement.TryGetProperty("reasonCode", out var reasonEl)
                    && reasonEl.ValueKind == JsonValueKind.String
                    ? reasonEl.GetString()
                    : jsonDoc.RootElement.TryGetProperty("code", out var codeEl)
                        && codeEl.ValueKind == JsonValueKind.String
                    ? codeEl.GetString()
                    : null;
                if (PolicyRefusalResource(code) is { } resource)
                    return Loc.T(resource);
            }
        }
        catch (JsonException)
        {
            // Not JSON; fall back to the status-code message.
        }

        return HttpFailurePresentation.Message(statusCode);
    }

    /// <summary>
    /// Only these three refusal codes have dedicated copy. A null or any other code yields null.
    /// </summary>
    private static string? PolicyRefusalResource(string? code) => code switch
    {
        "contact_not_authorized" => "Main_SendContactNotAuthorized",
        "contact_blocked" => "Main_SendContactBlocked",
        "offer_limit_reached" => "Main_SendOfferLimitReached",
        _ => null,
    };

    /// Custom receive folders win. Otherwise the legacy Received folder is kept while a recorded
    /// download still lives there; the default received folder is used in all other cases.
    private string ResolveReceivedFolder(string? configuredOverride = null)
    {
        // An explicit override, such as a value about to be saved, takes precedence over the
        // stored setting.
        var configured = configuredOverride ?? _settingsService.Raw?.ReceivedFolder;
        var defaultReceived = LauncherHelpers.GetDefaultReceivedFolder();

        // Custom receive folders are authoritative.
        if (!string.IsNullOrWhiteSpace(configured)
            && !string.Equals(configured.Trim(), defaultReceived, StringComparison.Ordinal))
        {
            return configured.Trim();
        }

        // The trailing separator makes the prefix test match only paths inside the folder, so a
        // sibling such as ReceivedOld/file.txt is not mistaken for Received/file.txt.
        var legacyReceived = Path.Combine(LauncherHelpers.GetDefaultFolder(), "Received");
        var legacyRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(legacyReceived))
            + Path.DirectorySeparatorChar;

        // A single recorded download whose file still exists under the legacy folder is enough to
        // keep using it for all new downloads.
        var recordedInLegacy = _receivedStore.All().Any(record =>
        {
            try
            {
                // A record whose path cannot be made absolute throws ArgumentException, and that
                // record is treated as not in the legacy folder.
                var full = Path.GetFullPath(record.LocalPath);
                return full.StartsWith(legacyRoot, StringComparison.OrdinalIgnoreCase)
                       && File.Exists(full);
            }
            catch (ArgumentException)
            {
                return false;
            }
        });

        return recordedInLegacy ? legacyReceived : defaultReceived;
    }

    /// Resolve the received folder, falling back to the default one when the configured folder
    /// is unavailable. Each unavailable folder is reported to the user once.

    private string ResolveWritableReceivedFolder()
    {
        // Directory.Exists is passed as the availability probe and the isolated-QA flag is passed
        // along. Whether the configured path is replaced is decided there, and this method only
        // handles reporting.
        var choice = ReceivedFolderFallback.Resolve(
            ResolveReceivedFolder(),
            LauncherHelpers.GetDefaultReceivedFolder(),
            Directory.Exists,
            LauncherRuntimeOptions.HasIsolatedQaStorage);
        if (!choice.FellBack) return choice.Path;

        var unavailable = choice.UnavailableConfigured!;
        // The set remembers each unavailable path for the window's lifetime. Every poll still
        // falls back, but the toast, log line and notice appear only the first time for a given
        // path.
        if (_receivedFolderFallbackReported.Add(unavailable))
        {
            ShowToast(Loc.T("Main_ToastTitle_Send"),
                Loc.TF("Main_ReceivedFolderUnavailableFmt", choice.Path, unavailable));
            DiagLog.Warn("RECV",
                "configured received folder is missing or temporary: " + unavailable
                + " — using " + choice.Path);
            Telemetry.CaptureNotice(
                "The configured Received-files folder is unavailable or temporary; incoming "
                    + "files are being saved to the default folder instead.",
                TransfersRoute, "received-folder-unavailable");
        }

        return choice.Path;
    }

    /// Trim a received folder for saving. A blank value or one that equals the default received
    /// folder is stored as no override.

    internal static string? NormalizeReceivedFolderForSave(string? value)
    {
        // Trimming here keeps the stored value comparable with the trimmed check in
        // ResolveReceivedFolder.
        var trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return null;

        // The default received folder must not be stored as an explicit custom folder.
        if (string.Equals(trimmed, LauncherHelpers.GetDefaultReceivedFolder(), StringComparison.Ordinal))
            return null;

        // Any other non-blank path is kept as an explicit override, even if it does not exist yet.
        return trimmed;
    }

    private void NoteRelayForTransferLimits()
    {
        // The relay address comes from the settings text box rather than saved settings, so limits
        // follow what is typed now. A trailing slash is trimmed before the API base is resolved.
        var baseUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(baseUrl);
        RelayTransferLimits.NoteRelay(apiBase);
    }

    /// Effective per-transfer upload cap for the relay currently entered in the settings.

    private long GetManualPickedFileMaxUploadBytes()
    {
        // The relay must be noted before the limit is read, or the cap of a previously noted relay
        // would be returned.
        NoteRelayForTransferLimits();
        return RelayTransferLimits.EffectiveMaxUploadBytesForUserTransfer();
    }

    /// <summary>
    /// The short form skips instead of waiting when another poll holds the gate, and it binds to
    /// the context current at call time.
    /// </summary>
    private async Task<bool> PollIncomingTransfersAsync()
        => await PollIncomingTransfersAsync(false, CaptureTransferContext());

    /// Poll the relay inbox for this device, list the new transfers and start auto-receive for them.
    /// Returns true when the poll completed for the still-current transfer context.

    private async Task<bool> PollIncomingTransfersAsync(
        bool waitForActivePoll,
        TransferOperationContext pollContext)
    {
        // These early exits happen before the gate is touched, so they need no release.
        if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(pollContext))
            return false;
        var serverUrl = pollContext.RelayBaseUrl;
        if (string.IsNullOrEmpty(pollContext.DeviceId))
            return false;
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            return false;
        // The lifecycle token cancels the gate wait, the receipt replay, the fetch and the file
        // matching together.
        var pollLifecycleToken = CaptureFolderE2eLifecycleToken();

        var pollEntered = false;
        var incomingReadInFlight = false;
        try
        {
            // With waitForActivePoll set, the call queues behind a running poll. Otherwise a zero
            // timeout returns false at once when the gate is held.
            if (waitForActivePoll)
                await _incomingPollGate.WaitAsync(pollLifecycleToken);
            else if (!await _incomingPollGate.WaitAsync(0, pollLifecycleToken))
                return false;

            // pollEntered makes the finally block release the gate only when this call actually
            // acquired it.
            pollEntered = true;
            // The context is checked again because the account, device or relay may have changed
            // while waiting for the gate.
            if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(pollContext))
                return false;
            // Owed receipts are replayed before listing. Its cancellation rethrows into this
            // method's catch, and every other error is reported there without stopping the poll.
            await ReplayOwedDeliveryReceiptsAsync(serverUrl, pollContext, pollLifecycleToken);

            var bearers = CreateManualTransferBearerProviders(
                serverUrl,
                pollLifecycleToken,
                warmFreshKeychainBearer: true,
                transferRoot: CancellationToken.None);
            // This flag limits which exceptions are attached to the failure report. Only ones
            // thrown while the inbox fetch is in flight are attached; others are reported as a
            // plain notice.
            incomingReadInFlight = true;
            var fetch = await ManualTransferReceiver.FetchIncomingAsync(
                serverUrl,
                pollContext.DeviceId,
                async () =>
                {
                    // The bearer callback checks cancellation and the context both before and
                    // after awaiting the token. A switch in the meantime returns null rather than
                    // a bearer belonging to another session.
                    pollLifecycleToken.ThrowIfCancellationRequested();
                    if (!IsCurrentTransferContext(pollContext))
                        return null;
                    var vendorBearer = await bearers.BearerProvider();
                    pollLifecycleToken.ThrowIfCancellationRequested();
                    return IsCurrentTransferContext(pollContext) ? vendorBearer : null;
                },
                // The encrypted manual-transfer client lists the inbox with each item's logical facts opened.
                token => CreateManualTransferClientForApi(token, RelayRequestTimeout),
                pollLifecycleToken,
                retry: null,
                bearers.RefreshBearerProvider);
            incomingReadInFlight = false;

            if (!fetch.Ok)
            {
                // Describe and fingerprint the failure by its cause: no session, a transport
                // failure, or an HTTP refusal from the relay.
                var detail = !fetch.NoSession
                    ? (!fetch.TransportFailure
                        ? $"Incoming-transfer poll failed: HTTP {(int)fetch.Status} " +
                          $"code={ManualTransferE2eRefusal.LogCode(ManualTransferE2eRefusal.TryExtractCode(fetch.ErrorBody))}. " +
                          "Files sent to this device are not being listed or downloaded."
                        : "Incoming-transfer poll could not reach the relay (" +
                          (fetch.TransportErrorType ?? "transport error") +
                          "). Files sent to this device will be retried on the next poll.")
                    : "Incoming-transfer poll has no usable session; nothing sent to this device " +
                      "will ever arrive until sign-in is restored.";

                // The fingerprint contains only the status, the refusal code and the error type,
                // never transfer ids. For example, a 403 with a refusal code gives
                // incoming-poll-http-403- followed by that code's fingerprint form.
                var fingerprint = !fetch.NoSession
                    ? (!fetch.TransportFailure
                        ? ManualTransferE2eRefusal.TryExtractCode(fetch.ErrorBody) is { } refusal
                            ? $"incoming-poll-http-{(int)fetch.Status}-{ManualTransferE2eRefusal.FingerprintCode(refusal)}"
                            : $"incoming-poll-http-{(int)fetch.Status}"
                        : "incoming-poll-transport-" + (fetch.TransportErrorType ?? "unknown"))
                    : "incoming-poll-no-session";

                ReportReceiveFailure(detail, fingerprint, fetch.GetDiagnosticException());

                // The key-store flag is set only for an HTTP refusal whose code says the local key
                // store is unavailable, never for transport or session failures.
                if (!fetch.NoSession
                    && !fetch.TransportFailure
                    && ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(
                        ManualTransferE2eRefusal.TryExtractCode(fetch.ErrorBody)))
                {
                    SetKeyStoreUnavailable(IncomingPollKeyStoreSource, pollContext);
                }

                return false;
            }

            // A completed fetch clears every incoming-poll fingerprint and the key-store flag, so
            // a later recurrence is reported again.
            ClearReceiveFailures("incoming-poll-");
            ClearKeyStoreUnavailable(IncomingPollKeyStoreSource, pollContext);

            // A missing payload is treated as an empty inbox.
            var json = fetch.Json ?? "[]";

            var transfers = JsonSerializer.Deserialize<List<ManualTransferDto>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // One invalid entry rejects the whole list. Nothing is shown, nothing is
            // auto-downloaded, and the previous rows stay as they were.
            if (transfers == null || !TransferSourcePayloadValidator.IsValidManualHistory(transfers))
            {
                ReportReceiveFailure(
                    "Incoming-transfer poll returned malformed transfer metadata; no rows were shown or auto-downloaded.",
                    "incoming-poll-malformed-payload");
                return false;
            }

            var stuckIncoming = IncomingRefusalPresentation.Parse(fetch.IncomingRefusedJson);

            // Records without materialization proof are bound to the relay's metadata and marked
            // materialized when they can be bound and the saved file matches it.
            foreach (var transfer in transfers)
            {
                // Records explicitly marked not materialized, and records that already have proof,
                // are skipped. The candidate copies the relay's hash, size, batch position and the
                // poll's account generation.
                var record = _receivedStore.Find(transfer.Id, pollContext);
                if (record is not null && record.Materialized is not false && !record.HasMaterializedProof)
                {
                    var relayCandidate = record with
                    {
                        ContentHash = transfer.ContentHash,
                        SizeBytes = transfer.SizeBytes,
                        BatchId = transfer.BatchId,
                        BatchIndex = transfer.BatchIndex,
                        OwnerGeneration = pollContext.AccountGeneration
                    };
                    if (ReceivedTransferMaterialization.CanBind(record, relayCandidate)
                        && await ReceivedTransferMaterialization.MatchesFileAsync(
                            relayCandidate, pollLifecycleToken))
                    {
                        // The store mutation runs only after binding is allowed and the file on
                        // disk matches. It goes through TryMutateReceivedReceipt, so cancellation
                        // or an account switch skips it.
                        TryMutateReceivedReceipt(pollContext, pollLifecycleToken,
                            () => _receivedStore.PrepareMaterialization(relayCandidate, pollContext)
                                && _receivedStore.MarkMaterialized(relayCandidate, pollContext));
                    }
                }
            }

            // Everything touching controls and view-model collections runs on the UI thread. The
            // context is rechecked there because it may have changed while the work was queued.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!IsCurrentTransferContext(pollContext))
                    return;
                _manualIncomingAttention.TryReplace(
                    pollContext,
                    CaptureTransferContext(),
                    transfers);

                ApplyStuckIncoming(pollContext, stuckIncoming);
                // The list is rebuilt from scratch on each poll. Transfers already in the received
                // store are left out, so saved files drop off the incoming list.
                _incomingTransfers.Clear();

                foreach (var t in transfers)
                {
                    if (!_receivedStore.Contains(t.Id, pollContext))
                    {
                        // A missing or unparseable creation time becomes null for the time-ago
                        // text.
                        var parsedCreated = DateTimeOffset.TryParse(t.CreatedAtUtc, out var created)
                            ? created : (DateTimeOffset?)null;

                        // The sender label comes from the contact nickname lookup and the sender's
                        // display or device name, with the unknown-sender text as the last
                        // fallback.
                        var senderLabel = TransferCounterpartName.ResolveForContact(
                            t.CounterpartUserId,
                            LookupContactNickname,
                            t.SenderDisplayName,
                            t.SenderDeviceName,
                            Loc.T("Transfers_Offers_UnknownSender"));

                        _incomingTransfers.Add(new IncomingTransferViewModel
                        {
                            Id = t.Id,
                            FileName = t.OriginalFileName,
                            SenderDeviceName = senderLabel,
                            SizeBytes = t.SizeBytes,
                            ContentHash = t.ContentHash,
                            SizeText = ContactOfferPresentation.FormatOfferSize(t.SizeBytes),
                            TimeAgo = LauncherHelpers.FormatTimeAgo(parsedCreated),
                            NoteText = t.NoteText
                        });

                        // Automatic receive: download and save as soon as we see a new inbox transfer.
                        if (TryBeginAutoReceive(t.Id))
                        {
                            AnnounceTransferStage(t.Id, NotificationCategory.FileIncoming,
                                Loc.T("Notify_FileIncoming_Title"),
                                Loc.TF("Notify_FileIncoming_Body", t.OriginalFileName, senderLabel));
                            AutoReceiveTransferAsync(serverUrl, t);
                        }
                    }
                }

                // The empty-state text tracks the rebuilt list, so it also shows when every listed
                // transfer is already saved.
                IncomingEmptyText.IsVisible = _incomingTransfers.Count == 0;

                PublishTransferProjection(pollContext);
            });
            // The poll counts as completed only if the context is still current after the UI
            // update.
            return IsCurrentTransferContext(pollContext);
        }
        catch (OperationCanceledException) when (pollLifecycleToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            // The fingerprint is keyed by exception type, so repeated exceptions of one type count
            // as one failure.
            ReportReceiveFailure(
                "Incoming-transfer poll threw: " + ex.GetType().Name +
                ". Files sent to this device are not being listed or downloaded.",
                "incoming-poll-exception-" + ex.GetType().Name,
                incomingReadInFlight ? ex : null);
            return false;
        }
        finally
        {
            // Releasing in finally frees the gate on every exit path after it was acquired,
            // including early returns and exceptions.
            if (pollEntered)
                _incomingPollGate.Release();
        }
    }

    /// <summary>
    /// Sends the delivery receipts still owed for this context through the replay helper, which
    /// receives a per-id acknowledge call, a guarded store mutation and an owned-record loader.
    /// </summary>
    private async Task ReplayOwedDeliveryReceiptsAsync(
        string serverUrl,
        TransferOperationContext context,
        CancellationToken lifecycleToken)
    {
        try
        {
            // The acknowledge calls reuse the poll's bearer providers and client factory, so the
            // same session rules apply.
            var bearers = CreateManualTransferBearerProviders(
                serverUrl,
                lifecycleToken,
                warmFreshKeychainBearer: true,
                transferRoot: CancellationToken.None);
            var result = await _receivedAckReplay.ReplayAsync(
                context,
                (id, ct) => ManualTransferReceiver.AcknowledgeReceivedAsync(
                    serverUrl,
                    id,
                    async () =>
                    {
                        ct.ThrowIfCancellationRequested();
                        if (!IsCurrentTransferContext(context))
                            return null;
                        var vendorBearer = await bearers.BearerProvider();
                        ct.ThrowIfCancellationRequested();
                        // As in the poll, a context change during the bearer await yields null
                        // instead of a stale bearer.
                        return IsCurrentTransferContext(context) ? vendorBearer : null;
                    },
                    token => bearers.ClientFactory(token, RelayRequestTimeout),
                    ct,
                    bearers.RefreshBearerProvider),
                mutation => TryMutateReceivedReceipt(context, lifecycleToken, mutation),
                lifecycleToken,
                record => _receivedAckReplay.LoadOwnedRecord(context, record));
            // Any confirmed receipt counts as success for the acknowledgement pipeline and clears
            // its failure fingerprints.
            if (result.Confirmed > 0)
                ClearReceiveFailures("auto-receive-ack-");
            // The fixed fingerprint keeps a changing pending count from creating a new group on
            // every poll.
            if (result.StillPending > 0)
            {
                ReportReceiveFailure(
                    $"{result.StillPending} delivery receipt(s) could not be sent to the relay; the " +
                    "senders are still waiting for confirmation and the files are already saved here. "
                    + "They are retried on the next poll.",
                    "receipt-replay-still-pending");
            }
        }
        catch (OperationCanceledException) when (lifecycleToken.IsCancellationRequested)
        {
            // Rethrowing lets the caller's cancellation catch end the poll quietly.
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are reported and swallowed, so the inbox is still listed on this poll.
            ReportReceiveFailure(
                "Delivery-receipt replay threw: " + ex.GetType().Name +
                ". Senders of already-received files are still waiting for confirmation.",
                "receipt-replay-exception-" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The mutation runs inside the account-generation guard and only when the lifecycle is not
    /// cancelled and the context is still current. Short-circuiting means a stale call returns
    /// false without touching the store.
    /// </summary>
    private bool TryMutateReceivedReceipt(
        TransferOperationContext context,
        CancellationToken lifecycleToken,
        Func<bool> mutation) => _accountGeneration.TryExecuteIfCurrent(
            context.AccountGeneration,
            () => !lifecycleToken.IsCancellationRequested
                && IsCurrentTransferContext(context)
                && mutation());

    /// Report a receive-pipeline failure with a stable [fingerprint] so GlitchTip groups one
    /// breakage into one issue instead of minting a new one per transfer id/token.
    /// Transient network failures of the poll are only captured as errors and deferred.
    /// The FIRST occurrence of a [fingerprint] is captured; repeats within the episode are not,
    /// and only log a reminder once per reminder interval.

    private void ReportReceiveFailure(string message,
        string fingerprint,
        Exception? exception = null)
    {
        // Only poll fingerprints built from the exact exception type take the transient path.
        // These are captured as errors every time, are not added to the reported set, and never
        // trigger reminders.
        if (exception is not null &&
            (fingerprint == "incoming-poll-transport-" + exception.GetType().Name ||
             fingerprint == "incoming-poll-exception-" + exception.GetType().Name ||
             fingerprint == "offer-poll-transport-" + exception.GetType().Name) &&
            Telemetry.IsTransientNetworkFailure(message, exception))
        {
            Telemetry.CaptureError(message, exception);
            DiagLog.Write($"[RECV] incoming result=deferred reason={fingerprint}");
            return;
        }

        bool firstThisEpisode;
        var reminder = false;
        // The same lock guards the auto-receive set, so failure bookkeeping and download claims
        // never interleave.
        lock (_receiveFailureLock)
        {
            firstThisEpisode = _reportedReceiveFailures.Add(fingerprint);
            var now = DateTimeOffset.UtcNow;
            if (firstThisEpisode)
                _receiveFailureReminderDue[fingerprint] = now.Add(ReceiveFailureReminderInterval);
            else if (!_receiveFailureReminderDue.TryGetValue(fingerprint, out var due) || now >= due)
            {
                reminder = true;
                _receiveFailureReminderDue[fingerprint] = now.Add(ReceiveFailureReminderInterval);
            }
        }

        if (!firstThisEpisode)
        {
            if (reminder)
                DiagLog.Write($"[RECV] incoming still failing reason={fingerprint} (already reported this episode)");
            return;
        }

        // With an exception, the failure is recorded through DiagLog.Fail only. Without one, it is
        // logged and sent as a notice.
        if (exception is not null)
        {
            // DiagLog.Fail captures the exception with this fingerprint as GlitchTip's grouping key.
            DiagLog.Fail("RECV", "incoming", fingerprint, exception);
            return;
        }

        DiagLog.Write(
            $"[RECV] incoming result=FAIL reason={fingerprint}");
        Telemetry.CaptureNotice(message, TransfersRoute, fingerprint);
    }

    /// Only called on an observed success, and scoped to the prefix of the failure being recovered,
    /// so a later recurrence of those fingerprints is reported again.

    private void ClearReceiveFailures(string fingerprintPrefix)
    {
        // Only the incoming-poll prefix records a network recovery; other prefixes only clear
        // dedup state.
        if (fingerprintPrefix == "incoming-poll-")
            Telemetry.RecordNetworkRecovery("incoming-poll");

        lock (_receiveFailureLock)
        {
            // Both structures are cleared by the same ordinal prefix. The keys are copied to an
            // array first because the dictionary cannot be modified while it is being enumerated.
            _reportedReceiveFailures.RemoveWhere(f => f.StartsWith(fingerprintPrefix, StringComparison.Ordinal));
            foreach (var f in _receiveFailureReminderDue.Keys
                 .Where(f => f.StartsWith(fingerprintPrefix, StringComparison.Ordinal))
                 .ToArray())
                _receiveFailureReminderDue.Remove(f);
        }
    }

    // ---------------------------------------------------------------------------
    // Incoming transfer auto-receive
    // ---------------------------------------------------------------------------

    /// Claim a transfer id for auto-receive. Returns false when that id is already being received,
    /// so a second poll cannot start a duplicate download for the same transfer.
    private bool TryBeginAutoReceive(string transferId)
    {
        // Add returns false for an id already in the set, which is what blocks the duplicate.
        lock (_receiveFailureLock)
            return _autoReceiveInFlight.Add(transferId);
    }

    private void EndAutoReceive(string transferId)
    {
        // Removing an id that is not claimed does nothing, and once removed the id can be claimed
        // again by a later poll.
        lock (_receiveFailureLock)
            _autoReceiveInFlight.Remove(transferId);
    }
}
