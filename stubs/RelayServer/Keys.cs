// Stand-in for the remote relay server, which is not part of this product: sealed key
// envelopes. A device holding a folder key (or the account clipboard key) seals it for each
// device still waiting (pending grants); the relay keeps each envelope for its recipient device,
// which fetches and acknowledges it. The relay never sees a key, only ciphertext.
using System.Security.Cryptography;
using System.Text;

namespace RelayServer;

/// <summary>A key sealed for one device; Scope is <c>folder:{id}</c> or <c>account:{userId}</c>.</summary>
public sealed record Envelope(string Scope, int KeyVersion, string DeviceId, string EphemeralPublicKey, string Ciphertext, string Nonce,
    string RecipientPublicKeyFingerprint, long RecipientPublicKeyRevision, string EnvelopeFingerprint, string GrantedByDeviceId, bool Acked);

public static class Keys
{
    public record Grant(string? DeviceId, string? EphemeralPublicKey, string? Ciphertext, string? Nonce,
        string? RecipientKeyFingerprint, string? RecipientPublicKeyFingerprint, long? RecipientPublicKeyRevision);
    public record FolderGrantsRequest(string? FolderId, int KeyVersion, List<Grant>? Grants);
    public record AccountGrantsRequest(int KeyVersion, List<Grant>? Envelopes);
    public record AckRequest(string? FolderId, int KeyVersion, string? EnvelopeFingerprint);

    /// <summary>Hex SHA-256 of the decoded public key: how a grant names the key it was sealed to.</summary>
    public static string Fingerprint(string publicKey)
    {
        var bytes = new byte[publicKey.Length];
        return Convert.ToHexString(SHA256.HashData(Convert.TryFromBase64String(publicKey, bytes, out var n) ? bytes.AsSpan(0, n) : Encoding.UTF8.GetBytes(publicKey)));
    }

    static object Body(Envelope e) => new
    {
        folderId = e.Scope.StartsWith("folder:") ? e.Scope[7..] : null, keyVersion = e.KeyVersion, deviceId = e.DeviceId,
        ephemeralPublicKey = e.EphemeralPublicKey, ciphertext = e.Ciphertext, nonce = e.Nonce, envelopeFingerprint = e.EnvelopeFingerprint,
        recipientPublicKeyFingerprint = e.RecipientPublicKeyFingerprint, recipientPublicKeyRevision = e.RecipientPublicKeyRevision,
        grantedByDeviceId = e.GrantedByDeviceId,
    };

