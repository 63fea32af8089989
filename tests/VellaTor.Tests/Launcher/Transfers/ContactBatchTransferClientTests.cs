using System.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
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
        var work = Directory.CreateTempSubdirectory("contact-batch").FullName;
        var relay = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Path.Combine(work, "relay")]);
        await relay.StartAsync();
        await using var _ = relay;
        var url = relay.Urls.First();
        var state = relay.Services.GetRequiredService<RelayState>();
        var ana = await SignInAsync(url, state, "ana@example.test", "ana-laptop");
        var ben = await SignInAsync(url, state, "ben@example.test", "ben-desktop");
        using var http = new HttpClient();
        var client = new ContactBatchTransferClient(new ManualContactBatchE2eClient(url), Control(http, ana), _ => { });

        var refused = await Assert.ThrowsAsync<ManualTransferE2eException>(
            () => client.CheckEligibilityAsync(Operation(ana, ben.UserId), CancellationToken.None));
        Assert.Equal("batch_contact_not_ready", refused.Code);

        // Sharing a folder makes them contacts.
        lock (state.Gate)
        {
            var folder = state.Folders.Values.First(f => f.OwnerUserId == ana.UserId);
            folder.Members[ben.UserId] = new Member(ben.UserId, "editor", ana.UserId, DateTimeOffset.UtcNow);
        }
        var limits = await client.CheckEligibilityAsync(Operation(ana, ben.UserId), CancellationToken.None);
        Assert.Equal(new BatchSendLimits(100, RelayState.MaxUploadBytes, RelayState.FreeRelayBytes), limits);
    }

    private static ManualTransferControl Control(HttpClient http, EmailVerifyOutcome session) => new(async (factory, ct) =>
    {
        var request = factory();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        request.Headers.Add("X-Device-Id", session.DeviceId);
        return await http.SendAsync(request, ct);
    });

    private static BatchSendOperationSnapshot Operation(EmailVerifyOutcome sender, string recipientUserId) => new(
        1, 1, "op-1", "batch-1", "contact", 2,
        new BatchSendOwner("relay", sender.UserId, sender.UserId, sender.DeviceId),
        new BatchSendDestination("contact", recipientUserId, "Ben"),
        1, 1, DateTimeOffset.UtcNow,
        [new BatchSendItem(0, "t-0", "a.txt", 3, null, "/tmp/a.txt", 0, null, null, null, null, null, null, null, "planned", "planned", "none", null)],
        0, null, false, "Planned");

    private static async Task<EmailVerifyOutcome> SignInAsync(string url, RelayState state, string email, string deviceId)
    {
        var auth = new EmailAuthClient(url);
        var (started, _, _) = await auth.StartAsync(email, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.Success, started);
        string code;
        lock (state.Gate) code = state.EmailCodes[email].Code;
        using var key = DeviceKeyPair.Generate();
        var (verified, session) = await auth.VerifyAsync(email, code,
            new EmailVerifyDeviceInfo(deviceId, deviceId, "linux", key.ExportPublicKeyBase64(), null), TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.Success, verified);
        lock (state.Gate)
            if (!state.Folders.Values.Any(f => f.OwnerUserId == session!.UserId))
                state.CreateFolder(RelayState.NewId(), session!.UserId, "Shared");
        return session!;
    }
}
