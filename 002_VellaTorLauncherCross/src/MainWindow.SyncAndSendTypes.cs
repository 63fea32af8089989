/*
 * Nested value and helper types that MainWindow uses for home sync status, manual and batch sends,
 * pending single-file collection and contact security refresh. The sync status types are immutable
 * values compared field by field, so a new status can be told apart from the one already shown.
 * The send and collection records carry request data and transfer context between steps, and a
 * failure is attached afterwards through an init-only property. BatchCardSink is the hand-off from
 * batch notification code to the window: it switches to the UI thread and drops updates for a
 * transfer context that is no longer current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using System.ComponentModel;
using Avalonia.Controls;
using QRCoder;
using SkiaSharp;
using Microsoft.Win32;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using Rect = Avalonia.Rect;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, ViewModels.IFolderUpdatesActions, ViewModels.IIncomingChangeActions
{
    internal readonly partial struct SyncAttentionTarget : IEquatable<SyncAttentionTarget>
    {
        /// <summary>
        /// FolderIds is optional and stays null when omitted; AffectedFolderCount is stored as
        /// given and is not checked against the list's length.
        /// </summary>
        public SyncAttentionTarget(string FolderId, string DisplayName, string Reason, string Summary,
            int AffectedFolderCount, IReadOnlyList<string>? FolderIds = null)
        {
            _folderId = FolderId;
            _displayName = DisplayName;
            _reason = Reason;
            _summary = Summary;
            _affectedFolderCount = AffectedFolderCount;
            _folderIds = FolderIds;
        }

        public string FolderId { get => _folderId; init => _folderId = value; }
        public string DisplayName { get => _displayName; init => _displayName = value; }
        public string Reason { get => _reason; init => _reason = value; }
        public string Summary { get => _summary; init => _summary = value; }
        public int AffectedFolderCount { get => _affectedFolderCount; init => _affectedFolderCount = value; }
        public IReadOnlyList<string>? FolderIds { get => _folderIds; init => _folderIds = value; }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("SyncAttentionTarget { ");
            // PrintMembers always returns true, so a space always comes before the closing brace.
            // FolderIds is appended through its ToString, which for arrays and List<string> prints
            // the type name rather than the ids; null appends nothing.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("FolderId = ").Append(FolderId)
                .Append(", DisplayName = ").Append(DisplayName)
                .Append(", Reason = ").Append(Reason)
                .Append(", Summary = ").Append(Summary)
                .Append(", AffectedFolderCount = ").Append(AffectedFolderCount.ToString())
                .Append(", FolderIds = ").Append(FolderIds);
            return true;
        }

        public static bool operator ==(SyncAttentionTarget left, SyncAttentionTarget right) => left.Equals(right);

        public static bool operator !=(SyncAttentionTarget left, SyncAttentionTarget right) => !(left == right);

        /// <summary>
        /// The hash uses the list's own hash code, matching Equals below, so targets that are equal
        /// always hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(_folderId, _displayName, _reason, _summary, _affectedFolderCount, _folderIds);

        public override bool Equals(object? obj) => obj is SyncAttentionTarget other && Equals(other);

        /// <summary>
        /// The strings are compared ordinally and null-safely. FolderIds is compared with
        /// object.Equals, so unless the list type overrides Equals, two separately built lists
        /// holding the same ids make the targets unequal.
        /// </summary>
        public bool Equals(SyncAttentionTarget other)
            => string.Equals(_folderId, other._folderId)
                && string.Equals(_displayName, other._displayName)
                && string.Equals(_reason, other._reason)
                && string.Equals(_summary, other._summary)
                && _affectedFolderCount == other._affectedFolderCount
                && Equals(_folderIds, other._folderIds);

        public void Deconstruct(out string FolderId, out string DisplayName, out string Reason, out string Summary,
            out int AffectedFolderCount, out IReadOnlyList<string>? FolderIds)
        {
            FolderId = this.FolderId;
            DisplayName = this.DisplayName;
            Reason = this.Reason;
            Summary = this.Summary;
            AffectedFolderCount = this.AffectedFolderCount;
            FolderIds = this.FolderIds;
        }
    }

    /// <summary>
    /// The record struct's generated equality compares Status and the nullable Attention, and
    /// Attention falls back to SyncAttentionTarget's Equals above.
    /// </summary>
    internal readonly record struct HomeSyncStatusProjection : IEquatable<HomeSyncStatusProjection>
    {
        public HomeSyncStatusProjection(StructuredSyncStatusToken Status, SyncAttentionTarget? Attention)
        {
            this.Status = Status;
            this.Attention = Attention;
        }

        public StructuredSyncStatusToken Status { get; init; }
        public SyncAttentionTarget? Attention { get; init; }

        public void Deconstruct(out StructuredSyncStatusToken Status, out SyncAttentionTarget? Attention)
        {
            Status = this.Status;
            Attention = this.Attention;
        }
    }

    /// <summary>
    /// NoteText is optional and defaults to null.
    /// </summary>
    private sealed record ManualSendRequest(
        string FilePath,
        string FileName,
        ManualSendTarget Target,
        string ClientTransferId,
        string? NoteText = null);

    private sealed class BatchRuntimeLifetime : IDisposable
    {
        private readonly IDisposable transport;
        private readonly IDisposable verification;

        public BatchRuntimeLifetime(IDisposable transport, IDisposable verification)
        {
            this.transport = transport;
            this.verification = verification;
        }

        /// <summary>
        /// The try/finally disposes verification even when disposing transport throws. Transport is
        /// always released first, and if both throw, the exception from verification is the one
        /// that propagates.
        /// </summary>
        public void Dispose()
        {
            try { transport.Dispose(); }
            finally { verification.Dispose(); }
        }
    }

    private sealed record PendingSingleCollection(
        SingleTransferCollection Plan,
        TransferOperationContext Context,
        long Generation,
        long DraftRevision,
        string ServerUrl,
        string ReceiptScope)
    {
        /// <summary>
        /// Failure is outside the positional list, so it stays null unless set by an object
        /// initializer or a with expression, for example plan with { Failure = ... }.
        /// </summary>
        internal SingleCollectionFailure? Failure { get; init; }
    }

    private sealed record SingleCollectionFailure(
        bool CanRetry,
        bool Cancelled,
        bool UseOutcome,
        Exception? Cause = null);

    private sealed class SingleCollectionNoteUnsupportedException : Exception;

    private sealed class BatchCardSink(
        MainWindow window,
        TransferOperationContext context) : IKeyedBatchNotificationSink
    {
        /// <summary>
        /// The whole body runs on the UI thread, so _batchNotificationCards is only touched there.
        /// Each call replaces any earlier entry stored under the same stableId.
        /// </summary>
        public Task ShowOrUpdateAsync(
            string stableId,
            BatchNotificationEntry entry,
            CancellationToken cancellationToken)
            => Dispatcher.UIThread.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Throwing here skips both the store and the card for a stale transfer context,
                // and the exception reaches the caller through the returned task.
                if (!window.IsCurrentTransferContext(context))
                    throw new OperationCanceledException();
                window._batchNotificationCards[stableId] = entry;
                // The entry is recorded even when the window is in the background; only the
                // visible card depends on the window being in the foreground.
                if (window.IsWindowInForeground())
                {
                    window.ShowInAppNotificationCard(
                        NotificationCategory.FileReceived,
                        Loc.T("Batch_Title"),
                        Loc.TF("Batch_ReceivedCount", entry.LocalVerifiedCount, entry.OriginalCount));
                }
            }).GetTask();
    }

    /// <summary>
    /// The Stage and TimedOut fields are volatile so that a write from a timeout or worker thread
    /// is seen by other threads without locking.
    /// </summary>
    private sealed class ContactSecurityRefreshProgress : IDisposable
    {
        public ContactSecurityRefreshProgress(long id)
        {
            Id = id;
            Stage = "coordinator";
            TimeoutCts = new CancellationTokenSource();
            // RunContinuationsAsynchronously keeps code awaiting Answered from running inline on
            // whichever thread completes it.
            Answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public long Id { get; }
        public CancellationTokenSource TimeoutCts { get; }
        public TaskCompletionSource Answered { get; }
        public volatile string Stage;
        public volatile bool TimedOut;

        /// <summary>
        /// Dispose releases only the timeout source; Answered is left in whatever state it is in,
        /// so any waiter still depends on someone completing it.
        /// </summary>
        public void Dispose() => TimeoutCts.Dispose();
    }

    internal sealed partial record RemoveContactDialogCopy(
        string Body,
        bool ShowRevokeCheck,
        string RevokeCheckLabel);
}
