/*
 * Builds a coordinator from the signed-in account's relay credentials, then serves two window
 * passes that both read and write the process-wide offer memory. PollSentPresentationAsync lists
 * the account's sent offers, filters out malformed and duplicate rows, records the survivors as
 * committed, and maps each offer's effective status to a presentation phase and text key.
 * ReceiveSharedAsync runs one incoming offer through a series of checks: account and recipient,
 * local lifecycle, key set hashes, envelope digest and signature, then decryption and decoding. It
 * then claims the offer on the relay and returns the bundle to the caller, who from then on owns
 * and disposes it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

// The window's presentation passes: the sent list as rows, and receiving an offer shared with this account.
internal sealed partial class ContactClipboardCoordinator
{
    /// <summary>
    /// A coordinator for the signed-in account on <paramref name="syncEndpoint"/>; null without an
    /// account access token for that relay, a device id or an account participant id.
    /// </summary>
    public static ContactClipboardCoordinator? TryCreate(string syncEndpoint, AuthTokenService auth, ContactSecurityStore verificationKeys)
    {
        var token = auth.GetAccountAccessTokenForRelay(syncEndpoint);
        var device = auth.DeviceId;
        // All four inputs must be present, and the user id must parse to a non-empty Guid;
        // otherwise null is returned and no wire client is built.
        if (string.IsNullOrWhiteSpace(syncEndpoint) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(device)
            || !Guid.TryParse(auth.GetConfiguredUserId(), out var participant) || participant == Guid.Empty)
            return null;
        // Every call to this factory creates a new HttpClient with the timeout it is given and
        // that bearer token as the Authorization header.
        var wire = new ContactClipboardWireClient(syncEndpoint, token, device, (bearer, timeout) =>
        {
            var http = new HttpClient { Timeout = timeout };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            return http;
        });
        // With null cancel and admit hooks, Admit runs its work directly and no cancellation hook
        // fires; the clock falls back to the system clock.
        return new ContactClipboardCoordinator(verificationKeys, wire, syncEndpoint, participant, null, null, null);
    }

    /// <summary>
    /// Reads the sent offers and projects each valid one as a row with its lifecycle. Offers that fail
    /// the structural checks are isolated; a page with any makes reconciliation unproven.
    /// </summary>
    public async Task<ContactClipboardCoordinatorOutcome> PollSentPresentationAsync(
        ContactClipboardPresentationContext context, CancellationToken cancellationToken)
    {
        _cancelWork?.Invoke(cancellationToken);
        var page = await _wire.ListSentAsync(cancellationToken).ConfigureAwait(false);
        if (!page.Succeeded || page.Value is null)
        {
            // A failed page that carries no error comes back as a bare CallState with no failure
            // details.
            if (page.Error is not { } error) return new ContactClipboardCoordinatorOutcome.CallState();
            // A 429 from the relay is reported as RateLimited rather than as a sent-list failure;
            // any retry-after seconds become a TimeSpan.
            var operation = error.Status == HttpStatusCode.TooManyRequests
                ? ContactClipboardOperation.RateLimited
                : ContactClipboardOperation.SentList;
            return new ContactClipboardCoordinatorOutcome.Miss(new ContactClipboardCallResponse(
                operation,
                new ContactClipboardCallFailure(operation, error.Status, error.Code, error.Reason),
                error.RetryAfterSeconds is { } seconds ? TimeSpan.FromSeconds(seconds) : null));
        }

        var offers = new List<ContactClipboardOfferDto>();
        var rejected = new List<ContactClipboardRejectedOffer>();
        // Ordinal matching keeps the first row for an id and rejects later ones. For a page of [A,
        // A, bad], offers is [A] and rejected is [DuplicateIdentity, InvalidMetadata].
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var offer in page.Value.Offers)
        {
            if (!ContactClipboardOfferValidator.IsValidOffer(offer, _server, _participant, incoming: false))
                rejected.Add(new(ContactClipboardMalformedShape.InvalidMetadata));
            else if (!seen.Add(offer.OfferId))
                rejected.Add(new(ContactClipboardMalformedShape.DuplicateIdentity));
            else
                offers.Add(offer);
        }
        // This is skipped when context.IsCurrent returns false. A committed row replaces the
        // remembered offer only when its revision is at least as new, and it keeps the local
        // status.
        LifecyclesCommitted(offers, context.IsCurrent);

        var lifecycles = new Dictionary<string, ContactClipboardLifecycleProjection>(StringComparer.Ordinal);
        var rows = new List<ContactClipboardSentStatusRow>();
        foreach (var offer in offers)
        {
            // A local status such as declined or recalled overrides a relay state that still reads
            // pending.
            var status = EffectiveLifecycleStatus(offer);
            // Any status not listed, for example a local "recalled", falls through to
            // HistoryUnknown.
            var (phase, textKey) = status switch
            {
                "pending" => (ContactClipboardPresentationPhase.Acknowledgement, "ContactClipboard_WaitingAcceptance"),
                "claimed" => (ContactClipboardPresentationPhase.History, "ContactClipboard_HistoryConfirmed"),
                "declined" => (ContactClipboardPresentationPhase.History, "ContactClipboard_HistoryNotReceived"),
                "expired" => (ContactClipboardPresentationPhase.History, "ContactClipboard_Expired"),
                _ => (ContactClipboardPresentationPhase.History, "ContactClipboard_HistoryUnknown"),
            };
            // A claimed offer reads as copied on the sender's row, as in the lifecycle policy's history.
            var shown = status == "claimed" ? "copied" : status;
            // Only pending rows carry an expiry. Clamping to long.MaxValue stops the cast from
            // wrapping for very large relay values.
            lifecycles[offer.OfferId] = new ContactClipboardLifecycleProjection(phase, shown, textKey, false, false,
                status == "pending" ? (long)Math.Min(offer.ExpiresAtUnixMs, long.MaxValue) : null);
            rows.Add(new ContactClipboardSentStatusRow(offer.OfferId, shown, textKey));
        }
        var projection = new ContactClipboardSentProjection(offers, rejected, lifecycles, rows);
        // A single rejected row marks the whole pass as unreconciled, even though the valid rows
        // are still projected.
        return rejected.Count > 0
            ? new ContactClipboardCoordinatorOutcome.ReconciliationUnavailable(projection)
            : new ContactClipboardCoordinatorOutcome.Success(projection, context);
    }

    /// <summary>
    /// Receives one offer shared with this account: opens it (sender keys, signature and digest must
    /// hold), claims it on the relay and hands back the bundle. An offer the sender ended reports
    /// RemoteEnded; a cancelled receive reports Interrupted. The destinations are not used here: a
    /// clipboard receipt carries no files to place.
    /// </summary>
    public async Task<ContactClipboardSharedReceiveResult> ReceiveSharedAsync(
        TransferOperationContext context,
        ContactClipboardOfferDto offer,
        FolderContentDestinationResolver destinations,
        CancellationToken cancellationToken)
    {
        // The catch below handles only cancellation of this token; any other exception propagates
        // to the caller.
        try
        {
            if (!Guid.TryParse(context.OwnerAccountId, out var owner) || owner != _participant)
                return new ContactClipboardSharedReceiveResult.NotReceived("wrong_account");
            if (offer.Direction != ShareOfferDirections.Incoming || offer.ParsedRecipientId != _participant)
                return new ContactClipboardSharedReceiveResult.NotReceived("not_shared");
            // Offers already settled here or on the relay return their state name as the reason.
            var state = EffectiveLifecycleStatus(offer);
            if (state is "claimed" or "copied" or "declined")
                return new ContactClipboardSharedReceiveResult.NotReceived(state);
            // Any other non-pending state, or one that CanAccept refuses (past its expiry or in an
            // unsupported format), counts as ended remotely. Passing terminalTombstone with an
            // isCurrent that always returns true also drops the offer from memory.
            if (state != "pending" || !CanAccept(offer))
                return new ContactClipboardSharedReceiveResult.RemoteEnded(
                    ProjectDropLifecycle(offer, false, false, false, true, 0, () => true));

            var (security, local) = await InspectCoreAsync(offer.ParsedSenderId, cancellationToken).ConfigureAwait(false);
            // Disposes the local key set when the method exits; a null value is allowed by the
            // using declaration.
            using var _ = local;
            if (local is null || security.RemoteKeySet is null || security.LocalKeySet is null)
                return new ContactClipboardSharedReceiveResult.NotReceived(security.ErrorCode);
            // Both hashes must match what the offer was sealed against, compared
            // case-insensitively as lowercase hex.
            if (!Convert.ToHexStringLower(security.RemoteKeySet.Hash()).Equals(offer.SenderKeySetHash, StringComparison.OrdinalIgnoreCase)
                || !Convert.ToHexStringLower(security.LocalKeySet.Hash()).Equals(offer.RecipientKeySetHash, StringComparison.OrdinalIgnoreCase))
                return new ContactClipboardSharedReceiveResult.NotReceived("key_changed");

            var fetched = await _wire.GetEnvelopeAsync(offer.OfferId, cancellationToken).ConfigureAwait(false);
            if (!fetched.Succeeded || fetched.Value is null)
                return new ContactClipboardSharedReceiveResult.NotReceived(
                    fetched.Error?.Status == HttpStatusCode.NotFound ? "not_found" : fetched.Error?.Code ?? "envelope_unavailable");
            ClipboardBundle bundle;
            string digest;
            try
            {
                var envelope = Convert.FromBase64String(fetched.Value.Envelope);
                // The signed bytes are the offer id, a newline, the lowercased recipient hash, a
                // newline, then the envelope. These are the same bytes SendCoreAsync signs.
                if (!Convert.ToHexStringLower(SHA256.HashData(envelope)).Equals(offer.EnvelopeDigest, StringComparison.OrdinalIgnoreCase)
                    || !ContactClipboardEnvelope.Verify(security.RemoteKeySet,
                        SignedBytes(offer.OfferId, offer.RecipientKeySetHash.ToLowerInvariant(), envelope),
                        Convert.FromBase64String(fetched.Value.Signature)))
                    return new ContactClipboardSharedReceiveResult.NotReceived("invalid_signature");
                var plain = local.Open(envelope);
                // The receipt digest covers the decrypted plaintext, not the envelope.
                digest = Convert.ToHexStringLower(SHA256.HashData(plain));
                bundle = ClipboardBundleCodec.Decode(plain);
                CryptographicOperations.ZeroMemory(plain);
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or ClipboardBundleFormatException)
            {
                // Bad Base64, crypto failures and malformed bundles all report the same reason.
                return new ContactClipboardSharedReceiveResult.NotReceived("invalid_signature");
            }

            _cancelWork?.Invoke(cancellationToken);
            // Admission is checked only after opening, so each early return from here on must
            // dispose the decoded bundle.
            if (!Admit(() => true))
            {
                bundle.Dispose();
                return new ContactClipboardSharedReceiveResult.Interrupted();
            }
            // The claim sends the bundle's version as the format.
            var acked = await _wire.AcknowledgeAsync(offer, "claimed", bundle.Version, cancellationToken).ConfigureAwait(false);
            if (!acked.Succeeded || acked.Value is null)
            {
                bundle.Dispose();
                return new ContactClipboardSharedReceiveResult.NotReceived(acked.Error?.Code ?? "acknowledgement_failed");
            }
            // The offer is remembered as copied only after the relay confirms the claim.
            Offers[offer.OfferId] = new OfferMemory(acked.Value, "copied");
            var lifecycle = ProjectDropLifecycle(acked.Value, false, false, false, false, 0, () => true);
            // Ownership of the bundle passes to the caller with the Received result.
            return new ContactClipboardSharedReceiveResult.Received(
                lifecycle,
                new ContactClipboardSharedReceipt(digest, bundle.IsImage ? "image" : "text", offer.SenderParticipantId),
                bundle);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Matches only when this token was cancelled. An OperationCanceledException raised
            // while the token is still live, such as an HttpClient timeout, is not caught here.
            return new ContactClipboardSharedReceiveResult.Interrupted();
        }
    }
}
