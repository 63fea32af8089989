using RelayServer;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using Xunit;
using static VellaTor.Tests.Launcher.ContactClipboard.ContactClipboardOfferTests;

namespace VellaTor.Tests.Launcher.ContactClipboard;

public sealed class ContactClipboardCoordinatorSendTests
{
    [Fact]
    public async Task An_offer_sent_with_stored_keys_is_opened_and_claimed_by_the_contact()
    {
        await using var relay = await StandInRelay.StartAsync("cc-send");
        var (_, url, state) = relay;
        var (ana, anaCoordinator) = await AccountAsync(url, state, "ana@example.test", "ana-laptop");
        var (ben, benCoordinator) = await AccountAsync(url, state, "ben@example.test", "ben-desktop");
        using var _ = ana;
        using var __ = ben;
        // Ben's pull publishes his stored keys, so Ana can seal to them.
        await benCoordinator.PullAndApplyAsync("ben-desktop", "Ben", false, default);
        // Ben's participant id comes from the relay's view of his own key set.
        var benId = Guid.Parse((await ben.GetOwnKeySetAsync(default)).Value!.ParticipantId);

        using var bundle = ClipboardBundle.Create("meet at noon");
        var sent = await anaCoordinator.SendAsync(bundle, benId, "Ana", Guid.NewGuid(), new ContactClipboardSendLease(null), default);
        Assert.Equal(ContactClipboardOperationStatus.Succeeded, sent.Status);

        var pulled = await benCoordinator.PullAndApplyAsync("ben-desktop", "Ben", false, default);
        // The second pull surfaces exactly one waiting offer, the one Ana sent.
        var offer = Assert.Single(pulled.Outcome!.Waiting);
        Assert.Equal(sent.Offer!.OfferId, offer.OfferId);
        // Acknowledging through the retry path is what moves the offer to claimed.
        var applied = await benCoordinator.RetryAcknowledgementAsync(offer, default);
        Assert.Equal(ContactClipboardOperationStatus.Succeeded, applied.Status);
        Assert.Equal("claimed", applied.Offer!.State);
    }

    private static async Task<(ContactClipboardWireClient, ContactClipboardCoordinator)> AccountAsync(
        string url, RelayState state, string email, string device)
    {
        var wire = new ContactClipboardWireClient(url, (await SignInAsync(url, state, email)).AccessToken, device, Bearer);
        var participant = Guid.Parse((await wire.GetOwnKeySetAsync(default)).Value!.ParticipantId);
        // Each account gets its own temporary secrets folder, so the two key stores share no
        // state.
        var store = new ContactSecurityStore(new OwnerOnlyFileContactSecretStore(Directory.CreateTempSubdirectory("cc-keys").FullName));
        // The relay origin is normalised before the key set is created in the store, and the
        // returned handle is disposed straight away.
        store.CreateKeySet(ContactClipboardCanonical.NormalizeRelayOrigin(url), participant).DisposeKeySet();
        return (wire, new ContactClipboardCoordinator(store, wire, url, participant, null, null, null));
    }
}
