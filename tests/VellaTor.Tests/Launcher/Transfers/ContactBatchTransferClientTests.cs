/*
 * Tests contact batch sends against the relay started by StandInRelay and holds the helpers that
 * the other batch tests import. Eligibility is refused with batch_contact_not_ready until the two
 * users share a folder, and then returns the relay's limits. A prepared batch is created,
 * uploaded, committed and listed in sent history, and its manifest loads with every slot offered.
 * The helpers sign users in through the email-code flow, add folder members, build authorized
 * request senders and plan snapshots. Every access to RelayState goes through its Gate lock.
 */
using System.Net.Http.Headers;
using RelayServer;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using Xunit;

namespace VellaTor.Tests.Launcher.Transfers;

/// <summary>Contact batch sends against the in-process relay stand-in.</summary>
public sealed class ContactBatchTransferClientTests
{
    [Fact]
    public async Task Eligibility_takes_the_live_preflight_limits_for_a_contact_and_refuses_anyone_else()
    {
        await using var relay = await StandInRelay.StartAsync("contact-batch");
        var (_, url, state) = relay;
        var ana = await SignInAsync(url, state, "ana@example.test", "ana-laptop");
        var ben = await SignInAsync(url, state, "ben@example.test", "ben-desktop");
        using var http = new HttpClient();
        // The client's log callback is discarded.
        var client = new ContactBatchTransferClient(new ManualContactBatchE2eClient(url), Control(http, ana), _ => { });

        var refused = await Assert.ThrowsAsync<ManualTransferE2eException>(
            () => client.CheckEligibilityAsync(Operation(ana, ben.UserId), CancellationToken.None));
        Assert.Equal("batch_contact_not_ready", refused.Code);

        // Sharing a folder makes them contacts.
        MakeContacts(state, ana, ben);
        var limits = await client.CheckEligibilityAsync(Operation(ana, ben.UserId), CancellationToken.None);
        // BatchSendLimits is compared by value.
        Assert.Equal(new BatchSendLimits(100, RelayState.MaxUploadBytes, RelayState.DefaultFreeRelayBytes), limits);
    }

    [Fact]
    public async Task A_prepared_contact_batch_is_admitted_committed_listed_as_sent_and_its_manifest_loads_validated()
    {
        await using var relay = await StandInRelay.StartAsync("contact-batch");
        var (work, url, state) = relay;
        var ana = await SignInAsync(url, state, "ana@example.test", "ana-laptop");
        var ben = await SignInAsync(url, state, "ben@example.test", "ben-desktop");
        MakeContacts(state, ana, ben);
        using var http = new HttpClient();
        var control = Control(http, ana);
        var crypto = new ManualContactBatchE2eClient(url, Path.Combine(work, "staging"));
        var client = new ContactBatchTransferClient(crypto, control, _ => { });

        // Item i holds 1000 × (i + 1) copies of 'x', so a.txt has 1000 bytes and b.txt has 2000.
        var files = WriteItems(work, ["a.txt", "b.txt"], index => Enumerable.Repeat((byte)'x', 1000 * (index + 1)).ToArray());
        var own = OwnClient(url, ana, Path.Combine(work, "ana"));
        var provider = new BatchPayloadProvider(own, control, crypto);
        var operation = await provider.PrepareAsync(Operation(ana, ben.UserId) with { ClientBatchId = "batch-2", Items = files }, null,
            new BatchSendLimits(100, RelayState.MaxUploadBytes, RelayState.DefaultFreeRelayBytes), snapshot => snapshot, CancellationToken.None);
        // Preparation moves the snapshot to the Prepared phase before it is created on the relay.
        Assert.Equal("Prepared", operation.Phase);
        operation = operation with { RemoteBatchId = await client.CreateAsync(operation, CancellationToken.None) };
        foreach (var item in operation.Items)
            Assert.NotNull(await client.UploadAsync(operation, item, null, CancellationToken.None));
        await client.CommitAsync(operation, CancellationToken.None);

        var page = await client.SentHistoryAsync(null, CancellationToken.None);
        var sent = Assert.Single(page!.Batches);
        // The sent batch carries the same remote id and manifest identity that the sender holds.
        Assert.Equal((operation.RemoteBatchId, operation.ManifestIdentity), (sent.BatchId, sent.ManifestIdentity));
        var manifest = await client.LoadManifestAsync(sent.BatchId, CancellationToken.None);
        Assert.All(manifest.Slots, slot => Assert.Equal("offered", slot.State));
    }