    /// <summary>Stores the sealed envelopes for devices of <paramref name="eligible"/> accounts, all or none
    /// (caller holds the lock).</summary>
    static IResult Store(RelayState s, Principal p, string scope, int keyVersion, List<Grant>? grants, Func<Device, bool> eligible)
    {
        var accepted = new List<Envelope>();
        foreach (var g in grants ?? [])
        {
            if (g.DeviceId is null || g.Ciphertext is null || g.Nonce is null || g.EphemeralPublicKey is null) return Auth.Error(400, "incomplete_grant");
            if (!s.Devices.TryGetValue(g.DeviceId, out var device) || device.Revoked || device.E2ePublicKey is null || !eligible(device))
                return Auth.Error(404, "recipient_not_found", $"Device {g.DeviceId} cannot receive this key.");
            var fingerprint = Fingerprint(device.E2ePublicKey);
            var declared = g.RecipientKeyFingerprint ?? g.RecipientPublicKeyFingerprint;
            if (declared is not null && !string.Equals(declared, fingerprint, StringComparison.OrdinalIgnoreCase))
                return Auth.Error(409, "recipient_key_changed", $"Device {g.DeviceId} published another key.");
            accepted.Add(new Envelope(scope, keyVersion, g.DeviceId, g.EphemeralPublicKey, g.Ciphertext, g.Nonce, fingerprint, device.KeyRevision,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(g.EphemeralPublicKey + "." + g.Ciphertext + "." + g.Nonce))),
                p.DeviceId ?? "", false));
        }
        foreach (var e in accepted)
        {
            s.Envelopes[(scope, e.DeviceId)] = e;
            s.Rearmed.Remove((scope, e.DeviceId));
        }
        return Results.Ok(new { keyVersion, stored = accepted.Count });
    }

    static IResult Fetch(RelayState s, Principal p, string scope, int keyVersion) =>
        p.DeviceId is not null && s.Envelopes.TryGetValue((scope, p.DeviceId), out var e) && e.KeyVersion == keyVersion
            ? Results.Ok(Body(e))
            : Results.NoContent();

    static IResult Ack(RelayState s, Principal p, string scope, int keyVersion, string? fingerprint)
    {
        if (p.DeviceId is null || !s.Envelopes.TryGetValue((scope, p.DeviceId), out var e) || e.KeyVersion != keyVersion)
            return Auth.Error(404, "envelope_not_found");
        if (!string.Equals(e.EnvelopeFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase))
            return Auth.Error(409, "envelope_changed", "A newer envelope replaced the one acknowledged.");
        s.Envelopes[(scope, p.DeviceId)] = e with { Acked = true };
        return Results.Ok(new { keyVersion, envelopeFingerprint = e.EnvelopeFingerprint, acked = true });
    }

    /// <summary>Devices with a published key that neither minted the key nor have an envelope at this version.</summary>
    static IEnumerable<Device> Waiting(RelayState s, string scope, int keyVersion, string? mintedBy, IEnumerable<Device> candidates) =>
        candidates.Where(d => !d.Revoked && d.E2ePublicKey is not null && d.Id != mintedBy
            && !(s.Envelopes.TryGetValue((scope, d.Id), out var e) && e.KeyVersion == keyVersion));

    /// <summary>This device holds the scope's key: it minted it, or acknowledged an envelope of it.</summary>
    static bool Holds(RelayState s, string? deviceId, string scope, int keyVersion, string? mintedBy) =>
        deviceId is not null && (deviceId == mintedBy || (s.Envelopes.TryGetValue((scope, deviceId), out var e) && e.Acked && e.KeyVersion == keyVersion));

    public static void MapKeys(this WebApplication app, RelayState s)
    {
        const int folderKeyVersion = 1;

        app.MapPut("/me/folder-key-envelopes", (FolderGrantsRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, r.FolderId ?? "", false, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate) return Store(s, p, "folder:" + folder.Id, r.KeyVersion, r.Grants, d => folder.Members.ContainsKey(d.UserId));
        });

        app.MapGet("/me/folder-key-envelope", (string? folderId, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, folderId ?? "", false, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate) return Fetch(s, p, "folder:" + folder.Id, folderKeyVersion);
        });

        app.MapPost("/me/folder-key-envelope/ack", (AckRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, r.FolderId ?? "", false, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate) return Ack(s, p, "folder:" + folder.Id, r.KeyVersion, r.EnvelopeFingerprint);
        });

        // The device cannot open its envelope: drop it so a key holder seals a fresh one right away.
        app.MapPost("/me/folder-key-envelope/rearm", (AckRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, r.FolderId ?? "", false, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                var removed = p.DeviceId is not null && s.Envelopes.Remove(("folder:" + folder.Id, p.DeviceId));
                if (p.DeviceId is not null) s.Rearmed.Add(("folder:" + folder.Id, p.DeviceId));
                return Results.Ok(new { folderId = folder.Id, keyVersion = r.KeyVersion, rearmed = true, removed });
            }
        });

        app.MapGet("/me/folder-key/pending-grants", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var grants = s.Folders.Values
                    .Where(f => f.E2eEnabled && f.Members.ContainsKey(p.UserId!)
                        && Holds(s, p.DeviceId, "folder:" + f.Id, folderKeyVersion, f.E2eKeyMintedByDeviceId))
                    .SelectMany(f => Waiting(s, "folder:" + f.Id, folderKeyVersion, f.E2eKeyMintedByDeviceId, s.Devices.Values.Where(d => f.Members.ContainsKey(d.UserId)))
                        .Select(d => new { folderId = f.Id, deviceId = d.Id, e2ePublicKey = d.E2ePublicKey, redeliverNow = s.Rearmed.Contains(("folder:" + f.Id, d.Id)) }))
                    .ToList();
                return Results.Ok(new { keyVersion = folderKeyVersion, grants });
            }
        });

        app.MapPut("/me/account-key-envelopes", (AccountGrantsRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate) return Store(s, p, "account:" + p.UserId, r.KeyVersion, r.Envelopes, d => d.UserId == p.UserId);
        });

        app.MapGet("/me/account-key-envelope", (int keyVersion, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate) return Fetch(s, p, "account:" + p.UserId, keyVersion);
        });

        app.MapPost("/me/account-key-envelope/ack", (AckRequest r, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate) return Ack(s, p, "account:" + p.UserId, r.KeyVersion, r.EnvelopeFingerprint);
        });

        // The account's own devices still waiting for the current clipboard key, in both shapes the clients read.
        app.MapGet("/me/account-key/pending-grants", (HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var policy = s.ClipboardPolicies.GetValueOrDefault(p.UserId!);
                var keyVersion = policy?.KeyVersion ?? 0;
                var waiting = keyVersion == 0 ? [] : Waiting(s, "account:" + p.UserId, keyVersion, policy!.MintedByDeviceId, s.Devices.Values.Where(d => d.UserId == p.UserId)).ToList();
                return Results.Ok(new
                {
                    keyVersion,
                    devices = waiting.Select(d => new { deviceId = d.Id, e2ePublicKey = d.E2ePublicKey, recipientPublicKeyFingerprint = Fingerprint(d.E2ePublicKey!), recipientPublicKeyRevision = d.KeyRevision }),
                    grants = waiting.Select(d => new { deviceId = d.Id, publicKey = d.E2ePublicKey }),
                });
            }
        });
    }
}
