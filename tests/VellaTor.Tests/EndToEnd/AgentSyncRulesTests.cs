/*
 * End-to-end sync rules of the built agent. Each test gets a fresh relay from StartRelayAsync,
 * with a laptop and a desktop signed in and a shared folder named Docs. Agents run as processes
 * started by StartAgent, and every agent in a test writes into one StringBuilder. Helpers read it
 * under lock: they pick out one device's status lines by their [deviceId] prefix, count matching
 * lines, or hand new lines to the launcher's SyncTelemetryTracker. Relay state is read under
 * State.Gate, and local files through Read, which gives null while a file is missing or cannot be
 * read. Each test waits on these observations with a deadline and kills its agents in finally.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using RelayServer;
using VellaTor.Agent;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using Xunit;
using static VellaTor.Tests.EndToEnd.TwoAgentSyncTests;

namespace VellaTor.Tests.EndToEnd;

/// <summary>Sync rules of the built agent, run as its own process against the in-process relay stand-in.</summary>
public sealed class AgentSyncRulesTests
{
    /// <summary>
    /// Holds everything a test needs from one setup: the app to dispose, its URL and state, both
    /// device sessions, the folder id, and the work directory that holds the device folders and
    /// appdata.
    /// </summary>
    private sealed record Relay(WebApplication App, string Url, RelayState State, EmailVerifyOutcome Laptop, EmailVerifyOutcome Desktop, string FolderId, string Work);

    private static async Task<Relay> StartRelayAsync(params string[] options)
    {
        var relay = await StandInRelay.StartAsync("agent-sync-rules", options);
        // Deconstructs the started relay into its work directory, URL and state, in that order.
        var (work, url, state) = relay;
        var laptop = await SignInAsync(url, state, "laptop");
        var desktop = await SignInAsync(url, state, "desktop");
        using var http = Client(laptop);
        var folder = await (await http.PostAsJsonAsync(url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>();
        // The folder is created by the laptop, and the desktop is signed in to the same relay, so
        // both can sync it.
        return new(relay.App, url, state, laptop, desktop, folder!.FolderId, work);
    }

    private static HttpClient Client(EmailVerifyOutcome session)
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        return http;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, the same form as the relay's ContentHash.
    /// Hash("plan v1") matches a record only once exactly that content has been uploaded.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Polls until the condition holds; fails with the agents' log tail on the deadline.</summary>
    private static async Task WaitUntilAsync(Func<bool> done, StringBuilder log, string what, int seconds = 40)
    {
        // Unlike the agent-session helper, this one does not stop early when an agent exits. The
        // 40 s default can be raised, as the 2 GB file test does.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, $"{what}\n{Tail(log)}");
            await Task.Delay(250);
        }
    }

    /// <summary>The launcher's tracker reading the agent's lines as the window hands them on: its not-synced count so far (-1 before any).</summary>
    private static Func<int> NotSyncedCount(StringBuilder log, string folderId)
    {
        // A new tracker is built for each call, so counts never carry over between tests.
        var tracker = new SyncTelemetryTracker();
        // refused holds the last count FileCountsChanged reported, or -1 until it fires. read is
        // the index of the next line to hand on; it is kept across calls so each line reaches the
        // tracker once.
        int refused = -1, read = 0;
        tracker.FileCountsChanged += (_, count) => refused = count;
        return () =>
        {
            string[] lines;
            lock (log) lines = log.ToString().Split('\n');
            // Stops one short of the last element because text after the final newline may be a
            // line still being written. For example, "a\nb\nc" splits into three parts, and only a
            // and b are handed on until c gets its newline.
            for (; read < lines.Length - 1; read++) tracker.ProcessAgentLogLineAt(lines[read], folderId, DateTimeOffset.UtcNow, true);
            return refused;
        };
    }

    /// <summary>
    /// Gives null for a missing file and for one another process holds, since both raise
    /// IOException types. Callers compare the result with ==, so null just means not yet.
    /// </summary>
    private static string? Read(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return null; }
    }

    /// <summary>The last status line a device's agent wrote.</summary>
    private static SyncStatusReport? LastStatus(StringBuilder log, string deviceId)
    {
        // Lines from several agents mix in one log. The [deviceId] prefix picks one device, lines
        // that do not parse as a SyncStatusReport are skipped, and the last parsed report is
        // returned.
        lock (log)
            return log.ToString().Split('\n').Where(l => l.StartsWith($"[{deviceId}] ", StringComparison.Ordinal))
                .Select(l => SyncStatusReport.TryParse(l, out var report) ? report : null).LastOrDefault(r => r is not null);
    }

    private static int Count(StringBuilder log, string text)
    {
        // Counts lines, not occurrences: a line that holds the text twice counts once.
        lock (log) return log.ToString().Split('\n').Count(l => l.Contains(text, StringComparison.Ordinal));
    }

    private static bool RelayHolds(Relay r, string path, string? text = null)
    {
        // A path counts only while its record is not deleted; when text is given, the content hash
        // must also equal Hash(text).
        lock (r.State.Gate)
            return r.State.Folders[r.FolderId].Files.Values.Any(f => f.RelativePath == path && !f.IsDeleted && (text is null || f.ContentHash == Hash(text)));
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
            // /upload takes the folder from the X-Folder-Id header and the path from the
            // relativePath form field, as built here.
            desktop.DefaultRequestHeaders.Add("X-Folder-Id", r.FolderId);
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("desktop edit")), "file", "notes.txt");
            // This makes desktop edit the relay's version 1 before the laptop agent starts.
            Assert.True((await desktop.PostAsync(r.Url + "/upload", form)).IsSuccessStatusCode);
        }
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "notes.txt"), "laptop edit");
        var log = new StringBuilder();
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        try
        {
            // The upload declares base 0 and meets the relay's v1 (409 version_conflict): the laptop's edit
            // stays beside the file as a local conflict copy, and the relay head is pulled into notes.txt;
            // the status line counts the conflict copy for the launcher.
            await WaitUntilAsync(() => Read(Path.Combine(x, "notes.txt")) == "desktop edit"
                && Directory.GetFiles(x, "notes.conflict-*.txt").Any(copy => Read(copy) == "laptop edit")
                && LastStatus(log, r.Laptop.DeviceId) is { Conflicts: 1 } status && status.Issues!.Any(i => i.Code == "conflicts"),
                log, "The laptop's losing edit was not kept as a conflict copy beside the relay head, or the status did not count it.");
            // The relay still holds the desktop's content, so the refused laptop upload never
            // replaced the head.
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
            // [sync][STATUS] marks the end of the first pass, so draft.txt is written while the
            // agent sits idle in its 300 s poll, and only the watcher can send it within 20 s.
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
            // The delete happens only after y holds plan.txt, so the desktop has something to
            // remove.
            File.Delete(Path.Combine(x, "plan.txt"));
            // The relay's feed carries the delete; the second device keeps the removed bytes in its local trash.
            var trash = Path.Combine(VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(y), "trash");
            // The trash lies in the service directory that SyncPathSafety resolves for y. The wait
            // needs plan.txt gone from y and its bytes found in some file anywhere under that
            // trash.
            await WaitUntilAsync(() => !File.Exists(Path.Combine(y, "plan.txt"))
                && Directory.EnumerateFiles(trash, "*", SearchOption.AllDirectories).Any(f => Read(f) == "shared plan"),
                log, "plan.txt was not removed into the second device's trash.");
            // The relay keeps plan.txt as a deleted record rather than dropping it.
            lock (r.State.Gate)
                Assert.True(r.State.Folders[r.FolderId].Files.Values.Single(f => f.RelativePath == "plan.txt").IsDeleted);
        }
        finally
        {
            await StopAsync(agentA);
            await StopAsync(agentB);
        }
    }

    [Fact]
    public async Task An_empty_folder_made_on_one_device_appears_on_the_other()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var y = Directory.CreateDirectory(Path.Combine(r.Work, "y")).FullName;
        // Empty and Inner contain no files, so only the marker the agent creates can carry them to
        // y.
        Directory.CreateDirectory(Path.Combine(x, "Empty", "Inner"));
        var log = new StringBuilder();
        using var agentA = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        using var agentB = StartAgent(r.Url, r.Desktop, r.FolderId, y, Path.Combine(r.Work, "appdata-desktop"), log);
        try
        {
            // The folder travels as its .vellator.dir marker.
            await WaitUntilAsync(() => File.Exists(Path.Combine(y, "Empty", "Inner", DirectoryMarkerPolicy.MarkerFileName)), log,
                "The empty folder did not reach the second device.");
        }
        finally
        {
            await StopAsync(agentA);
            await StopAsync(agentB);
        }
    }

    [Fact]
    public async Task Rename_on_one_device_against_an_edit_made_while_the_other_was_stopped_keeps_both_contents_on_both()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var y = Directory.CreateDirectory(Path.Combine(r.Work, "y")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "beta.txt"), "beta original");
        var log = new StringBuilder();
        using var laptop = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        // Not held by a using, because desktop is replaced by a restarted agent below and disposed
        // in finally.
        var desktop = StartAgent(r.Url, r.Desktop, r.FolderId, y, Path.Combine(r.Work, "appdata-desktop"), log);
        try
        {
            await WaitUntilAsync(() => Read(Path.Combine(y, "beta.txt")) == "beta original", log, "beta.txt did not reach the desktop.");
            // The desktop is stopped before the rename, so its edit below is made while it cannot
            // see the rename.
            await StopAsync(desktop);
            File.Move(Path.Combine(x, "beta.txt"), Path.Combine(x, "gamma.txt"));
            // Both halves must hold: gamma.txt is live and beta.txt is no longer live on the
            // relay.
            await WaitUntilAsync(() => RelayHolds(r, "gamma.txt") && !RelayHolds(r, "beta.txt"), log, "The laptop's rename did not reach the relay.");
            await File.WriteAllTextAsync(Path.Combine(y, "beta.txt"), "desktop edit");
            // The old process handle is disposed before a new agent is stored in the same
            // variable.
            desktop.Dispose();
            desktop = StartAgent(r.Url, r.Desktop, r.FolderId, y, Path.Combine(r.Work, "appdata-desktop"), log);
            // The rename moves the file the laptop renamed (its content), not the desktop's edit at the old
            // name: both devices end with the renamed original and the desktop's edit under the old name.
            await WaitUntilAsync(() => Read(Path.Combine(x, "gamma.txt")) == "beta original" && Read(Path.Combine(y, "gamma.txt")) == "beta original"
                && Read(Path.Combine(x, "beta.txt")) == "desktop edit" && Read(Path.Combine(y, "beta.txt")) == "desktop edit",
                log, "The rename against the offline edit did not keep both contents on both devices.");
            // The relay ends with both names live, each holding the content the wait above saw on
            // both devices.
            Assert.True(RelayHolds(r, "beta.txt", "desktop edit") && RelayHolds(r, "gamma.txt", "beta original"));
        }
        finally
        {
            await StopAsync(laptop);
            await StopAsync(desktop);
            desktop.Dispose();
        }
    }

    [Fact]
    public void A_live_head_is_pulled_when_newer_or_when_it_stands_under_a_newer_local_tombstone()
    {
        // Builds a head for beta.txt in which only the version varies.
        ServerFileRecord Head(int version) => new("id", "beta.txt", "beta.txt", "beta.txt", 1, "H", version, DateTimeOffset.UtcNow, false, null);
        // With no local entry, any head counts as newer.
        Assert.True(VellaTor.Agent.Agent.IsNewerThanLocal(Head(1), null));
        // A head at version 3 over a local entry at 2 is pulled; equal versions, 2 and 2 on the
        // next line, are not.
        Assert.True(VellaTor.Agent.Agent.IsNewerThanLocal(Head(3), new LocalStateEntry("beta.txt", 2, "H0")));
        Assert.False(VellaTor.Agent.Agent.IsNewerThanLocal(Head(2), new LocalStateEntry("beta.txt", 2, "H0")));
        // A live file another device put where this device renamed or deleted one (its tombstone is newer).
        Assert.True(VellaTor.Agent.Agent.IsNewerThanLocal(Head(1), new LocalStateEntry("beta.txt", 2, null)));
        // A null hash marks the local entry as the tombstone the comment describes. A head at
        // version 1 under a tombstone at 2 is still pulled, but one at 2 under a tombstone at 2 is
        // not.
        Assert.False(VellaTor.Agent.Agent.IsNewerThanLocal(Head(2), new LocalStateEntry("beta.txt", 2, null)));
    }

    [Fact]
    public async Task Edited_file_keeps_its_older_version_and_an_open_versions_view_gets_the_live_manifest()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "plan.txt"), "plan v1");
        var log = new StringBuilder();
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        // Resolved once; the trash and the two versions-view files the test checks all live under
        // it.
        var service = VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(x);
        try
        {
            await WaitUntilAsync(() => RelayHolds(r, "plan.txt", "plan v1"), log, "plan.txt was not uploaded.");
            // Overwriting plan.txt displaces plan v1. The wait below checks that index.db exists
            // before it opens a LocalTrashStore, so the store is not opened before the agent has
            // created it.
            await File.WriteAllTextAsync(Path.Combine(x, "plan.txt"), "plan v2");
            // The displaced version is copied from the object store into the local trash the versions dialog lists.
            await WaitUntilAsync(() => RelayHolds(r, "plan.txt", "plan v2") && File.Exists(Path.Combine(service, "trash", "index.db"))
                && new VellaTor.Core.Trash.LocalTrashStore(Path.Combine(service, "trash")).All().Any(i => i.RelativePath == "plan.txt" && Read(Path.Combine(service, "trash", i.PayloadPath)) == "plan v1"),
                log, "The version the edit displaced was not kept in the local trash.");
            // The launcher's versions view holds its lease: the running agent writes the live manifest.
            await File.WriteAllTextAsync(Path.Combine(service, "versions-view.lease"), $"{{\"expiresAtUtc\":\"{DateTimeOffset.UtcNow.AddMinutes(1):O}\"}}");
            // The lease written just above expires one minute ahead, in round-trip O format, so it
            // stays live through this 15 s wait.
            await WaitUntilAsync(() => Read(Path.Combine(service, "live-versions-manifest.json")) is { } manifest && manifest.Contains("\"plan.txt\"", StringComparison.Ordinal),
                log, "The running agent wrote no live versions manifest for the open versions view.", seconds: 15);
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task A_folder_deleted_while_the_agent_runs_is_kept_once_a_file_in_the_local_trash()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        // Three paths: the marker plus two files. The agent makes the marker itself, so Skip(1)
        // writes only z1.txt and z2.txt here.
        string[] paths = ["dirZ/" + DirectoryMarkerPolicy.MarkerFileName, "dirZ/z1.txt", "dirZ/z2.txt"];
        Directory.CreateDirectory(Path.Combine(x, "dirZ"));
        foreach (var path in paths.Skip(1))
            await File.WriteAllTextAsync(Path.Combine(x, path), path);
        var log = new StringBuilder();
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        var trash = Path.Combine(VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(x), "trash");
        try
        {
            // Each upload is recorded in the local state before its line.
            await WaitUntilAsync(() => paths.All(path => RelayHolds(r, path)) && Count(log, "[IMPORTANT][UPLOAD]") == paths.Length, log, "dirZ was not uploaded.");
            // The wait above required one [IMPORTANT][UPLOAD] line per path, three in all, so each
            // upload was recorded before the folder is removed.
            Directory.Delete(Path.Combine(x, "dirZ"), true);
            await WaitUntilAsync(() => !paths.Any(path => RelayHolds(r, path)), log, "dirZ was not deleted on the relay.");
            // The folder's watcher event, each file's and the next scans each see the files gone; one copy of each is kept.
            var scans = Count(log, "[sync][SCAN]");
            // More than scans + 1 means at least two more scans ran after the delete reached the
            // relay, time for repeated sightings to add duplicate trash entries.
            await WaitUntilAsync(() => Count(log, "[sync][SCAN]") > scans + 1, log, "The agent ran no scan after the delete.");
            // paths is already in ordinal order because '.' sorts before 'z'. A second trash entry
            // for any path would make the lists differ.
            Assert.Equal(paths, new VellaTor.Core.Trash.LocalTrashStore(trash).All().Select(i => i.RelativePath).Order(StringComparer.Ordinal));
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task Upload_past_the_account_allowance_is_announced_once_and_held()
    {
        var r = await StartRelayAsync("--FreeRelayBytes", "1000");
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        // 5000 zero bytes against the 1000-byte allowance set by --FreeRelayBytes, so the upload
        // is refused for capacity.
        await File.WriteAllBytesAsync(Path.Combine(x, "big.bin"), new byte[5000]);
        var log = new StringBuilder();
        // Passes under a capacity hold come every second here (the restart wait), 30 s by default.
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log,
            environment: new Dictionary<string, string> { ["VELLATOR_RESTAGE_INTERVAL_MS"] = "1000" });
        try
        {
            // VELLATOR_RESTAGE_INTERVAL_MS=1000 gives a pass each second. The capacity issue must
            // report MaxTotalStagedBytes 1000, the allowance set above.
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is { Cause: SyncCause.RelayCapacityExceeded } status
                && status.Issues!.Any(i => i.Code == "relay_capacity" && i.Capacity!.MaxTotalStagedBytes == 1000),
                log, "The status did not report the relay capacity refusal.");
            // Passes go on meanwhile; the held refusal keeps the upload from being sent again.
            await Task.Delay(TimeSpan.FromSeconds(6));
            // Each announcement appears exactly once across the passes of the 6 s wait, while at
            // least three scans show the passes went on.
            Assert.Equal(1, Count(log, "[sync][UPLOAD_LIMIT]"));
            Assert.Equal(1, Count(log, "[sync][BACKPRESSURE] Relay capacity refused"));
            Assert.True(Count(log, "[sync][SCAN]") >= 3, Tail(log));
            Assert.Equal(1, Count(log, "[sync] uploads wait for capacity"));
            Assert.Equal(1, Count(log, "Sync restarting (quota or capacity"));
            // The held file never reached the relay.
            Assert.False(RelayHolds(r, "big.bin"));
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task File_held_past_the_allowance_then_moved_out_leaves_the_launchers_not_synced_count()
    {
        var r = await StartRelayAsync("--FreeRelayBytes", "1000");
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(x, "big.bin"), new byte[5000]);
        var log = new StringBuilder();
        // Created before the agent starts, so the tracker reads every line from the first one on.
        var notSynced = NotSyncedCount(log, r.FolderId);
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log,
            environment: new Dictionary<string, string> { ["VELLATOR_RESTAGE_INTERVAL_MS"] = "1000" });
        try
        {
            await WaitUntilAsync(() => notSynced() == 1, log, "The relay's refusal did not reach the launcher's not-synced count.");
            // The file is moved out of the synced folder into the work directory, not deleted, and
            // the count must still fall to 0.
            File.Move(Path.Combine(x, "big.bin"), Path.Combine(r.Work, "big.bin"));
            await WaitUntilAsync(() => notSynced() == 0, log, "The file moved out of the folder stayed counted as not synced.");
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task File_over_the_relay_ceiling_deleted_while_the_agent_runs_leaves_its_status()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        using (var big = File.Create(Path.Combine(x, "big.bin")))
            big.SetLength(RelayState.MaxUploadBytes + 1);
        var log = new StringBuilder();
        var notSynced = NotSyncedCount(log, r.FolderId);
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        try
        {
            // A 120 s deadline, three times the 40 s default, for this very large file; both the
            // agent's status and the launcher's count must name it.
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is { OverRelayLimitFiles: 1 } && notSynced() == 1, log,
                "The status and the launcher's not-synced count did not name the file over the relay's ceiling.", 120);
            File.Delete(Path.Combine(x, "big.bin"));
            // !agent.HasExited: the status must clear in the running agent, not because the agent
            // stopped.
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is { OverRelayLimitFiles: 0 } && notSynced() == 0 && !agent.HasExited, log,
                "The running agent's status or the launcher's not-synced count still named the deleted file as over the relay's ceiling.");
        }
        finally
        {
            await StopAsync(agent);
            // The agent's object store holds a full copy of the 2 GB file.
            Directory.Delete(x, true);
        }
    }

    [Fact]
    public async Task Edit_made_after_pulling_a_peers_version_reaches_the_peer()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var y = Directory.CreateDirectory(Path.Combine(r.Work, "y")).FullName;
        var v1 = string.Concat(Enumerable.Range(0, 3000).Select(i => $"line {i}\n"));
        await File.WriteAllTextAsync(Path.Combine(x, "big.txt"), v1);
        var log = new StringBuilder();
        // Files from 1 KiB up (8 MiB by default) go through upload sessions, so an edit goes up as a delta.
        var sessions = new Dictionary<string, string> { ["VELLATOR_CHUNK_UPLOAD_THRESHOLD_BYTES"] = "1024" };
        // Both agents get the 1024-byte threshold, so big.txt and its edits go through upload
        // sessions on either side.
        using var laptop = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log, environment: sessions);
        using var desktop = StartAgent(r.Url, r.Desktop, r.FolderId, y, Path.Combine(r.Work, "appdata-desktop"), log, environment: sessions);
        try
        {
            await WaitUntilAsync(() => Read(Path.Combine(y, "big.txt")) == v1, log, "big.txt did not reach the desktop.");
            var v2 = v1.Replace("line 7\n", "line 7 desktop\n");
            await File.WriteAllTextAsync(Path.Combine(y, "big.txt"), v2);
            await WaitUntilAsync(() => Read(Path.Combine(x, "big.txt")) == v2, log, "The desktop's edit was not pulled by the laptop.");
            // The laptop's delta names the pulled version as its base, so it is built on that version's signature.
            var v3 = v2.Replace("line 2000\n", "line 2000 laptop\n");
            await File.WriteAllTextAsync(Path.Combine(x, "big.txt"), v3);
            await WaitUntilAsync(() => Read(Path.Combine(y, "big.txt")) == v3, log, "The laptop's edit of the pulled version did not reach the desktop.");
        }
        finally
        {
            await StopAsync(laptop);
            await StopAsync(desktop);
        }
    }

    [Fact]
    public async Task Reader_changes_are_held_and_reported_not_uploaded()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var log = new StringBuilder();
        // role viewer runs the agent as a reader, whose local changes are held.
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log, role: "viewer");
        try
        {
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is not null, log, "The agent did not finish its first pass.");
            await File.WriteAllTextAsync(Path.Combine(x, "note.txt"), "written by a reader");
            // The held list must name exactly note.txt.
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is { Cause: SyncCause.LocalChangesNotShared, LocalChangesNotSharedCount: 1 } status
                && status.LocalChangesNotShared!.SequenceEqual(["note.txt"]), log, "The reader's change was not reported as held.");
            // Later passes keep it held, without sending it.
            await Task.Delay(TimeSpan.FromSeconds(3));
            // The count is still one after later passes, so the hold neither grows nor sends the
            // file.
            Assert.Equal(1, LastStatus(log, r.Laptop.DeviceId)!.LocalChangesNotSharedCount);
            Assert.False(RelayHolds(r, "note.txt"));
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task File_held_for_a_case_variant_name_is_reported_until_deleted_or_renamed()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "Report.txt"), "synced");
        var log = new StringBuilder();
        // Not held by a using, because the variable is reassigned to a restarted agent below.
        var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        try
        {
            await WaitUntilAsync(() => RelayHolds(r, "Report.txt"), log, "Report.txt was not shared.");
            // Each of the three names differs from the shared Report.txt only in case, so each is
            // held rather than uploaded.
            await File.WriteAllTextAsync(Path.Combine(x, "report.txt"), "held");
            await File.WriteAllTextAsync(Path.Combine(x, "REPORT.txt"), "deleted");
            await File.WriteAllTextAsync(Path.Combine(x, "report.TXT"), "deleted while stopped");
            // 3 is report.txt, REPORT.txt and report.TXT.
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is { Cause: SyncCause.CaseVariantConflict, CaseVariantHoldCount: 3 },
                log, "The held case-variant files were not reported.");
            await StopAsync(agent);
            // Deleted while the agent is stopped; after the restart the count must fall to 2.
            File.Delete(Path.Combine(x, "report.TXT"));
            agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is { Cause: SyncCause.CaseVariantConflict, CaseVariantHoldCount: 2 },
                log, "The hold of the file deleted while the agent was stopped stayed after the restart.");
            File.Delete(Path.Combine(x, "REPORT.txt"));
            // Only report.txt is left held, and the status names it.
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is { Cause: SyncCause.CaseVariantConflict, CaseVariantHoldCount: 1 } status
                && status.CaseVariantHeldPaths!.SequenceEqual(["report.txt"]), log, "The deleted file's hold stayed, or the other held file was not reported.");
            // report-2.txt is no longer a case variant of Report.txt, so it can be shared with the
            // content it had while held.
            File.Move(Path.Combine(x, "report.txt"), Path.Combine(x, "report-2.txt"));
            // Cleared means a count of 0, no held paths, and a cause other than the case-variant
            // one.
            await WaitUntilAsync(() => RelayHolds(r, "report-2.txt", "held")
                && LastStatus(log, r.Laptop.DeviceId) is { CaseVariantHoldCount: 0, CaseVariantHeldPaths: null, Cause: not SyncCause.CaseVariantConflict },
                log, "The renamed file was not shared, or its hold stayed in the status.");
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task A_reader_restarted_and_made_editor_again_publishes_its_held_change()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var appData = Path.Combine(r.Work, "appdata-laptop");
        var log = new StringBuilder();
        var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, appData, log, role: "viewer");
        try
        {
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is not null, log, "The agent did not finish its first pass.");
            await File.WriteAllTextAsync(Path.Combine(x, "note.txt"), "written by a reader");
            await WaitUntilAsync(() => LastStatus(log, r.Laptop.DeviceId) is { LocalChangesNotSharedCount: 1 }, log, "The reader's change was not held.");
            await StopAsync(agent);
            // This baseline lets the wait below see scans by the restarted agent alone.
            var scans = Count(log, "[sync][SCAN]");
            // The restarted agent resumes read-only from the durable quarantine; the launcher then publishes the editor role.
            agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, appData, log, role: "viewer");
            await WaitUntilAsync(() => Count(log, "[sync][SCAN]") > scans + 1, log, "The restarted agent did not scan.");
            // Writes the role handoff for this folder under appdata/role-handoffs/<folderId>.json,
            // and TryWrite must report success.
            Assert.True(VellaTor.Core.Folders.FolderRoleHandoff.TryWrite(Path.Combine(appData, "role-handoffs", r.FolderId + ".json"), r.FolderId, r.Laptop.UserId, "editor"));
            await WaitUntilAsync(() => RelayHolds(r, "note.txt", "written by a reader"), log, "The held change was not published after the editor role returned.");
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task Reading_a_file_reports_an_open_and_writing_one_does_not()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        await File.WriteAllTextAsync(Path.Combine(x, "read-me.txt"), "contents");
        var log = new StringBuilder();
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        // True once the relay's event list for the folder has an opened event for the path.
        bool Opened(string path)
        {
            lock (r.State.Gate) return r.State.Folders[r.FolderId].Events.Any(e => e.RelativePath == path && e.Type == "opened");
        }
        try
        {
            await WaitUntilAsync(() => RelayHolds(r, "read-me.txt"), log, "read-me.txt was not uploaded.");
            // After nine quiet seconds following the upload, no open must be reported, so the
            // agent's own work on the file does not count.
            await Task.Delay(TimeSpan.FromSeconds(9));
            Assert.False(Opened("read-me.txt"));
            // Writing a new file must not count as an open; the read on the next line must.
            await File.WriteAllTextAsync(Path.Combine(x, "written.txt"), "new");
            Assert.Equal("contents", await File.ReadAllTextAsync(Path.Combine(x, "read-me.txt")));
            await WaitUntilAsync(() => Opened("read-me.txt"), log, "Reading read-me.txt reached no file event.", seconds: 15);
            await WaitUntilAsync(() => RelayHolds(r, "written.txt"), log, "written.txt was not uploaded.");
            // written.txt is checked only after its upload, so an opened event for it would
            // already show.
            Assert.False(Opened("written.txt"));
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task Deletes_applied_for_a_peer_are_not_reported_as_opens()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var y = Directory.CreateDirectory(Path.Combine(r.Work, "y")).FullName;
        Directory.CreateDirectory(Path.Combine(x, "dirY"));
        // Two top-level files and two in dirY are deleted later; keep.txt stays to be read at the
        // end.
        string[] names = ["del1.txt", "del2.txt", "dirY/a.txt", "dirY/b.txt", "keep.txt"];
        foreach (var name in names)
            await File.WriteAllTextAsync(Path.Combine(x, name), name);
        var log = new StringBuilder();
        using var agentA = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        using var agentB = StartAgent(r.Url, r.Desktop, r.FolderId, y, Path.Combine(r.Work, "appdata-desktop"), log);
        List<string> Opened()
        {
            lock (r.State.Gate) return r.State.Folders[r.FolderId].Events.Where(e => e.Type == "opened").Select(e => e.RelativePath).ToList();
        }
        try
        {
            await WaitUntilAsync(() => Read(Path.Combine(y, "dirY", "a.txt")) == "dirY/a.txt" && Read(Path.Combine(y, "dirY", "b.txt")) == "dirY/b.txt"
                && Read(Path.Combine(y, "del2.txt")) == "del2.txt" && RelayHolds(r, "dirY/" + DirectoryMarkerPolicy.MarkerFileName)
                && File.Exists(Path.Combine(x, "dirY", DirectoryMarkerPolicy.MarkerFileName)) && File.Exists(Path.Combine(y, "dirY", DirectoryMarkerPolicy.MarkerFileName)),
                log, "The files did not reach the second device.");
            // Past the windows in which a read of a file the agent just pulled counts as the agent's own.
            await WaitUntilAsync(() => names.Max(name => File.GetLastWriteTimeUtc(Path.Combine(y, name))) < DateTime.UtcNow.AddSeconds(-10), log, "The pulled files stayed new.");
            // By now every pulled file on y was last written more than 10 s ago, outside the
            // windows the comment above describes, so the deletes come after them.
            File.Delete(Path.Combine(x, "del1.txt"));
            File.Delete(Path.Combine(x, "del2.txt"));
            Directory.Delete(Path.Combine(x, "dirY"), true);
            await WaitUntilAsync(() => !File.Exists(Path.Combine(y, "del1.txt")) && !File.Exists(Path.Combine(y, "del2.txt")) && !Directory.Exists(Path.Combine(y, "dirY")),
                log, "The second device did not apply the deletes.");
            // A read after the deletes is reported; the deletes, reported before it if at all, are not.
            await WaitUntilAsync(() => Read(Path.Combine(y, "keep.txt")) is not null && Opened().Contains("keep.txt"), log, "Reading keep.txt reached no file event.");
            // Distinct allows repeated opens of keep.txt, but any delete reported as an open would
            // add another path.
            Assert.Equal(["keep.txt"], Opened().Distinct());
        }
        finally
        {
            await StopAsync(agentA);
            await StopAsync(agentB);
        }
    }

    [Fact]
    public async Task The_agent_probes_the_relay_it_is_told_is_the_official_one()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var log = new StringBuilder();
        // primaryRelayOrigin is set to this relay's URL, so the agent treats it as the official
        // relay and probes it.
        using var agent = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log, primaryRelayOrigin: r.Url);
        try
        {
            // Exactly one probe line means the probe ran once and passed.
            await WaitUntilAsync(() => Count(log, "[sync] Relay throughput probe: large bodies pass") == 1, log, "The relay throughput probe did not run against the stand-in.");
        }
        finally
        {
            await StopAsync(agent);
        }
    }

    [Fact]
    public async Task A_peer_truncating_a_synced_file_raises_an_incoming_change_notice_and_keeps_the_replaced_version()
    {
        var r = await StartRelayAsync();
        await using var _ = r.App;
        var x = Directory.CreateDirectory(Path.Combine(r.Work, "x")).FullName;
        var y = Directory.CreateDirectory(Path.Combine(r.Work, "y")).FullName;
        // 4000 copies of 'r', so length alone tells the first content from the truncated one.
        await File.WriteAllTextAsync(Path.Combine(x, "report.txt"), new string('r', 4000));
        var log = new StringBuilder();
        using var laptop = StartAgent(r.Url, r.Laptop, r.FolderId, x, Path.Combine(r.Work, "appdata-laptop"), log);
        using var desktop = StartAgent(r.Url, r.Desktop, r.FolderId, y, Path.Combine(r.Work, "appdata-desktop"), log);
        try
        {
            await WaitUntilAsync(() => Read(Path.Combine(y, "report.txt"))?.Length == 4000, log, "report.txt did not reach the desktop.");
            // Truncating to empty on the laptop is the change the desktop must report.
            await File.WriteAllTextAsync(Path.Combine(x, "report.txt"), "");
            // The desktop's last status must carry exactly one notice, of kind truncated, naming
            // report.txt.
            await WaitUntilAsync(() => LastStatus(log, r.Desktop.DeviceId)?.IncomingChangeNotices is [{ Kind: "truncated", Count: 1 } notice]
                && notice.Paths.SequenceEqual(["report.txt"]), log, "The desktop's status carried no truncation notice.");
            // The pull moved the replaced bytes aside; they are an earlier version in the trash the versions dialog lists.
            var service = VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(y);
            // Exactly one trash entry for report.txt is expected.
            var kept = Assert.Single(new VellaTor.Core.Trash.LocalTrashStore(Path.Combine(service, "trash")).All(), i => i.RelativePath == "report.txt");
            // The entry is a remote-replace of server version 1, and its payload holds the full
            // 4000 bytes.
            Assert.Equal(("remote-replace", 1, 4000), (kept.EntryKind, kept.ServerVersion, Read(Path.Combine(service, "trash", kept.PayloadPath))?.Length));
            // Nothing is left in replaced, because the moved-aside bytes went into the trash.
            Assert.Empty(Directory.EnumerateFiles(Path.Combine(service, "replaced")));
        }
        finally
        {
            await StopAsync(laptop);
            await StopAsync(desktop);
        }
    }
}
