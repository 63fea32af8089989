using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>The relay's hint on replacing keys no device holds: allowed now, or from when; the read's error code.</summary>
internal sealed record ContactClipboardOrphanRekeyOffer(bool Available, DateTimeOffset? AvailableAtUtc, string? ErrorCode)
{
    public void Deconstruct(out bool available, out DateTimeOffset? availableAtUtc)
    {
        available = Available;
        availableAtUtc = AvailableAtUtc;
    }
}

/// <summary>What a trust decision on a contact's key set saved.</summary>
internal sealed record ContactSecurityMutationOutcome(ContactSecurityMutationStatus Status, long Revision);

// Account key custody: quarantine and orphan rekey reads, key recovery and replacement, trust
// confirmation, and key set grants between the account's own devices.
internal sealed partial class ContactClipboardCoordinator
{
    /// <summary>Grants this process sealed whose code was not yet shown, per join request id.</summary>
    private static readonly ConcurrentDictionary<Guid, string> PreparedGrants = new();

    private Guid? _lastPreparedGrant;

    /// <summary>The end of the account's key quarantine after a reset; null when none is running.</summary>
    public async Task<DateTimeOffset?> GetQuarantineEndsAtAsync(CancellationToken cancellationToken)
    {
        var status = await _wire.GetKeyStatusAsync(cancellationToken);
        return status.Value?.QuarantineEndsAtUnixMs is { } ends ? DateTimeOffset.FromUnixTimeMilliseconds(ends) : null;
    }

    /// <summary>Whether the relay allows replacing keys this device lost and no grant restores, and from when.</summary>
    public async Task<ContactClipboardOrphanRekeyOffer> GetOrphanRekeyOfferAsync(CancellationToken cancellationToken)
    {
        var status = await _wire.GetKeyStatusAsync(cancellationToken);
        if (!status.Succeeded || status.Value is not { } value)
            return new(false, null, status.Error?.Code ?? "key_status_unavailable");
        var lost = LocalKeySetMissing();
        return new(lost && value.OrphanRekeyAvailable,
            lost && value.OrphanRekeyAvailableAtUnixMs is { } at ? DateTimeOffset.FromUnixTimeMilliseconds(at) : null, null);
    }

    private bool LocalKeySetMissing()
    {
        var load = _store.LoadKeySet(Origin, _participant);
        load.DisposeKeySet();
        return load.Status == ContactSecurityLoadStatus.Missing;
    }

    /// <summary>
    /// Restores a missing local key set without asking the user: an automatic grant from another
    /// device when one waits, else first publication when the relay holds no keys. Keys the relay
    /// holds and no grant restores need another device's approval.
    /// </summary>
    public async Task<ContactClipboardRecoveryOutcome> TryAutoRecoverRekeyRequiredAsync(CancellationToken cancellationToken)
    {
        _cancelWork?.Invoke(cancellationToken);
        var own = await _wire.GetOwnKeySetAsync(cancellationToken);
        if (!own.Succeeded || own.Value is null)
            return new(false, own.Error?.Status == System.Net.HttpStatusCode.Unauthorized ? "unauthorized" : own.Error?.Code ?? "security_unavailable");
        if (!LocalKeySetMissing())
            return new(false, "state_conflict");
        if (own.Value.State != "current")
            return await ReplaceAsync(null, cancellationToken);
        if (await TryImportAutoOwnDeviceGrantAsync(own.Value, cancellationToken))
            return new(true, null);
        return new(false, "device_key_approval_required");
    }

    /// <summary>
    /// Gives this device a working key set: an automatic grant first; otherwise, when the user
    /// agreed (or rotation was asked for), new keys that replace the account's published ones.
    /// </summary>
    public async Task<ContactClipboardRecoveryOutcome> RecoverLocalKeySetAsync(CancellationToken cancellationToken,
        bool rotateCurrentKeys = false, bool userConfirmed = false)
    {
        var auto = await TryAutoRecoverRekeyRequiredAsync(cancellationToken);
        if (auto.Succeeded || !(rotateCurrentKeys || userConfirmed)) return auto;
        if (auto.ErrorCode is "unauthorized") return auto;
        return await ReplaceAsync("recover", cancellationToken);
    }

