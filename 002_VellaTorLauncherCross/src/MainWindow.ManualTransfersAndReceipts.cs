/*
 * Turns relay and clipboard history responses into Transfers rows, and follows manual sends until
 * they are delivered, declined, withdrawn or expired. Both loaders take a request delegate and a
 * caller-owned list of (CreatedAt, Row) pairs, and return a TransferSourceRefreshState so the
 * caller can tell success, failure and a superseded context apart. BuildManualTransferRow is the
 * pure projection of one relay record. Receipt polling works at two levels: the single parked send
 * that may own the send panel, held in the _pendingDeliveryReceipt* fields, and the wider set kept
 * in _outstandingDeliveryReceipts. ClearPendingDeliveryReceipt and
 * ForgetDeliveryReceiptsForAccountChange are the only places here that reset the parked fields
 * together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using QRCoder;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Transfers;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>Loads one source's manual-transfer page through the shared reader; a page that fails
        /// validation contributes nothing, and an unreachable source is reported rather than shown as an
        /// empty list.</summary>
        private async Task<TransferSourceRefreshState> LoadManualTransfersAsync(
            Func<Task<HttpResponseMessage>> send,
            bool isIncoming,
            List<(DateTimeOffset CreatedAt, TransferViewModel Row)> loaded,
            List<ManualTransferDto>? page = null)
        {
            // Captured before any await so the later checks can tell whether another refresh or an
            // account or device change has replaced it. Rows are projected with this snapshot's
            // DeviceId, not the live field.
            var context = CaptureTransferContext();
            // Selects which poll-health slot the refusal and healthy reports below update.
            var source = isIncoming ? ManualTransferPollSource.Received : ManualTransferPollSource.Sent;
            try
            {
                using var resp = await send();
                // A stale response returns Superseded before anything is reported, so an older
                // request cannot overwrite the health state or rows of the current context.
                if (!IsCurrentTransferContext(context)) return TransferSourceRefreshState.Superseded;
                // A 401 becomes a refusal with a fixed reason instead of a generic
                // unavailable-source report.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    return ReportManualPollRefusal(context, source, new ManualTransferPollRefusal("manual_e2e_sign_in_required"));
                // A 409 may carry its own refusal reason in the body. When none can be read, a
                // generic reason is used so the refusal is still reported.
                if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    var refused = await ManualTransferPollRefusal.ReadAsync(resp)
                                  ?? new ManualTransferPollRefusal("manual-transfer-http-409");
                    return ReportManualPollRefusal(context, source, refused);
                }
                var read = await TransferSourceReader.ReadAsync<List<ManualTransferDto>>(resp,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Checked again because reading the body awaited a second time.
                if (!IsCurrentTransferContext(context)) return TransferSourceRefreshState.Superseded;
                // Any non-success state is logged with the HTTP status and returned unchanged, so
                // the caller sees the specific state, not just Failed.
                if (read.State != TransferSourceRefreshState.Succeeded)
                {
                    ReportTransfersSourceUnavailable(isIncoming ? "received" : "sent", resp.StatusCode, read.State);
                    return read.State;
                }
                var transfers = read.Payload;
                // A null payload adds no rows but still counts as a healthy poll.
                if (transfers is null)
                {
                    ManualPollHealthy(context, source);
                    return TransferSourceRefreshState.Succeeded;
                }
                if (!TransferSourcePayloadValidator.IsValidManualHistory(transfers))
                {
                    // Valid JSON of the wrong shape is not an empty page.
                    ReportTransfersSourceUnavailable(isIncoming ? "received" : "sent",
                        resp.StatusCode, TransferSourceRefreshState.Failed);
                    return TransferSourceRefreshState.Failed;
                }
                // Duplicates are dropped within this page by ordinal id, and the first occurrence
                // wins. For example, ids [a, b, a] yield two rows, a then b. Nothing is
                // deduplicated across separate calls.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var transfer in transfers)
                {
                    if (!seen.Add(transfer.Id)) continue;
                    // The optional page list receives the same deduplicated records as the rows,
                    // in the same order.
                    page?.Add(transfer);
                    // The nickname lookup and the sent-file path resolver are passed as delegates.
                    // BuildManualTransferRow calls the resolver only for rows this device sent
                    // itself.
                    loaded.Add(BuildManualTransferRow(transfer, isIncoming, context.DeviceId,
                        LookupContactNickname,
                        static id => ResolveExistingLocalPath(SentFileLocalStore.TryGet(id))));
                }
                // Health is recorded only after every row has been built.
                ManualPollHealthy(context, source);
                return TransferSourceRefreshState.Succeeded;
            }
            catch (Exception exception)
            {
                // An exception from a superseded request is not reported, just as with a stale
                // response.
                if (!IsCurrentTransferContext(context)) return TransferSourceRefreshState.Superseded;
                // Some exceptions are classified as refusals. Any other exception is reported as
                // an unavailable source with no status code.
                var refused = ManualTransferPollRefusal.FromException(exception);
                if (refused is not null) return ReportManualPollRefusal(context, source, refused);
                ReportTransfersSourceUnavailable(isIncoming ? "received" : "sent", null, exception);
                return TransferSourceRefreshState.Failed;
            }
        }

        /// <summary>The account-scoped sent-history request for this device.</summary>
        internal static string ManualSentHistoryUrl(string serverUrl, string deviceId)
            => serverUrl + "/manual-transfers/sent?deviceId=" + Uri.EscapeDataString(deviceId)
               + "&limit=50&scope=account";

        /// <summary>Sent rows that were not mirrored from another device.</summary>
        internal static IEnumerable<(string Id, string Status)> OwnDevicePendingSentRows(IEnumerable<TransferViewModel> rows)
            => rows.Where(row => !row.IsFromOtherDevice).Select(row => (row.Id, row.Status));

        /// <summary>Small testable seam around one relay row -> one Transfers projection.</summary>
        internal static (DateTimeOffset CreatedAt, TransferViewModel Row) BuildManualTransferRow(
            ManualTransferDto transfer, bool isIncoming, string thisDeviceId,
            Func<string?, string?> lookupNickname,
            Func<string, string?> resolveSentLocalPath)
        {
            // A missing or unparsable creation time falls back to DateTimeOffset.MinValue instead
            // of failing the row.
            var createdAt = DateTimeOffset.TryParse(transfer.CreatedAtUtc, out var parsedCreated)
                ? parsedCreated : DateTimeOffset.MinValue;
            // Sent history also holds rows sent by this account's other devices.
            var isFromOtherDevice = !isIncoming
                                    && !string.IsNullOrWhiteSpace(transfer.SenderDeviceId)
                                    && !string.IsNullOrWhiteSpace(thisDeviceId)
                                    && !string.Equals(transfer.SenderDeviceId.Trim(), thisDeviceId.Trim(), StringComparison.Ordinal);
            // A contact-less row another device sent to this one is projected as incoming.
            var isActionableInboundMirror = isFromOtherDevice
                                            && string.IsNullOrWhiteSpace(transfer.CounterpartUserId)
                                            && string.Equals(transfer.ReceiverDeviceId?.Trim(), thisDeviceId.Trim(), StringComparison.Ordinal);
            // Example: on the sent page, a record with SenderDeviceId "B", this device "A", no
            // counterpart user and ReceiverDeviceId "A" is from another device and is an inbound
            // mirror, so it is shown as Received. With a counterpart user set, it stays a Sent row
            // marked as from another device.
            var projectAsIncoming = isIncoming || isActionableInboundMirror;
            // Counterpart names come from the sender side when the row is projected as incoming
            // and from the recipient side otherwise. Status is blank for plain received rows but
            // kept for sent rows and inbound mirrors. A local path is looked up only for this
            // device's own sent rows. A null ReceiverKeyStoreBlocked counts as false.
            var row = new TransferViewModel
            {
                Id = transfer.Id,
                Direction = projectAsIncoming ? TransferDirection.Received : TransferDirection.Sent,
                ContentKind = TransferContentKind.File,
                FileName = transfer.OriginalFileName,
                DeviceName = TransferCounterpartName.ResolveForContact(transfer.CounterpartUserId,
                    lookupNickname, projectAsIncoming ? transfer.SenderDisplayName : transfer.RecipientDisplayName,
                    projectAsIncoming ? transfer.SenderDeviceName : transfer.ReceiverDeviceName, ""),
                Status = isIncoming && !isActionableInboundMirror ? "" : transfer.Status ?? "",
                ExpiresAtUtc = transfer.ExpiresAtUtc,
                CounterpartUserId = transfer.CounterpartUserId ?? "",
                SizeText = ContactOfferPresentation.FormatOfferSize(transfer.SizeBytes),
                SizeBytes = transfer.SizeBytes,
                TimeAgo = LauncherHelpers.FormatTimeAgo(createdAt),
                CreatedAtUtc = createdAt,
                LocalPath = projectAsIncoming || isFromOtherDevice
                    ? null : resolveSentLocalPath(transfer.Id),
                IsFromOtherDevice = isFromOtherDevice,
                SentFromDeviceName = isFromOtherDevice ? transfer.SenderDeviceName ?? "" : "",
                NoteText = transfer.NoteText,
                ReceiverKeyStoreBlocked = !projectAsIncoming && transfer.ReceiverKeyStoreBlocked == true,
                // The batch the relay sent the file in, named as the batch rows name theirs.
                BatchHistoryIdentity = transfer.BatchId is null ? null
                    : (string.IsNullOrWhiteSpace(transfer.CounterpartUserId) ? "own-device:" : "contact-account:") + transfer.BatchId
            };
            // The parsed time is returned next to the row and equals its CreatedAtUtc.
            return (createdAt, row);
        }

        /// <summary>Loads clipboard history rows; a failure is reported for the clipboard source only.</summary>
        private async Task<TransferSourceRefreshState> LoadClipboardTransfersAsync(
            Func<Task<HttpResponseMessage>> send,
            List<(DateTimeOffset CreatedAt, TransferViewModel Row)> loaded)
        {
            // Any exception, including one thrown by the request delegate, is reported under the
            // clipboard source and returns Failed.
            try
            {
                using var response = await send();
                var read = await TransferSourceReader.ReadAsync<ClipboardRecentResponse>(response,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // As with manual history, the specific failure state is logged with the status
                // code and returned.
                if (read.State != TransferSourceRefreshState.Succeeded)
                {
                    ReportTransfersSourceUnavailable("clipboard", response.StatusCode, read.State);
                    return read.State;
                }
                var payload = read.Payload;
                // A null payload adds no rows but is still recorded as a recovery.
                if (payload is null)
                {
                    Telemetry.RecordNetworkRecovery("clipboard-history");
                    return TransferSourceRefreshState.Succeeded;
                }
                if (!TransferSourcePayloadValidator.IsValidClipboardHistory(payload))
                {
                    ReportTransfersSourceUnavailable("clipboard", response.StatusCode,
                        TransferSourceRefreshState.Failed);
                    return TransferSourceRefreshState.Failed;
                }

                Telemetry.RecordNetworkRecovery("clipboard-history");
                // The exchange sets the flag to 1, so only the first response without a Date
                // header is logged. This code never resets the flag.
                if (!(response.Headers.Date is { }) &&
                    Interlocked.Exchange(ref _clipboardHistoryNoDateReported, 1) == 0)
                    DiagLog.Notice("TRANSFERS",
                        "clipboard history answered without a Date header; delivery window uses server timestamps only",
                        "clipboard-history-no-date-header");
                // Notes are read only when at least one event is text, and the read runs on the
                // thread pool. It uses the response's Expires header and the profile's identity
                // public key. Without text events the map stays null, so every note lookup below
                // yields null.
                var clipboardNotes = payload.Events.Any(
                    static item => item.ClipboardKind == "text")
                    ? await Task.Run(() => TextClipboardNoteReader.ReadForEvents(response.Content.Headers.Expires, MyProfile.IdentityPublicKeyBase64,
                        payload.Events.Select(static item => item.NoteSealed)))
                    : null;
                // The projection receives the local device id, the label resolver, the current UTC
                // time, the server Date header and the manual-copy predicate. It also gets the
                // observation state for the current event ids, which _clipboardHistoryObservation
                // keeps across loads. Each row is added under its own CreatedAtUtc.
                foreach (var row in TransferActivityProjection.BuildClipboardRows(payload, _deviceId,
                             ResolveClipboardDeviceLabel, DateTimeOffset.UtcNow, response.Headers.Date,
                             _clipboardHistoryObservation.Observe(payload.Events.Select(static item => item.Id)),
                             item => clipboardNotes?.TryGetValue(item.Id, out var note) == true
                                 ? note : null,
                             IsManualClipboardCopyDevice))
                    loaded.Add((row.CreatedAtUtc, row));
                return TransferSourceRefreshState.Succeeded;
            }
            catch (Exception exception)
            {
                ReportTransfersSourceUnavailable("clipboard", null, exception);
                return TransferSourceRefreshState.Failed;
            }
        }

        /// <summary>Whether the device's platform requires clipboard items to be copied manually.</summary>
        private bool IsManualClipboardCopyDevice(string deviceId)
            => ClipboardSyncService.RequiresManualClipboardCopyOnTarget(
                _devices.FirstOrDefault(device => string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))?.Platform);

        /// <summary>
        /// Device ids are matched case-insensitively. This device uses DisplayDeviceName, and a
        /// device that is unknown or has a blank name gets the localized unknown label.
        /// </summary>
        private string ResolveClipboardDeviceLabel(string deviceId)
        {
            if (string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase)) return DisplayDeviceName;
            var device = _devices.FirstOrDefault(device => string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrWhiteSpace(device?.DeviceName) ? Loc.T("Devices_Platform_Unknown") : device.DeviceName;
        }

        /// <summary>
        /// Routes the per-row sent-file path lookup through the shared presence cache.
        /// </summary>
        private static string? ResolveExistingLocalPath(string? path)
            => LocalPathPresenceCache.Shared.Resolve(path);

        /// <summary>Repaints the loaded transfer rows on the UI thread without refetching; one queued
        /// refresh serves a burst of changes.</summary>
        private void OnSentFilePresenceChanged()
        {
            // The flag stays 1 while a repaint is posted, so further changes return at once. For
            // example, five presence changes before the UI thread runs produce a single post.
            if (_isClosing || Interlocked.Exchange(ref _sentFilePresenceRefreshQueued, 1) == 1) return;
            Dispatcher.UIThread.Post(() =>
            {
                // Reset before publishing, so a change that arrives during the repaint queues
                // another one instead of being lost.
                Interlocked.Exchange(ref _sentFilePresenceRefreshQueued, 0);
                if (!_isClosing) PublishTransferProjection(CaptureTransferContext());
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Replays the last manual send with the same target, client transfer id and note. When no
        /// request is stored, the panel shows a file-no-longer-available failure instead.
        /// </summary>
        private async Task RetryManualSendAsync()
        {
            // Read once into a local so the null check and the call see the same request.
            var request = _lastManualSendRequest;
            if (request == null)
            {
                _manualSendView.SetSendFailed(Loc.T("Main_FileNoLongerAvailable"), false, true);
                return;
            }
            await SendFileToTargetAsync(request.FilePath, request.FileName, request.Target, request.ClientTransferId, request.NoteText);
        }

        /// <summary>
        /// A blank id returns null without searching. Otherwise the first target whose id matches
        /// case-insensitively is returned.
        /// </summary>
        private DeviceViewModel? FindManualTransferTarget(string deviceId)
            => string.IsNullOrWhiteSpace(deviceId)
                ? null
                : _manualTransferTargets.FirstOrDefault(device => string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));

        /// <summary>Fetches the sender's own sent-manual history once and asks the tracker which
        /// earlier sends (see <see cref="ClearPendingDeliveryReceipt"/>) have reached a terminal state.
        /// Only those are forgotten. An unreadable poll is logged with its cause; only a prolonged run
        /// of them is surfaced - see <see cref="NoteOutstandingReceiptPollFailed"/>.</summary>
        private async Task RefreshOutstandingDeliveryReceiptsAsync()
        {
            // Captured before the await and compared afterwards, so results read under a previous
            // account or device are not applied.
            var scope = DeliveryReceiptScope();
            // With nothing tracked or no device id there is nothing to poll, and the method
            // returns without a request.
            var tracked = _outstandingDeliveryReceipts.Snapshot(scope, _pendingDeliveryReceiptId);
            if (tracked.Count == 0 || string.IsNullOrWhiteSpace(_deviceId))
                return;
            // The base URL comes from the server text box, trimmed of whitespace and trailing
            // slashes. If it is not an absolute URL, the poll is skipped silently.
            var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
                return;
            try
            {
                var providers = CreateManualTransferBearerProviders(baseUrl);
                // Every tracked id goes into one comma-joined request. For example, ids x and y
                // become "x,y".
                var ids = string.Join(',', tracked);
                var outcome = await ManualTransferReceiver.FetchSentAsync(
                    baseUrl, _deviceId, ids, providers.BearerProvider,
                    token => providers.ClientFactory(token, RelayRequestTimeout), CancellationToken.None,
                    refreshBearerAsync: providers.RefreshBearerProvider);
                if (!outcome.Ok)
                {
                    // The cause is "no-session", the transport error type, or the numeric status,
                    // for example "HTTP 503".
                    NoteOutstandingReceiptPollFailed(outcome.NoSession
                        ? "no-session" : outcome.TransportErrorType ?? $"HTTP {(int)outcome.Status}");
                    return;
                }
                // A successful poll is evidence the account is still signed in: any earlier
                // failures were transient, not a state worth reporting once they end.
                _outstandingReceiptPollFailures = 0;
                // The account or device may have changed while this read awaited.
                if (!string.Equals(scope, DeliveryReceiptScope(), StringComparison.Ordinal)) return;
                // Conclude returns the ids whose state is now terminal.
                var concluded = _outstandingDeliveryReceipts.Conclude(scope, outcome.Json);
                if (concluded.Count == 0) return;
                // One refresh per batch is enough, so the first id drives it.
                DiagLog.Ok("SEND", "earlier send(s) reached a terminal state transfers=" + string.Join(',', concluded));
                RefreshTransfersAfterTerminalOutcome(concluded[0]);
            }
            catch (Exception exception)
            {
                // The exception's type name serves as the cause, so repeated failures of one kind
                // share a notice key.
                NoteOutstandingReceiptPollFailed(exception.GetType().Name);
            }
        }

        /// <summary>A single failed poll lost nothing - the next one carries every pending id forward -
        /// so each is logged with its cause. If reads keep failing, the cause is surfaced once for the
        /// run.</summary>
        private void NoteOutstandingReceiptPollFailed(string cause)
        {
            // Every failure is logged, whatever the count.
            DiagLog.Warn("SEND", "earlier-send receipt poll failed cause=" + cause);
            // The notice fires only when the count exactly equals ProactiveRefreshLeadMinutes, so
            // it fires once per run. Later failures only log until a success or an account change
            // resets the counter.
            if (++_outstandingReceiptPollFailures != ProactiveRefreshLeadMinutes) return;
            // The cause is part of the notice key, so different causes are recorded as different
            // notices.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Earlier sends' delivery state could not be read for about five minutes, "
                + "so their Transfers rows may keep offering Recall on transfers that already ended.",
                source: TransfersRoute, "outstanding-receipt-poll-failed-" + cause);
        }

        /// <summary>
        /// Polls the sent history for the single parked send and turns its state into panel text, a
        /// toast and a log entry. Terminal states clear the parked slot, while a waiting state
        /// keeps it for the next poll.
        /// </summary>
        private async Task RefreshPendingDeliveryReceiptAsync()
        {
            // Started before the early returns, so it runs on every call even when no send is
            // parked.
            RefreshSingleCollectionReceiptsAsync();
            // Kept in a local and compared with the field after the await, to notice if another
            // send replaced the parked one.
            var transferId = _pendingDeliveryReceiptId;
            if (string.IsNullOrWhiteSpace(transferId))
                return;
            // A receipt tracked under another account or device is dropped rather than polled.
            if (!string.Equals(_pendingDeliveryReceiptScope, DeliveryReceiptScope(), StringComparison.Ordinal))
            {
                DiagLog.Step("SEND", "delivery receipt belongs to an earlier account or device; dropped");
                // Besides clearing the parked slot, this also drops outstanding receipts tracked
                // under other scopes.
                ForgetDeliveryReceiptsForAccountChange();
                return;
            }

            var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _) || string.IsNullOrWhiteSpace(_deviceId))
                return;

            try
            {
                var providers = CreateManualTransferBearerProviders(baseUrl);
                // When SentHistoryTransportOverride is set, it supplies both the bearer and the
                // client and bearer refresh is turned off. Otherwise the regular providers are
                // used with RelayRequestTimeout.
                var outcome = await ManualTransferReceiver.FetchSentAsync(
                    baseUrl, _deviceId, transferId,
                    SentHistoryTransportOverride is { } transportOverride ? transportOverride.BearerProvider : providers.BearerProvider,
                    token => SentHistoryTransportOverride is { } transport
                        ? transport.ClientFactory(token)
                        : providers.ClientFactory(token, RelayRequestTimeout),
                    CancellationToken.None,
                    refreshBearerAsync: SentHistoryTransportOverride is null ? providers.RefreshBearerProvider : null);
                if (!outcome.Ok)
                {
                    NoteDeliveryReceiptPollFailed(transferId,
                        outcome.NoSession ? "no-session" : outcome.TransportErrorType ?? $"HTTP {(int)outcome.Status}");
                    return;
                }
                // A successful read clears the failure tracking before the state is interpreted.
                ClearDeliveryReceiptPollFailure();
                // Null JSON is read as an empty array, so the state is derived from an empty
                // history.
                var state = ManualTransferDeliveryReceipt.FromSentHistory(outcome.Json ?? "[]", transferId);
                // If the parked id changed during the await, this result belongs to a send that is
                // no longer parked and is discarded.
                if (!string.Equals(_pendingDeliveryReceiptId, transferId, StringComparison.Ordinal))
                    return;
                // Messages fall back to the transfer id when no file name was recorded.
                var fileName = _pendingDeliveryReceiptFileName ?? transferId;
                // Declined: the panel is updated only while it still owns this transfer, and retry
                // is not offered. The toast is shown either way.
                if (state == ManualTransferDeliveryStatus.Declined)
                {
                    var declined = ManualSendDeliveryMessage.Declined(fileName, _pendingDeliveryReceiptTarget.DisplayName);
                    if (SendPanelOwnedBy(transferId))
                    {
                        SendStatusText.Text = declined;
                        _manualSendView.SetSendStatusFailure(declined, canRetry: false);
                    }
                    ShowToast(Loc.T("Main_ToastTitle_Send"), declined);
                    DiagLog.Warn("SEND", "contact declined the offer file=" + fileName + " transfer=" + transferId);
                    ClearPendingDeliveryReceipt();
                    return;
                }
                if (state == ManualTransferDeliveryStatus.Withdrawn)
                {
                    ApplyWithdrawnDeliveryReceipt(transferId, fileName);
                    return;
                }
                // Expired: unlike a decline, the panel offers retry, and a telemetry notice is
                // captured as well.
                if (state == ManualTransferDeliveryStatus.Expired)
                {
                    var receiverDevice = FindManualTransferTarget(_pendingDeliveryReceiptReceiverId);
                    var expired = ManualSendDeliveryMessage.Expired(fileName, receiverDevice?.DeviceName);
                    if (SendPanelOwnedBy(transferId))
                    {
                        SendStatusText.Text = expired;
                        _manualSendView.SetSendStatusFailure(expired, canRetry: true);
                    }
                    ShowToast(Loc.T("Main_ToastTitle_Send"), expired);
                    DiagLog.Warn("SEND", "transfer expired unfetched file=" + fileName + " transfer=" + transferId);
                    Telemetry.CaptureNotice(
                        "Manual transfer expired before the recipient fetched it",
                        source: "send", "manual-transfer-expired-unfetched");
                    ClearPendingDeliveryReceipt();
                    return;
                }
                // Every other non-delivered state counts as waiting, and the slot is kept. Contact
                // targets get presence and contact-store health in their message. A device target
                // that cannot be found is treated as online.
                if (state != ManualTransferDeliveryStatus.Delivered)
                {
                    var receiverDevice = FindManualTransferTarget(_pendingDeliveryReceiptReceiverId);
                    var waiting = _pendingDeliveryReceiptTarget.IsContact
                        ? ManualSendDeliveryMessage.OfferedToContact(fileName, _pendingDeliveryReceiptTarget.DisplayName, ResolveKnownContactPresence(_pendingDeliveryReceiptTarget.RecipientUserId), _contactStore.Health)
                        : ManualSendDeliveryMessage.Waiting(fileName, receiverDevice?.DeviceName, receiverDevice?.IsOnline ?? true,
                            receiverDevice?.StatusText, receiverDevice?.StatusLabel, receiverDevice?.KeyStoreBlocked == true);
                    // The panel is written only when it still owns the transfer, the text differs
                    // and the view accepts the message. _sendPanelRevision then takes the view's
                    // new revision. Without that, the next SendPanelOwnedBy check would treat this
                    // write as someone else's and stop updating the panel.
                    if (SendPanelOwnedBy(transferId) && !string.Equals(SendStatusText.Text, waiting, StringComparison.Ordinal)
                        && _manualSendView.SetSendStatusMessage(waiting))
                    { SendStatusText.Text = waiting; _sendPanelRevision = _manualSendView.StatusRevision; }
                    return;
                }
                // Delivered is the only remaining state, and it always ends the slot.
                var status = Loc.T("Main_EventDelivered") + ": " + fileName;
                if (SendPanelOwnedBy(transferId))
                {
                    SendStatusText.Text = status;
                    _manualSendView.SetSendStatusMessage(status);
                }
                ShowToast(Loc.T("Main_ToastTitle_Send"), status);
                DiagLog.Ok("SEND", "delivery confirmed file=" + fileName + " transfer=" + transferId);
                ClearPendingDeliveryReceipt();
            }
            catch (Exception exception)
            {
                // DeliveryReceiptPollCause turns the exception into the cause, and the parked slot
                // is kept for the next poll.
                NoteDeliveryReceiptPollFailed(transferId, DeliveryReceiptPollCause.Describe(exception));
            }
        }

        /// <summary>
        /// Shows the withdrawn state in the panel if it still owns the transfer, toasts or records
        /// it, then ends the slot.
        /// </summary>
        private void ApplyWithdrawnDeliveryReceipt(string transferId, string fileName)
        {
            var withdrawn = ManualSendDeliveryMessage.Withdrawn(fileName, _pendingDeliveryReceiptTarget.DisplayName);
            if (SendPanelOwnedBy(transferId))
            {
                SendStatusText.Text = withdrawn;
                _manualSendView.SetSendFailed(withdrawn, false, true);
            }
            // An offer recalled from this launcher has its own toast; the poll only records what it saw.
            if (!_localContactOfferRecalls.Claims(transferId))
                ShowToast(Loc.T("Main_ToastTitle_Send"), withdrawn);
            else _localContactOfferRecalls.NotePollObservedWithdrawal(transferId, withdrawn);
            DiagLog.Warn("SEND", "offer withdrawn file=" + fileName + " transfer=" + transferId);
            ClearPendingDeliveryReceipt();
        }

        /// <summary>True while the send panel still reports this transfer and nothing has written over
        /// its status since.</summary>
        private bool SendPanelOwnedBy(string? transferId)
            => transferId is not null
               && string.Equals(_sendPanelTransferId, transferId, StringComparison.Ordinal)
               && _manualSendView.StatusRevision == _sendPanelRevision;

        /// <summary>Ends the parked panel slot's life cycle, stops tracking its receipt and refreshes
        /// the Transfers rows for it.</summary>
        private void ClearPendingDeliveryReceipt()
        {
            // Captured before the fields are cleared, so untracking and the row refresh still have
            // the id.
            var concludedId = _pendingDeliveryReceiptId;
            _sendPanelTransferId = null;
            _pendingDeliveryReceiptId = null;
            _pendingDeliveryReceiptScope = null;
            _pendingDeliveryReceiptFileName = null;
            _pendingDeliveryReceiptReceiverId = null;
            _pendingDeliveryReceiptTarget = ManualSendTarget.None;
            _outstandingDeliveryReceipts.Untrack(concludedId);
            // The Transfers rows are refreshed only when a send was actually parked.
            if (!string.IsNullOrEmpty(concludedId)) RefreshTransfersAfterTerminalOutcome(concludedId);
        }

        /// <summary>The account and device a poll of this instance would run under.</summary>
        private string DeliveryReceiptScope()
            => OutstandingDeliveryReceipts.Scope(_verifiedUserId, _deviceId);

        /// <summary>Account or device change: drops the parked slot's life cycle, keeps only the
        /// outstanding receipts of the current scope, and clears a send panel status it still owned.</summary>
        private void ForgetDeliveryReceiptsForAccountChange()
        {
            // Ownership and the owned revision are captured before the fields are cleared, because
            // the status clear below needs them.
            var panelWasOwned = _sendPanelTransferId is not null;
            var ownedRevision = _sendPanelRevision;
            _sendPanelTransferId = null;
            _pendingDeliveryReceiptId = null;
            _pendingDeliveryReceiptScope = null;
            _pendingDeliveryReceiptFileName = null;
            _pendingDeliveryReceiptReceiverId = null;
            _pendingDeliveryReceiptTarget = ManualSendTarget.None;
            // Outstanding receipts of the new scope survive, and the failure counter restarts, so
            // an earlier account's failures cannot trigger a notice.
            _outstandingDeliveryReceipts.RetainScope(DeliveryReceiptScope());
            _outstandingReceiptPollFailures = 0;
            if (!panelWasOwned) return;
            // On the UI thread the status is cleared immediately, using the revision that was
            // owned at the time of the change.
            if (Dispatcher.UIThread.CheckAccess()) { _manualSendView.ClearSendStatus(ownedRevision); return; }
            // The send panel belongs to Avalonia's UI thread.
            Dispatcher.UIThread.Post(() => _manualSendView.ClearSendStatus(ownedRevision));
        }
    }
}
