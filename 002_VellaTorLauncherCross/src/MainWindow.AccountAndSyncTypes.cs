/*
 * Defines nested helper types for MainWindow: immutable records for folder rename, sync check and
 * banner data, a disposable scope wrapping two caller-supplied callbacks, an exception type, and a
 * peer roster value with null-tolerant accessors.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private sealed partial record ServerFileRecordLite
    {
    }

    private sealed record FolderRenameResponse(string FolderId, string DisplayName);

    /// <summary>
    /// Holds no logic of its own: Complete returns whatever the supplied function returns, and
    /// Dispose runs the leave action, so a using block calls leave even when Complete was never
    /// called or returned false.
    /// </summary>
    private sealed class AccountStoreSwitchScope : IDisposable
    {
        private Func<bool> _complete;
        private Action _leave;

        public AccountStoreSwitchScope(Func<bool> complete, Action leave)
        {
            this._complete = complete;
            this._leave = leave;
        }

        internal bool Complete()
        {
            return this._complete();
        }

        public void Dispose()
        {
            this._leave();
        }
    }

    private sealed class AccountKeyCustodyNotClearedException : InvalidOperationException
    {
        public AccountKeyCustodyNotClearedException(string message) : base(message)
        {
        }
    }

    private sealed class RetiredStatusEnvelopeState
    {
        public long AssignmentGeneration { get; set; }

        public string ActiveAgentInstanceId { get; set; }

        /// <summary>
        /// Ordinal comparison makes ids that differ only by letter case count as distinct entries.
        /// </summary>
        public HashSet<string> RetiredAgentInstanceIds { get; } = new HashSet<string>(StringComparer.Ordinal);
    }

    private sealed record SyncCheckResultProof(
        string Digest,
        DateTimeOffset VerifiedUtc,
        DateTimeOffset ExpiresAtUtc,
        SyncCheckFolderResult Folder,
        bool RefusePass,
        IReadOnlySet<string> SubscribedDeviceIds);

    internal readonly record struct DeviceSyncBannerState(bool Show, bool SuggestUpdate, MainWindow.DeviceSyncBannerReason Reason);

    internal readonly record struct DonorWaitPeers(IReadOnlyList<string> OfflinePeers, int? PeerCount)
    {
        /// <summary>
        /// Default leaves both fields null, so Offline yields an empty array and RosterKnown is
        /// false.
        /// </summary>
        public static MainWindow.DonorWaitPeers Unknown => default(MainWindow.DonorWaitPeers);

        public IReadOnlyList<string> Offline => this.OfflinePeers ?? Array.Empty<string>();

        public bool RosterKnown => this.PeerCount.HasValue;
    }
}
