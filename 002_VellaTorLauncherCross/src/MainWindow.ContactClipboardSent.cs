using System.Net;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// Sent contact-clipboard rows as the coordinator's sent poll projects them.
public partial class MainWindow
{
    // The pass still belongs to the profile and refresh epoch it started under.
    private bool CanRunContactClipboardRefresh(string? profileKey, long refreshStart) =>
        refreshStart == _contactClipboardRefreshEpoch
        && string.Equals(profileKey, _authTokenService.CurrentProfileKey, StringComparison.Ordinal);

    // Drops every per-offer status cache of one offer.
    private void RemoveOfferStatus(string offerId)
    {
        _contactClipboardOfferStatus.Remove(offerId);
        _contactClipboardOfferStatusRevision.Remove(offerId);
        _contactClipboardOfferCanAccept.Remove(offerId);
        _contactClipboardOfferAckOnly.Remove(offerId);
    }

    private static ContactClipboardCoordinatorMiss ToContactClipboardCoordinatorMiss(
        ContactClipboardCoordinatorOutcome.Miss miss) => miss.Failure switch
    {
        null => ContactClipboardCoordinatorMiss.NotReady,
        { IsCredentialFailure: true } => ContactClipboardCoordinatorMiss.Unauthenticated,
        // No session yet, a rate limit or a relay that is not answering: still loading.
        { Operation: ContactClipboardOperation.AccountAccess or ContactClipboardOperation.RateLimited } =>
            ContactClipboardCoordinatorMiss.NotReady,
        { Status: 0 or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError } =>
            ContactClipboardCoordinatorMiss.NotReady,
        _ => ContactClipboardCoordinatorMiss.FailedUnreported,
    };

    /// <summary>
    /// Replaces the sent offers and their rows with one page. Rows of offers still on the page keep
    /// their status and details; isolated items are reported once per shape.
    /// </summary>
    private void ApplyContactClipboardSentRows(
        IReadOnlyList<ContactClipboardOfferDto> offers,
        IReadOnlyList<ContactClipboardMalformedShape> rejected,
        Func<bool> isCurrent,
        string? profileKey)
    {
        // Rows belong to the profile they were read for.
        if (!isCurrent() || !string.Equals(profileKey, _authTokenService.CurrentProfileKey, StringComparison.Ordinal))
            return;
        var previous = new Dictionary<string, TransferViewModel>(_contactClipboardSentRows, StringComparer.Ordinal);
        _contactClipboardSentOffers.Clear();
        _contactClipboardSentRows.Clear();
        // The rows list under the account and device they were read for.
        _contactClipboardRowsOwner = CaptureTransferContext();
        foreach (var offer in offers)
        {
            _contactClipboardSentOffers[offer.OfferId] = offer;
            _contactClipboardSentRows[offer.OfferId] =
                BuildContactClipboardSentRow(offer, previous.GetValueOrDefault(offer.OfferId));
        }
        ReportContactClipboardMalformedOffers(
            new ContactClipboardOfferSelection(offers, rejected.Select(shape => new ContactClipboardRejectedOffer(shape)).ToArray()),
            incoming: false);
        // The sent poll applies its page off the UI thread; only the visible projection is posted.
        if (Dispatcher.UIThread.CheckAccess()) LoadAllContactOffers();
        else Dispatcher.UIThread.Post(() => { if (isCurrent()) LoadAllContactOffers(); });
    }

    private TransferViewModel BuildContactClipboardSentRow(ContactClipboardOfferDto offer, TransferViewModel? existing)
    {
        var created = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)offer.CreatedAtUnixMs));
        var label = LookupContactClipboardDisplayName(offer.ParsedRecipientId, existing?.CounterpartUserId ?? string.Empty);
        return new TransferViewModel
        {
            Id = ContactClipboardRowId.ForOffer(offer.OfferId),
            Direction = TransferDirection.Sent,
            ContentKind = TransferContentKind.Clipboard,
            FileName = Loc.T("Transfers_Type_Clipboard"),
            DeviceName = string.IsNullOrWhiteSpace(label) ? offer.RecipientParticipantId : label,
            CounterpartUserId = existing?.CounterpartUserId,
            CounterpartEmail = existing?.CounterpartEmail ?? string.Empty,
            ClipboardEncrypted = true,
            ClipboardContentType = ContactClipboardOfferContentType(offer.Format),
            SizeBytes = offer.BundleLength,
            SizeText = LauncherHelpers.FormatSize(ContactClipboardContentBytes(offer.Format, offer.BundleLength)),
            CreatedAtUtc = created,
            TimeAgo = LauncherHelpers.FormatTimeAgo(created),
            ExpiresAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)offer.ExpiresAtUnixMs))
                .ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            Status = existing?.Status ?? offer.State,
            DetailsText = existing?.DetailsText ?? string.Empty,
            DetailsLocalizationKey = existing?.DetailsLocalizationKey,
        };
    }

    /// <summary>
    /// Keeps the lifecycle of each sent offer. A live phase whose relay deadline had passed when the
    /// coordinator observed it no longer holds and is dropped.
    /// </summary>
    private void ApplyContactClipboardSentLifecycle(
        IReadOnlyDictionary<string, ContactClipboardLifecycleProjection> lifecycles,
        long observedAtUnixMs,
        Func<bool> isCurrent,
        string contextKey)
    {
        if (!isCurrent() || string.IsNullOrEmpty(contextKey)) return;
        foreach (var (offerId, lifecycle) in lifecycles)
        {
            if (!lifecycle.IsHistory && lifecycle.DeadlineUnixMs is { } deadline && deadline <= observedAtUnixMs)
                _contactClipboardLifecycles.Remove(offerId);
            else
                _contactClipboardLifecycles[offerId] = lifecycle;
        }
    }

    /// <summary>
    /// Writes the projected status onto the sent rows still shown; awaitRepaint reloads the list
    /// now (on the UI thread, waited for) instead of posting the reload.
    /// </summary>
    private void ApplyContactClipboardSentStatus(
        IReadOnlyList<ContactClipboardSentStatusRow> rows,
        Func<bool> isCurrent,
        bool awaitRepaint)
    {
        if (!isCurrent()) return;
        foreach (var status in rows)
        {
            if (!_contactClipboardSentRows.TryGetValue(status.OfferId, out var row)) continue;
            row.Status = status.Status;
            row.DetailsLocalizationKey = status.DetailsLocalizationKey;
            row.DetailsText = status.DetailsLocalizationKey is { Length: > 0 } key ? Loc.T(key) : string.Empty;
        }
        if (awaitRepaint)
            Dispatcher.UIThread.Invoke(LoadAllContactOffers);
        else
            Dispatcher.UIThread.Post(() =>
            {
                if (isCurrent()) LoadAllContactOffers();
            });
    }
}
