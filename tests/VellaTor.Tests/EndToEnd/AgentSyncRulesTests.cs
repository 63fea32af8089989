using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using RelayServer;
using VellaTor.Launcher.Cross.Services;
using Xunit;
using static VellaTor.Tests.EndToEnd.TwoAgentSyncTests;

namespace VellaTor.Tests.EndToEnd;

/// <summary>Sync rules of the built agent, run as its own process against the in-process relay stand-in.</summary>
public sealed class AgentSyncRulesTests
{
    private sealed record Relay(WebApplication App, string Url, RelayState State, EmailVerifyOutcome Laptop, EmailVerifyOutcome Desktop, string FolderId, string Work);

    private static async Task<Relay> StartRelayAsync()
    {
        var relay = await StandInRelay.StartAsync("agent-sync-rules");
        var (work, url, state) = relay;
        var laptop = await SignInAsync(url, state, "laptop");
        var desktop = await SignInAsync(url, state, "desktop");
        using var http = Client(laptop);
        var folder = await (await http.PostAsJsonAsync(url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>();
        return new(relay.App, url, state, laptop, desktop, folder!.FolderId, work);
    }

    private static HttpClient Client(EmailVerifyOutcome session)
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        return http;
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Polls until the condition holds; fails with the agents' log tail on the deadline.</summary>
    private static async Task WaitUntilAsync(Func<bool> done, StringBuilder log, string what, int seconds = 40)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, $"{what}\n{Tail(log)}");
            await Task.Delay(250);
        }
    }

    private static string? Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return null; }
    }

    private static async Task StopAsync(System.Diagnostics.Process agent)
    {
        if (!agent.HasExited) { agent.Kill(entireProcessTree: true); await agent.WaitForExitAsync(); }
    }

    [Fact]
    public async Task Upload_that_meets_a_newer_relay_head_keeps_the_local_edit_as_a_conflict_copy()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        // The desktop published notes.txt; the laptop holds its own notes.txt, made on no relay version.
        using (var desktop = Client(r.Desktop))
        using (var form = new MultipartFormDataContent { { new StringContent("notes.txt"), "relativePath" } })
        {
            desktop.DefaultRequestHeaders.Add("X-Folder-Id", r.FolderId);
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("desktop edit")), "file", "notes.txt");
            Assert.True((await desktop.PostAsync(r.Url + "/upload", form)).IsSuccessStatusCode);
        }
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "notes.txt"), "laptop edit");
        var log = new StringBuilder();
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        try
        {
            // The upload declares base 0 and meets the relay's v1 (409 version_conflict): the laptop's edit
            // stays beside the file as a local conflict copy, and the relay head is pulled into notes.txt.
            await WaitUntilAsync(() => Read(Path.Combine(x, "notes.txt")) == "desktop edit"
                && Directory.GetFiles(x, "notes.conflict-*.txt").Any(copy => Read(copy) == "laptop edit"),
                log, "The laptop's losing edit was not kept as a conflict copy beside the relay head.");
            lock (r.State.Gate)
                Assert.Equal(Hash("desktop edit"), r.State.Folders[r.FolderId].Files.Values.Single(f => f.RelativePath == "notes.txt").ContentHash);
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task File_written_into_the_folder_is_uploaded_by_the_watcher_before_the_idle_poll_ends()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var log = new StringBuilder();
        // The idle long poll lasts 300 s, so only the watcher can share the file within the wait below.
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log, pollSeconds: 300);
        try
        {
            await WaitUntilAsync(() => { lock (log) return log.ToString().Contains("[sync][STATUS]"); }, log, "The agent did not finish its first pass.");
            await File.WriteAllTextAsync(Path.Combine(x, "draft.txt"), "written while idle");
            await WaitUntilAsync(() => { lock (r.State.Gate) return r.State.Folders[r.FolderId].Files.Values.Any(f => f.RelativePath == "draft.txt" && !f.IsDeleted); },
                log, "draft.txt was not uploaded while the agent waited idle.", seconds: 20);
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task File_deleted_on_one_device_is_removed_into_the_local_trash_on_the_other()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var y = Directory.CreateDirectory(Path.Combine(r.Work, "y")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "plan.txt"), "shared plan");
        var log = new StringBuilder();
        using var agentA = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        using var agentB = StartAgent(r.Url, r.Desktop, r.FolderId, y, Path.Combine(r.Work, "appdata-desktop"), log);
        try
        {
            await WaitUntilAsync(() => Read(Path.Combine(y, "plan.txt")) == "shared plan", log, "plan.txt did not reach the second device.");
            File.Delete(Path.Combine(x, "plan.txt"));
            // The relay's feed carries the delete; the second device keeps the removed bytes in its local trash.
            var trash = Path.Combine(VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(y), "trash");
            await WaitUntilAsync(() => !File.Exists(Path.Combine(y, "plan.txt"))
                && Directory.EnumerateFiles(trash, "*", SearchOption.AllDirectories).Any(f => Read(f) == "shared plan"),
                log, "plan.txt was not removed into the second device's trash.");
            lock (r.State.Gate)
                Assert.True(r.State.Folders[r.FolderId].Files.Values.Single(f => f.RelativePath == "plan.txt").IsDeleted);
        }
        finally
        {
            await StopAsync(agentA);
            await StopAsync(agentB);
        }
    }
}
