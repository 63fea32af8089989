/*
 * Runs the launcher's own clients against the relay host, started in-process on a free loopback
 * port. The first test signs in by email code. It reads the issued code from the relay's state,
 * checks that a different code is refused, then posts a folder event and reads it back through
 * FolderFileEventsClient. The second test shows that creating an invite gives the folder's
 * deletion impact a new revision. A delete for everyone sent with the older revision gets
 * Conflict, and the newer one succeeds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RelayServer;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Relay;

/// <summary>The product's own clients against the relay stand-in, hosted in-process on 127.0.0.1.</summary>
public sealed class RelayStandInTests
{
    private static async Task<(WebApplication Relay, string Url)> StartRelayAsync()
    {
        // Port 0 lets the system choose a free port, and each call gets its own temporary data
        // folder.
        var relay = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Directory.CreateTempSubdirectory("relay-test").FullName]);
        await relay.StartAsync();
        // The bound address, with its chosen port, is read back after start.
        return (relay, relay.Urls.First());
    }

    [Fact]
    public async Task Launcher_signs_in_by_email_code_and_reads_folder_file_events()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        var state = relay.Services.GetRequiredService<RelayState>();
        var auth = new EmailAuthClient(url);

        var (started, _, _) = await auth.StartAsync("ana@example.test", TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.Success, started);
        string code;
        // Reads the code issued for the address from the relay's state while holding its Gate
        // lock.
        lock (state.Gate) code = state.EmailCodes["ana@example.test"].Code;
        var device = new EmailVerifyDeviceInfo("laptop", "Laptop", "linux", null, null);
        // Picks a code certain to differ from the real one: 111111 when the real code is 000000,
        // otherwise 000000.
        var (wrong, _) = await auth.VerifyAsync("ana@example.test", code == "000000" ? "111111" : "000000", device, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.InvalidCode, wrong);
        var (verified, session) = await auth.VerifyAsync("ana@example.test", code, device, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.Success, verified);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", session!.AccessToken);
        var folder = await (await http.PostAsJsonAsync(url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>();
        (await http.PostAsJsonAsync($"{url}/folders/{folder!.FolderId}/file-events", new { path = "plan.txt", type = "opened" })).EnsureSuccessStatusCode();

        var events = await FolderFileEventsClient.GetAsync(url, session.AccessToken, folder.FolderId);
        var opened = Assert.Single(events);
        // The event must carry the posted path and type, plus the device id and user id of the
        // verified session.
        Assert.Equal(("plan.txt", "opened", "laptop", session.UserId), (opened.RelativePath, opened.Type, opened.DeviceId, opened.UserId));
    }

    [Fact]
    public async Task Launcher_delete_for_everyone_is_refused_under_a_stale_impact_revision()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        using var http = new HttpClient();
        // Registers directly with isAgent set, skipping the email sign-in.
        var token = await RegisterAsync(http, url, "laptop");
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        var folder = await (await http.PostAsJsonAsync(url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>();
        var client = new FolderSubscriptionClient(url);

        var (_, before) = await client.GetDeletionImpactAsync(token, folder!.FolderId, TimeSpan.FromSeconds(10));
        (await http.PostAsJsonAsync(url + "/api/invites/create-v3", new { folderId = folder.FolderId, expiresInMinutes = 60 })).EnsureSuccessStatusCode();
        var (_, after) = await client.GetDeletionImpactAsync(token, folder.FolderId, TimeSpan.FromSeconds(10));

        // The invite raises the pending count from 0 to 1, and deletion is still allowed.
        Assert.Equal((0, 1, true), (before!.PendingInvitationCount, after!.PendingInvitationCount, after.CanDelete));
        // The revision read before the invite is stale, so this delete is refused.
        Assert.Equal(SubscriptionOutcome.Conflict, await client.DeleteFolderForEveryoneAsync(token, folder.FolderId, before.ImpactRevision!, TimeSpan.FromSeconds(10), false));
        Assert.Equal(SubscriptionOutcome.Ok, await client.DeleteFolderForEveryoneAsync(token, folder.FolderId, after.ImpactRevision!, TimeSpan.FromSeconds(10), false));
        // After the delete, the impact lookup no longer finds the folder.
        Assert.Equal(SubscriptionOutcome.NotFound, (await client.GetDeletionImpactAsync(token, folder.FolderId, TimeSpan.FromSeconds(10))).Outcome);
    }

    private sealed record CreatedFolder(string FolderId);
    private sealed record Registration(string AccessToken);

    /// <summary>Registers a device of one account on the dev relay (bootstrap, as the agent does).</summary>
    private static async Task<string> RegisterAsync(HttpClient http, string url, string deviceId)
    {
        // Every device registered here belongs to user owner.
        using var response = await http.PostAsJsonAsync(url + "/devices/register", new { deviceId, userId = "owner", deviceName = deviceId, isAgent = true });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<Registration>())!.AccessToken;
    }
}