    /// <summary>The member joins the folder the owner made at sign-in, which makes them contacts.</summary>
    internal static void MakeContacts(RelayState state, EmailVerifyOutcome owner, EmailVerifyOutcome member)
    {
        // First throws if the owner has no folder; SignInAsync creates one, so users must sign in
        // through it first. The member is added as an editor invited by the owner.
        lock (state.Gate)
            state.Folders.Values.First(f => f.OwnerUserId == owner.UserId).Members[member.UserId] = new Member(member.UserId, "editor", owner.UserId, DateTimeOffset.UtcNow);
    }

    /// <summary>The session's own-device E2E client rooted at <paramref name="root"/>, reading <paramref name="key"/> as its device key.</summary>
    internal static ManualTransferE2eClient OwnClient(string url, EmailVerifyOutcome session, string root, DeviceKeyPair? key = null) =>
        new(url, session.UserId, session.DeviceId, root, _ => Task.CompletedTask,
            (_, _) => Task.CompletedTask, () => key, () => true, (_, _, _, _) => Task.CompletedTask, _ => { }, _ => Task.CompletedTask, () => { });

    /// <summary>Planned batch items for files written under <paramref name="work"/>, item i holding content(i).</summary>
    internal static BatchSendItem[] WriteItems(string work, string[] names, Func<int, byte[]> content) => names.Select((name, index) =>
    {
        // Item i's bytes come from content(index), written to a file named after the item.
        var path = Path.Combine(work, name);
        File.WriteAllBytes(path, content(index));
        var info = new FileInfo(path);
        // Transfer ids are "t-" plus the index, and the size and last-write ticks are read back
        // from the written file.
        return new BatchSendItem(index, "t-" + index, name, info.Length, null, path, info.LastWriteTimeUtc.Ticks, null, null, null,
            null, null, null, null, "planned", "planned", "none", null);
    }).ToArray();

    /// <summary>
    /// The delegate takes a request factory, so each send builds a new HttpRequestMessage, which
    /// cannot be sent twice.
    /// </summary>
    internal static ManualTransferControl Control(HttpClient http, EmailVerifyOutcome session) => new(async (factory, ct) =>
    {
        var request = factory();
        // Each request carries the session's bearer token and its device id header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        request.Headers.Add("X-Device-Id", session.DeviceId);
        return await http.SendAsync(request, ct);
    });

    /// <summary>
    /// A contact-route snapshot from the sender to recipientUserId, with a fixed display name,
    /// operation id op-1, client batch id batch-1 and one planned 3-byte item; tests replace the
    /// items and ids with with-expressions.
    /// </summary>
    internal static BatchSendOperationSnapshot Operation(EmailVerifyOutcome sender, string recipientUserId) => new(
        1, 1, "op-1", "batch-1", "contact", 2,
        new BatchSendOwner("relay", sender.UserId, sender.UserId, sender.DeviceId),
        new BatchSendDestination("contact", recipientUserId, "Ben"),
        1, 1, DateTimeOffset.UtcNow,
        [new BatchSendItem(0, "t-0", "a.txt", 3, null, "/tmp/a.txt", 0, null, null, null, null, null, null, null, "planned", "planned", "none", null)],
        0, null, false, "Planned");

    internal static async Task<EmailVerifyOutcome> SignInAsync(string url, RelayState state, string email, string deviceId, DeviceKeyPair? deviceKey = null)
    {
        var auth = new EmailAuthClient(url);
        var (started, _, _) = await auth.StartAsync(email, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.Success, started);
        string code;
        // The verification code is read from the relay's stored codes rather than from any mail.
        lock (state.Gate) code = state.EmailCodes[email].Code;
        // A key is always generated and disposed, but it is used only when no deviceKey is given.
        using var generated = DeviceKeyPair.Generate();
        var key = deviceKey ?? generated;
        // The device id also serves as the device name, and the platform is linux.
        var (verified, session) = await auth.VerifyAsync(email, code,
            new EmailVerifyDeviceInfo(deviceId, deviceId, "linux", key.ExportPublicKeyBase64(), null), TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.Success, verified);
        lock (state.Gate)
            if (!state.Folders.Values.Any(f => f.OwnerUserId == session!.UserId))
                state.CreateFolder(RelayState.NewId(), session!.UserId, "Shared");
        // Success was asserted just above, so the session is treated as non-null.
        return session!;
    }
}
