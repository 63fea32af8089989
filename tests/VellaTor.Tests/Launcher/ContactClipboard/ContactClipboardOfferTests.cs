using System.Security.Cryptography;
using RelayServer;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using Xunit;

namespace VellaTor.Tests.Launcher.ContactClipboard;

public sealed class ContactClipboardOfferTests
{
    [Fact]
    public async Task An_offer_sealed_by_one_account_opens_only_for_the_contact_and_its_claim_reaches_the_sender()
    {
        await using var relay = await StandInRelay.StartAsync("cc-offer");
        var (_, url, state) = relay;
        using var ana = new ContactClipboardWireClient(url, (await SignInAsync(url, state, "ana@example.test")).AccessToken, "ana-laptop", Bearer);
        using var ben = new ContactClipboardWireClient(url, (await SignInAsync(url, state, "ben@example.test")).AccessToken, "ben-desktop", Bearer);
        using var anaKeys = NewKeySet();
        using var benKeys = NewKeySet();
        var anaPublished = (await ana.PublishOwnKeySetAsync(anaKeys.ExportPublic(), default)).Value!;
        var benPublished = (await ben.PublishOwnKeySetAsync(benKeys.ExportPublic(), default)).Value!;

        // Ana fetches Ben's key set from the relay by participant id.
        var benKeySet = (await ana.GetKeySetAsync(Guid.Parse(benPublished.ParticipantId), default)).Value!;
        using var bundle = ClipboardBundle.Create("meet at noon");
        var envelope = ContactClipboardEnvelope.Seal(benKeySet.ToPublicKeySet(), ClipboardBundleCodec.Encode(bundle));
        // The offer carries both key set hashes, the encoded length, an expiry one hour ahead in
        // Unix milliseconds, the base64 envelope, Ana's signature over it and its lower-case hex
        // SHA-256.
        var sent = (await ana.CreateOfferAsync(new ContactClipboardOfferCreate(Guid.NewGuid().ToString("D"), benPublished.ParticipantId,
            anaPublished.KeySetHash, benKeySet.KeySetHash, bundle.Version, (uint)ClipboardBundleCodec.EncodedLength(bundle), ["text"],
            (ulong)DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(), Convert.ToBase64String(envelope),
            Convert.ToBase64String(anaKeys.Sign(envelope)), Convert.ToHexStringLower(SHA256.HashData(envelope))), default)).Value!;

        // Both sides' lists pass the launcher's structural check for this relay (the sent list is dropped otherwise).
        var offer = Assert.Single((await ben.ListIncomingAsync(default)).Value!.Offers);
        Assert.True(ContactClipboardOfferValidator.IsValidOffer(offer, url, offer.ParsedRecipientId, incoming: true));
        Assert.True(ContactClipboardOfferValidator.IsValidOffer(
            Assert.Single((await ana.ListSentAsync(default)).Value!.Offers), url, sent.ParsedSenderId, incoming: false));
        var fetched = Convert.FromBase64String((await ben.GetEnvelopeAsync(offer.OfferId, default)).Value!.Envelope);
        // Opening with the sender's keys fails the authentication tag check.
        Assert.Throws<AuthenticationTagMismatchException>(() => anaKeys.Open(fetched));
        using var received = ClipboardBundleCodec.Decode(benKeys.Open(fetched));
        Assert.Equal("meet at noon", received.PlainText);

        var before = await new ContactClipboardReceiptCoordinator(ana).ObserveIncomingReceiptAsync(sent, default);
        Assert.False(before.Verified);
        Assert.Equal("claimed", (await ben.AcknowledgeAsync(offer, "claimed", received.Version, default)).Value!.State);
        var after = await new ContactClipboardReceiptCoordinator(ana).ObserveIncomingReceiptAsync(sent, default);
        // After the claim, the receipt verifies and is adopted on this observation.
        Assert.True(after.Verified && after.AdoptedNow);
    }

    /// <summary>
    /// Separate P-256 keys for signing and for key agreement.
    /// </summary>
    private static ContactClipboardKeySet NewKeySet() =>
        new(ECDsa.Create(ECCurve.NamedCurves.nistP256), ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>
    /// Factory the wire clients call with a token and a timeout to get an HttpClient that sends
    /// that bearer token.
    /// </summary>
    internal static HttpClient Bearer(string token, TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    internal static async Task<EmailVerifyOutcome> SignInAsync(string url, RelayState state, string email)
    {
        var auth = new EmailAuthClient(url);
        await auth.StartAsync(email, TimeSpan.FromSeconds(10), CancellationToken.None);
        string code;
        lock (state.Gate) code = state.EmailCodes[email].Code;
        var (_, session) = await auth.VerifyAsync(email, code, new EmailVerifyDeviceInfo(email, email, "linux", null, null),
            TimeSpan.FromSeconds(10), CancellationToken.None);
        // Verification returns the session, and the null-forgiving operator assumes it succeeded.
        return session!;
    }
}
