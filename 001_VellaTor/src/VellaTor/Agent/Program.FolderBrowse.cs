using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Core;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The <c>folder-browse "&lt;apiBase&gt;"</c> mode the launcher starts: a device-access connection to the relay
/// that answers shared-folder browse jobs addressed to this device, with the session, device id and launcher
/// settings the launcher hands over through the environment.
/// </summary>
internal partial class Program
{
    internal const string FolderBrowseCommand = "folder-browse";

    private static readonly TimeSpan BrowseIdlePollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan BrowseFailureBackoffCap = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan BrowseRenewalWait = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Runs the mode until Ctrl+C or SIGTERM (exit 0). No usable session or device id exits 1; a session the
    /// relay keeps refusing exits 78.
    /// </summary>
    internal static async Task<int> RunFolderBrowseModeAsync(string apiBase)
    {
        var context = RemoteAccessContext.Create(apiBase);
        if (context?.DeviceId is not { } deviceId)
        {
            return 1;
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; cts.Cancel(); });

        // The session file is read again on every use, so a token the launcher renewed is picked up; a 401
        // counts as renewed once a different token is on disk. The launcher renews a session the relay
        // refused when its own next request meets the refusal (its device poll runs each minute), so the
        // renewal is awaited that long before the session counts as refused.
        string CurrentToken() => context.ApplyAuthHeaders(static (_, _) => { });
        async Task<bool> RenewedAsync(string rejected, CancellationToken cancellationToken)
        {
            for (var until = DateTimeOffset.UtcNow + BrowseRenewalWait; ; await Task.Delay(BrowseIdlePollInterval, cancellationToken))
            {
                if (!string.Equals(CurrentToken(), rejected, StringComparison.Ordinal)) return true;
                if (DateTimeOffset.UtcNow >= until) return false;
            }
        }
        var auth = new BrowseUploadAuth(_ => Task.FromResult(CurrentToken()), RenewedAsync);
        var folderRoots = LauncherFolderRootLookup.FromEnvironment();
        // Started as the remote-access listener (VELLATOR_REMOTE_ACCESS_ENABLED=1), the mode also serves the folders
        // approved for remote browse in the launcher's Settings and reports their health; plain shared-folder browse
        // serves none.
        var remoteAccess = Environment.GetEnvironmentVariable("VELLATOR_REMOTE_ACCESS_ENABLED")?.Trim() == "1";
        Func<IReadOnlyList<string>> approvedRoots = remoteAccess ? LauncherFolderRootLookup.ApprovedRootsFromEnvironment : () => [];
        using var rootMonitor = remoteAccess ? new BrowseRootMonitor(approvedRoots(), Console.WriteLine) : null;
        using var http = new HttpClient(BrowseFileUploader.CreateHandler(new SocketsHttpHandler { AllowAutoRedirect = false }))
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        Console.WriteLine($"[browse] folder-browse serving device {deviceId}{(remoteAccess ? " (remote access: approved browse roots too)" : "")}");
        try
        {
            var served = await ServeBrowseJobsAsync(apiBase.TrimEnd('/'), deviceId, auth, http, approvedRoots,
                folderId => folderRoots?.Invoke(folderId), LauncherFolderBrowsePolicy.ForThisComputer(), cts.Token);
            return served ? 0 : 78;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return 0;
        }
    }

    /// <summary>
    /// Takes the browse jobs addressed to this device one at a time from the relay and answers each beside the
    /// others (a segmented fetch waits its upload turn without holding up listings). While the launcher's switch
    /// denies shared-folder browse, shared-folder jobs are refused, and with no approved roots no job is taken. The approved roots are read for each job, so the launcher's
    /// Settings reach a running service. Returns false when the relay refuses the session and it
    /// cannot be renewed; runs until cancelled otherwise.
    /// </summary>
    internal static async Task<bool> ServeBrowseJobsAsync(
        string serverUrl,
        string deviceId,
        BrowseUploadAuth auth,
        HttpClient http,
        Func<IReadOnlyList<string>> approvedRoots,
        Func<string, BrowseFolderRoot?> resolveFolderRoot,
        Func<bool?>? browseAllowed,
        CancellationToken cancellationToken)
    {
        var uploadTurns = new BrowseUploadTurnGate();
        var running = new List<Task>();
        var failureDelay = BrowseIdlePollInterval;
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                running.RemoveAll(task => task.IsCompleted);
                // The switch is about shared folders: with it off, a remote-access listener still serves its approved
                // roots and refuses shared-folder jobs; plain shared-folder browse takes no job.
                var foldersAllowed = browseAllowed?.Invoke() != false;
                if (!foldersAllowed && approvedRoots().Count == 0)
                {
                    await Task.Delay(BrowseIdlePollInterval, cancellationToken);
                    continue;
                }

                var token = await auth.CurrentAsync(cancellationToken);
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/devices/{Uri.EscapeDataString(deviceId)}/browse/next");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
                ClientVersionInfo.Stamp(request);
                BrowsePendingItem? item = null;
                try
                {
                    using var response = await http.SendAsync(request, cancellationToken);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (await auth.RefreshAfterUnauthorizedAsync(token, cancellationToken))
                        {
                            continue;
                        }

                        Console.WriteLine("[browse] The relay refused this device's session; stopping. Sign in again on this device.");
                        return false;
                    }

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        item = await response.Content.ReadFromJsonAsync<BrowsePendingItem>(JsonSerializerOptions.Web, cancellationToken);
                    }
                    else if (response.StatusCode != HttpStatusCode.NoContent)
                    {
                        throw new HttpRequestException($"HTTP {(int)response.StatusCode}", null, response.StatusCode);
                    }

                    failureDelay = BrowseIdlePollInterval;
                }
                catch (Exception exception) when (exception is HttpRequestException or JsonException
                    || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
                {
                    Console.WriteLine($"[browse] Could not reach the relay for browse jobs: {LogValue.Escape(exception.Message)}; retrying in {failureDelay.TotalSeconds:0}s.");
                    await Task.Delay(failureDelay, cancellationToken);
                    failureDelay = failureDelay * 2 < BrowseFailureBackoffCap ? failureDelay * 2 : BrowseFailureBackoffCap;
                    continue;
                }

                if (item?.RequestId is null)
                {
                    await Task.Delay(BrowseIdlePollInterval, cancellationToken);
                    continue;
                }

                if (!foldersAllowed && (item.FolderId is { Length: > 0 } || string.Equals(item.Scope, "folder", StringComparison.OrdinalIgnoreCase)))
                {
                    running.Add(PostResultAsync(http, serverUrl, deviceId, token, item.RequestId, ok: false,
                        error: "Shared-folder browsing is off on this device.", entries: null, cancellationToken: cancellationToken));
                    continue;
                }

                var folderRoots = new Dictionary<string, BrowseFolderRoot>(StringComparer.Ordinal);
                if (item.FolderId is { Length: > 0 } folderId && resolveFolderRoot(folderId) is { } folderRoot)
                {
                    folderRoots[folderId] = folderRoot;
                }

                running.Add(HandleOneAsync(serverUrl, deviceId, token, item, http, approvedRoots(), folderRoots,
                    cancellationToken, auth, uploadTurns));
            }
        }
        finally
        {
            try
            {
                await Task.WhenAll(running);
            }
            catch (OperationCanceledException)
            {
                // The jobs stop with the service.
            }
        }
    }
}
