// Stand-in for the remote relay server, which is not part of this product: contact clipboard under
// /contact-clipboard/v1. Each account publishes its public key set; an offer carries a bundle sealed
// to a contact's key set, which the contact fetches and acknowledges. The relay never sees plaintext.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace RelayServer;

public static class ContactClipboardRoutes
{
    public record KeySetRequest(string? SigningPublicKey, string? AgreementPublicKey);
    public record OfferRequest(string? OfferId, string? RecipientParticipantId, string? SenderKeySetHash, string? RecipientKeySetHash,
        uint Format, uint BundleLength, List<string>? PayloadKinds, ulong ExpiresAtUnixMs, string? Envelope, string? Signature, string? EnvelopeDigest);
    public record AckRequest(string? State, uint? AppliedFormat);

    sealed record KeySet(string Signing, string Agreement, string Hash);

    sealed class Offer
    {
        public required string Id { get; init; }
        public required Guid Sender { get; init; }
        public required Guid Recipient { get; init; }
        public required OfferRequest Request { get; init; }
        public required ulong CreatedAtUnixMs { get; init; }
        public string State { get; set; } = "pending";
        public uint? AppliedFormat { get; set; }
        public long Revision { get; set; } = 1;
        /// <summary>The relay's host the offer was made on; clients check it against their relay.</summary>
        public string RelayDomain { get; init; } = "";
    }

    sealed class Store
    {
        public Dictionary<Guid, string> Users { get; } = new();
        public Dictionary<Guid, KeySet> KeySets { get; } = new();
        public Dictionary<string, Offer> Offers { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<Guid, DateTimeOffset> PublishedAt { get; } = new();
        public Dictionary<Guid, DateTimeOffset> QuarantineUntil { get; } = new();
        public Dictionary<string, DeviceGrant> Grants { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, GrantRequest> GrantRequests { get; } = new(StringComparer.Ordinal);
    }

    public record ReplaceKeySetRequest(string? SigningPublicKey, string? AgreementPublicKey, string? Reason);
    public record DeviceGrantRequest(string? JoinRequestId, string? RecipientDeviceId, string? KeySetHash,
        string? EphemeralPublicKey, string? Ciphertext, string? Nonce, bool Auto);
    public record GrantRequestBody(string? E2ePublicKey);

    /// <summary>The account's key set sealed by one device to another device of the same account.</summary>
    public sealed record DeviceGrant(Guid Participant, string SenderDeviceId, DeviceGrantRequest Request, DateTimeOffset CreatedAtUtc)
    {
        public string State { get; set; } = "sealed";
    }

    /// <summary>A device of the account that holds no key set and asks its own devices for one.</summary>
    public sealed record GrantRequest(Guid Participant, string DeviceId, string E2ePublicKey, DateTimeOffset CreatedAtUtc);

    /// <summary>A rekey that replaces keys nobody holds waits this long after the last publish.</summary>
    static readonly TimeSpan OrphanRekeyCooldown = TimeSpan.FromMinutes(10);

    /// <summary>After a manual reset the account's keys stay put this long.</summary>
    static readonly TimeSpan ResetQuarantine = TimeSpan.FromHours(24);

    static readonly ConditionalWeakTable<RelayState, Store> Stores = new();

    /// <summary>An account's participant id: its user id when that is a GUID, else one derived from it.</summary>
    public static Guid ParticipantOf(string userId) =>
        Guid.TryParse(userId, out var id) ? id : new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(userId)).AsSpan(0, 16));

    static ulong Now => (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static object KeySetBody(Guid participant, KeySet? keys) => new
    {
        participantId = participant.ToString("D"), state = keys is null ? "missing" : "current",
        signingPublicKey = keys?.Signing ?? "", agreementPublicKey = keys?.Agreement ?? "", keySetHash = keys?.Hash ?? "",
        custodyApprovalRequired = false,
    };

    static object OfferBody(Offer o, Guid me)
    {
        var state = o.State == "pending" && o.Request.ExpiresAtUnixMs > 0 && o.Request.ExpiresAtUnixMs <= Now ? "expired" : o.State;
        return new
        {
            offerId = o.Id, revision = o.Revision, offerRevision = 1, direction = o.Sender == me ? "outgoing" : "incoming", state, relayDomain = o.RelayDomain,
            senderParticipantId = o.Sender.ToString("D"), recipientParticipantId = o.Recipient.ToString("D"),
            senderKeySetHash = o.Request.SenderKeySetHash ?? "", recipientKeySetHash = o.Request.RecipientKeySetHash ?? "",
            envelopeDigest = o.Request.EnvelopeDigest ?? "", envelopeVersion = 1, createdAtUnixMs = o.CreatedAtUnixMs,
            expiresAtUnixMs = o.Request.ExpiresAtUnixMs, format = o.Request.Format, bundleLength = o.Request.BundleLength,
            ciphertextLength = (uint)((o.Request.Envelope?.Length ?? 0) * 3 / 4), payloadKinds = o.Request.PayloadKinds ?? [],
            appliedFormat = o.AppliedFormat,
        };
    }

    /// <summary>Hash of a key set as the clients compute it: each key 4-byte big-endian length-prefixed, SHA-256, hex.</summary>
    static string Hash(byte[] signing, byte[] agreement)
    {
        var buffer = new byte[8 + signing.Length + agreement.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer, signing.Length);
        signing.CopyTo(buffer, 4);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(4 + signing.Length), agreement.Length);
        agreement.CopyTo(buffer, 8 + signing.Length);
        return Convert.ToHexStringLower(SHA256.HashData(buffer));
    }

