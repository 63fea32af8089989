using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Telling the user a contact's clipboard landed on this device, and the queue after a failed pull.
public partial class MainWindow
{
    /// <summary>One card per offer the relay confirmed as copied here, naming the sender when known.</summary>
    private void NotifyContactClipboardApplied(string offerId)
    {
        var sender = _contactClipboardOffers.TryGetValue(offerId, out var offer)
            ? LookupContactNameByParticipantId(offer.ParsedSenderId)
            : null;
        ShowToast(
            Loc.T("ContactClipboard_AppliedTitle"),
            string.IsNullOrWhiteSpace(sender)
                ? Loc.T("ContactClipboard_AppliedBody")
                : Loc.TF("ContactClipboard_AppliedFrom", sender));
    }

    /// <summary>
    /// After a pull that failed, the view keeps only what the coordinator still holds: offers past
    /// their expiry are forgotten there and their rows dropped here.
    /// </summary>
    private Task ApplyContactClipboardQueueStateAsync(ContactClipboardCoordinator coordinator, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        coordinator.RefreshOfferActions();
        var now = ContactClipboardNowUnixMs();
        var expired = _contactClipboardOffers
            .Where(pair => pair.Value.ExpiresAtUnixMs != 0 && (long)Math.Min(pair.Value.ExpiresAtUnixMs, long.MaxValue) <= now)
            .Select(pair => pair.Key)
            .ToList();
        if (expired.Count == 0) return Task.CompletedTask;
        foreach (var offerId in expired)
        {
            _contactClipboardOffers.Remove(offerId);
            _contactClipboardOfferRows.Remove(offerId);
            _contactClipboardOfferStatus.Remove(offerId);
            _contactClipboardOfferLabels.Remove(offerId);
            _contactClipboardOfferCanAccept.Remove(offerId);
            _contactClipboardOfferAckOnly.Remove(offerId);
            _contactClipboardOfferActions.Remove(offerId);
        }
        LoadAllContactOffers();
        return Task.CompletedTask;
    }
}
