/*
 * Sends a queued single-collection plan and turns its result into either a waiting-for-receipt
 * state or a failure that records whether a retry is allowed. After each await it rechecks
 * IsPendingSingleCollection and stops updating state when that check fails. The token is wired to
 * the file send coordinator's Cancel for the whole send. The plan passes each item through
 * SendOneAsync and AcceptSentFolderRow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Sentry;
using SkiaSharp;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private async Task SendPendingSingleCollectionAsync(PendingSingleCollection pending, CancellationTokenSource cancellation)
    {
        if (!IsPendingSingleCollection(pending))
            return;
        if (!_manualSendView.CanSendFileNote(pending.Plan.NoteText))
        {
            // The retry flag is true unless an earlier failure explicitly set CanRetry to false,
            // so a pending item with no failure yet stays retryable.
            SingleCollectionFailed(
                pending,
                pending.Failure?.CanRetry != false);
            return;
        }
        // The old failure is cleared before storing the item, so a retry starts without it; the
        // same record becomes both the pending item and the receipt.
        pending = pending with { Failure = null };
        var plan = pending.Plan;
        _pendingSingleCollection = pending;
        _singleCollectionReceipt = pending;
        _sendPanelTransferId = null;
        SendStatusText.Text = VellaTor.Core.Localization.Loc.T("Main_Sending");
        // Cancelling the token calls the coordinator's Cancel; the registration is disposed in the
        // finally block on every path.
        var registration = cancellation.Token.Register(_fileSendCoordinator.Cancel);
        try
        {
            await plan.SendAsync(SendOneAsync, AcceptSentFolderRow, cancellation.Token);
            if (!IsPendingSingleCollection(pending)) return;
            if (!plan.Complete)
            {
                var outcome = plan.LastOutcome;
                if (outcome.NoSession)
                    SetSessionExpiredBannerVisible(true);
                var refusalCode = ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody);
                if (refusalCode == "manual_e2e_account_key_approval_required")
                    NoteOwnDeviceKeyApprovalRequired(true);
                var senderRefusal = ManualSendSenderRefusal.TryClassify(
                    outcome.Status,
                    outcome.ErrorBody);
                // A retry is allowed only if a session exists, the failure kind is not
                // InvalidTarget, InvalidRequest or LifecycleEnded, and either an admission failure
                // is present or the refusal is retryable. For example, NoSession true makes the
                // flag false whatever the refusal says. The sender classification's CanRetry takes
                // precedence; only when it is null is the E2E permanent-refusal check used.
                SingleCollectionFailed(
                    pending,
                    !outcome.NoSession
                        && outcome.FailureKind
                            is not FileSendFailureKind.InvalidTarget
                            and not FileSendFailureKind.InvalidRequest
                            and not FileSendFailureKind.LifecycleEnded
                        && (outcome.AdmissionFailure is not null
                            || (senderRefusal?.CanRetry
                                ?? !ManualTransferE2eRefusal.IsPermanentSendRefusal(outcome.Status, refusalCode))),
                    outcome.FailureKind == FileSendFailureKind.Cancelled,
                    true,
                    null,
                    null);
                return;
            }
            // From here the plan completed, so pending and operation state are reset before
            // showing the waiting text.
            _pendingSingleCollection = null;
            _manualSendOperation = ManualSendOperation.None;
            var waiting = SingleCollectionText(plan, false);
            _manualSendView.SetSendWaiting(waiting);
            SendStatusText.Text = waiting;
            _singleCollectionReceipt = pending;
            // Saves the view's status revision at the point the waiting text was set.
            _singleCollectionStatusRevision = _manualSendView.StatusRevision;
            await RefreshTransfersAsync();
            // The receipt refresh is started without awaiting it.
            _ = RefreshOutstandingDeliveryReceiptsAsync();
        }
        catch (SingleCollectionNoteUnsupportedException)
        {
            if (IsPendingSingleCollection(pending))
                SingleCollectionFailed(pending, true);
        }
        catch (OperationCanceledException)
        {
            if (IsPendingSingleCollection(pending))
                SingleCollectionFailed(pending, true, true, false);
        }
        catch (Exception exception)
        {
            if (IsPendingSingleCollection(pending))
            {
                SingleCollectionFailed(
                    pending,
                    SendFailureText.IsRetryable(exception),
                    false,
                    false,
                    TransferSendAdmission.FailureOf(exception),
                    exception);
            }
        }
        finally
        {
            // The draft revision is stamped only if the stored pending item still holds this same
            // plan.
            if (IsPendingSingleCollection(pending) && _pendingSingleCollection?.Plan == plan)
            {
                _pendingSingleCollection = _pendingSingleCollection with
                {
                    DraftRevision = _manualSendView.DraftRevision
                };
            }
            registration.Dispose();
        }
    }
}
