using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // What one incoming contact-clipboard refresh captured: the window, its source context and
    // the predicates ys.ken uses on the per-offer maps.
    private sealed class ContactOfferRefreshScope
    {
        internal MainWindow kda = null!;
        internal TransferOperationContext sourceContext = null!;
        internal Func<string, bool>? kdb;
        internal Func<string, (string, bool, bool, long)>? kdc;
        internal Func<KeyValuePair<string, TransferViewModel>, bool>? kdd;

        // The refresh still belongs to the signed-in account and device it started for.
        internal bool kdg() => kda.IsCurrentTransferContext(sourceContext);

        // An offer whose action is still running keeps its status through the rebuild.
        internal bool kdo(string offerId) =>
            kda._contactClipboardActionInFlightOfferIds.Contains(offerId) ||
            kda._contactClipboardApplyingOffers.Contains(offerId);

        internal (string, bool, bool, long) kdp(string offerId) => (
            kda._contactClipboardOfferStatus.GetValueOrDefault(offerId) ?? string.Empty,
            kda._contactClipboardOfferCanAccept.GetValueOrDefault(offerId),
            kda._contactClipboardOfferAckOnly.GetValueOrDefault(offerId),
            kda._contactClipboardOfferStatusRevision.GetValueOrDefault(offerId));

        // Rows not rebuilt from the stored records: local/own history and offers still applying.
        internal bool kdq(KeyValuePair<string, TransferViewModel> row) =>
            row.Value.HistorySource is not Services.ClipboardHistorySource.AcceptedContact ||
            (ContactClipboardRowId.TryParseOfferId(row.Key, out var offerId) &&
             kda._contactClipboardApplyingOffers.Contains(offerId));
    }

    private sealed partial class ys
    {
        internal ContactOfferRefreshScope kee = null!;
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
        internal Func<KeyValuePair<string, TransferViewModel>, bool>? keh;
        internal Func<ContactClipboardHistoryRecord, bool>? kei;
    }
}