    public static void MapContactClipboard(this WebApplication app, RelayState s)
    {
        var store = Stores.GetValue(s, _ => new Store());
        const string v1 = "/contact-clipboard/v1";

        bool Caller(HttpContext ctx, out Guid me, out IResult fail)
        {
            me = Guid.Empty;
            if (!s.TryUser(ctx, null, out var p, out fail)) return false;
            me = ParticipantOf(p.UserId!);
            store.Users[me] = p.UserId!;
            return true;
        }

        app.MapGet(v1 + "/me/keyset", (HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                return Results.Ok(KeySetBody(me, store.KeySets.GetValueOrDefault(me)));
            }
        });

        app.MapPut(v1 + "/me/keyset", (HttpContext ctx, KeySetRequest body) =>
        {
            byte[] signing, agreement;
            try
            {
                signing = Convert.FromBase64String(body.SigningPublicKey ?? "");
                agreement = Convert.FromBase64String(body.AgreementPublicKey ?? "");
            }
            catch (FormatException) { return Auth.Error(400, "invalid_key_set"); }
            if (signing.Length == 0 || agreement.Length == 0) return Auth.Error(400, "invalid_key_set");
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                if (store.KeySets.TryGetValue(me, out var held) && held.Hash != Hash(signing, agreement))
                    return Auth.Error(409, "key_set_exists");
                var keys = store.KeySets[me] = new KeySet(body.SigningPublicKey!, body.AgreementPublicKey!, Hash(signing, agreement));
                store.PublishedAt.TryAdd(me, DateTimeOffset.UtcNow);
                return Results.Ok(KeySetBody(me, keys));
            }
        });

        app.MapGet(v1 + "/participants/{id}/keyset", (HttpContext ctx, string id) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out _, out var fail)) return fail;
                if (!Guid.TryParse(id, out var participant)) return Auth.Error(400, "invalid_participant");
                return store.KeySets.TryGetValue(participant, out var keys)
                    ? Results.Ok(KeySetBody(participant, keys))
                    : Auth.Error(404, "peer_not_provisioned");
            }
        });

        app.MapPost(v1 + "/offers", (HttpContext ctx, OfferRequest body) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                if (!Guid.TryParse(body.OfferId, out var offerId) || !Guid.TryParse(body.RecipientParticipantId, out var recipient)
                    || string.IsNullOrEmpty(body.Envelope) || string.IsNullOrEmpty(body.Signature))
                    return Auth.Error(400, "invalid_offer");
                if (recipient == me) return Auth.Error(400, "self_offer");
                if (!store.KeySets.TryGetValue(me, out var own) || !string.Equals(own.Hash, body.SenderKeySetHash, StringComparison.OrdinalIgnoreCase))
                    return Auth.Error(409, "sender_key_set_stale");
                if (!store.KeySets.TryGetValue(recipient, out var theirs)) return Auth.Error(404, "peer_not_provisioned");
                if (!string.Equals(theirs.Hash, body.RecipientKeySetHash, StringComparison.OrdinalIgnoreCase))
                    return Auth.Error(409, "recipient_key_set_changed");
                var id = offerId.ToString("D");
                if (store.Offers.TryGetValue(id, out var existing))
                    return existing.Sender == me ? Results.Ok(OfferBody(existing, me)) : Auth.Error(409, "offer_id_taken");
                var offer = store.Offers[id] = new Offer { Id = id, Sender = me, Recipient = recipient, Request = body, CreatedAtUnixMs = Now, RelayDomain = ctx.Request.Host.Host };
                return Results.Ok(OfferBody(offer, me));
            }
        });

        IResult List(HttpContext ctx, bool incoming)
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                var offers = store.Offers.Values.Where(o => incoming ? o.Recipient == me : o.Sender == me)
                    .OrderBy(o => o.CreatedAtUnixMs).Select(o => OfferBody(o, me)).ToList();
                return Results.Ok(new { offers, nextCursor = (string?)null });
            }
        }
        app.MapGet(v1 + "/offers/incoming", (HttpContext ctx) => List(ctx, incoming: true));
        app.MapGet(v1 + "/offers/sent", (HttpContext ctx) => List(ctx, incoming: false));

        app.MapGet(v1 + "/offers/{id}/envelope", (HttpContext ctx, string id) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                if (!store.Offers.TryGetValue(id, out var offer) || (offer.Recipient != me && offer.Sender != me))
                    return Auth.Error(404, "not_found");
                if (offer.Request.ExpiresAtUnixMs > 0 && offer.Request.ExpiresAtUnixMs <= Now) return Auth.Error(410, "offer_expired");
                return Results.Ok(new { envelope = offer.Request.Envelope, signature = offer.Request.Signature });
            }
        });

        app.MapPost(v1 + "/offers/{id}/ack", (HttpContext ctx, string id, AckRequest body) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                if (!store.Offers.TryGetValue(id, out var offer) || offer.Recipient != me) return Auth.Error(404, "not_found");
                if (body.State is not ("claimed" or "declined")) return Auth.Error(400, "invalid_state");
                if (offer.State != "pending")
                    return offer.State == body.State ? Results.Ok(OfferBody(offer, me)) : Auth.Error(409, "offer_settled");
                offer.State = body.State;
                offer.AppliedFormat = body.AppliedFormat;
                offer.Revision++;
                return Results.Ok(OfferBody(offer, me));
            }
        });

        // The sender takes back an offer the contact has not settled yet.
        app.MapPost(v1 + "/offers/{id}/recall", (HttpContext ctx, string id) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                if (!store.Offers.TryGetValue(id, out var offer) || offer.Sender != me) return Auth.Error(404, "not_found");
                if (offer.State != "pending")
                    return offer.State == "recalled" ? Results.Ok(OfferBody(offer, me)) : Auth.Error(409, "offer_settled");
                offer.State = "recalled";
                offer.Revision++;
                return Results.Ok(OfferBody(offer, me));
            }
        });

        // Key status: the quarantine end after a reset and whether a replacement of keys that no
        // device holds any more (orphan rekey) is allowed, or from when.
        app.MapGet(v1 + "/me/key-status", (HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                var now = DateTimeOffset.UtcNow;
                long? quarantine = store.QuarantineUntil.TryGetValue(me, out var until) && until > now ? until.ToUnixTimeMilliseconds() : null;
                DateTimeOffset? orphanAt = store.KeySets.ContainsKey(me) && store.PublishedAt.TryGetValue(me, out var at) ? at + OrphanRekeyCooldown : null;
                return Results.Ok(new
                {
                    quarantineEndsAtUnixMs = quarantine,
                    orphanRekeyAvailable = orphanAt is { } a && a <= now && quarantine is null,
                    orphanRekeyAvailableAtUnixMs = orphanAt?.ToUnixTimeMilliseconds(),
                });
            }
        });

        // Replaces the published key set: "reset" (manual, starts a quarantine), "orphan" (keys no
        // device holds, after the cooldown) or "recover" (a device rotating keys it lost). Refused
        // while quarantined.
        app.MapPost(v1 + "/me/keyset/replace", (HttpContext ctx, ReplaceKeySetRequest body) =>
        {
            byte[] signing, agreement;
            try
            {
                signing = Convert.FromBase64String(body.SigningPublicKey ?? "");
                agreement = Convert.FromBase64String(body.AgreementPublicKey ?? "");
            }
            catch (FormatException) { return Auth.Error(400, "invalid_key_set"); }
            if (signing.Length == 0 || agreement.Length == 0 || body.Reason is not ("reset" or "orphan" or "recover"))
                return Auth.Error(400, "invalid_key_set");
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                var now = DateTimeOffset.UtcNow;
                if (store.QuarantineUntil.TryGetValue(me, out var until) && until > now) return Auth.Error(409, "contact_keys_quarantined");
                if (body.Reason == "orphan" && store.PublishedAt.TryGetValue(me, out var at) && at + OrphanRekeyCooldown > now)
                    return Auth.Error(409, "orphan_rekey_cooldown");
                var keys = store.KeySets[me] = new KeySet(body.SigningPublicKey!, body.AgreementPublicKey!, Hash(signing, agreement));
                store.PublishedAt[me] = now;
                if (body.Reason == "reset") store.QuarantineUntil[me] = now + ResetQuarantine;
                foreach (var stale in store.Grants.Where(g => g.Value.Participant == me && g.Value.State == "sealed").ToList())
                    store.Grants.Remove(stale.Key);
                return Results.Ok(KeySetBody(me, keys));
            }
        });

        // A device holding the account's key set seals it to another device of the account, for a
        // join (key) request id.
        app.MapPost(v1 + "/device-grants", (HttpContext ctx, DeviceGrantRequest body) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                if (string.IsNullOrWhiteSpace(body.JoinRequestId) || string.IsNullOrWhiteSpace(body.RecipientDeviceId)
                    || string.IsNullOrEmpty(body.Ciphertext) || string.IsNullOrEmpty(body.EphemeralPublicKey) || string.IsNullOrEmpty(body.Nonce))
                    return Auth.Error(400, "invalid_grant");
                if (!store.KeySets.TryGetValue(me, out var keys) || !string.Equals(keys.Hash, body.KeySetHash, StringComparison.OrdinalIgnoreCase))
                    return Auth.Error(409, "sender_key_set_stale");
                if (store.Grants.TryGetValue(body.JoinRequestId, out var existing) && existing.Participant != me)
                    return Auth.Error(409, "grant_id_taken");
                var grant = store.Grants[body.JoinRequestId] = new DeviceGrant(me, ctx.Request.Headers["X-Device-Id"].ToString(), body, DateTimeOffset.UtcNow);
                store.GrantRequests.Remove(me + "|" + body.RecipientDeviceId);
                return Results.Ok(GrantBody(body.JoinRequestId, grant));
            }
        });

        static object GrantBody(string id, DeviceGrant g) => new
        {
            joinRequestId = id, recipientDeviceId = g.Request.RecipientDeviceId, senderDeviceId = g.SenderDeviceId,
            keySetHash = g.Request.KeySetHash, ephemeralPublicKey = g.Request.EphemeralPublicKey, ciphertext = g.Request.Ciphertext,
            nonce = g.Request.Nonce, auto = g.Request.Auto, state = g.State,
        };

        // The recipient device reads a grant sealed to it (by id, or its newest automatic one).
        app.MapGet(v1 + "/device-grants/{id}", (HttpContext ctx, string id) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                var device = ctx.Request.Headers["X-Device-Id"].ToString();
                var found = id == "auto"
                    ? store.Grants.Where(g => g.Value.Participant == me && g.Value.Request.Auto && g.Value.State == "sealed"
                        && g.Value.Request.RecipientDeviceId == device).OrderByDescending(g => g.Value.CreatedAtUtc).FirstOrDefault()
                    : store.Grants.TryGetValue(id, out var g1) && g1.Participant == me ? new KeyValuePair<string, DeviceGrant>(id, g1) : default;
                if (found.Value is null || (found.Value.Request.RecipientDeviceId != device && found.Value.SenderDeviceId != device))
                    return Auth.Error(404, "grant_not_found");
                return Results.Ok(GrantBody(found.Key, found.Value));
            }
        });

        // The recipient imported the grant.
        app.MapPost(v1 + "/device-grants/{id}/ack", (HttpContext ctx, string id) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                if (!store.Grants.TryGetValue(id, out var grant) || grant.Participant != me
                    || grant.Request.RecipientDeviceId != ctx.Request.Headers["X-Device-Id"].ToString())
                    return Auth.Error(404, "grant_not_found");
                grant.State = "imported";
                return Results.Ok(GrantBody(id, grant));
            }
        });

        // Grants this device sealed that the recipient has not imported yet.
        app.MapGet(v1 + "/device-grants/sent", (HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                var device = ctx.Request.Headers["X-Device-Id"].ToString();
                var grants = store.Grants.Where(g => g.Value.Participant == me && g.Value.SenderDeviceId == device && g.Value.State == "sealed")
                    .OrderBy(g => g.Value.CreatedAtUtc).Select(g => GrantBody(g.Key, g.Value)).ToList();
                return Results.Ok(new { grants });
            }
        });

        // A device without the key set asks its own devices for an automatic grant; they list and fulfil these.
        app.MapPost(v1 + "/device-grants/requests", (HttpContext ctx, GrantRequestBody body) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                var device = ctx.Request.Headers["X-Device-Id"].ToString();
                if (string.IsNullOrWhiteSpace(device) || string.IsNullOrWhiteSpace(body.E2ePublicKey)) return Auth.Error(400, "invalid_request");
                store.GrantRequests[me + "|" + device] = new GrantRequest(me, device, body.E2ePublicKey, DateTimeOffset.UtcNow);
                return Results.Ok(new { deviceId = device, state = "pending" });
            }
        });

        app.MapGet(v1 + "/device-grants/requests", (HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (!Caller(ctx, out var me, out var fail)) return fail;
                var device = ctx.Request.Headers["X-Device-Id"].ToString();
                var requests = store.GrantRequests.Values.Where(r => r.Participant == me && r.DeviceId != device)
                    .Select(r => new { deviceId = r.DeviceId, e2ePublicKey = r.E2ePublicKey, createdAtUtc = r.CreatedAtUtc }).ToList();
                return Results.Ok(new { requests });
            }
        });
    }
}