    /// <summary>Replaces keys the relay holds but no device of the account does, once the relay allows it.</summary>
    public async Task<ContactClipboardRecoveryOutcome> ReplaceOrphanedKeySetAsync(CancellationToken cancellationToken)
    {
        var (available, at) = await GetOrphanRekeyOfferAsync(cancellationToken);
        if (!available)
            return new(false, at is null ? "orphan_rekey_unavailable" : "orphan_rekey_cooldown", at);
        return await ReplaceAsync("orphan", cancellationToken);
    }

    /// <summary>
    /// The user's reset: new keys for the account, published; the relay then quarantines further
    /// resets. Only a device holding the current keys may reset them.
    /// </summary>
    public async Task<ContactClipboardRecoveryOutcome> ResetContactKeysAsync(CancellationToken cancellationToken)
    {
        var load = _store.LoadKeySet(Origin, _participant);
        var held = load.KeySet?.ExportPublic();
        load.DisposeKeySet();
        if (held is null) return new(false, "contact_key_reset_requires_holder");
        var own = await _wire.GetOwnKeySetAsync(cancellationToken);
        if (own.Value is { State: "current" } current
            && !current.KeySetHash.Equals(Convert.ToHexStringLower(held.Hash()), StringComparison.OrdinalIgnoreCase))
            return new(false, "contact_key_reset_requires_holder");
        return await ReplaceAsync("reset", cancellationToken);
    }

    /// <summary>
    /// New keys stored here only after the relay took them (<paramref name="reason"/> null: first
    /// publication). The revision follows the replaced local one.
    /// </summary>
    private async Task<ContactClipboardRecoveryOutcome> ReplaceAsync(string? reason, CancellationToken cancellationToken)
    {
        _cancelWork?.Invoke(cancellationToken);
        var old = _store.LoadKeySet(Origin, _participant);
        old.DisposeKeySet();
        var secret = ContactSecurityStore.NewSecret(old.Revision + 1);
        var keys = ContactSecurityStore.PublicOf(secret)!;
        if (!Admit(() => true)) return new(false, "lifecycle_retired");
        var published = reason is null
            ? await _wire.PublishOwnKeySetAsync(keys, cancellationToken)
            : await _wire.ReplaceOwnKeySetAsync(keys, reason, cancellationToken);
        if (!published.Succeeded)
            return new(false, published.Error?.Status == System.Net.HttpStatusCode.Unauthorized ? "unauthorized"
                : published.Error?.Code ?? "publish_failed");
        if (!_store.WriteSecret(Origin, _participant, secret))
            return new(false, "security_unavailable");
        _ownKeySetOnRelay = true;
        ClearCachedOffers();
        DiagLog.Ok("CONTACT-CLIPBOARD", $"own key set published reason={reason ?? "first"}");
        return new(true, null);
    }

    /// <summary>
    /// Pins the contact's key set shown in <paramref name="snapshot"/>: verified when the user
    /// compared the code, unverified when they replaced it without comparing. A different pinned
    /// key is only replaced by one of those two decisions.
    /// </summary>
    public ContactSecurityMutationOutcome ConfirmSecurity(ContactClipboardSecuritySnapshot snapshot,
        bool approveCurrentRemote, bool allowExplicitRemoteReplacement)
    {
        if (snapshot.RemoteKeySet is null || !(approveCurrentRemote || allowExplicitRemoteReplacement))
            return new(ContactSecurityMutationStatus.Blocked, 0);
        var load = _store.LoadTrust(Origin, snapshot.Scope);
        if (load.Status == ContactSecurityLoadStatus.Unavailable)
            return new(ContactSecurityMutationStatus.Unavailable, 0);
        var pinned = load.Record;
        var same = pinned is not null && pinned.PinnedKeySet.Hash().AsSpan().SequenceEqual(snapshot.RemoteKeySet.Hash());
        var status = approveCurrentRemote
            ? pinned is null || same ? ContactSecurityMutationStatus.Verified : ContactSecurityMutationStatus.KeyChangeAccepted
            : ContactSecurityMutationStatus.ExplicitReplacementAccepted;
        var record = new ContactTrustRecord(snapshot.Scope, snapshot.RemoteKeySet, (pinned?.Revision ?? 0) + 1, approveCurrentRemote);
        return _store.SaveTrust(Origin, record) ? new(status, record.Revision) : new(ContactSecurityMutationStatus.Unavailable, 0);
    }

