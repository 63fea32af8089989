/*
 * Carries out each step of a send to several recipients by driving this window's own send paths:
 * one file per target, one clipboard offer per contact, or a single clipboard publish to a batch
 * of devices. Each step writes the window's shared send state, such as the current operation kind
 * and the pending clipboard send, before it starts, so it replaces what the previous step set.
 * RunStepAsync waits for whichever comes first, the send task or the view's FanOutStepSettled
 * event, and turns that into a SendFanOutOutcome. The progress classes post upload reports to the
 * UI thread, each tagged with its attempt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using System.Runtime.InteropServices;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Fan-out ports for a send to several recipients, backed by this window.
    /// </summary>
    private sealed partial class SendFanOutPorts : ISendFanOutPorts
    {
        /// <summary>
        /// Only forwards the two counts, for example 3 affordable out of 5, to the window's prompt
        /// and returns its answer unchanged.
        /// </summary>
        public Task<bool> ConfirmSendToFirstAsync(int affordable, int total) =>
            ownerWindow.ConfirmFanOutDailyShortAsync(affordable, total);

        public async Task<SendFanOutOutcome> SendFileAsync(
            ManualSendTarget target,
            SendFanOutFile file,
            string? clientTransferId,
            string? note,
            CancellationToken cancellationToken)
        {
            // A token that is already cancelled yields NotSent before any window state is touched,
            // so nothing has been started for this target.
            if (cancellationToken.IsCancellationRequested)
            {
                return new SendFanOutOutcome(target, SendFanOutState.NotSent);
            }

            // Marks the window's current manual send as a file send before the send begins.
            ownerWindow._manualSendOperation = ManualSendOperation.File;
            // Cancelling the fan-out cancels the file coordinator. The registration is disposed
            // when this method returns, so a later cancel does not reach another step's send.
            using var registration = cancellationToken.Register(() => ownerWindow._fileSendCoordinator.Cancel());
            var outcome = await RunStepAsync(
                target,
                cancellationToken,
                () => ownerWindow.SendFileToTargetAsync(file.SourcePath, file.FileName, target, clientTransferId, note));
            if (!outcome.Delivered)
            {
                // Keeps any cause RunStepAsync already set. Otherwise the cause is built from the
                // state, so Cancelled becomes "file-send-cancelled".
                return outcome with { Cause = outcome.Cause ?? $"file-send-{outcome.State.ToString().ToLowerInvariant()}" };
            }

            if (target.IsContact)
            {
                // A relay offer still waits on the recipient's peer picking it up.
                return outcome with { State = SendFanOutState.WaitingForAccept };
            }

            // Direct send: a known peer that is offline gets it queued.
            var peer = ownerWindow.FindManualTransferTarget(target.Id);
            // Only a peer that is found and reports IsOnline false counts as queued. A peer that
            // is not found gives null, which is not equal to false, so the target is reported as
            // Sent.
            return outcome with { State = peer?.IsOnline == false ? SendFanOutState.QueuedWhileOffline : SendFanOutState.Sent };
        }

        public async Task<SendFanOutOutcome> SendClipboardToContactAsync(
            ManualSendTarget contact, string? note, CancellationToken cancellationToken)
        {
            // Both a cancelled token and a request with no clipboard snapshot give NotSent without
            // changing pending state.
            if (cancellationToken.IsCancellationRequested
                || fanOutRequest.Clipboard is not { } clipboard)
            {
                return new SendFanOutOutcome(contact, SendFanOutState.NotSent);
            }

            var clip = new ViewModels.ContactClipboardSendRequest(
                clipboard, contact.Id, contact.DisplayName, fanOutRequest.RichWasDiscarded, note);
            // Retires the lease of any earlier pending contact clipboard send and clears the
            // targeted send, so this clip is the only pending clipboard send.
            ownerWindow._pendingContactClipboardSend?.SendLease.Retire();
            ownerWindow._pendingTargetedClipboardSend = null;
            ownerWindow._manualSendOperation = ManualSendOperation.Clipboard;
            ownerWindow._pendingContactClipboardSend = clip;
            // Cancelling the fan-out cancels the window's targeted clipboard operation for as long
            // as this step runs.
            using var cancellation = cancellationToken.Register(ownerWindow.CancelTargetedClipboardOperation);
            var outcome = await RunStepAsync(
                contact, cancellationToken, () => ownerWindow.SendContactClipboardAsync(clip, ownerWindow.BeginTargetedClipboardOperation()));
            // A delivered contact clipboard is still an offer the contact must accept. A failure
            // without a cause gets one such as "contact-clipboard-failed".
            return outcome.Delivered
                ? outcome with { State = SendFanOutState.WaitingForAccept }
                : outcome with { Cause = outcome.Cause ?? $"contact-clipboard-{outcome.State.ToString().ToLowerInvariant()}" };
        }

        public async Task<IReadOnlyList<SendFanOutOutcome>> SendClipboardToDevicesAsync(
            IReadOnlyList<ManualSendTarget> devices, string? note, CancellationToken cancellationToken)
        {
            // Without a snapshot, every device gets NotSent and nothing is published.
            if (fanOutRequest.Clipboard is not { } materialized)
            {
                return devices
                    .Select(device => new SendFanOutOutcome(device, SendFanOutState.NotSent))
                    .ToArray();
            }

            ownerWindow._manualSendOperation = ManualSendOperation.Clipboard;
            // Clears the panel's transfer id, because this path publishes directly and has no
            // single transfer to follow.
            ownerWindow._sendPanelTransferId = null;
            ownerWindow._manualSendView.SetSendInProgress(Loc.TF("Send_SendingClipboardToCount", devices.Count), isFile: false);
            var intentId = Guid.NewGuid().ToString("N");
            // The intent id is marked when rich content was discarded, so the publish carries that
            // fact with it.
            if (fanOutRequest.RichWasDiscarded)
            {
                intentId = TargetedClipboardSendService.MarkRichIntent(intentId);
            }

            IReadOnlyDictionary<string, TargetedClipboardPublishResult> results;
            try
            {
                // A single publish covers all device ids. The results are keyed by device id and
                // are matched back to the devices in the loop below.
                results = await ownerWindow._clipboardSync.PublishSnapshotToDevicesAsync(
                    materialized,
                    devices.Select(device => device.Id).ToArray(),
                    intentId,
                    cancellationToken,
                    note,
                    allowPlainTextFallback: true);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation from this step's own token becomes Cancelled. Any other
                // OperationCanceledException falls to the general catch and is reported as Failed.
                return devices
                    .Select(device => new SendFanOutOutcome(device, SendFanOutState.Cancelled, Loc.T("Send_ClipboardCancelled")))
                    .ToArray();
            }
            catch (Exception exception)
            {
                DiagLog.Warn(
                    "SEND",
                    "clipboard to several devices failed: " + ClipboardSyncService.FormatExceptionForLog(exception));
                // The whole publish failed, so every device gets the same Failed outcome with the
                // cause "clipboard-exception".
                return devices.Select(device => new SendFanOutOutcome(
                        device,
                        SendFanOutState.Failed,
                        Loc.T("Send_ClipboardSendFailed"),
                        "clipboard-exception")
                    { DetailRender = () => Loc.T("Send_ClipboardSendFailed") })
                    .ToArray();
            }

            var outcomes = new List<SendFanOutOutcome>(devices.Count);
            foreach (var device in devices)
            {
                // A device with no entry in the results fails just like one whose publish did not
                // succeed. In that case publishResult is null, so the renderer receives a null
                // reason and the cause becomes "clipboard-no-result".
                if (!results.TryGetValue(device.Id, out var publishResult)
                    || !publishResult.Succeeded)
                {
                    var describe = ownerWindow.TargetedClipboardFailureRenderer(publishResult?.FailureReason);
                    // The line is rendered once for the outcome text and also kept as
                    // DetailRender, so the same wording can be produced again later.
                    Func<string> describeLine = () => Loc.TF("Send_FanOutLineFailed", describe());
                    outcomes.Add(new SendFanOutOutcome(
                            device, SendFanOutState.Failed, describeLine(),
                            publishResult?.FailureReason ?? "clipboard-no-result")
                        { DetailRender = describeLine });
                    continue;
                }

                // A relay that dropped the comment turns off the window's own clipboard-comment
                // capability, which affects later sends and not just this device.
                if (publishResult.CommentDroppedByRelay)
                {
                    ownerWindow._ownClipboardCommentCapability = null;
                    ownerWindow._manualSendView.SetOwnClipboardCommentsAvailable(false);
                }

                var line = MainWindow.TargetedClipboardSuccessMessage(
                    publishResult.WasPlainTextFallback,
                    publishResult.WasFormatUnconfirmed,
                    device.DisplayName,
                    publishResult.QueuedWhileOffline,
                    publishResult.DeliveredForManualCopy);
                // The comment notes rule each other out: a comment the relay dropped takes
                // priority over one that was not shown.
                if (publishResult.CommentDroppedByRelay)
                {
                    line += " " + Loc.T("Send_ClipboardCommentDroppedByRelay");
                }
                else if (publishResult.CommentNotShown)
                {
                    line += " " + Loc.TF("Send_ClipboardCommentNotShown", device.DisplayName);
                }

                // Only devices that received the clipboard are recorded as recent.
                ownerWindow.NoteShellRecent(device);
                outcomes.Add(new SendFanOutOutcome(device, SendFanOutState.Sent, line));
            }

            return outcomes;
        }

        /// <summary>
        /// Runs one send step to the point its result is known. A step settles when its task
        /// does, or when the window announces its transfer's outcome - whichever comes first.
        /// </summary>
        private async Task<SendFanOutOutcome> RunStepAsync(
            ManualSendTarget target,
            CancellationToken cancellationToken,
            Func<Task> send)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the view's event handler when the result is set.
            var settled = new TaskCompletionSource<SendFanOutOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult lets only the first announcement count. Later announcements during the
            // same step are ignored.
            EventHandler<SendFanOutOutcome> announced = (_, outcome) => settled.TrySetResult(outcome);
            // The handler is subscribed before send() runs, so an announcement raised during the
            // call is not missed. The finally block removes it again.
            ownerWindow._manualSendView.FanOutStepSettled += announced;
            try
            {
                var attempt = send();
                // Settles on the attempt task or on the announced outcome, whichever finishes
                // first.
                var finished = await Task.WhenAny(attempt, settled.Task);
                if (finished != settled.Task)
                {
                    // Awaiting the finished attempt rethrows its exception to the caller. An
                    // outcome may also have been announced while it ran.
                    await attempt;
                    // Cancellation is reported only when no outcome was announced, so an announced
                    // result wins over a late cancel.
                    if (!settled.Task.IsCompleted && cancellationToken.IsCancellationRequested)
                    {
                        return new SendFanOutOutcome(target, SendFanOutState.Cancelled);
                    }

                    if (!settled.Task.IsCompleted)
                    {
                        // The attempt resolved without recording an outcome: that is a send
                        // that ended unresolved, never a confirmed result.
                        DiagLog.Notice(
                            "SEND",
                            "several recipients: a recipient's send ended without a result",
                            "send-fanout-step",
                            "no-result");
                        return new SendFanOutOutcome(target, SendFanOutState.Failed, Cause: "no-result");
                    }
                }
                else
                {
                    // The attempt keeps running after the outcome is announced. A later fault is
                    // logged instead of thrown, and its exception is observed.
                    _ = attempt.ContinueWith(
                        t => DiagLog.Fail("SEND", "several recipients",
                            "a recipient's send failed after it settled", t.Exception),
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted,
                        TaskScheduler.Default);
                }

                // Every path that reaches this line has a completed settled task, so Result
                // returns without blocking.
                return settled.Task.Result;
            }
            finally
            {
                ownerWindow._manualSendView.FanOutStepSettled -= announced;
            }
        }
    }

    /// <summary>
    /// Marshals coordinator-raised progress to the UI thread, where its consumers live.
    /// </summary>
    private sealed class DispatchProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public DispatchProgress(Action<T> report) =>
            _report = report;

        /// <summary>
        /// Post queues the callback and returns at once, so the reporting thread never waits for
        /// the UI.
        /// </summary>
        public void Report(T value) =>
            Dispatcher.UIThread.Post(() => _report(value));
    }

    /// <summary>
    /// Reports share upload progress, and a restart after the retained chunks were dropped,
    /// on the UI thread, each stamped with its attempt.
    /// </summary>
    private sealed class ShareUploadProgressSink : IShareLinkUploadProgress
    {
        private readonly IProgress<int> _percent;
        private readonly IProgress<bool> _restart;

        public ShareUploadProgressSink(MainWindow window, long attempt)
        {
            // Each report carries the attempt number this sink was created for, so the window can
            // tell which upload run reported it.
            _percent = new DispatchProgress<int>(value => window.ApplyShareUploadProgress(attempt, value));
            _restart = new DispatchProgress<bool>(_ => window.ShowShareUploadStartingOver(attempt));
        }

        public void Report(int value) =>
            _percent.Report(value);

        /// <summary>
        /// The bool passed along is a placeholder value; only the fact that a restart was reported
        /// matters.
        /// </summary>
        public void ReportNoRetainedChunks() =>
            _restart.Report(true);
    }

    /// <summary>
    /// Carries the inputs for one share-link upload. ExpiryHours is a count of hours, and FromSend
    /// records whether the upload was started from the send flow.
    /// </summary>
    internal sealed record ShareUploadRequest(
        string ServerUrl,
        string FilePath,
        string RecipientEmail,
        int ExpiryHours,
        string? NoteText,
        bool FromSend);
}
