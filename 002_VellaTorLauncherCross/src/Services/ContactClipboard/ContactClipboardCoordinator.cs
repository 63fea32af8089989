using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Contacts;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Contact clipboard for one account participant on one relay: seals a bundle to a contact's key set
/// and offers it, opens and acknowledges offers sent to this account, and keeps what this process
/// knows about each offer between relay refreshes.
/// </summary>
internal sealed partial class ContactClipboardCoordinator
{
    /// <summary>How long an offer waits on the relay for the contact.</summary>
    private static readonly TimeSpan OfferLifetime = TimeSpan.FromHours(24);

    /// <summary>Per offer id: the last committed relay row and what this device did with it.</summary>
    private static readonly ConcurrentDictionary<string, OfferMemory> Offers = new(StringComparer.Ordinal);

    private sealed record OfferMemory(ContactClipboardOfferDto Offer, string? LocalStatus);

    private readonly ContactSecurityStore _store;
    private readonly ContactClipboardWireClient _wire;
    private readonly string _server;
    private readonly Guid _participant;
    private readonly Action<CancellationToken>? _cancelWork;
    private readonly Func<Func<bool>, bool>? _admitOperation;
    private readonly TimeProvider _clock;
    private volatile bool _ownKeySetOnRelay;

    public ContactClipboardCoordinator(
        ContactSecurityStore store,
        ContactClipboardWireClient wire,
        string server,
        Guid participant,
        Action<CancellationToken>? cancelWork,
        Func<Func<bool>, bool>? admitOperation,
        Func<DeviceKeyPair?>? ownDeviceKeyPairProvider,
        Func<CancellationToken, Task>? startKeyCustodyRepairAsync,
        TimeProvider? clock = null)
    {
        _store = store;
        _wire = wire;
        _server = server;
        _participant = participant;
        _cancelWork = cancelWork;
        _admitOperation = admitOperation;
        _clock = clock ?? TimeProvider.System;
    }

    public ContactClipboardCoordinator(
        ContactSecurityStore store,
        ContactClipboardWireClient wire,
        string server,
        Guid participant,
        Action<CancellationToken>? beginReceiverMutation,
        Func<Func<bool>, bool>? tryEnterReceiverTransferAdoptionBarrier,
        Func<DeviceKeyPair?>? pendingWrapDeviceKeyProvider)
        : this(store, wire, server, participant, beginReceiverMutation, tryEnterReceiverTransferAdoptionBarrier,
            pendingWrapDeviceKeyProvider, null)
    {
    }

    /// <summary>Test hook run before a receipt (acknowledgement) is sent; may throw to stop it.</summary>
    public Func<Guid, CancellationToken, Task>? QaBeforeReceiptSigning { get; init; }

