using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>One folder scope the owner opened (promotion) or narrowed; <see cref="ShouldScan"/> is false for a narrowed scope.</summary>
internal sealed record ScopePromotion(string ScopePath, bool ShouldScan, int MoveToFront, long Generation);

/// <summary>The open scopes a pass may act on: conflicts, uploads and changefeed applies stay inside them.</summary>
internal sealed record ScopeProjection(IReadOnlyList<string> OpenScopes)
{
    public bool Contains(string relativePath) => OpenScopes.Count == 0 || OpenScopes.Any(s => relativePath == s || relativePath.StartsWith(s.TrimEnd('/') + "/", StringComparison.Ordinal));
}

internal sealed record ScopePromotionEvaluationResult(ScopePromotion[] Value, bool LifecycleRevocationApplied, bool WatcherSuppressionApplied)
{
    public static readonly ScopePromotionEvaluationResult Disabled = new([], false, false);
}

/// <summary>
/// The folder-scope promotion fence, enabled when the owner wrote <c>scope-promotion.json</c> into the
/// state root. The document lists scopes (<c>path</c>, <c>open</c>, <c>priority</c>), the folders whose
/// promotion-increase is still pending (<c>deferredFolders</c>, their startup maintenance and changefeed
/// scanning wait), and the lifecycle flags <c>revoked</c> / <c>watcherSuppressed</c>. Each evaluation
/// bumps the generation; a promotion from an older generation is no longer the current authority.
/// </summary>
internal sealed class FolderScopePromotionGate : IDisposable
{
    public const string FileName = "scope-promotion.json";
    private readonly string _path;
    private readonly object _gate = new();
    private long _generation;
    private ScopePromotion[] _current = [];
    private OutboundCapacityControlEdges _capturedEdges = OutboundCapacityControlEdges.Disabled;
    private long? _lastActivationGeneration;
    private HashSet<string> _failedScopes = new(StringComparer.Ordinal);

    private FolderScopePromotionGate(string path) => _path = path;

    public bool IsStopped { get; private set; }

    public static FolderScopePromotionGate? OpenEnabled(string stateRoot)
    {
        var path = Path.Combine(stateRoot, FileName);
        return File.Exists(path) ? new FolderScopePromotionGate(path) : null;
    }

    private JsonElement? Read()
    {
        if (!FolderSessionPathSafety.TryReadTextFile(_path, out var text)) return null;
        try { return JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return null; }
    }

    private static IEnumerable<string> Strings(JsonElement? root, string name)
        => root is { } r && r.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!)
            : [];

    private static bool Flag(JsonElement root, string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    public bool DeferStartupAndChangefeedScanning(string? folderId)
        => !string.IsNullOrWhiteSpace(folderId) && Strings(Read(), "deferredFolders").Contains(folderId, StringComparer.Ordinal);

    public ScopeProjection CurrentProjection()
    {
        var root = Read();
        if (root is null || !root.Value.TryGetProperty("scopes", out var scopes) || scopes.ValueKind != JsonValueKind.Array) return new([]);
        return new(scopes.EnumerateArray().Where(s => !s.TryGetProperty("open", out var o) || o.ValueKind != JsonValueKind.False)
            .Select(s => s.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "").Where(p => p.Length > 0).ToArray());
    }

    /// <summary>Reads the persisted scope document again; scopes that failed the last pass come first.</summary>
    public Task<ScopePromotionEvaluationResult> EvaluatePersistentAsync(HttpClient httpClient, string serverUrl, string deviceId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var root = Read();
        lock (_gate)
        {
            var generation = ++_generation;
            if (root is not { } r || !r.TryGetProperty("scopes", out var scopes) || scopes.ValueKind != JsonValueKind.Array)
            {
                _current = [];
                return Task.FromResult(ScopePromotionEvaluationResult.Disabled);
            }
            _current = scopes.EnumerateArray().Select(s =>
            {
                var path = s.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
                var priority = s.TryGetProperty("priority", out var pr) && pr.TryGetInt32(out var n) ? n : 0;
                return new ScopePromotion(path, !s.TryGetProperty("open", out var o) || o.ValueKind != JsonValueKind.False,
                    priority + (_failedScopes.Contains(path) ? 1 : 0), generation);
            }).Where(s => s.ScopePath.Length > 0).ToArray();
            return Task.FromResult(new ScopePromotionEvaluationResult(_current, Flag(r, "revoked"), Flag(r, "watcherSuppressed")));
        }
    }

    public bool IsCurrentAuthority(ScopePromotion promotion)
    {
        lock (_gate) return promotion.Generation == _generation && _current.Contains(promotion);
    }

    /// <summary>Scope folders whose promotion is still deferred: terminal for this pass.</summary>
    public IReadOnlyList<string> DeferredScopeFolderPaths() => Strings(Read(), "deferredScopes").ToArray();

    /// <summary>Paths the isolated pass leaves alone: narrowed scopes and deferred scope folders.</summary>
    public IReadOnlyList<string> IsolatedPassExclusion()
    {
        lock (_gate) return _current.Where(s => !s.ShouldScan).Select(s => s.ScopePath).Concat(DeferredScopeFolderPaths()).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The edges before a pass: the incoming-work signal and the conflict-poll activation count as
    /// changed only against the previous capture (the first capture sets the baselines).
    /// </summary>
    public OutboundCapacityControlEdges CaptureOutboundCapacityControlEdges(ConflictPollControlEdges conflictPoll, OutboundCapacityControlEdges current)
    {
        lock (_gate)
        {
            var first = _lastActivationGeneration is null;
            _capturedEdges = current with
            {
                IncomingChanged = current.IncomingChanged || (!first && _capturedEdges.IncomingSignalAtCapture != conflictPoll.ActivationSignal),
                IncomingSignalAtCapture = conflictPoll.ActivationSignal,
                ActivationChanged = current.ActivationChanged || conflictPoll.HarnessForced || (!first && _lastActivationGeneration != conflictPoll.ActivationGeneration),
                ActivationSignalAtCapture = conflictPoll.ActivationSignal,
            };
            _lastActivationGeneration = conflictPoll.ActivationGeneration;
            return _capturedEdges;
        }
    }

    public OutboundCapacityControlEdges CapturedOutboundCapacityControlEdges()
    {
        lock (_gate) return _capturedEdges;
    }

    /// <summary>A pass that had to restart marks every current scope as failed so the next round scans it first.</summary>
    public Task RecordLoopResultAsync(LocalMutationPassResult result)
    {
        lock (_gate)
        {
            _failedScopes = result.RestartRequested || result.DownloadsBlockedByFolderKey
                ? _current.Select(s => s.ScopePath).ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        lock (_gate)
        {
            IsStopped = true;
            _current = [];
            _generation++;
        }
        return Task.CompletedTask;
    }

    public void Dispose() => IsStopped = true;
}
