/*
 * Runs an in-process relay host on a loopback port, registers devices on it for bearer tokens, and
 * drives the agent's browse handling and remote-connect tunnel against it. Browse tests submit a
 * job as the requesting device and let the agent answer it, through one reflective call to the
 * private per-job handler or through the serve loop. They then read the answer back from the
 * relay. Connect tests tunnel through the relay to a loopback echo server, or watch the tunnel
 * stop after revocation.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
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
        // The folder root's second value names cache, which the assertions below show as hidden
        // from listings and unreachable by path.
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
        // The job is submitted directly rather than through RunJobAsync, because here the serve
        // loop, not a single handler call, must pick it up.
        using var submit = new HttpRequestMessage(HttpMethod.Post, url + "/devices/server/browse")
        {
            Content = JsonContent.Create(new { kind = "list", path = "", folderId = "f1" }),
        };
        submit.Headers.Authorization = new("Bearer", requester);
        var requestId = (await (await http.SendAsync(submit)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("requestId").GetString();
        var allowed = false;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // There are no approved roots and only f1 maps to a folder. The browse switch reads the
        // captured flag, so flipping it later takes effect without restarting the loop.
        var serving = VellaTor.Agent.Program.ServeBrowseJobsAsync(url, "server", BrowseUploadAuth.Fixed(agent), http, () => [],
            id => id == "f1" ? new BrowseFolderRoot(root, null) : null, () => allowed, cts.Token);

        async Task<JsonElement> ReadAsync()
        {
            using var read = new HttpRequestMessage(HttpMethod.Get, $"{url}/browse/{requestId}");
            read.Headers.Authorization = new("Bearer", requester);
            return await (await http.SendAsync(read)).Content.ReadFromJsonAsync<JsonElement>();
        }

        // Half a second gives the loop time to poll; the job still being pending shows it took
        // nothing while the switch was off.
        await Task.Delay(500);
        Assert.Equal("pending", (await ReadAsync()).GetProperty("status").GetString());
        allowed = true;
        JsonElement answer;
        while ((answer = await ReadAsync()).GetProperty("status").GetString() != "done") await Task.Delay(100, cts.Token);
        Assert.Equal("plan.txt", answer.GetProperty("entries")[0].GetProperty("name").GetString());
        cts.Cancel();
        // The serve loop ends by throwing on cancellation, so the test awaits that rather than a
        // normal return.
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

        // A fetch with no folder id resolves the relative path against the approved root; the
        // answer's requestId then names the file the relay hands to the requester.
        var answer = await RunJobAsync(http, url, requester, agent, new { kind = "fetch", path = "report.txt" },
            new Dictionary<string, BrowseFolderRoot>(), approvedRoots: [root]);

        using var download = new HttpRequestMessage(HttpMethod.Get, $"{url}/browse/{answer.GetProperty("requestId").GetString()}/file");
        download.Headers.Authorization = new("Bearer", requester);
        using var file = await http.SendAsync(download);
        Assert.Equal("quarterly numbers", await file.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Browse_service_serves_the_launcher_settings_shared_root_and_makes_folders_only_in_approved_roots()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        using var http = new HttpClient();
        var requester = await RegisterAsync(http, url, "laptop");
        var agent = await RegisterAsync(http, url, "server");
        var shared = Directory.CreateTempSubdirectory("browse-shared").FullName;
        var approved = Directory.CreateTempSubdirectory("browse-approved").FullName;
        File.WriteAllText(Path.Combine(shared, "plan.txt"), "plan");
        // Launcher settings written as JSON: BrowseRoots gives the approved roots, and Folders
        // maps f1 to the shared directory, unpaused.
        var settings = Path.Combine(Directory.CreateTempSubdirectory("launcher-profile").FullName, "launcher-settings.json");
        void WriteSettings(string? browseRoots) => File.WriteAllText(settings, JsonSerializer.Serialize(new
        {
            BrowseRoots = browseRoots,
            Folders = new[] { new { FolderId = "f1", LocalPath = shared, Paused = false } },
        }));
        WriteSettings(null);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Both lookups go to the settings file, and rewriting it mid-test changes what the next
        // mkdir may do without restarting the loop. With a null browse switch, jobs are still
        // served.
        var serving = VellaTor.Agent.Program.ServeBrowseJobsAsync(url, "server", BrowseUploadAuth.Fixed(agent), http,
            () => LauncherFolderRootLookup.ApprovedRoots(settings), id => LauncherFolderRootLookup.Find(settings, id), null, cts.Token);

        // Submits a job as the requester and polls its status every 100 ms until the relay reports
        // done, then returns that answer.
        async Task<JsonElement> AskAsync(object job)
        {
            using var submit = new HttpRequestMessage(HttpMethod.Post, url + "/devices/server/browse") { Content = JsonContent.Create(job) };
            submit.Headers.Authorization = new("Bearer", requester);
            var requestId = (await (await http.SendAsync(submit)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("requestId").GetString();
            while (true)
            {
                using var read = new HttpRequestMessage(HttpMethod.Get, $"{url}/browse/{requestId}");
                read.Headers.Authorization = new("Bearer", requester);
                var answer = await (await http.SendAsync(read)).Content.ReadFromJsonAsync<JsonElement>();
                if (answer.GetProperty("status").GetString() == "done") return answer;
                await Task.Delay(100, cts.Token);
            }
        }

        var list = await AskAsync(new { kind = "list", path = "", folderId = "f1", scope = "folder" });
        Assert.Equal("plan.txt", list.GetProperty("entries")[0].GetProperty("name").GetString());
        // With BrowseRoots null there are no approved roots, so an unscoped mkdir fails with the
        // BROWSE_NO_APPROVED_ROOTS error prefix.
        Assert.StartsWith("BROWSE_NO_APPROVED_ROOTS", (await AskAsync(new { kind = "mkdir", path = "made" })).GetProperty("error").GetString());
        WriteSettings(approved);
        Assert.True((await AskAsync(new { kind = "mkdir", path = "made" })).GetProperty("ok").GetBoolean());
        Assert.True(Directory.Exists(Path.Combine(approved, "made")));
        // Even with approved roots in place, a folder-scoped mkdir into the shared folder is
        // refused.
        Assert.False((await AskAsync(new { kind = "mkdir", path = "made", folderId = "f1", scope = "folder" })).GetProperty("ok").GetBoolean());
        Assert.False(Directory.Exists(Path.Combine(shared, "made")));
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => serving);
    }

    [Fact]
    public async Task Remote_connect_carries_bytes_both_ways_to_the_target_port()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        using var http = new HttpClient();
        await RegisterAsync(http, url, "server");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var (context, echoPort) = (await ClientContextAsync(http, url), StartEcho(cts.Token));
        var listening = new TaskCompletionSource<int>();
        // Local port 0 lets the runner pick a free port, which it reports through onListening; the
        // test connects only after that callback fires.
        var run = RemoteConnectRunner.RunWithContextAsync(context, "server", echoPort, 0, cts.Token, onListening: listening.SetResult);
        using var local = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        await local.ConnectAsync(new IPEndPoint(IPAddress.Loopback, await listening.Task.WaitAsync(cts.Token)), cts.Token);

        // A short text payload, then 1,500,000 random bytes, far larger than the echo server's 64
        // KiB read buffer, so it travels in many pieces each way.
        foreach (var payload in new[] { Encoding.UTF8.GetBytes("SSH-2.0-test"), RandomNumberGenerator.GetBytes(1_500_000) })
        {
            // Sending runs unawaited while the reply is read; awaiting a 1.5 MB send first could
            // stall once the echo side's buffers fill and nothing drains them.
            var sending = local.SendAsync(payload, SocketFlags.None, cts.Token).AsTask();
            var back = new byte[payload.Length];
            // A TCP receive may return fewer bytes than asked, so reads continue at the offset
            // until the whole payload is back.
            for (var read = 0; read < back.Length;)
                read += await local.ReceiveAsync(back.AsMemory(read), SocketFlags.None, cts.Token);
            await sending;
            Assert.Equal(payload, back);
        }
        cts.Cancel();
        Assert.Equal(0, await run);
    }

    [Fact]
    public async Task Remote_connect_stops_with_78_within_seconds_when_this_device_is_revoked()
    {
        var (relay, url) = await StartRelayAsync();
        await using var _ = relay;
        using var http = new HttpClient();
        var targetToken = await RegisterAsync(http, url, "server");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var listening = new TaskCompletionSource<int>();
        var run = RemoteConnectRunner.RunWithContextAsync(await ClientContextAsync(http, url), "server", 22, 0, cts.Token,
            onListening: listening.SetResult);
        await listening.Task.WaitAsync(cts.Token);

        // The server device's token revokes the laptop, the device the runner's context was built
        // for.
        using var revoke = new HttpRequestMessage(HttpMethod.Post, url + "/v1/devices/revoke") { Content = JsonContent.Create(new { deviceId = "laptop" }) };
        revoke.Headers.Authorization = new("Bearer", targetToken);
        (await http.SendAsync(revoke)).EnsureSuccessStatusCode();
        // The runner has to notice the revocation on its own and stop with exit code 78 within
        // five seconds; the 30-second token only bounds the test.
        Assert.Equal(78, await run.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// Registers the laptop and writes its token, device id and relay url into an auth-session.json
    /// file. The remote access context is built from that file, with the other sources left null.
    /// </summary>
    private static async Task<RemoteAccessContext> ClientContextAsync(HttpClient http, string url)
    {
        var session = Path.Combine(Directory.CreateTempSubdirectory("remote-session").FullName, "auth-session.json");
        File.WriteAllText(session, JsonSerializer.Serialize(new { accessToken = await RegisterAsync(http, url, "laptop"), deviceId = "laptop", serverUrl = url }));
        return RemoteAccessContext.CreateFromSources(url, session, null, null, null)!;
    }

    /// <summary>A loopback TCP echo server standing for the target device's service.</summary>
    private static int StartEcho(CancellationToken token)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Cancellation stops the listener, as well as the accept and echo calls that take the
        // token.
        token.Register(listener.Stop);
        // Serves one client: each received chunk is sent straight back until the peer closes and a
        // receive returns 0.
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptSocketAsync(token);
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await client.ReceiveAsync(buffer, SocketFlags.None, token)) > 0)
                await client.SendAsync(buffer.AsMemory(0, read), SocketFlags.None, token);
        }, token);
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Queues a job on the relay as the requester and takes it off the agent's queue as the server
    /// device. It then runs the agent's private HandleOneAsync on it by reflection and returns the
    /// relay's stored answer.
    /// </summary>
    private static async Task<JsonElement> RunJobAsync(HttpClient http, string url, string requester, string agent, object job,
        IReadOnlyDictionary<string, BrowseFolderRoot> folders, IEnumerable<string>? approvedRoots = null)
    {
        using var submit = new HttpRequestMessage(HttpMethod.Post, url + "/devices/server/browse") { Content = JsonContent.Create(job) };
        submit.Headers.Authorization = new("Bearer", requester);
        (await http.SendAsync(submit)).EnsureSuccessStatusCode();
        using var next = new HttpRequestMessage(HttpMethod.Get, url + "/devices/server/browse/next");
        next.Headers.Authorization = new("Bearer", agent);
        next.Headers.Add("X-Device-Id", "server");
        // Web serializer options match the relay's camelCase JSON to the pending item's property
        // names.
        var item = await (await http.SendAsync(next)).Content.ReadFromJsonAsync<BrowsePendingItem>(JsonSerializerOptions.Web);

        // The handler is found by name at run time, so renaming it or changing its ten parameters
        // breaks this call when the test runs, not when it compiles.
        var handle = typeof(VellaTor.Agent.Program).GetMethod("HandleOneAsync", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Arguments in order: relay url, device id, agent token, the pending item, the client,
        // approved roots (empty when none are given), folder roots, no cancellation, and two
        // nulls.
        await (Task)handle.Invoke(null, [url, "server", agent, item, http, approvedRoots ?? [], folders, CancellationToken.None, null, null])!;

        using var read = new HttpRequestMessage(HttpMethod.Get, $"{url}/browse/{item!.RequestId}");
        read.Headers.Authorization = new("Bearer", requester);
        return await (await http.SendAsync(read)).Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task<(WebApplication Relay, string Url)> StartRelayAsync()
    {
        // Binding to port 0 lets the server choose a port, and a fresh temporary data directory
        // keeps each relay's state apart.
        var relay = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Directory.CreateTempSubdirectory("relay-test").FullName]);
        await relay.StartAsync();
        // Read after StartAsync, the first url carries the port actually bound.
        return (relay, relay.Urls.First());
    }

    private static async Task<string> RegisterAsync(HttpClient http, string url, string deviceId)
    {
        // Every device registers as an agent under the same user id; the returned access token is
        // what later requests send as Bearer.
        using var response = await http.PostAsJsonAsync(url + "/devices/register", new { deviceId, userId = "owner", deviceName = deviceId, isAgent = true });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString()!;
    }
}
