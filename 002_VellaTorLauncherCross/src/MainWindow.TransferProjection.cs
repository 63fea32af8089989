using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Services.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The receive side of the Transfers list for <paramref name="context"/>: the given rows, the
    /// contact batches this device received (their journals) and the contact batches offered to it;
    /// one row per transfer id, where a saved receipt wins over a pending row for the same id. A file
    /// saved from a contact batch is listed by its batch's row alone, not also by its receipt. Order
    /// is kept otherwise.
    /// </summary>
    private IEnumerable<TransferViewModel> ReceiveHistoryProjection(
        TransferOperationContext context, IEnumerable<TransferViewModel> rows)
    {
        if (!IsCurrentTransferContext(context)) return [];
        var journals = new ReceivedContactBatchStore().ForOwnerPage(context, null, int.MaxValue).Page;
        var batchReceipts = journals
            .SelectMany(batch => batch.Slots ?? [])
            .Select(slot => slot?.Receipt?.Id)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        var receivedContactBatches = journals.Select(batch => ContactBatchRow(context, batch));
        var contactOffers = _contactBatchIncomingContext is { } offersOwner && offersOwner.Matches(context)
            ? (_contactBatchIncoming ?? []).Select(offer => ContactOfferRow(context, offer))
            : [];
        var list = rows.Where(row => !batchReceipts.Contains(row.Id))
            .Concat(receivedContactBatches).Concat(contactOffers).ToList();
        var received = list
            .Where(row => !row.IsPendingReceive)
            .Select(row => row.Id)
            .ToHashSet(StringComparer.Ordinal);
        return list
            .Where(row => !row.IsPendingReceive || !received.Contains(row.Id))
            .DistinctBy(row => row.Id, StringComparer.Ordinal);
    }

    private readonly LastKnownRowsCache _lastKnownRows = new();
    private readonly TransferSourceSettledMemory _transferSourceSettled = new();
    private readonly TransfersLoadingWatch _transfersLoadingWatch = new();

    /// <summary>
    /// Last-known sent rows built from the local sent history. Rebuilt when the owner, the store
    /// version or location, or the display names change, and at most every two seconds otherwise
    /// so relative times stay fresh.
    /// </summary>
    private sealed class LastKnownRowsCache
    {
        private static readonly long MaxAgeMs = 2000;
        private (TransferOperationContext Context, long Version, string Stamp, object Names)? _key;
        private long _builtAtTick;
        private IReadOnlyList<TransferViewModel> _rows = [];

        public IReadOnlyList<TransferViewModel> GetOrBuild(
            TransferOperationContext context, long version, string stamp, object displayNames, long nowTick,
            Func<IReadOnlyList<TransferViewModel>> build)
        {
            if (_key is { } key
                && key.Context.Matches(context)
                && key.Version == version
                && string.Equals(key.Stamp, stamp, StringComparison.Ordinal)
                && ReferenceEquals(key.Names, displayNames)
                && nowTick - _builtAtTick < MaxAgeMs)
            {
                return _rows;
            }
            _rows = build();
            _key = (context, version, stamp, displayNames);
            _builtAtTick = nowTick;
            return _rows;
        }
    }
}
