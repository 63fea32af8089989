using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

/// <summary>
/// The folder scope's watcher and startup helpers: created-file handling, echo suppression, the
/// relay file list, and the root's service directory and device id.
/// </summary>
internal partial class Program
{
    private sealed partial class SyncCallbacks
    {
        internal static readonly SyncCallbacks Instance = new();

        internal void ReportPresenceStopped()
            => Telemetry.CaptureNotice("[sync] Presence heartbeat stopped: the relay refused this device's session; folder sync continues.",
                "sync-presence", ["sync-presence-heartbeat-stopped"]);
    }

    /// <summary>
    /// Serves the relay's browse jobs for this device (which also keeps it present to peers) until
    /// cancelled. Jobs may only reach the folder <paramref name="folderId"/> currently names. When
    /// the relay refuses the session, a token refresh is requested (when
    /// <paramref name="refreshOnRefusal"/>) and the refused token is remembered; the stop is
    /// reported, and unless <paramref name="stopOnRefusal"/> the loop serves again once a
    /// different token is in use.
    /// </summary>
    internal static async Task RunRemoteBrowseLoopAsync(
        string serverUrl,
        IReadOnlyList<string> approvedRoots,
        Func<AgentAuthSession> currentSession,
        string deviceId,
        ManagedAuthState? authState,
        Action reportStopped,
        CancellationTokenSource browseCts,
        Action requestAuthRefresh,
        string stoppedMessage,
        bool refreshOnRefusal,
        Func<string, BrowseFolderRoot?> resolveFolderRoot,
        ValueHolder<string> folderId,
        bool stopOnRefusal,
        Func<bool?>? browseAllowed)
    {
        var token = browseCts.Token;
        var auth = new BrowseUploadAuth(
            _ => Task.FromResult(currentSession().AccessToken),
            (rejected, _) =>
            {
                authState?.NoteRejected(rejected);
                if (refreshOnRefusal) requestAuthRefresh();
                return Task.FromResult(!string.Equals(currentSession().AccessToken, rejected, StringComparison.Ordinal));
            });
        using var http = new HttpClient(BrowseFileUploader.CreateHandler(new SocketsHttpHandler { AllowAutoRedirect = false }))
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        try
        {
            while (true)
            {
                var served = await VellaTor.Agent.Program.ServeBrowseJobsAsync(serverUrl.TrimEnd('/'), deviceId, auth, http, () => approvedRoots,
                    id => string.Equals(id, folderId.Value, StringComparison.Ordinal) ? resolveFolderRoot(id) : null, browseAllowed, token)
                    .ConfigureAwait(false);
                if (served) return;
                Console.WriteLine("[browse] " + stoppedMessage);
                reportStopped();
                if (stopOnRefusal) return;
                var refused = authState?.RejectedToken ?? currentSession().AccessToken;
                while (string.Equals(currentSession().AccessToken, refused, StringComparison.Ordinal))
                    await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// One watcher "created" event: the path, the authorization lease taken for it and the hold this
    /// handler may have placed, shared by the deferred replay and the processing task.
    /// </summary>
    private sealed class WatcherCreatedScope
    {
        public FolderSyncScope owner = null!;
        public FileSystemEventArgs e = null!;
        public string observedRelativePath = "";
        public MutationAuthorizationLease authorizationLease = null!;
        public LocalMutationAuthorizationObservation authorizationObservation;
        public bool heldHere;
        public AuthorizationQuarantineEntry? ownHold;

        /// <summary>The agent's own write is still echoing back for this path.</summary>
        internal bool IsQuarantined() => IsSuppressed(e.FullPath, owner.suppressUntilUtc, owner.inMemoryStateGate);

        /// <summary>Holds the unauthorized creation; records whether this handler placed the hold.</summary>
        internal bool TryHoldHere()
            => heldHere = AgentReaderMode.QuarantineObservedMutation(observedRelativePath, "watcher-create", authorizationObservation,
                path => owner.stateStore.Get(path) is not null);

        /// <summary>Delivers the event again once local events are ready; false when the path is gone by then.</summary>
        internal bool ReplayWhenReady()
        {
            if (!File.Exists(e.FullPath) && !Directory.Exists(e.FullPath)) return false;
            owner.OnWatcherCreated(owner.watcher, e);
            return true;
        }

        internal async Task ProcessCreatedAsync()
        {
            var token = owner.shutdown.cts.Token;
            try
            {
                // A creation produced by an inbound move or by the agent's own marker write is
                // settled as applied instead of being uploaded.
                if (await owner.inboundMoveSuppressions.ShouldSuppressTargetMutationAsync(e.FullPath, token)
                    || await owner.markerSelfWriteSuppression.TryConsumeAsync(WatcherChangeTypes.Created, e.FullPath, token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(ownHold);
                    return;
                }

                AgentReaderMode.ReleaseOwnWatcherHold(ownHold);
                if (owner.verboseWatcherLogs) Console.WriteLine("[sync] Watcher created: " + LogValue.Escape(e.FullPath));
                if (Directory.Exists(e.FullPath)) return;
                await HandleWatcherChangeAsync(e.FullPath, owner.folderPath, owner.serverUrl, owner.httpClient, owner.stateStore, owner.knownHashes,
                    owner.suppressUntilUtc, owner.inMemoryStateGate, owner.pathLocks, owner.excludePatterns, owner.uploadQueue, owner.objectsRoot,
                    owner.maxUploadBytes, owner.retryCount, owner.retryBaseDelay, authorizationObservation, token);
            }
            finally
            {
                AgentReaderMode.ReleaseOwnWatcherHold(ownHold);
                authorizationLease.Dispose();
            }
        }
    }

    /// <summary>Runs watcher work off the event thread; a failure is logged, never thrown at the watcher.</summary>
    internal static void RunWatcherTask(Func<Task> work)
        => _ = Task.Run(async () =>
        {
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[sync] Watcher task failed: {ex.GetType().Name}: {LogValue.Escape(ex.Message)}");
                Telemetry.CaptureNotice("A watcher event could not be processed; the next scan picks the change up.", "sync-watcher",
                    ["sync-watcher-task-failed", ex.GetType().Name]);
            }
        });

    /// <summary>Paths the watcher handles at all: not inside a service directory and not an agent temporary.</summary>
    internal static bool IsWatchablePath(string fullPath)
        => KeyedContentIdentity.SyncRootForServiceFile(fullPath) is null && !IsInternalSyncPath(Path.GetFileName(fullPath));

    /// <summary>Ignores watcher events for the path until <paramref name="until"/> (the agent's own write echoing back).</summary>
    internal static void SuppressWatcherEvents(string fullPath, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate, DateTimeOffset until)
    {
        lock (gate)
        {
            if (!suppressUntilUtc.TryGetValue(fullPath, out var current) || current < until) suppressUntilUtc[fullPath] = until;
        }
    }

    internal static bool IsInsideRoot(string rootFolder, string fullPath) => TryGetRelativePath(rootFolder, fullPath, out _);

    /// <summary>Bytes a download of the record moves: its wire size when the relay states one.</summary>
    internal static long GetRecordSize(ServerFileRecord record) => record.WireSizeBytes ?? record.Size;

    /// <summary>The content identity of a relay record: its logical (plaintext) hash when it has one.</summary>
    internal static string GetRecordIdentity(ServerFileRecord record) => record.LogicalContentHash ?? record.ContentHash;

    /// <summary>The relay's current file list (<c>GET /files</c>), in local identity form; throws when it cannot be read.</summary>
    internal static async Task<List<ServerFileRecord>> FetchManifestAsync(
        string serverUrl, HttpClient httpClient, int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken)
    {
        using var response = await SendWithRetryAsync(ct => httpClient.GetAsync(serverUrl + "/files", ct), retryCount, retryBaseDelay, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var records = await JsonSerializer.DeserializeAsync<List<ServerFileRecord>>(
            stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken).ConfigureAwait(false);
        return KeyedContentIdentity.FromRelay(records ?? []);
    }

    /// <summary>Marks the service directory hidden where the platform has such an attribute (Windows).</summary>
    internal static void HideServiceDirectory(string serviceRoot)
    {
        if (!OperatingSystem.IsWindows()) return;
        var attributes = File.GetAttributes(serviceRoot);
        if ((attributes & FileAttributes.Hidden) == 0) File.SetAttributes(serviceRoot, attributes | FileAttributes.Hidden);
    }

    /// <summary>
    /// The folder's device id from <c>{stateRoot}/device-id</c>, created (a new id, written
    /// atomically) on first run; null when it can neither be read nor written.
    /// </summary>
    internal static string? ReadFolderMarker(string stateRoot)
    {
        var path = Path.Combine(stateRoot, "device-id");
        if (FolderSessionPathSafety.TryReadTextFile(path, out var existing) && !string.IsNullOrWhiteSpace(existing))
            return existing.Trim();
        var created = Guid.NewGuid().ToString("N");
        return FolderSessionPathSafety.TryWriteAtomicFile(path, created) ? created : null;
    }
}

namespace VellaTor.Agent
{
    /// <summary>How an unhandled exception ends the agent.</summary>
    internal static class AgentShutdownExitPolicy
    {
        /// <summary>
        /// A removed sync folder stops sync for it; anything thrown while shutdown is already under
        /// way is a clean exit; everything else is a crash.
        /// </summary>
        internal static AgentShutdownDisposition Classify(Exception? exception, bool shutdownRequested, bool syncRootGone)
            => syncRootGone ? AgentShutdownDisposition.SyncRootRemoved
                : shutdownRequested ? AgentShutdownDisposition.CleanShutdown
                : AgentShutdownDisposition.Fatal;
    }

    /// <summary>The session token the relay last refused for a device loop, so it is not tried again.</summary>
    internal sealed class ManagedAuthState
    {
        private string? _rejectedToken;

        public string? RejectedToken => Volatile.Read(ref _rejectedToken);

        public void NoteRejected(string token) => Volatile.Write(ref _rejectedToken, token);
    }

    /// <summary>A shared, replaceable value (a folder id that a rebind may change while a loop runs).</summary>
    internal sealed class ValueHolder<T>(T value)
    {
        private T _value = value;

        public T Value
        {
            get { lock (this) return _value; }
            set { lock (this) _value = value; }
        }
    }
}
