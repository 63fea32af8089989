using Avalonia.Controls;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// The Transfers actions on a contact's clipboard offer, and blocking an offer's sender.
public partial class MainWindow
{
    /// <summary>Puts the offered clipboard on this device's clipboard, then marks it claimed and keeps it as history.</summary>
    private async Task AcceptContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) return;
        await RunContactClipboardOfferActionAsync(offer, canAccept: true, async (coordinator, isCurrent, ct) =>
        {
            var result = await coordinator.AcceptAsync(offer, async (bundle, token) =>
            {
                var clipboard = ContactClipboardResolverOverride is { } resolve ? resolve() : TopLevel.GetTopLevel(this)?.Clipboard;
                var written = clipboard is not null
                       && await ClipboardSyncService.ApplyContactBundleAndVerifyWithFallbackAsync(clipboard, bundle, isCurrent, token, () => IsActive) is not null;
                // This device's local apply is the signal the owner-bound acknowledgement filter waits for.
                if (written) _transferDualChannelSignals[WithScope(offer.OfferId, CaptureTransferContext())] = _deviceId ?? string.Empty;
                return written;
            }, ct);
            return result;
        }, succeeded: (context, settled, isCurrent, ct) => SaveConfirmedContactClipboardHistoryAsync(context, settled, isCurrent, ct));
    }

    /// <summary>Turns the offer down on the relay; the card leaves the waiting list.</summary>
    private Task DeclineContactClipboardOfferAsync(string offerId)
        => _contactClipboardOffers.TryGetValue(offerId, out var offer)
            ? DeclineContactClipboardOfferCoreAsync(offer)
            : Task.CompletedTask;

    private Task<bool> DeclineContactClipboardOfferCoreAsync(ContactClipboardOfferDto offer)
        => RunContactClipboardOfferActionAsync(offer, canAccept: true,
            (coordinator, _, ct) => coordinator.DeclineAsync(offer, ct),
            succeeded: (context, settled, isCurrent, ct) =>
            {
                _contactClipboardOffers.Remove(settled.OfferId);
                RemoveOfferStatus(settled.OfferId);
                LoadAllContactOffers();
                PublishTransferProjection(context);
                return Task.CompletedTask;
            });

    /// <summary>Declines the offer and blocks its sender.</summary>
    private async Task BlockContactClipboardOfferAsync(string offerId)
    {
        if (!_contactClipboardOffers.TryGetValue(offerId, out var offer)) return;
        var sender = offer.ParsedSenderId.ToString("D");
        var name = LookupContactClipboardDisplayName(offer.ParsedSenderId, sender) ?? Loc.T("ContactClipboard_SenderUnavailable");
        if (!await ConfirmContactBlockAsync(name, Loc.T("Transfers_Type_Clipboard"))) return;
        if (await DeclineContactClipboardOfferCoreAsync(offer))
            await BlockOfferContactAsync(sender, name);
    }

    /// <summary>Blocks the sender of a file offer after declining the offer.</summary>
    private async Task BlockOfferSenderAsync(string transferId)
    {
        var offer = _contactOffers?.FirstOrDefault(item => item.Id == transferId);
        if (offer is null || !offer.CanBlockSender) return;
        if (!await ConfirmContactBlockAsync(offer.SenderDisplayName, offer.FileName)) return;
        await DeclineContactOfferAsync(transferId);
        await BlockOfferContactAsync(offer.SenderUserId, offer.SenderDisplayName);
    }

    /// <summary>Takes back a clipboard item this account sent, while the contact has not taken it.</summary>
    private async Task RecallContactClipboardOfferAsync(string rowId)
    {
        if (!ContactClipboardRowId.TryParseOfferId(rowId, out var offerId)
            || !_contactClipboardSentOffers.TryGetValue(offerId, out var offer)
            || _contactClipboard is not { } coordinator)
            return;
        var context = CaptureTransferContext();
        var result = await coordinator.RecallAsync(offer, CancellationToken.None);
        if (!IsResultCurrent(context)) return;
        if (result.Status != ContactClipboardOperationStatus.Succeeded)
        {
            var text = result.ErrorCode switch
            {
                "not_found" => Loc.T("ContactClipboard_RecallGone"),
                "offer_settled" => Loc.T("ContactClipboard_RecallConflict"),
                _ => Loc.T("ContactClipboard_RecallTooLate"),
            };
            DiagLog.Warn("CONTACT-CLIPBOARD", $"recall failed offer={offerId} cause={result.ErrorCode}");
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"), text);
            return;
        }
        _contactClipboardSentOffers[offerId] = result.Offer ?? offer;
        PublishTransferProjection(context);
        await RefreshContactClipboardActionSourcesAsync();
    }

    /// <summary>
    /// One offer action under the clipboard lifecycle and transfer context it started in: a
    /// failure shows on the offer's card (or as a toast), a success runs <paramref name="succeeded"/>.
    /// </summary>
    private async Task<bool> RunContactClipboardOfferActionAsync(
        ContactClipboardOfferDto offer,
        bool canAccept,
        Func<ContactClipboardCoordinator, Func<bool>, CancellationToken, Task<ContactClipboardApplyOutcome>> action,
        Func<TransferOperationContext, ContactClipboardOfferDto, Func<bool>, CancellationToken, Task> succeeded)
    {
        var context = CaptureTransferContext();
        var lifecycle = CaptureContactClipboardLifecycle(out var generation);
        bool IsCurrent() => IsCurrentContactClipboardLifecycle(lifecycle, generation) && IsCurrentTransferContext(context);
        if (_contactClipboard is not { } coordinator)
        {
            ReportContactClipboardActionFailure(offer.OfferId, Loc.T("ContactClipboard_AcceptEnded"), canAccept, IsCurrent, "local:coordinator_unavailable");
            return false;
        }
        ContactClipboardApplyOutcome result;
        try { result = await action(coordinator, IsCurrent, lifecycle.Token); }
        catch (OperationCanceledException) { return false; }
        if (!IsCurrent()) return false;
        if (result.Status != ContactClipboardOperationStatus.Succeeded)
        {
            var text = result.ErrorCode switch
            {
                "local:declined" => Loc.T("ContactClipboard_AcceptDeclinedElsewhere"),
                "local:claimed" or "local:copied" => Loc.T("ContactClipboard_AcceptedElsewhere"),
                "local:recalled" => Loc.T("ContactClipboard_AcceptWithdrawn"),
                _ => Loc.T("ContactClipboard_AcceptEnded"),
            };
            ReportContactClipboardActionFailure(offer.OfferId, text,
                canAccept && result.Status == ContactClipboardOperationStatus.RetryableFailure, IsCurrent, result.ErrorCode);
            return false;
        }
        await succeeded(context, result.Offer ?? offer, IsCurrent, lifecycle.Token);
        if (IsCurrent()) await RefreshContactClipboardActionSourcesAsync();
        return true;
    }

    /// <summary>Blocks a contact on the relay; the outcome is shown as a toast.</summary>
    private async Task BlockOfferContactAsync(string contactUserId, string displayName)
    {
        var context = CaptureTransferContext();
        var serverUrl = ResolveContactApiServerUrl();
        if (string.IsNullOrWhiteSpace(contactUserId) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _)) return;
        var result = await BuildAccountNameClient(serverUrl, string.Empty, () => IsResultCurrent(context))
            .SetContactBlockedAsync(serverUrl, contactUserId, blocked: true);
        if (!IsResultCurrent(context)) return;
        if (!result.IsSuccess)
        {
            ShowFailureToast(Loc.T("Access_Toast_Title"), result.Outcome is NameChangeOutcome.HttpFailure && result.StatusCode is >= 400 and < 500
                ? Loc.T("Contacts_Book_BlockRefused")
                : Loc.T("Contacts_Book_BlockFailed"));
            return;
        }
        ShowToast(Loc.T("Access_Toast_Title"), Loc.TF("Contacts_Book_BlockedToast", displayName));
        await RefreshContactProjectionAsync(showFailureToast: true);
    }
}