    /// <summary>
    /// Seals this device's key set to another device of the account for a join (key) request and
    /// returns the code both devices show. The grant is remembered as prepared until its code was shown.
    /// </summary>
    public async Task<ContactClipboardDeviceGrantOutcome> GrantJoiningDeviceAsync(Guid joinRequestId, string recipientDeviceId,
        string recipientE2ePublicKey, bool auto, CancellationToken cancellationToken)
    {
        _cancelWork?.Invoke(cancellationToken);
        var secret = _store.ReadSecret(Origin, _participant);
        if (secret is null || ContactSecurityStore.PublicOf(secret) is not { } keys)
            return new(ContactClipboardDeviceGrantStatus.Failed, LocalKeySetMissing() ? "local_rekey_required" : "security_unavailable");
        var hash = Convert.ToHexStringLower(keys.Hash());
        var published = await EnsureOwnKeySetPublishedAsync(keys, cancellationToken);
        if (published is not null) return new(ContactClipboardDeviceGrantStatus.Failed, published);
        ContactKeySetGrantEnvelope.Sealed sealedGrant;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(secret);
            sealedGrant = ContactKeySetGrantEnvelope.Wrap(bytes, recipientE2ePublicKey, _participant, recipientDeviceId);
            CryptographicOperations.ZeroMemory(bytes);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return new(ContactClipboardDeviceGrantStatus.Failed, "recipient_key_invalid");
        }
        if (!Admit(() => true)) return new(ContactClipboardDeviceGrantStatus.Failed, "lifecycle_retired");
        var created = await _wire.CreateDeviceGrantAsync(new ContactClipboardDeviceGrantDto(joinRequestId.ToString("D"), recipientDeviceId, hash,
            sealedGrant.EphemeralPublicKeyBase64, sealedGrant.CiphertextBase64, sealedGrant.NonceBase64, auto), cancellationToken);
        if (!created.Succeeded)
            return new(ContactClipboardDeviceGrantStatus.Failed, created.Error?.Code ?? "grant_failed");
        var code = ContactKeySetGrantEnvelope.SecurityCode(hash, recipientE2ePublicKey);
        if (!auto) PreparedGrants[joinRequestId] = code;
        return new(ContactClipboardDeviceGrantStatus.Granted, null, code, JoinRequestId: joinRequestId);
    }

    /// <summary>
    /// A grant this device sealed (for one of <paramref name="pendingJoinRequestIds"/> when given)
    /// whose code was not yet shown: ConfirmationRequired with its code, else NoGrantNeeded.
    /// </summary>
    public async Task<ContactClipboardDeviceGrantOutcome> ResolvePreparedDeviceGrantAsync(IReadOnlyCollection<Guid>? pendingJoinRequestIds,
        CancellationToken cancellationToken)
    {
        var sent = await _wire.ListSentDeviceGrantsAsync(cancellationToken);
        if (!sent.Succeeded || sent.Value is null)
            return new(ContactClipboardDeviceGrantStatus.Failed, sent.Error?.Code ?? "grants_unavailable");
        foreach (var grant in sent.Value.Grants)
        {
            if (!Guid.TryParse(grant.JoinRequestId, out var id) || grant.Auto || !PreparedGrants.TryGetValue(id, out var code)) continue;
            if (pendingJoinRequestIds is not null && !pendingJoinRequestIds.Contains(id)) continue;
            _lastPreparedGrant = id;
            return new(ContactClipboardDeviceGrantStatus.ConfirmationRequired, null, code, JoinRequestId: id);
        }
        return new(ContactClipboardDeviceGrantStatus.NoGrantNeeded, null);
    }

    /// <summary>The code of the grant last resolved by this coordinator was shown; false when there is none.</summary>
    public bool AcknowledgePreparedDeviceGrant() =>
        _lastPreparedGrant is { } id && AcknowledgePreparedDeviceGrant(id);

    /// <summary>The code of this prepared grant was shown; false when it was not prepared here.</summary>
    public bool AcknowledgePreparedDeviceGrant(Guid joinRequestId) => PreparedGrants.TryRemove(joinRequestId, out _);

    /// <summary>Reads the grant sealed to this device for a join request: its code and whether the user already confirmed it.</summary>
    public async Task<ContactClipboardDeviceGrantOutcome> InspectJoiningDeviceGrantAsync(Guid joinRequestId, string ownE2ePublicKey,
        CancellationToken cancellationToken)
    {
        var grant = await _wire.GetDeviceGrantAsync(joinRequestId.ToString("D"), cancellationToken);
        if (!grant.Succeeded || grant.Value is null)
            return new(ContactClipboardDeviceGrantStatus.Failed, grant.Error?.Code ?? "grant_unavailable", JoinRequestId: joinRequestId);
        var code = ContactKeySetGrantEnvelope.SecurityCode(grant.Value.KeySetHash, ownE2ePublicKey);
        return new(ContactClipboardDeviceGrantStatus.ConfirmationRequired, null, code,
            _store.GrantConfirmed(Origin, _participant, joinRequestId, code), JoinRequestId: joinRequestId);
    }

    /// <summary>Saves the user's confirmation of a grant's code on this device.</summary>
    public bool ConfirmInspectedJoiningDeviceGrant(Guid joinRequestId, string securityCode) =>
        !string.IsNullOrWhiteSpace(securityCode) && _store.NoteGrantConfirmed(Origin, _participant, joinRequestId, securityCode);

    /// <summary>
    /// Opens the grant sealed to this device with its device key, checks it carries the account's
    /// published key set and the confirmed code, stores it and acknowledges it on the relay.
    /// </summary>
    public async Task<ContactClipboardDeviceGrantOutcome> ImportJoiningDeviceGrantAsync(Guid joinRequestId, DeviceKeyPair deviceKey,
        string securityCode, CancellationToken cancellationToken, Func<bool>? stillCurrent = null)
    {
        var grant = await _wire.GetDeviceGrantAsync(joinRequestId.ToString("D"), cancellationToken);
        if (!grant.Succeeded || grant.Value is null)
            return new(ContactClipboardDeviceGrantStatus.Failed, grant.Error?.Code ?? "grant_unavailable", JoinRequestId: joinRequestId);
        var expected = ContactKeySetGrantEnvelope.SecurityCode(grant.Value.KeySetHash, deviceKey.ExportPublicKeyBase64());
        if (!string.Equals(expected, securityCode, StringComparison.Ordinal)
            || !_store.GrantConfirmed(Origin, _participant, joinRequestId, securityCode))
            return new(ContactClipboardDeviceGrantStatus.Failed, "grant_code_not_confirmed", JoinRequestId: joinRequestId);
        return await ImportGrantAsync(grant.Value, deviceKey, stillCurrent, cancellationToken) is { } error
            ? new(ContactClipboardDeviceGrantStatus.Failed, error, JoinRequestId: joinRequestId)
            : new(ContactClipboardDeviceGrantStatus.Imported, null, securityCode, true, JoinRequestId: joinRequestId);
    }

    /// <summary>Null when the grant was opened, matched the published key set, stored and acknowledged; else the error code.</summary>
    private async Task<string?> ImportGrantAsync(ContactClipboardDeviceGrantDto grant, DeviceKeyPair deviceKey, Func<bool>? stillCurrent,
        CancellationToken cancellationToken)
    {
        var own = await _wire.GetOwnKeySetAsync(cancellationToken);
        if (!own.Succeeded || own.Value is not { State: "current" } published) return own.Error?.Code ?? "own_key_set_unavailable";
        if (!string.Equals(published.KeySetHash, grant.KeySetHash, StringComparison.OrdinalIgnoreCase)) return "grant_key_set_stale";
        string secret;
        try
        {
            var bytes = ContactKeySetGrantEnvelope.Unwrap(new(grant.EphemeralPublicKey, grant.Ciphertext, grant.Nonce),
                deviceKey, _participant, _wire.DeviceId);
            secret = Encoding.UTF8.GetString(bytes);
            CryptographicOperations.ZeroMemory(bytes);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return "grant_unreadable";
        }
        if (ContactSecurityStore.PublicOf(secret) is not { } keys
            || !Convert.ToHexStringLower(keys.Hash()).Equals(grant.KeySetHash, StringComparison.OrdinalIgnoreCase))
            return "grant_unreadable";
        if (stillCurrent is not null && !stillCurrent()) return "account_changed";
        if (!Admit(() => true)) return "lifecycle_retired";
        if (!_store.WriteSecret(Origin, _participant, secret)) return "security_unavailable";
        _ownKeySetOnRelay = true;
        var acked = await _wire.AcknowledgeDeviceGrantAsync(grant.JoinRequestId, cancellationToken);
        if (!acked.Succeeded)
            DiagLog.Warn("CONTACT-CLIPBOARD", "device grant imported but not acknowledged code=" + acked.Error?.Code);
        return null;
    }

    /// <summary>
    /// Imports an automatic grant another device of the account sealed to this device for the
    /// published key set <paramref name="published"/>; when none waits, asks the account's devices for one.
    /// </summary>
    public async Task<bool> TryImportAutoOwnDeviceGrantAsync(ContactClipboardKeySetDto published, CancellationToken cancellationToken)
    {
        _cancelWork?.Invoke(cancellationToken);
        using var deviceKey = _ownDeviceKeyPairProvider?.Invoke();
        if (deviceKey is null || published.State != "current") return false;
        var grant = await _wire.GetDeviceGrantAsync("auto", cancellationToken);
        if (grant.Succeeded && grant.Value is { } found
            && string.Equals(found.KeySetHash, published.KeySetHash, StringComparison.OrdinalIgnoreCase))
        {
            var error = await ImportGrantAsync(found, deviceKey, null, cancellationToken);
            if (error is null) return true;
            DiagLog.Warn("CONTACT-CLIPBOARD", "automatic device grant not imported code=" + error);
            return false;
        }
        if (Admit(() => true))
            await _wire.RequestDeviceGrantAsync(deviceKey.ExportPublicKeyBase64(), cancellationToken);
        return false;
    }

    /// <summary>
    /// Seals this device's key set to each other device of the account that asked for it with the
    /// device key it asked with; returns how many grants were sealed.
    /// </summary>
    public async Task<int> FulfillPendingOwnDeviceGrantsAsync(DeviceKeyPair? ownDevicePair, CancellationToken cancellationToken)
    {
        var requests = await _wire.ListDeviceGrantRequestsAsync(cancellationToken);
        if (!requests.Succeeded || requests.Value is null) return 0;
        var own = ownDevicePair?.ExportPublicKeyBase64();
        var fulfilled = 0;
        foreach (var request in requests.Value.Requests)
        {
            if (string.Equals(request.E2ePublicKey, own, StringComparison.Ordinal)) continue;
            // Automatic grants get an id of their own; the relay keys them by recipient device.
            var outcome = await GrantJoiningDeviceAsync(Guid.NewGuid(), request.DeviceId, request.E2ePublicKey, auto: true, cancellationToken);
            if (outcome.Succeeded) fulfilled++;
            else DiagLog.Warn("CONTACT-CLIPBOARD", "own-device auto grant not sealed code=" + outcome.ErrorCode);
        }
        return fulfilled;
    }
}
