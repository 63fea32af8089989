/*
 * Declares nested records and a short-lived row cache for MainWindow. The records carry session
 * seeding inputs, a sync status report paired with its arrival time, share-link refresh outcomes,
 * and two quota payload shapes. LastKnownRowCache reuses transfer rows only while every key part
 * matches and the entry is under thirty seconds old; otherwise it calls the supplied builder. UI
 * culture and language are read on each call, so a language switch forces a rebuild even inside
 * the time window.
 */
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private sealed record SessionSeedInputs(
        IReadOnlyList<FolderEntry> Folders,
        string VerifiedUserId,
        IReadOnlySet<string> KnownLiveServerFolderIds,
        IReadOnlySet<string> RefusedOrRebindingFolderIds);

    internal readonly record struct ReceivedSyncStatus(
        SyncStatusReport Report,
        DateTimeOffset ReceivedUtc);

    private sealed record ShareLinkRefreshResult(
        TransferSourceRefreshState State,
        IReadOnlyList<ShareLinkSummary> Links)
    {
        /// <summary>
        /// A shared instance with an empty link list, so a superseded refresh can be reported
        /// without allocating a new result each time.
        /// </summary>
        public static ShareLinkRefreshResult Superseded { get; } =
            new(TransferSourceRefreshState.Superseded, Array.Empty<ShareLinkSummary>());
    }

    /// <summary>
    /// Holds the last built transfer rows for a short time, keyed by the operation
    /// context, version, alias and name sources, UI culture and language. Callers
    /// always receive fresh copies of the cached rows.
    /// </summary>
    internal sealed class LastKnownRowCache
    {
        /// <summary>
        /// Thirty seconds, checked with strict less-than: rows built at 1000 are reused through
        /// 30999 and rebuilt at 31000.
        /// </summary>
        internal const long TtlMilliseconds = 30000L;

        private TransferOperationContext? _context;
        private long _version;
        /// <summary>
        /// Aliases and names are compared by reference, so a new collection with equal contents
        /// triggers a rebuild, while changes made inside the same instance do not.
        /// </summary>
        private object? _aliases;
        private object? _names;
        private CultureInfo? _culture;
        private string? _language;
        /// <summary>
        /// Stored in the caller's clock, so every nowMilliseconds passed in must come from that
        /// same millisecond source.
        /// </summary>
        private long _builtAt;
        private IReadOnlyList<TransferViewModel> _rows = Array.Empty<TransferViewModel>();

        internal IReadOnlyList<TransferViewModel> GetOrBuild(
            TransferOperationContext context,
            long version,
            object aliases,
            object names,
            long nowMilliseconds,
            Func<IReadOnlyList<TransferViewModel>> build)
        {
            // HasValue is false before the first build, so the first call always builds; every
            // later hit also needs the exact version and reference-identical sources.
            if (_context.HasValue
                && _context.Equals(context)
                && _version == version
                && ReferenceEquals(_aliases, aliases)
                && ReferenceEquals(_names, names)
                && Equals(_culture, CultureInfo.CurrentUICulture)
                && string.Equals(_language, Loc.Instance.CurrentCode, StringComparison.Ordinal)
                && nowMilliseconds - _builtAt < TtlMilliseconds)
            {
                // A hit returns clones so callers editing rows cannot change the cached set.
                return _rows.Select(CloneRow).ToArray();
            }

            // The builder's output is cloned before it is stored, so the builder's own instances
            // are never cached; if build throws, the old key and rows stay as they were.
            _rows = build().Select(CloneRow).ToArray();
            (_context, _version, _aliases, _names, _culture, _language, _builtAt) =
                (context, version, aliases, names, CultureInfo.CurrentUICulture,
                    Loc.Instance.CurrentCode, nowMilliseconds);
            // A second cloning keeps the returned rows separate from the stored ones.
            return _rows.Select(CloneRow).ToArray();
        }

        /// <summary>
        /// Copies only the properties listed here; a property added to TransferViewModel but left
        /// out of this list comes back at its default value in every returned row.
        /// </summary>
        private static TransferViewModel CloneRow(TransferViewModel row) => new()
        {
            Id = row.Id,
            Direction = row.Direction,
            ContentKind = row.ContentKind,
            IsPendingReceive = row.IsPendingReceive,
            FileName = row.FileName,
            DeviceName = row.DeviceName,
            Status = row.Status,
            ExpiresAtUtc = row.ExpiresAtUtc,
            CounterpartUserId = row.CounterpartUserId,
            CounterpartEmail = row.CounterpartEmail,
            SizeText = row.SizeText,
            SizeBytes = row.SizeBytes,
            TimeAgo = row.TimeAgo,
            CreatedAtUtc = row.CreatedAtUtc,
            LocalPath = row.LocalPath,
            LocalFileMissing = row.LocalFileMissing,
            IsFromOtherDevice = row.IsFromOtherDevice,
            SentFromDeviceName = row.SentFromDeviceName,
            ResolvedSenderName = row.ResolvedSenderName,
            NoteText = row.NoteText,
            IsLastKnownOnly = row.IsLastKnownOnly,
        };
    }

    private sealed partial record RelayQuotaResponse(
        long EffectiveBytes,
        long StagedBytes,
        long ShareLinkBytes,
        long UsedBytes,
        long AvailableBytes);

    private sealed partial record MeQuotaDto(
        long EffectiveQuotaBytes,
        long UserStagedBytes,
        long UserShareLinkBytes,
        long UserUsedBytes,
        long AvailableBytes,
        string? Plan = null,
        bool SalesLive = false,
        string PaymentsMode = "off",
        IReadOnlyList<string>? AvailablePlans = null,
        int FounderLifetimeRemaining = 0,
        MeQuotaLimitsDto? Limits = null,
        MeQuotaUsageDto? Usage = null,
        MeQuotaSubscriptionDto? Subscription = null,
        string? UserId = null,
        string? AccountEmail = null,
        bool AccountIdentityIncluded = false,
        MeQuotaTransferAllowanceDto? TransferAllowance = null);
}
