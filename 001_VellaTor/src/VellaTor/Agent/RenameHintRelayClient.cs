using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The agent's rename-protocol adapter: checks the hint against a cached
/// manifest snapshot, sends the hint to the relay, and reads the server's
/// response into a shared reply.
/// </summary>
internal sealed class RenameHintRelayClient : IRenameHintSender, IDisposable
{
    /// <summary>
    /// Settled facts remain cached: a snapshot is live only while it still
    /// proves every fact the relay reported. A proven miss may ask the relay
    /// at most once per interval, so a shared folder full of unrelated and
    /// concurrently deleted paths cannot create one authenticated
    /// whole-namespace request per protocol candidate.
    /// </summary>
    private static readonly System.TimeSpan NegativeRefreshInterval =
        System.TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private readonly string _server;
    private readonly System.Func<System.Threading.CancellationToken, Task<IReadOnlyList<RenameManifestEntry>>> _manifest;
    private readonly RenameHintCapability _capability;
    private readonly SemaphoreSlim _manifestGate = new(1, 1);
    private Dictionary<string, RenameManifestEntry>? _snapshot;
    private readonly System.Func<System.TimeSpan> _elapsed;
    private System.TimeSpan _nextNegativeRefreshAt = System.TimeSpan.Zero;
    private bool _manifestAttempted;

    /// <summary>
    /// Optional wrapper around the hint request; when unset the request is
    /// sent directly.
    /// </summary>
    public System.Func<
            RenameIntent,
            System.Func<Task<HttpResponseMessage>>,
            Task<HttpResponseMessage>>?
        Dispatch { get; set; }

    public RenameHintRelayClient(
        HttpClient http,
        string server,
        System.Func<System.Threading.CancellationToken, Task<IReadOnlyList<RenameManifestEntry>>> manifest,
        RenameHintCapability? capability = null,
        System.Func<System.TimeSpan>? monotonicTime = null)
    {
        _http = http;
        // Trailing slashes are dropped so that appending "/path-renamed" never yields a doubled
        // slash.
        _server = server.TrimEnd('/');
        _manifest = manifest;
        _capability = capability ?? new RenameHintCapability();
        // The default clock is monotonic elapsed time, so wall-clock changes cannot shorten or
        // stretch the refresh interval.
        _elapsed = monotonicTime ?? (static () => Stopwatch.GetElapsedTime(0));
    }

