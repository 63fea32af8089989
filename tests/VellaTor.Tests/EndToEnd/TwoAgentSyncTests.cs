using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using RelayServer;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.EndToEnd;

/// <summary>
/// End to end: an account signs in by e-mail code on two devices, creates a folder, and a
/// file dropped into one device's folder arrives, byte for byte, in the other device's folder. The
/// relay stand-in runs in-process on 127.0.0.1; each device runs the built agent as its own process,
/// started the way the launcher's FolderRunnerService starts it.
/// </summary>
public sealed class TwoAgentSyncTests
{
    private const string Email = "ana@example.test";

    [Fact]
    public async Task File_dropped_on_one_device_arrives_with_the_same_bytes_on_the_other()
    {
        await using var relay = await StandInRelay.StartAsync("two-agent-sync");
        var (work, url, state) = relay;
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(55));

        var laptop = await SignInAsync(url, state, "laptop");
        var desktop = await SignInAsync(url, state, "desktop");
        Assert.Equal(laptop.UserId, desktop.UserId);
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", laptop.AccessToken);
        var folder = await (await http.PostAsJsonAsync(url + "/folders", new { name = "Docs" })).Content.ReadFromJsonAsync<CreatedFolder>();

        var x = Directory.CreateDirectory(Path.Combine(work, "x")).FullName;
        var y = Directory.CreateDirectory(Path.Combine(work, "y")).FullName;
        var payload = new byte[300 * 1024];
        new Random(10).NextBytes(payload);
        var log = new StringBuilder();
        using var agentA = StartAgent(url, laptop, folder!.FolderId, x, Path.Combine(work, "appdata-laptop"), log);
        var dropped = Path.Combine(work, "report.bin");
        await File.WriteAllBytesAsync(dropped, payload, deadline.Token);
        File.Move(dropped, Path.Combine(x, "report.bin"));
        using var agentB = StartAgent(url, desktop, folder.FolderId, y, Path.Combine(work, "appdata-desktop"), log);
        try
        {
            var arrived = Path.Combine(y, "report.bin");
            while (!(File.Exists(arrived) && await TryReadAsync(arrived) is { } bytes && bytes.AsSpan().SequenceEqual(payload)))
            {
                Assert.False(deadline.IsCancellationRequested || agentA.HasExited || agentB.HasExited,
                    $"report.bin did not reach the second device (agent A exited: {agentA.HasExited}, agent B exited: {agentB.HasExited}).\n{Tail(log)}");
                await Task.Delay(250);
            }
        }
        finally
        {
            foreach (var agent in new[] { agentA, agentB })
                if (!agent.HasExited) { agent.Kill(entireProcessTree: true); await agent.WaitForExitAsync(); }
        }
        lock (state.Gate)
            Assert.Contains(state.Folders[folder.FolderId].Files.Values, f => f.RelativePath == "report.bin" && f.Size == payload.Length && !f.IsDeleted);
    }

    internal sealed record CreatedFolder(string FolderId);

    /// <summary>Signs a device in with the e-mail code the relay sent (its console code, read from its state).</summary>
    internal static async Task<EmailVerifyOutcome> SignInAsync(string url, RelayState state, string deviceId)
    {
        var auth = new EmailAuthClient(url);
        var (started, _, _) = await auth.StartAsync(Email, TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.Success, started);
        string code;
        lock (state.Gate) code = state.EmailCodes[Email].Code;
        var (verified, session) = await auth.VerifyAsync(Email, code, new EmailVerifyDeviceInfo(deviceId, deviceId, "linux", null, null),
            TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.Equal(EmailAuthOutcome.Success, verified);
        return session!;
    }

    /// <summary>
    /// Starts the agent on one folder as FolderRunnerService does: the auth session written into the
    /// folder's service directory, the owner's role hand-off, the same arguments and environment;
    /// each device keeps its own machine-local data.
    /// </summary>
    internal static Process StartAgent(string url, EmailVerifyOutcome session, string folderId, string root, string appData, StringBuilder log, int pollSeconds = 1,
        bool writeSession = true, string role = "owner", string? primaryRelayOrigin = null, IReadOnlyDictionary<string, string>? environment = null)
    {
        if (writeSession)
            FolderRunnerService.WriteAgentAuthSessionToRoot(root, session.AccessToken, session.AccessTokenExpiresAtUtc, session.RefreshToken,
                session.RefreshTokenExpiresAtUtc, session.DeviceId, session.UserId, url);
        var info = AgentProcessFactory.BuildStartInfo(string.Join(' ',
            "--server", url, "--folder", "\"" + root + "\"", "--folder-id", folderId, "--device-id", session.DeviceId,
            "--user-id", session.UserId, "--agent-instance-id", Guid.NewGuid().ToString("N")));
        Assert.True(info is not null, "The agent build (VellaTor.Agent) was not found beside the tests.");
        info!.Environment["VELLATOR_SERVER_URL"] = url;
        info.Environment["VELLATOR_FOLDER_ID"] = folderId;
        info.Environment["VELLATOR_DEVICE_ID"] = session.DeviceId;
        info.Environment["VELLATOR_POLL_SECONDS"] = pollSeconds.ToString(CultureInfo.InvariantCulture);
        info.Environment["VELLATOR_APPDATA_DIR"] = Directory.CreateDirectory(appData).FullName;
        // The launcher publishes the member's role (the owner's, for the account that created the folder) before the agent starts.
        var roleHandoff = Path.Combine(appData, "role-handoffs", folderId + ".json");
        Assert.True(VellaTor.Core.Folders.FolderRoleHandoff.TryWrite(roleHandoff, folderId, session.UserId, role));
        info.Environment["VELLATOR_ROLE_HANDOFF_PATH"] = roleHandoff;
        // The relay the throughput probe treats as the official one.
        if (primaryRelayOrigin is not null) info.Environment["VELLATOR_RELAY_PRIMARY_ORIGIN"] = primaryRelayOrigin;
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) info.Environment[name] = value;
        var process = new Process { StartInfo = info };
        void Line(object? sender, DataReceivedEventArgs e)
        {
            if (e.Data is not null) lock (log) log.AppendLine(CultureInfo.InvariantCulture, $"[{session.DeviceId}] {e.Data}");
        }
        process.OutputDataReceived += Line;
        process.ErrorDataReceived += Line;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    internal static async Task<byte[]?> TryReadAsync(string path)
    {
        try { return await File.ReadAllBytesAsync(path); }
        catch (IOException) { return null; }
    }

    internal static string Tail(StringBuilder log)
    {
        lock (log) return log.Length > 6000 ? log.ToString(log.Length - 6000, 6000) : log.ToString();
    }
}
