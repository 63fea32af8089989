using System.Net.Http.Json;
using VellaTor.Core.Trash;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.FolderVersions;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using Xunit;

namespace VellaTor.Tests.Launcher;

/// <summary>The Folders page's jobs below the window: invites, retention, kept local copies, and the rules they rest on.</summary>
public class FoldersPageTests
{
    private sealed record CreatedFolder(string FolderId);
    private sealed record Registration(string AccessToken);

    [Fact]
    public async Task An_invite_for_an_editor_or_a_reader_is_created_with_that_role()
    {
        await using var relay = await StandInRelay.StartAsync("vt-invite-");
        using var http = new HttpClient();
        using var registered = await http.PostAsJsonAsync(relay.Url + "/devices/register", new { deviceId = "laptop", userId = "owner", deviceName = "Laptop" });
        var token = (await registered.Content.ReadFromJsonAsync<Registration>())!.AccessToken;
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        var folder = await (await http.PostAsJsonAsync(relay.Url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>();
        var invites = new InviteService(relay.Url, string.Empty, _ => { });

        foreach (var (role, stored) in new[] { (FolderRole.Editor, "editor"), (FolderRole.Reader, "viewer") })
        {
            var created = await invites.CreateInviteAsync(folder!.FolderId, "laptop", "Laptop", 60, "bob@example.test", null,
                token, ContactFolderVocabulary.ToShareableWireRole(role));
            Assert.True(created.IsSuccess, created.ErrorMessage);
            lock (relay.State.Gate) Assert.Equal(stored, relay.State.Invites[created.Value!.InviteId].Role);
        }
    }

    internal static async Task<string> RegisterAsync(HttpClient http, StandInRelay relay, string deviceId, string userId) =>
        (await (await http.PostAsJsonAsync(relay.Url + "/devices/register", new { deviceId, userId, deviceName = deviceId }))
            .Content.ReadFromJsonAsync<Registration>())!.AccessToken;

    [Fact]
    public async Task A_device_linked_after_a_private_folder_is_listed_off_beside_the_creator_and_turns_it_on()
    {
        await using var relay = await StandInRelay.StartAsync("vt-second-device-");
        using var http = new HttpClient();
        var laptop = await RegisterAsync(http, relay, "laptop", "owner");
        http.DefaultRequestHeaders.Authorization = new("Bearer", laptop);
        var folder = (await (await http.PostAsJsonAsync(relay.Url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>())!;
        var phone = await RegisterAsync(http, relay, "phone", "owner");
        var client = new FolderSubscriptionClient(relay.Url);

        var (outcome, listed) = await client.GetSubscriptionsAsync(phone, folder.FolderId);
        Assert.Equal(SubscriptionOutcome.Ok, outcome);
        Assert.True(listed!.Devices.Single(d => d.DeviceId == "laptop").Enabled);
        Assert.False(listed.Devices.Single(d => d.DeviceId == "phone").Enabled);

        Assert.Equal(SubscriptionOutcome.Ok, await client.SetDeviceEnabledAsync(phone, folder.FolderId, "phone", true));
        Assert.True((await client.GetSubscriptionsAsync(phone, folder.FolderId)).Subscriptions!.Devices.All(d => d.Enabled));
    }

    [Fact]
    public async Task A_member_the_owner_removed_reads_the_folders_members_as_access_ended()
    {
        await using var relay = await StandInRelay.StartAsync("vt-removed-member-");
        using var http = new HttpClient();
        var owner = await RegisterAsync(http, relay, "laptop", "owner");
        var member = await RegisterAsync(http, relay, "bobpc", "bob");
        http.DefaultRequestHeaders.Authorization = new("Bearer", owner);
        var folder = (await (await http.PostAsJsonAsync(relay.Url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>())!;
        lock (relay.State.Gate)
            relay.State.Folders[folder.FolderId].Members["bob"] = new RelayServer.Member("bob", "viewer", "owner", DateTimeOffset.UtcNow);
        (await http.DeleteAsync($"{relay.Url}/folders/{folder.FolderId}/members/bob")).EnsureSuccessStatusCode();

        using var read = new HttpRequestMessage(HttpMethod.Get, $"{relay.Url}/folders/{folder.FolderId}/members");
        read.Headers.Authorization = new("Bearer", member);
        using var refused = await http.SendAsync(read);
        Assert.True(MainWindow.FolderAccessEnded(refused.StatusCode, await refused.Content.ReadAsStringAsync()));
        // A reader's refused write is no removal.
        Assert.False(MainWindow.FolderAccessEnded(System.Net.HttpStatusCode.Forbidden, "{\"code\":\"read_only_member\"}"));
    }

    [Fact]
    public void A_refused_session_on_the_access_drawer_reads_as_expired_and_leaves_the_folder_shared()
    {
        Assert.False(MainWindow.IsStaleFolderAccessOutcome(SubscriptionOutcome.Unauthorized));
        Assert.Equal("Access_Toast_SessionExpired", MainWindow.FolderAccessLoadFailureResourceKey(SubscriptionOutcome.Unauthorized, false));
        Assert.Equal("Dash_State_NoLongerShared", MainWindow.FolderAccessLoadFailureResourceKey(SubscriptionOutcome.NotFound, false));
    }

    [Fact]
    public async Task A_retention_choice_is_written_for_the_agent_and_read_back_by_the_next_versions_view()
    {
        var folder = Directory.CreateTempSubdirectory("vt-retention-").FullName;
        try
        {
            FolderVersionsViewModel Open() => new(new FolderVersionsContext(folder, "Docs", "f1", "u1", Path.Combine(folder, "role"),
                () => FolderRole.Editor, () => false, () => true, (_, _) => Task.FromResult(0), () => "u1"), action => action());
            using (var first = Open())
            {
                first.SelectedRetention = first.RetentionChoices.Single(choice => choice.Days == 30);
                await first.CommitRetentionChoice();
            }

            Assert.Equal(30, RetentionPolicyFile.Read(Path.Combine(folder, ".pelverel")).ProRetentionDays);
            using var next = Open();
            Assert.Equal(30, next.SelectedRetention!.Days);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void The_incoming_change_banner_names_one_file_alone_and_counts_the_others()
    {
        var banner = new VellaTor.Launcher.Cross.ViewModels.IncomingChangeBannerViewModel(() => "Documents");
        banner.Apply([new VellaTor.Core.Sync.IncomingChangeNotice("n1", "truncated", 1, DateTimeOffset.UtcNow, ["notes/a.txt"])]);
        Assert.Equal("a.txt changed in Documents.", banner.MessageText);
        banner.Apply([new VellaTor.Core.Sync.IncomingChangeNotice("n2", "truncated", 3, DateTimeOffset.UtcNow, ["a.txt", "b.txt"])]);
        Assert.Equal("a.txt (+2) changed in Documents.", banner.MessageText);
    }

    [Fact]
    public void A_status_report_whose_conflict_count_fell_recounts_the_conflicts()
    {
        Assert.True(MainWindow.ShouldRecountOnStatus(false, 1, 0));
        Assert.False(MainWindow.ShouldRecountOnStatus(false, 1, 1));
        Assert.True(MainWindow.ShouldRecountOnStatus(true, null, 0));
    }

    [Fact]
    public void Kept_local_copies_are_read_from_the_agents_state_database()
    {
        var folder = Directory.CreateTempSubdirectory("vt-preserved-").FullName;
        try
        {
            var service = Path.Combine(folder, ".pelverel");
            var state = Directory.CreateDirectory(Path.Combine(service, "state")).FullName;
            using (var store = new VellaTor.Agent.LocalStateStore(Path.Combine(state, "local-state.db")))
            {
                store.Upsert("kept.txt", 1, "h1", preservedLocal: true);
                store.Upsert("plain.txt", 1, "h2");
            }
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            Assert.Equal(["kept.txt"], PreservedLocalListing.TryRead(service)!.RelativePaths);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Scope_save_turns_this_device_on_only_when_it_switches_this_devices_key_on()
    {
        FolderSubDevice[] roster = [new("d1", "Laptop", true) { PublicKeyHex = "AA" }, new("d2", "Phone", false) { PublicKeyHex = "BB" }];
        Assert.True(NewFolderScopePolicy.IsTurningOff("aa", "AA", [new("d1", "Laptop", true, true)], roster));
        Assert.False(NewFolderScopePolicy.IsTurningOff("AA", "AA", [new("d1", "Laptop", false, true)], roster));
        Assert.False(NewFolderScopePolicy.IsTurningOff("BB", "AA", [new("d2", "Phone", true, true)], roster));
    }

    [Fact]
    public void A_discovered_folder_is_eligible_for_its_agent_only_where_its_path_lists()
    {
        var folder = Directory.CreateTempSubdirectory("vt-eligible-").FullName;
        try
        {
            Assert.True(FolderPathMutationGuard.ConfirmedPermissionBlock(folder));
            Assert.False(FolderPathMutationGuard.ConfirmedPermissionBlock(Path.Combine(folder, "missing")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void An_owner_may_change_the_role_of_an_active_editor_or_reader_only()
    {
        FolderPersonAccess Person(FolderRole role, MembershipState state) => new("f1", "Docs", "u2", role, state);
        Assert.True(Person(FolderRole.Editor, MembershipState.Active).CanEditRole);
        Assert.True(Person(FolderRole.Reader, MembershipState.Active).CanEditRole);
        Assert.False(Person(FolderRole.Owner, MembershipState.Active).CanEditRole);
        Assert.False(Person(FolderRole.Editor, MembershipState.Pending).CanEditRole);
    }
}
