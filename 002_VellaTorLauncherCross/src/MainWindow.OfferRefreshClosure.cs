using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // What one incoming contact-clipboard refresh captured: the window, its source context and
    // the predicates ContactOfferRefreshClosure.ApplyRefresh uses on the per-offer maps.
    private sealed class ContactOfferRefreshScope
    {
        internal MainWindow mainWindow = null!;
        internal TransferOperationContext sourceContext = null!;
        internal Func<string, bool>? inFlightOfferFilter;
        internal Func<string, (string, bool, bool, long)>? offerStatusSelector;
        internal Func<KeyValuePair<string, TransferViewModel>, bool>? keptRowFilter;

        // The refresh still belongs to the signed-in account and device it started for.
        internal bool IsRefreshCurrent() => mainWindow.IsCurrentTransferContext(sourceContext);

        // An offer whose action is still running keeps its status through the rebuild.
        internal bool IsOfferActionInFlight(string offerId) =>
            mainWindow._contactClipboardActionInFlightOfferIds.Contains(offerId) ||
            mainWindow._contactClipboardApplyingOffers.Contains(offerId);

        internal (string, bool, bool, long) SnapshotOfferStatus(string offerId) => (
            mainWindow._contactClipboardOfferStatus.GetValueOrDefault(offerId) ?? string.Empty,
            mainWindow._contactClipboardOfferCanAccept.GetValueOrDefault(offerId),
            mainWindow._contactClipboardOfferAckOnly.GetValueOrDefault(offerId),
            mainWindow._contactClipboardOfferStatusRevision.GetValueOrDefault(offerId));

        // Rows not rebuilt from the stored records: local/own history and offers still applying.
        internal bool IsRowKeptThroughRebuild(KeyValuePair<string, TransferViewModel> row) =>
            row.Value.HistorySource is not Services.ClipboardHistorySource.AcceptedContact ||
            (ContactClipboardRowId.TryParseOfferId(row.Key, out var offerId) &&
             mainWindow._contactClipboardApplyingOffers.Contains(offerId));
    }

    private sealed partial class ContactOfferRefreshClosure
    {
        internal ContactOfferRefreshScope refreshScope = null!;
        internal (Dictionary<string, ContactClipboardLifecycleProjection> Item1,
            ContactClipboardHistoryRecord[] Item2,
            HashSet<Guid> Item3,
            bool Item4,
            bool Item5,
            IReadOnlyDictionary<Guid, string> Item6) prepared;
        internal long nowMs;
        internal Dictionary<string, ContactClipboardOfferDto> incoming = new(StringComparer.Ordinal);
        internal IReadOnlyDictionary<Guid, string> labels = new Dictionary<Guid, string>();
        internal Dictionary<string, ContactClipboardRecoveryAction> recoveryByOffer = new(StringComparer.Ordinal);
        internal ContactClipboardOfferSelection selection = null!;
        internal HashSet<string> unavailableJournals = new(StringComparer.Ordinal);
        internal HashSet<Guid> inactiveSenders = new();
        internal Func<KeyValuePair<string, TransferViewModel>, bool>? staleRowFilter;
        internal Func<ContactClipboardHistoryRecord, bool>? historyRecordFilter;
    }
}