    public async Task<RenameHintReply> SendAsync(
        RenameIntent intent, System.Threading.CancellationToken cancellationToken)
    {
        // One 3-second limit covers both the manifest refresh and the POST, since both use this
        // token.
        using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(System.TimeSpan.FromSeconds(3));
        var token = timeout.Token;
        var snapshot = await SnapshotAsync(intent, token);
        if (snapshot is null)
        {
            return RenameHintReply.Conditional();
        }

        // Outside a tracked suppression window, and with no drain report in flight, the relay is
        // not contacted and the reply is conditional.
        if (!Worker.IsWithinTrackedRenameSuppression(intent.OldPath, intent.NewPath, out _)
            && !Worker.IsDrainReportInFlight)
        {
            return RenameHintReply.Conditional();
        }

        // This is a factory rather than a task, so Dispatch decides when, or how often, a POST is
        // issued. Each call sends a new request.
        Task<HttpResponseMessage> SendOnce() =>
            _http.PostAsJsonAsync(
                _server + "/path-renamed",
                new
                {
                    oldRelativePath = intent.OldPath,
                    newRelativePath = intent.NewPath
                },
                token);
        using HttpResponseMessage response = await (Dispatch?.Invoke(intent, SendOnce)
            ?? SendOnce());

        // Failure statuses surface as exceptions carrying the code, never as a reply.
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                "Rename hint failed: HTTP " + ((int)response.StatusCode).ToString(),
                null,
                response.StatusCode);
        }
        Receipt? receipt;
        // Only a malformed JSON body degrades to a missing status. Cancellation and transport
        // faults still propagate.
        try
        {
            receipt = await response.Content.ReadFromJsonAsync<Receipt>(token);
        }
        catch (JsonException)
        {
            receipt = null;
        }

        return RenameHintReply.FromConditionalProof(
            intent.OldPath, intent.NewPath, _capability.Accepts(response), receipt?.Status);
    }

    private async Task<Dictionary<string, RenameManifestEntry>?> SnapshotAsync(
        RenameIntent intent,
        System.Threading.CancellationToken token)
    {
        // Serializes cache checks and refreshes, so at most one manifest fetch runs at a time.
        await _manifestGate.WaitAsync(token);
        try
        {
            if (_snapshot is not null)
            {
                // The cached snapshot still holds when the source row is live
                // with the hinted revision and the destination is absent,
                // deleted, the source's earlier spelling, or already carries
                // the source's content.
                bool sourceLive = _snapshot.TryGetValue(
                        intent.OldPath,
                        out RenameManifestEntry? sourceRow)
                    && !sourceRow.Deleted
                    && sourceRow.Version == intent.SourceVersion
                    && string.Equals(
                        sourceRow.Hash, intent.SourceHash, StringComparison.OrdinalIgnoreCase);
                // The destination counts as free when it is absent, deleted, the source's earlier
                // spelling, or already holds the source's hash.
                bool destinationLive = !_snapshot.TryGetValue(intent.NewPath, out RenameManifestEntry? destinationRow)
                    || destinationRow.Deleted
                    || RenameManifestEntry.IsEarlierSpellingOf(
                        intent.OldPath, intent.NewPath, destinationRow)
                    || string.Equals(
                        destinationRow.Hash,
                        intent.SourceHash,
                        StringComparison.OrdinalIgnoreCase);
                if (sourceLive && destinationLive)
                {
                    return _snapshot;
                }
            }

            // The first call always fetches. After that, a miss within the interval returns null
            // without asking the relay. An attempt at 10s allows the next fetch at 15s, so a miss
            // at 12s gets null.
            if (_manifestAttempted && _elapsed() < _nextNegativeRefreshAt)
            {
                return null;
            }
            _manifestAttempted = true;
            try
            {
                IReadOnlyList<RenameManifestEntry> manifest = await _manifest(token);
                // Keys are ordinal, so a hint path spelled in a different case misses the
                // snapshot.
                var rows = new Dictionary<string, RenameManifestEntry>(
                    System.StringComparer.Ordinal);
                foreach (RenameManifestEntry row in manifest)
                {
                    // For two rows of the same kind, the higher version wins and ties keep the
                    // first. For mixed kinds, a projected row displaces an authoritative one only
                    // if that one is deleted. An authoritative row displaces a projection only if
                    // it is live.
                    if (!rows.TryGetValue(row.Path, out RenameManifestEntry? existing)
                        || (existing.Projected == row.Projected
                            ? row.Version > existing.Version
                            : row.Projected ? existing.Deleted : !row.Deleted))
                    {
                        rows[row.Path] = row;
                    }
                }
                // A failed fetch throws before this point and leaves the previous snapshot in
                // place.
                _snapshot = rows;
                return rows;
            }
            finally
            {
                // Every attempt is bounded, including timeout, cancellation,
                // HTTP, decode, and cache-scan faults. A shared manifest is
                // not a once-per-path resource.
                _nextNegativeRefreshAt = _elapsed() + NegativeRefreshInterval;
            }
        }
        finally
        {
            _manifestGate.Release();
        }
    }

    /// <summary>
    /// The file-grain rename announcement: one POST with a 30-second limit and
    /// no snapshot gate — the server tests its own namespace. An unreadable
    /// receipt body reads as a missing status.
    /// </summary>
    public async Task<SharedRenameAnnouncement> AnnounceSharedRenameAsync(
        string oldPath, string newPath, System.Threading.CancellationToken cancellationToken)
    {
        using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(System.TimeSpan.FromSeconds(30));
        using var response = await _http.PostAsJsonAsync(
            _server + "/path-renamed",
            new
            {
                oldRelativePath = oldPath,
                newRelativePath = newPath
            },
            timeout.Token);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                "Rename announcement failed: HTTP " + ((int)response.StatusCode).ToString(),
                null,
                response.StatusCode);
        }
        Receipt? receipt;
        try
        {
            receipt = await response.Content.ReadFromJsonAsync<Receipt>(timeout.Token);
        }
        catch (JsonException)
        {
            receipt = null;
        }
        return SharedRenameAnnouncement.FromReceipt(receipt?.Status);
    }

    /// <summary>
    /// A status the relay cannot have produced reads as indeterminate, never
    /// as one of the definite outcomes.
    /// </summary>
    private sealed record Receipt(string? Status, int? Version);

    /// <summary>
    /// Only the gate is released here. The HttpClient stays owned by the caller.
    /// </summary>
    public void Dispose() => _manifestGate.Dispose();
}
