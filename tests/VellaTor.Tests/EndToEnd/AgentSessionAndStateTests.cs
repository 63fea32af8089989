using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RelayServer;
using VellaTor.Agent;
using VellaTor.Launcher.Cross.Services;
using Xunit;
using static VellaTor.Tests.EndToEnd.TwoAgentSyncTests;

namespace VellaTor.Tests.EndToEnd;

/// <summary>
/// The folder agent's session and local state, run as its own process (as FolderRunnerService starts it)
/// against the in-process relay stand-in: the wait for the launcher's session file, a refused token
/// refreshed, the folder lock, a restart that keeps its state, a delete made while stopped, delta uploads.
/// </summary>
public sealed class AgentSessionAndStateTests
{
    private static async Task<(StandInRelay Relay, EmailVerifyOutcome Laptop, string FolderId, string Root)> StartAsync(string name)
    {
        var relay = await StandInRelay.StartAsync(name);
        var laptop = await SignInAsync(relay.Url, relay.State, "laptop");
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", laptop.AccessToken);
        var folder = await (await http.PostAsJsonAsync(relay.Url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>();
        return (relay, laptop, folder!.FolderId, Directory.CreateDirectory(Path.Combine(relay.Work, "x")).FullName);
    }

    private static void WriteSession(string root, EmailVerifyOutcome session, string url, string? accessToken = null)
        => FolderRunnerService.WriteAgentAuthSessionToRoot(root, accessToken ?? session.AccessToken, session.AccessTokenExpiresAtUtc,
            session.RefreshToken, session.RefreshTokenExpiresAtUtc, session.DeviceId, session.UserId, url);

    private static FileRecord? Head(RelayState state, string folderId, string path)
    {
        lock (state.Gate) return state.Folders[folderId].Files.Values.FirstOrDefault(f => f.RelativePath == path);
    }

    private static async Task WaitUntilAsync(Func<bool> done, Process agent, StringBuilder log, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(45);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline && !agent.HasExited, $"{what} (agent exited: {agent.HasExited})\n{Tail(log)}");
            await Task.Delay(250);
        }
    }

    private static bool Logged(StringBuilder log, string text)
    {
        lock (log) return log.ToString().Contains(text, StringComparison.Ordinal);
    }

    private static async Task StopAsync(Process agent)
    {
        if (!agent.HasExited) { agent.Kill(entireProcessTree: true); await agent.WaitForExitAsync(); }
    }

