using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RelayServer;
using VellaTor.Agent;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Core.Sync;
using Xunit;

namespace VellaTor.Tests.Agent;

/// <summary>The agent's folder-browse job handler and remote-connect listener against the relay stand-in.</summary>
public sealed class RemoteBrowseTests
{
    [Fact]
    public async Task Folder_scoped_browse_hides_excluded_folders_and_refuses_mkdir()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        using var http = new HttpClient();
        var requester = await RegisterAsync(http, url, "laptop");
        var agent = await RegisterAsync(http, url, "server");
        var root = Directory.CreateTempSubdirectory("browse-root").FullName;
        Directory.CreateDirectory(Path.Combine(root, "docs"));
        Directory.CreateDirectory(Path.Combine(root, "cache"));
        File.WriteAllText(Path.Combine(root, "plan.txt"), "plan");
        var folders = new Dictionary<string, BrowseFolderRoot> { ["f1"] = new(root, "cache") };

        var list = await RunJobAsync(http, url, requester, agent, new { kind = "list", path = "/", folderId = "f1" }, folders);
        var names = list.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("name").GetString()).ToList();
        Assert.Equal(["docs", "plan.txt"], names);

        var hidden = await RunJobAsync(http, url, requester, agent, new { kind = "list", path = "cache", folderId = "f1" }, folders);
        Assert.Equal("Folder not found.", hidden.GetProperty("error").GetString());

        var mkdir = await RunJobAsync(http, url, requester, agent, new { kind = "mkdir", path = "new", folderId = "f1" }, folders);
        Assert.False(mkdir.GetProperty("ok").GetBoolean());
        Assert.False(Directory.Exists(Path.Combine(root, "new")));
    }

    [Fact]
    public async Task Browse_service_takes_no_job_while_the_launcher_switch_denies_browse()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        using var http = new HttpClient();
        var requester = await RegisterAsync(http, url, "laptop");
        var agent = await RegisterAsync(http, url, "server");
        var root = Directory.CreateTempSubdirectory("browse-root").FullName;
        File.WriteAllText(Path.Combine(root, "plan.txt"), "plan");
        using var submit = new HttpRequestMessage(HttpMethod.Post, url + "/devices/server/browse")
        {
            Content = JsonContent.Create(new { kind = "list", path = "", folderId = "f1" }),
        };
        submit.Headers.Authorization = new("Bearer", requester);
        var requestId = (await (await http.SendAsync(submit)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("requestId").GetString();
        var allowed = false;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var serving = VellaTor.Agent.Program.ServeBrowseJobsAsync(url, "server", BrowseUploadAuth.Fixed(agent), http, [],
            id => id == "f1" ? new BrowseFolderRoot(root, null) : null, () => allowed, cts.Token);

        async Task<JsonElement> ReadAsync()
        {
            using var read = new HttpRequestMessage(HttpMethod.Get, $"{url}/browse/{requestId}");
            read.Headers.Authorization = new("Bearer", requester);
            return await (await http.SendAsync(read)).Content.ReadFromJsonAsync<JsonElement>();
        }

        await Task.Delay(500);
        Assert.Equal("pending", (await ReadAsync()).GetProperty("status").GetString());
        allowed = true;
        JsonElement answer;
        while ((answer = await ReadAsync()).GetProperty("status").GetString() != "done") await Task.Delay(100, cts.Token);
        Assert.Equal("plan.txt", answer.GetProperty("entries")[0].GetProperty("name").GetString());
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
    }

    [Fact]
    public async Task Fetched_file_reaches_the_requester_through_the_relay()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        using var http = new HttpClient();
        var requester = await RegisterAsync(http, url, "laptop");
        var agent = await RegisterAsync(http, url, "server");
        var root = Directory.CreateTempSubdirectory("browse-root").FullName;
        File.WriteAllText(Path.Combine(root, "report.txt"), "quarterly numbers");

        var answer = await RunJobAsync(http, url, requester, agent, new { kind = "fetch", path = "report.txt" },
            new Dictionary<string, BrowseFolderRoot>(), approvedRoots: [root]);

        using var download = new HttpRequestMessage(HttpMethod.Get, $"{url}/browse/{answer.GetProperty("requestId").GetString()}/file");
        download.Headers.Authorization = new("Bearer", requester);
        using var file = await http.SendAsync(download);
        Assert.Equal("quarterly numbers", await file.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Remote_connect_bridges_a_loopback_connection_and_exits_78_when_the_device_is_revoked()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        using var http = new HttpClient();
        var clientToken = await RegisterAsync(http, url, "laptop");
        var targetToken = await RegisterAsync(http, url, "server");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var session = Path.Combine(Directory.CreateTempSubdirectory("remote-session").FullName, "auth-session.json");
        File.WriteAllText(session, JsonSerializer.Serialize(new { accessToken = clientToken, deviceId = "laptop", serverUrl = url }));
        var context = RemoteAccessContext.CreateFromSources(url, session, null, null, null)!;
        var listening = new TaskCompletionSource<int>();
        var run = RemoteConnectRunner.RunWithContextAsync(context, "server", 22, 0, cts.Token,
            onListening: listening.SetResult,
            watchOptions: new RemoteConnectWatchOptions(TimeSpan.FromMilliseconds(200), TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(1)));
        var port = await listening.Task.WaitAsync(cts.Token);

        using var local = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await local.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), cts.Token);
        using var poll = new HttpRequestMessage(HttpMethod.Get, url + "/remote/tunnels/next?waitSeconds=10");
        poll.Headers.Authorization = new("Bearer", targetToken);
        var offer = await (await http.SendAsync(poll, cts.Token)).Content.ReadFromJsonAsync<JsonElement>(cts.Token);
        using var target = new ClientWebSocket();
        target.Options.SetRequestHeader("Authorization", "Bearer " + targetToken);
        await target.ConnectAsync(new Uri($"{url.Replace("http://", "ws://")}/remote/tunnels/{offer.GetProperty("tunnelId").GetString()}/accept"), cts.Token);

        await local.SendAsync(Encoding.UTF8.GetBytes("SSH-2.0-test"), SocketFlags.None, cts.Token);
        var buffer = new byte[64];
        var received = await target.ReceiveAsync(buffer, cts.Token);
        Assert.Equal("SSH-2.0-test", Encoding.UTF8.GetString(buffer, 0, received.Count));

        var state = relay.Services.GetRequiredService<RelayState>();
        lock (state.Gate) state.Devices["laptop"].Revoked = true;
        Assert.Equal(78, await run.WaitAsync(cts.Token));
    }

    private static async Task<JsonElement> RunJobAsync(HttpClient http, string url, string requester, string agent, object job,
        IReadOnlyDictionary<string, BrowseFolderRoot> folders, IEnumerable<string>? approvedRoots = null)
    {
        using var submit = new HttpRequestMessage(HttpMethod.Post, url + "/devices/server/browse") { Content = JsonContent.Create(job) };
        submit.Headers.Authorization = new("Bearer", requester);
        (await http.SendAsync(submit)).EnsureSuccessStatusCode();
        using var next = new HttpRequestMessage(HttpMethod.Get, url + "/devices/server/browse/next");
        next.Headers.Authorization = new("Bearer", agent);
        next.Headers.Add("X-Device-Id", "server");
        var item = await (await http.SendAsync(next)).Content.ReadFromJsonAsync<BrowsePendingItem>(JsonSerializerOptions.Web);

        var handle = typeof(VellaTor.Agent.Program).GetMethod("HandleOneAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        await (Task)handle.Invoke(null, [url, "server", agent, item, http, approvedRoots ?? [], folders, CancellationToken.None, null, null])!;

        using var read = new HttpRequestMessage(HttpMethod.Get, $"{url}/browse/{item!.RequestId}");
        read.Headers.Authorization = new("Bearer", requester);
        return await (await http.SendAsync(read)).Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task<(WebApplication Relay, string Url)> StartRelayAsync()
    {
        var relay = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Directory.CreateTempSubdirectory("relay-test").FullName]);
        await relay.StartAsync();
        return (relay, relay.Urls.First());
    }

    private static async Task<string> RegisterAsync(HttpClient http, string url, string deviceId)
    {
        using var response = await http.PostAsJsonAsync(url + "/devices/register", new { deviceId, userId = "owner", deviceName = deviceId, isAgent = true });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
    }
}