    /// <summary>Contacts whose clipboard offers the user archived; their live offers show as history.</summary>
    public HashSet<string> ArchivedPeerIdentities { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Forgets what this process remembers about one contact: its remembered offers and archive mark.</summary>
    public Task ForgetRouteLockAsync(string participantIdentity, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArchivedPeerIdentities.Remove(participantIdentity);
        if (Guid.TryParse(participantIdentity, out var peer))
            foreach (var (id, known) in Offers)
                if (known.Offer.ParsedSenderId == peer || known.Offer.ParsedRecipientId == peer)
                    Offers.TryRemove(id, out _);
        return Task.CompletedTask;
    }

    /// <summary>Forgets every offer remembered in this process (owner change, capability lost).</summary>
    public static void ClearCachedOffers() => Offers.Clear();

    private long NowUnixMs => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    private string Origin => ContactClipboardCanonical.NormalizeRelayOrigin(_server);

    /// <summary>Runs <paramref name="work"/> only while the owner's checks admit it.</summary>
    private bool Admit(Func<bool> work) => _admitOperation is null ? work() : _admitOperation(work);

    /// <summary>
    /// Reads this device's key set and the contact's published one. Proceeding needs both; the keys
    /// are then to be compared by security code (VerifyRequired).
    /// </summary>
    public async Task<ContactClipboardSecuritySnapshot> InspectSecurityAsync(Guid contactParticipant, CancellationToken cancellationToken)
    {
        var (snapshot, local) = await InspectCoreAsync(contactParticipant, cancellationToken);
        local?.Dispose();
        return snapshot;
    }

    private async Task<(ContactClipboardSecuritySnapshot Snapshot, ContactClipboardKeySet? Local)> InspectCoreAsync(
        Guid contactParticipant, CancellationToken cancellationToken)
    {
        _cancelWork?.Invoke(cancellationToken);
        var scope = new ContactTrustScope(_participant, contactParticipant);
        var load = _store.LoadKeySet(Origin, _participant);
        if (load.Status != ContactSecurityLoadStatus.Ready || load.KeySet is null)
        {
            load.DisposeKeySet();
            if (load.Status == ContactSecurityLoadStatus.Missing)
                _ownKeySetOnRelay = (await _wire.GetOwnKeySetAsync(cancellationToken)).Value?.State == "current";
            return (Snapshot(load.Status == ContactSecurityLoadStatus.Missing
                ? ContactClipboardSecurityState.RekeyRequired : ContactClipboardSecurityState.Unavailable,
                null, null, load.Status == ContactSecurityLoadStatus.Missing ? "local_rekey_required" : "local_security_unavailable"), null);
        }
        var local = load.KeySet;
        var localPublic = local.ExportPublic();
        var remote = await _wire.GetKeySetAsync(contactParticipant, cancellationToken);
        _cancelWork?.Invoke(cancellationToken);
        if (!remote.Succeeded || remote.Value is not { State: "current" } keys)
        {
            var error = remote.Error;
            var state = error?.Status switch
            {
                HttpStatusCode.Unauthorized => ContactClipboardSecurityState.AuthenticationRequired,
                HttpStatusCode.NotFound => ContactClipboardSecurityState.PeerNotProvisioned,
                _ when remote.Succeeded => ContactClipboardSecurityState.PeerNotProvisioned,
                _ when error?.Retryable == true => ContactClipboardSecurityState.TemporarilyUnavailable,
                _ => ContactClipboardSecurityState.Unavailable,
            };
            return (Snapshot(state, localPublic, null, error?.Code ?? "peer_not_provisioned"), local);
        }
        var remotePublic = keys.ToPublicKeySet();
        return (Snapshot(ContactClipboardSecurityState.VerifyRequired, localPublic, remotePublic, string.Empty,
            SecurityCode(localPublic, remotePublic)), local);

        ContactClipboardSecuritySnapshot Snapshot(ContactClipboardSecurityState state, ContactClipboardPublicKeySet? own,
            ContactClipboardPublicKeySet? theirs, string errorCode, string? code = null) =>
            new(state, own, theirs, scope, load.Revision, code, errorCode);
    }

    /// <summary>Both sides compute the same code: SHA-256 over the two key set hashes in byte order, as six groups of five digits.</summary>
    private static string SecurityCode(ContactClipboardPublicKeySet a, ContactClipboardPublicKeySet b)
    {
        var (first, second) = (a.Hash(), b.Hash());
        if (first.AsSpan().SequenceCompareTo(second) > 0) (first, second) = (second, first);
        var digest = SHA256.HashData([.. first, .. second]);
        return string.Join(' ', Enumerable.Range(0, 6).Select(i =>
            (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(digest.AsSpan(i * 4)) % 100000).ToString("D5")));
    }

    /// <summary>
    /// Seals <paramref name="bundle"/> to the contact's published key set, signs it with this device's
    /// key set and offers it on the relay. The lease tracks the ciphertext while the send runs and is
    /// retired when it ends, except after a retryable failure, so the same request can be sent again.
    /// This envelope carries no comment, so a given comment is reported as dropped.
    /// </summary>
    public async Task<ContactClipboardSendOutcome> SendAsync(
        ClipboardBundle bundle,
        Guid contactParticipant,
        string deviceName,
        Guid offerId,
        ContactClipboardSendLease lease,
        CancellationToken cancellationToken,
        string? comment = null)
    {
        if (lease.IsRetired)
            return new(ContactClipboardOperationStatus.Failed, null, null, "send_retired", null);
        var retire = true;
        try
        {
            var outcome = await SendCoreAsync(bundle, contactParticipant, offerId, lease, cancellationToken, comment);
            retire = outcome.Status != ContactClipboardOperationStatus.RetryableFailure;
            return outcome;
        }
        finally
        {
            if (retire) lease.Retire();
        }
    }

    private async Task<ContactClipboardSendOutcome> SendCoreAsync(ClipboardBundle bundle, Guid contactParticipant, Guid offerId,
        ContactClipboardSendLease lease, CancellationToken cancellationToken, string? comment)
    {
        var (security, local) = await InspectCoreAsync(contactParticipant, cancellationToken);
        using var _ = local;
        // Own keys go to the relay first, so a contact can answer even when this send is blocked.
        var published = security.LocalKeySet is null ? null : await EnsureOwnKeySetPublishedAsync(security.LocalKeySet, cancellationToken);
        if (published is not null)
            return new(ContactClipboardOperationStatus.Blocked, null, security with { State = ContactClipboardSecurityState.RekeyRequired, ErrorCode = published },
                published, null);
        if (local is null || security.RemoteKeySet is null || security.LocalKeySet is null)
            return new(security.State == ContactClipboardSecurityState.TemporarilyUnavailable
                ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Blocked,
                null, security, security.ErrorCode, null);

        bundle.ThrowIfCleared();
        var plain = ClipboardBundleCodec.Encode(bundle);
        var envelope = ContactClipboardEnvelope.Seal(security.RemoteKeySet, plain);
        CryptographicOperations.ZeroMemory(plain);
        var id = offerId.ToString("D");
        var recipientHash = Convert.ToHexStringLower(security.RemoteKeySet.Hash());
        var signature = local.Sign(SignedBytes(id, recipientHash, envelope));
        if (!lease.Hold(ContactClipboardSendLease.Stage.InFlight, envelope.Length))
            return new(ContactClipboardOperationStatus.Failed, null, security, "send_retired", null);
        var request = new ContactClipboardOfferCreate(
            id,
            contactParticipant.ToString("D"),
            Convert.ToHexStringLower(security.LocalKeySet.Hash()),
            recipientHash,
            bundle.Version,
            (uint)ClipboardBundleCodec.EncodedLength(bundle),
            [bundle.IsImage ? "image" : bundle.IsRich ? "rich_text" : "text"],
            (ulong)(NowUnixMs + (long)OfferLifetime.TotalMilliseconds),
            Convert.ToBase64String(envelope),
            Convert.ToBase64String(signature),
            Convert.ToHexStringLower(SHA256.HashData(envelope)));
        if (!Admit(() => true))
            return new(ContactClipboardOperationStatus.Failed, null, security, "lifecycle_retired", null);
        var result = await _wire.CreateOfferAsync(request, cancellationToken);
        if (result.Succeeded && result.Value is { } offer)
        {
            Offers[offer.OfferId] = new OfferMemory(offer, null);
            return new(ContactClipboardOperationStatus.Succeeded, offer, security, string.Empty, null)
            {
                CommentDropped = !string.IsNullOrEmpty(comment),
            };
        }
        var error = result.Error!;
        var status = error.Code is "recipient_key_set_changed" or "sender_key_set_stale" or "peer_not_provisioned"
            ? ContactClipboardOperationStatus.Blocked
            : error.Retryable ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Failed;
        return new(status, null, status == ContactClipboardOperationStatus.Blocked
            ? security with { State = ContactClipboardSecurityState.Changed, ErrorCode = error.Code ?? string.Empty }
            : security, error.Code ?? "http_" + (int)error.Status, error.RetryAfterSeconds);
    }

    /// <summary>
    /// Publishes this device's public keys when the relay holds none for the account. Null when the
    /// relay holds exactly these keys; else the error code that blocks sending.
    /// </summary>
    private async Task<string?> EnsureOwnKeySetPublishedAsync(ContactClipboardPublicKeySet local, CancellationToken cancellationToken)
    {
        var own = await _wire.GetOwnKeySetAsync(cancellationToken);
        if (!own.Succeeded || own.Value is null) return own.Error?.Code ?? "own_key_set_unavailable";
        _ownKeySetOnRelay = own.Value.State == "current";
        if (own.Value.State == "current")
            return own.Value.KeySetHash.Equals(Convert.ToHexStringLower(local.Hash()), StringComparison.OrdinalIgnoreCase)
                ? null : "local_rekey_required";
        if (!Admit(() => true)) return "lifecycle_retired";
        var published = await _wire.PublishOwnKeySetAsync(local, cancellationToken);
        return published.Succeeded ? null : published.Error?.Code ?? "own_key_set_unavailable";
    }

    private static byte[] SignedBytes(string offerId, string recipientKeySetHash, byte[] envelope) =>
        [.. Encoding.UTF8.GetBytes(offerId + "\n" + recipientKeySetHash + "\n"), .. envelope];

    /// <summary>
    /// Opens an offer sent to this account (sender's published keys must match the offer and its
    /// signature; the envelope must open under this device's keys and hold a valid bundle), then
    /// acknowledges it on the relay as claimed with the bundle's format.
    /// </summary>
    public async Task<ContactClipboardApplyOutcome> RetryAcknowledgementAsync(ContactClipboardOfferDto offer, CancellationToken cancellationToken)
    {
        if (offer.Direction != ShareOfferDirections.Incoming || offer.ParsedOfferId == Guid.Empty)
            return new(ContactClipboardOperationStatus.Failed, offer, null, "offer_not_incoming");
        var (security, local) = await InspectCoreAsync(offer.ParsedSenderId, cancellationToken);
        using var _ = local;
        if (local is null || security.RemoteKeySet is null || security.LocalKeySet is null)
            return new(security.State == ContactClipboardSecurityState.TemporarilyUnavailable
                ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Blocked, offer, security, security.ErrorCode);
        if (!Convert.ToHexStringLower(security.RemoteKeySet.Hash()).Equals(offer.SenderKeySetHash, StringComparison.OrdinalIgnoreCase))
            return new(ContactClipboardOperationStatus.Blocked, offer, security with { State = ContactClipboardSecurityState.Changed }, "sender_key_set_changed");
        if (!Convert.ToHexStringLower(security.LocalKeySet.Hash()).Equals(offer.RecipientKeySetHash, StringComparison.OrdinalIgnoreCase))
            return new(ContactClipboardOperationStatus.Blocked, offer, security with { State = ContactClipboardSecurityState.RekeyRequired }, "local_rekey_required");

        var fetched = await _wire.GetEnvelopeAsync(offer.OfferId, cancellationToken);
        if (!fetched.Succeeded || fetched.Value is null)
            return new(fetched.Error?.Retryable == true ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Failed,
                offer, security, fetched.Error?.Code ?? "envelope_unavailable", RetryAfterSeconds: fetched.Error?.RetryAfterSeconds);
        uint format;
        try
        {
            var envelope = Convert.FromBase64String(fetched.Value.Envelope);
            if (!Convert.ToHexStringLower(SHA256.HashData(envelope)).Equals(offer.EnvelopeDigest, StringComparison.OrdinalIgnoreCase)
                || !ContactClipboardEnvelope.Verify(security.RemoteKeySet,
                    SignedBytes(offer.OfferId, offer.RecipientKeySetHash.ToLowerInvariant(), envelope),
                    Convert.FromBase64String(fetched.Value.Signature)))
                return new(ContactClipboardOperationStatus.Failed, offer, security, "envelope_signature_invalid");
            var plain = local.Open(envelope);
            using var bundle = ClipboardBundleCodec.Decode(plain);
            CryptographicOperations.ZeroMemory(plain);
            format = bundle.Version;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ClipboardBundleFormatException)
        {
            return new(ContactClipboardOperationStatus.Failed, offer, security, "envelope_unreadable");
        }

        if (QaBeforeReceiptSigning is { } hook)
            await hook(offer.ParsedOfferId, cancellationToken);
        _cancelWork?.Invoke(cancellationToken);
        if (!Admit(() => true))
            return new(ContactClipboardOperationStatus.Failed, offer, security, "lifecycle_retired");
        Offers[offer.OfferId] = new OfferMemory(offer, "copied");
        var acked = await _wire.AcknowledgeAsync(offer, "claimed", format, cancellationToken);
        if (!acked.Succeeded || acked.Value is null)
            return new(acked.Error?.Retryable == true ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Failed,
                offer, security, acked.Error?.Code ?? "acknowledgement_failed", format, RetryAfterSeconds: acked.Error?.RetryAfterSeconds);
        Offers[offer.OfferId] = new OfferMemory(acked.Value, "copied");
        return new(ContactClipboardOperationStatus.Succeeded, acked.Value, security, string.Empty, format, AppliedPersisted: true);
    }

    /// <summary>Records the relay rows the window committed, so later checks read the newest revision.</summary>
    public void LifecyclesCommitted(IEnumerable<ContactClipboardOfferDto> offers, Func<bool> isCurrent)
    {
        if (!isCurrent()) return;
        foreach (var offer in offers)
            Offers.AddOrUpdate(offer.OfferId, new OfferMemory(offer, null),
                (_, known) => offer.Revision >= known.Offer.Revision ? known with { Offer = offer } : known);
    }

    /// <summary>The relay state, unless this device already settled the offer and the relay has not caught up.</summary>
    public string EffectiveLifecycleStatus(ContactClipboardOfferDto offer) =>
        Offers.TryGetValue(offer.OfferId, out var known) && known.LocalStatus is { } local && offer.State == "pending"
            ? local
            : offer.State;

    /// <summary>An incoming, pending, unexpired offer in a format this build opens, not already taken on this device.</summary>
    public bool CanAccept(ContactClipboardOfferDto offer) =>
        offer.Direction == ShareOfferDirections.Incoming
        && EffectiveLifecycleStatus(offer) == "pending"
        && (offer.ExpiresAtUnixMs == 0 || (long)Math.Min(offer.ExpiresAtUnixMs, long.MaxValue) > NowUnixMs)
        && ContactClipboardOfferHeader.IsSupportedFormat(offer.Format);

    /// <summary>
    /// What this device knows of its receipt for an incoming offer: the relay shows it claimed; the
    /// journal is an Applied row when this process copied it; adopted when another device of the
    /// account claimed it.
    /// </summary>
    public Task<ContactClipboardReceiptObservation> ObserveIncomingReceiptAsync(ContactClipboardOfferDto offer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var copied = Offers.TryGetValue(offer.OfferId, out var known) && known.LocalStatus == "copied";
        var claimed = offer.State == "claimed" || known?.Offer.State == "claimed";
        var journal = copied ? new ContactClipboardApplyJournalEntry(ContactClipboardApplyState.Applied, known!.Offer.Revision, null) : null;
        return Task.FromResult(new ContactClipboardReceiptObservation(claimed, journal, false, claimed && !copied));
    }

    /// <summary>A history row is confirmed once this process saw the offer claimed on the relay or copied it here.</summary>
    public bool HasConfirmedHistoryProof(ContactClipboardHistoryRecord row) =>
        Offers.TryGetValue(row.OfferId.ToString("D"), out var known)
        && (known.LocalStatus == "copied" || known.Offer.State == "claimed");

    /// <summary>
    /// The history projection of an offer that dropped off the live list (expired, archived or
    /// tombstoned). Archived and tombstoned offers are forgotten while the pass is current.
    /// </summary>
    public ContactClipboardLifecycleProjection ProjectDropLifecycle(ContactClipboardOfferDto offer, bool canAccept, bool ackOnly,
        bool archiveLifetime, bool terminalTombstone, long statusSequence, Func<bool> isCurrent)
    {
        var copied = Offers.TryGetValue(offer.OfferId, out var known) && known.LocalStatus == "copied";
        var projection = copied || offer.State == "claimed" ? History("copied", "ContactClipboard_HistoryReceived")
            : ackOnly ? History("unconfirmed", "ContactClipboard_HistoryAppliedUnconfirmed")
            : canAccept || offer.State is "pending" or "expired" ? History("expired", "ContactClipboard_Expired")
            : History(EffectiveLifecycleStatus(offer), string.Empty);
        if ((archiveLifetime || terminalTombstone) && isCurrent())
            Offers.TryRemove(offer.OfferId, out _);
        return projection;

        static ContactClipboardLifecycleProjection History(string status, string textKey) =>
            new(ContactClipboardPresentationPhase.History, status, textKey, false, false);
    }

    /// <summary>This device's apply journal row for one offer revision, without any claim token.</summary>
    public ContactClipboardApplyJournalEntry? GetSecretFreeApplyJournal(string offerId, long offerRevision) =>
        Offers.TryGetValue(offerId, out var known) && known.LocalStatus == "copied" && known.Offer.OfferRevision == offerRevision
            ? new ContactClipboardApplyJournalEntry(ContactClipboardApplyState.Applied, known.Offer.Revision, null)
            : null;

    /// <summary>
    /// Hands the result of a local action on an incoming offer to the relay: a successful decline is
    /// acknowledged as declined; a successful accept is remembered as copied; a failed action forgets
    /// the local status so the offer can be taken again.
    /// </summary>
    public async Task DeliverActionResultAsync(ContactClipboardOfferDto offer, string operation, bool success, string? message,
        CancellationToken cancellationToken)
    {
        _cancelWork?.Invoke(cancellationToken);
        if (!success)
        {
            Offers.AddOrUpdate(offer.OfferId, new OfferMemory(offer, null), (_, known) => known with { LocalStatus = null });
            DiagLog.Warn("CONTACT-CLIPBOARD", $"{operation} failed for offer {offer.OfferId}: {message ?? "(no detail)"}");
            return;
        }
        if (operation is "decline" or "declined")
        {
            if (!Admit(() => true)) return;
            var declined = await _wire.AcknowledgeAsync(offer, "declined", null, cancellationToken);
            Offers[offer.OfferId] = new OfferMemory(declined.Value ?? offer, "declined");
            return;
        }
        Offers[offer.OfferId] = new OfferMemory(offer, "copied");
    }

    /// <summary>
    /// This device's public key set, published on the relay, for a manual transfer. Without local
    /// keys: security_unavailable when the relay holds the account's keys (lost here), else
    /// local_rekey_required; local keys the relay does not hold give local_rekey_required.
    /// </summary>
    public async Task<(ContactClipboardPublicKeySet? KeySet, string? ErrorCode)> EnsureLocalKeySetForManualTransferAsync(
        CancellationToken cancellationToken)
    {
        _cancelWork?.Invoke(cancellationToken);
        var load = _store.LoadKeySet(Origin, _participant);
        try
        {
            if (load.Status == ContactSecurityLoadStatus.Missing)
            {
                var own = await _wire.GetOwnKeySetAsync(cancellationToken);
                if (!own.Succeeded || own.Value is null) return (null, own.Error?.Code ?? "own_key_set_unavailable");
                _ownKeySetOnRelay = own.Value.State == "current";
                return (null, _ownKeySetOnRelay ? "security_unavailable" : "local_rekey_required");
            }
            if (load.Status != ContactSecurityLoadStatus.Ready || load.KeySet is null) return (null, "security_unavailable");
            var local = load.KeySet.ExportPublic();
            var error = await EnsureOwnKeySetPublishedAsync(local, cancellationToken);
            return error is null ? (local, null) : (null, error);
        }
        finally
        {
            load.DisposeKeySet();
        }
    }

    /// <summary>True when the relay holds this account's key set but this device's store has none (checked at the last inspection).</summary>
    public bool LocalKeySetLostOnThisDevice()
    {
        if (!_ownKeySetOnRelay) return false;
        var load = _store.LoadKeySet(Origin, _participant);
        load.DisposeKeySet();
        return load.Status == ContactSecurityLoadStatus.Missing;
    }

    /// <summary>
    /// Reads the incoming offers and remembers them. Offers this build can accept wait for the
    /// user's decision; offers copied here that the relay now shows claimed are reported once.
    /// </summary>
    public async Task<ContactClipboardPullResult> PullAndApplyAsync(string deviceId, string deviceName,
        bool returnOpenAfterApplied, CancellationToken ct)
    {
        _cancelWork?.Invoke(ct);
        // Contacts can only seal offers to keys the relay holds, so each pull makes sure this device's are there.
        var load = _store.LoadKeySet(Origin, _participant);
        try
        {
            if (load is { Status: ContactSecurityLoadStatus.Ready, KeySet: { } own }
                && await EnsureOwnKeySetPublishedAsync(own.ExportPublic(), ct) is { } unpublished)
                DiagLog.Warn("CONTACT-CLIPBOARD", "own key set not on relay: " + unpublished);
        }
        finally
        {
            load.DisposeKeySet();
        }
        var page = await _wire.ListIncomingAsync(ct);
        if (!page.Succeeded || page.Value is null)
            return new(page.Error?.Retryable == true ? ContactClipboardOperationStatus.RetryableFailure : ContactClipboardOperationStatus.Failed,
                null, [], page.Error?.Code ?? "incoming_unavailable");
        var approved = new List<string>();
        var decided = new List<string>();
        var mutated = false;
        foreach (var offer in page.Value.Offers)
        {
            var before = Offers.GetValueOrDefault(offer.OfferId);
            mutated |= before is null || before.Offer.Revision != offer.Revision;
            if (before is not null && CanAccept(before.Offer) && !CanAccept(offer))
                decided.Add(offer.OfferId);
            var known = Offers.AddOrUpdate(offer.OfferId, new OfferMemory(offer, null),
                (_, old) => offer.Revision >= old.Offer.Revision ? old with { Offer = offer } : old);
            if (known.LocalStatus == "copied" && offer.State == "claimed")
            {
                approved.Add(offer.OfferId);
                Offers[offer.OfferId] = known with { LocalStatus = "reported" };
            }
        }
        var waiting = page.Value.Offers.Where(CanAccept).ToArray();
        var status = waiting.Length > 0 ? ContactClipboardApplyStatus.RequiresDecision : ContactClipboardApplyStatus.Applied;
        return new(ContactClipboardOperationStatus.Succeeded, new ContactClipboardPullOutcome(status, waiting), approved, string.Empty,
            decided, mutated || approved.Count > 0);
    }

    /// <summary>The incoming offers for the account named by <paramref name="identity"/>; none for another relay.</summary>
    public async Task<IReadOnlyList<ContactClipboardOfferDto>> GetOffersAsync(string deviceId, VellaTor.Core.Auth.AccountStorageBinding identity,
        CancellationToken ct)
    {
        if (!string.Equals(identity.ServerUrl, Origin, StringComparison.Ordinal)) return [];
        _cancelWork?.Invoke(ct);
        var page = await _wire.ListIncomingAsync(ct);
        if (!page.Succeeded || page.Value is null) return [];
        LifecyclesCommitted(page.Value.Offers, () => true);
        return page.Value.Offers;
    }

    /// <summary>The security snapshot for a contact, or null when the contact has no participant id.</summary>
    public async Task<ContactClipboardSecuritySnapshot?> GetSecuritySnapshotAsync(string deviceId, string contactUserId, CancellationToken ct) =>
        Guid.TryParse(contactUserId, out var participant) && participant != Guid.Empty
            ? await InspectSecurityAsync(participant, ct)
            : null;

    /// <summary>Drops remembered offers that have expired on the relay.</summary>
    public void RefreshOfferActions()
    {
        var now = NowUnixMs;
        foreach (var (id, known) in Offers)
            if (known.Offer.ExpiresAtUnixMs != 0 && (long)Math.Min(known.Offer.ExpiresAtUnixMs, long.MaxValue) <= now)
                Offers.TryRemove(id, out _);
    }
}