    [Fact]
    public async Task An_agent_started_before_its_session_file_waits_and_syncs_once_the_launcher_writes_it()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-session-wait");
        await using var _ = relay;
        await File.WriteAllTextAsync(Path.Combine(x, "a.txt"), "hello");
        var log = new StringBuilder();
        using var agent = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log, writeSession: false);
        try
        {
            await WaitUntilAsync(() => Logged(log, "Still waiting for sign-in"), agent, log, "the agent did not wait for its session file");
            Assert.Null(Head(relay.State, folderId, "a.txt"));
            WriteSession(x, laptop, relay.Url);
            await WaitUntilAsync(() => Head(relay.State, folderId, "a.txt") is not null, agent, log, "a.txt was not uploaded after the session arrived");
        }
        finally { await StopAsync(agent); }
    }

    [Fact]
    public async Task A_refused_access_token_is_refreshed_and_the_running_agent_holds_the_folder_lock_against_the_export()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-session-refresh");
        await using var _ = relay;
        WriteSession(x, laptop, relay.Url, accessToken: "at_refused");
        await File.WriteAllTextAsync(Path.Combine(x, "a.txt"), "hello");
        var log = new StringBuilder();
        using var agent = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log, writeSession: false);
        try
        {
            await WaitUntilAsync(() => Head(relay.State, folderId, "a.txt") is not null, agent, log, "a.txt was not uploaded with the refreshed session");
            var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(x, ".pelverel", "state", "auth-session.json"))).RootElement;
            Assert.NotEqual("at_refused", saved.GetProperty("AccessToken").GetString());
            lock (relay.State.Gate) Assert.False(relay.State.RefreshTokens.ContainsKey(laptop.RefreshToken));

            Assert.Equal(OneShotFolderLock.ExitLockHeld, LiveVersionsManifestExport.Run(["--export-live-versions-manifest", "--folder", x], TextWriter.Null));
        }
        finally { await StopAsync(agent); }
    }

    [Fact]
    public async Task A_running_agent_whose_access_token_the_relay_refuses_refreshes_it_and_keeps_syncing()
    {
        // The relay refuses each access token 5 s after issuing it, though it states an hour.
        var relay = await StandInRelay.StartAsync("agent-session-refused", "--AccessTokenSeconds", "5");
        await using var _ = relay;
        var laptop = await SignInAsync(relay.Url, relay.State, "laptop");
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", laptop.AccessToken);
        var folderId = (await (await http.PostAsJsonAsync(relay.Url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>())!.FolderId;
        var x = Directory.CreateDirectory(Path.Combine(relay.Work, "x")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "a.txt"), "first");
        var log = new StringBuilder();
        using var agent = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log);
        try
        {
            // The idle poll's refusal is refreshed at most once a minute; a refusal after that one is
            // met by the watcher's upload of the next file.
            await WaitUntilAsync(() => Head(relay.State, folderId, "a.txt") is not null && Logged(log, "Refreshed or adopted"), agent, log, "the first refusal was not refreshed");
            await Task.Delay(TimeSpan.FromSeconds(6));
            await File.WriteAllTextAsync(Path.Combine(x, "b.txt"), "second");
            await WaitUntilAsync(() => Head(relay.State, folderId, "b.txt") is not null, agent, log, "b.txt was not uploaded after the token was refused");
            Assert.True(Logged(log, "requested a session refresh") || Logged(log, "refused the access token during the pass"), Tail(log));
        }
        finally { await StopAsync(agent); }
    }

    [Fact]
    public async Task The_bootstrap_token_registers_the_device_and_creates_the_folder_on_an_ApiToken_relay()
    {
        var relay = await StandInRelay.StartAsync("agent-bootstrap", "--ApiToken", "dev-bootstrap");
        await using var _ = relay;
        var x = Directory.CreateDirectory(Path.Combine(relay.Work, "x")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "a.txt"), "hello");
        var ids = new EmailVerifyOutcome { UserId = "u_dev", DeviceId = "desk", AccessToken = "", RefreshToken = "", ServerUrl = relay.Url };
        var log = new StringBuilder();
        using var agent = StartAgent(relay.Url, ids, "f_dev", x, Path.Combine(relay.Work, "appdata"), log, writeSession: false,
            environment: new Dictionary<string, string> { ["VELLATOR_BOOTSTRAP_TOKEN"] = "dev-bootstrap" });
        try
        {
            bool Uploaded() { lock (relay.State.Gate) return relay.State.Folders.TryGetValue("f_dev", out var f) && f.Files.Values.Any(h => h.RelativePath == "a.txt"); }
            await WaitUntilAsync(Uploaded, agent, log, "a.txt did not reach the bootstrapped folder");
            lock (relay.State.Gate)
            {
                Assert.Equal("u_dev", relay.State.Folders["f_dev"].OwnerUserId);
                Assert.Equal("u_dev", relay.State.Devices["desk"].UserId);
            }
            Assert.True(File.Exists(Path.Combine(x, ".pelverel", "state", "auth-session.json")));
        }
        finally { await StopAsync(agent); }
    }

    [Fact]
    public async Task A_restarted_agent_uploads_nothing_again_and_sends_a_delete_made_while_it_was_stopped()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-restart");
        await using var _ = relay;
        await File.WriteAllTextAsync(Path.Combine(x, "keep.txt"), "keep");
        await File.WriteAllTextAsync(Path.Combine(x, "gone.txt"), "gone");
        var log = new StringBuilder();
        using (var first = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log))
        {
            // Stopped only once the agent has recorded both uploads (its "[UPLOAD]" lines), not just once the relay holds them.
            await WaitUntilAsync(() => Logged(log, "[UPLOAD] size=4 path=keep.txt") && Logged(log, "[UPLOAD] size=4 path=gone.txt"),
                first, log, "the files were not uploaded");
            await StopAsync(first);
        }
        File.Delete(Path.Combine(x, "gone.txt"));

        var restartLog = new StringBuilder();
        using var second = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), restartLog, writeSession: false);
        try
        {
            await WaitUntilAsync(() => Head(relay.State, folderId, "gone.txt") is { IsDeleted: true }, second, restartLog, "the delete was not sent");
            await WaitUntilAsync(() => Logged(restartLog, "changed=0"), second, restartLog, "the restart scan did not settle");
            Assert.False(Logged(restartLog, "[UPLOAD]"), Tail(restartLog));
            Assert.Equal(1, Head(relay.State, folderId, "keep.txt")!.Version);
        }
        finally { await StopAsync(second); }
    }

    [Fact]
    public async Task An_edit_of_a_large_file_goes_up_as_a_delta_and_the_relay_holds_the_edited_bytes()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-delta");
        await using var _ = relay;
        // Files from 8 MiB up go through resumable upload sessions, where deltas are sent.
        var bytes = new byte[9 * 1024 * 1024];
        new Random(21).NextBytes(bytes);
        var file = Path.Combine(x, "large.bin");
        await File.WriteAllBytesAsync(file, bytes);
        var log = new StringBuilder();
        using var agent = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log);
        try
        {
            // The first upload is done once its signature, the delta base, is saved and the agent reports it.
            await WaitUntilAsync(() => File.Exists(Path.Combine(x, ".pelverel", "signatures", "large.bin.sig")) && Logged(log, "[UPLOAD] size=9437184 path=large.bin"),
                agent, log, "large.bin was not uploaded");
            bytes.AsSpan(1_000_000, 64).Fill(7);
            await File.WriteAllBytesAsync(file, bytes);
            var edited = Convert.ToHexString(SHA256.HashData(bytes));
            await WaitUntilAsync(() => Head(relay.State, folderId, "large.bin") is { Version: 2 } head && head.ContentHash == edited,
                agent, log, "the edit did not reach the relay");
            lock (relay.State.Gate)
                Assert.Contains(relay.State.UploadSessions.Values, u => u.TransferType == "delta" && u.State == "completed" && u.SizeBytes < bytes.Length / 20);
            Assert.Equal(edited, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(relay.State.BlobPath(edited)))));
        }
        finally { await StopAsync(agent); }
    }

    [Fact]
    public async Task A_file_renamed_while_the_agent_was_stopped_goes_up_as_a_rename_of_the_same_file()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-scan-rename");
        await using var _ = relay;
        await File.WriteAllTextAsync(Path.Combine(x, "draft.txt"), "renamed while stopped");
        var log = new StringBuilder();
        using (var first = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log))
        {
            // Stopped only once the agent has recorded the upload, not just once the relay holds it.
            await WaitUntilAsync(() => Logged(log, "[UPLOAD] size=21 path=draft.txt"), first, log, "draft.txt was not uploaded");
            await StopAsync(first);
        }
        var uploaded = Head(relay.State, folderId, "draft.txt")!;
        File.Move(Path.Combine(x, "draft.txt"), Path.Combine(x, "final.txt"));

        var restartLog = new StringBuilder();
        using var second = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), restartLog, writeSession: false);
        try
        {
            // The relay's file keeps its identity (and its history) under the new name: no delete, no new upload.
            // The agent logs the rename once the relay took it, so its line is waited for too.
            await WaitUntilAsync(() => Head(relay.State, folderId, "final.txt") is not null && Logged(restartLog, "[RENAME-SCAN] draft.txt -> final.txt"),
                second, restartLog, "the rename did not reach the relay");
            Assert.Equal(uploaded.Id, Head(relay.State, folderId, "final.txt")!.Id);
            Assert.Null(Head(relay.State, folderId, "draft.txt"));
        }
        finally { await StopAsync(second); }
    }

    [Fact]
    public async Task A_folder_moved_away_while_its_agent_runs_stops_the_agent_and_is_not_made_again()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-root-removed");
        await using var _ = relay;
        await File.WriteAllTextAsync(Path.Combine(x, "a.txt"), "hello");
        var log = new StringBuilder();
        using var agent = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log);
        Process? again = null;
        try
        {
            await WaitUntilAsync(() => Head(relay.State, folderId, "a.txt") is not null, agent, log, "a.txt was not uploaded");
            Directory.Move(x, x + "-moved");
            Assert.True(agent.WaitForExit(TimeSpan.FromSeconds(30)), Tail(log));
            // With a timeout the wait does not wait for the output read; this one does (the REMOVED line).
            agent.WaitForExit();
            Assert.Equal(143, agent.ExitCode);
            Assert.True(Logged(log, "[sync][REMOVED] reason=SYNC_FOLDER_REMOVED"), Tail(log));
            Assert.False(Directory.Exists(x), Tail(log));

            // An agent started again on the missing folder (the launcher's re-arm) does not bring it back either.
            again = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log, writeSession: false);
            Assert.True(again.WaitForExit(TimeSpan.FromSeconds(30)), Tail(log));
            Assert.Equal(143, again.ExitCode);
            Assert.False(Directory.Exists(x), Tail(log));
        }
        finally
        {
            await StopAsync(agent);
            if (again is not null) { await StopAsync(again); again.Dispose(); }
        }
    }

    [Fact]
    public async Task An_original_an_interrupted_download_finalize_moved_aside_is_kept_in_the_trash_at_the_next_start()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-startup-recovery");
        await using var _ = relay;
        // What a finalize killed between moving the original aside and installing the download leaves.
        var replaced = Directory.CreateDirectory(Path.Combine(x, ".pelverel", "replaced")).FullName;
        var id = Guid.NewGuid().ToString("N");
        await File.WriteAllTextAsync(Path.Combine(replaced, "20261214121831374-" + id + "-report.txt"), "moved aside");
        var log = new StringBuilder();
        using var agent = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log);
        try
        {
            await WaitUntilAsync(() => Logged(log, "[sync][SCAN]"), agent, log, "the agent did not start syncing");
            Assert.Empty(Directory.EnumerateFileSystemEntries(replaced));
            var trash = new VellaTor.Core.Trash.LocalTrashStore(Path.Combine(x, ".pelverel", "trash"));
            Assert.Contains(trash.All(), item => item.RelativePath == $"VellaTor Recovery/unattributed-{id}.bin");
        }
        finally { await StopAsync(agent); }
    }

    [Fact]
    public async Task A_finalize_workspace_whose_recovery_intent_is_empty_is_skipped_and_the_agent_starts_syncing()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-startup-empty-intent");
        await using var _ = relay;
        var workspace = Directory.CreateDirectory(Path.Combine(x, ".pelverel", "finalize", Guid.NewGuid().ToString("N"))).FullName;
        await File.WriteAllTextAsync(Path.Combine(workspace, "recovery.json"), "null");
        await File.WriteAllTextAsync(Path.Combine(x, "a.txt"), "hello");
        var log = new StringBuilder();
        using var agent = StartAgent(relay.Url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log);
        try
        {
            await WaitUntilAsync(() => Head(relay.State, folderId, "a.txt") is not null, agent, log, "a.txt was not uploaded");
            Assert.True(File.Exists(Path.Combine(workspace, "recovery.json")));
        }
        finally { await StopAsync(agent); }
    }

    /// <summary>A loopback TCP forwarder in front of the relay: stopped, connections to its port are refused; started again, the relay answers with its state.</summary>
    private sealed class Forwarder(int target)
    {
        private TcpListener? _listener;
        private readonly List<TcpClient> _open = [];
        public int Port { get; private set; }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync(_listener);
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_open) { _open.ForEach(c => c.Dispose()); _open.Clear(); }
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    var relay = new TcpClient();
                    await relay.ConnectAsync(IPAddress.Loopback, target);
                    lock (_open) _open.AddRange([client, relay]);
                    _ = PumpAsync(client, relay);
                    _ = PumpAsync(relay, client);
                }
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        }

        private static async Task PumpAsync(TcpClient from, TcpClient to)
        {
            try { await from.GetStream().CopyToAsync(to.GetStream()); to.Client.Shutdown(SocketShutdown.Send); }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        }
    }

    [Fact]
    public async Task A_relay_that_refuses_connections_mid_run_leaves_the_agent_running_and_syncing_once_it_is_back()
    {
        var (relay, laptop, folderId, x) = await StartAsync("agent-relay-away");
        await using var _ = relay;
        var forwarder = new Forwarder(new Uri(relay.Url).Port);
        forwarder.Start();
        var url = "http://127.0.0.1:" + forwarder.Port;
        await File.WriteAllTextAsync(Path.Combine(x, "a.txt"), "hello");
        var log = new StringBuilder();
        using var agent = StartAgent(url, laptop, folderId, x, Path.Combine(relay.Work, "appdata"), log);
        try
        {
            await WaitUntilAsync(() => Head(relay.State, folderId, "a.txt") is not null, agent, log, "a.txt was not uploaded");
            forwarder.Stop();
            await WaitUntilAsync(() => Logged(log, "retrying next cycle"), agent, log, "the pass did not leave the refused relay to the next one");
            await File.WriteAllTextAsync(Path.Combine(x, "b.txt"), "while away");
            forwarder.Start();
            await WaitUntilAsync(() => Head(relay.State, folderId, "b.txt") is not null, agent, log, "b.txt was not uploaded once the relay was back");
        }
        finally { forwarder.Stop(); await StopAsync(agent); }
    }
}
