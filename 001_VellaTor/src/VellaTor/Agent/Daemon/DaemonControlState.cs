using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Volume;

namespace VellaTor.Agent;

/// <summary>
/// With an owner signal inbox, a session invalidation the owner requests is persisted as a marker
/// under the state root (<c>session-invalidation.requested</c>) before anything else; a marker that
/// could not be written is retried at most every <see cref="RetryInterval"/>.
/// </summary>
internal static class AgentSessionInvalidationContext
{
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

    private static readonly object Gate = new();
    private static bool _pending;
    private static DateTimeOffset _lastAttemptUtc;

    public static string MarkerPath => Path.Combine(CoreProductConstants.LocalData.StateRoot, "session-invalidation.requested");

    public static void MarkPersistedOnRequest()
    {
        lock (Gate)
        {
            _pending = true;
            TryPersist();
        }
    }

    public static void RetryPersistedOnRequestIfDue()
    {
        lock (Gate)
        {
            if (_pending && DateTimeOffset.UtcNow - _lastAttemptUtc >= RetryInterval) TryPersist();
        }
    }

    private static void TryPersist()
    {
        _lastAttemptUtc = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
        if (FolderSessionPathSafety.TryWriteAtomicFile(MarkerPath, _lastAttemptUtc.ToString("O"))) _pending = false;
    }
}

/// <summary>
/// The shutdown hook of test harnesses: when the process is asked to exit, <see cref="Token"/> is
/// cancelled and stdout/stderr are flushed so the harness sees the last lines. Installed for the
/// program's lifetime; disposing removes the hook.
/// </summary>
internal sealed class HarnessShutdownCancel : IDisposable
{
    private static readonly CancellationTokenSource Source = new();

    private HarnessShutdownCancel() => AppDomain.CurrentDomain.ProcessExit += OnExit;

    public static CancellationToken Token => Source.Token;

    public static HarnessShutdownCancel Install() => new();

    private static void OnExit(object? sender, EventArgs e)
    {
        Source.Cancel();
        Console.Out.Flush();
        Console.Error.Flush();
    }

    public void Dispose() => AppDomain.CurrentDomain.ProcessExit -= OnExit;
}

/// <summary>Files under the state root that carry control edges between processes.</summary>
internal sealed record ControlEdgeFilePaths(string DeletionFilterMirrorPath)
{
    public static ControlEdgeFilePaths Load() => new(Path.Combine(CoreProductConstants.LocalData.StateRoot, "deletion-filter-mirror.json"));

    /// <summary>The reasons the deletion filter mirror currently lists (a JSON array of strings); none when absent or unreadable.</summary>
    public IReadOnlyList<string> ReadDeletionFilterReasons()
    {
        if (!FolderSessionPathSafety.TryReadTextFile(DeletionFilterMirrorPath, out var text)) return [];
        try
        {
            return JsonSerializer.Deserialize<string[]>(text) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}

/// <summary>
/// The control edges captured before a capacity-blocked pass: which deletion-filter reasons hold
/// outbound work, and whether the incoming-work or conflict-activation signals moved (with their
/// values at capture, the baselines the resume watchers compare against).
/// </summary>
internal sealed record OutboundCapacityControlEdges(
    IReadOnlyList<string> FilterReasons,
    bool IncomingChanged,
    string? IncomingSignalAtCapture,
    bool ActivationChanged,
    string? ActivationSignalAtCapture)
{
    public static readonly OutboundCapacityControlEdges Disabled = new([], false, null, false, null);

    public bool Changed => FilterReasons.Count > 0 || IncomingChanged || ActivationChanged;

    /// <summary>The deletion-filter reasons in force now; the signal edges are added by the scope that owns them.</summary>
    public static OutboundCapacityControlEdges Capture() => Disabled with { FilterReasons = ControlEdgeFilePaths.Load().ReadDeletionFilterReasons() };
}

/// <summary>The folder a diagnostics cache belongs to, without names: its id, whether it is end-to-end encrypted, and its volume count.</summary>
internal sealed record DiagnosticsFolderContext(string? FolderId, bool E2eEnabled, int VolumeCount)
{
    public static readonly DiagnosticsFolderContext Empty = new(null, false, 0);

    public static DiagnosticsFolderContext From(SelectedFolder folder) => new(folder.FolderId, folder.E2eEnabled, folder.Volumes.Count);
}

/// <summary>
/// Whether the relay reported a gap in this folder's session stream that a full resync must close
/// (a latch file per folder under the state root until cleared).
/// </summary>
internal static class FolderSessionGapLatch
{
    public static string PathFor(string folderId) => Path.Combine(CoreProductConstants.LocalData.StateRoot, "session-gap", Uri.EscapeDataString(folderId));

    public static bool IsSet(string folderId) => File.Exists(PathFor(folderId));

    public static void Clear(string? folderId)
    {
        if (!string.IsNullOrWhiteSpace(folderId)) File.Delete(PathFor(folderId));
    }
}

/// <summary>The account's capability ledger for scope (join/leave) writes; null when it is missing or unreadable, and such writes stay blocked.</summary>
internal static class XpMutationAdmission
{
    public static string LedgerPath => Path.Combine(CoreProductConstants.LocalData.StateRoot, "xp_capability_ledger.json");

    public static JsonDocument? Persisted
    {
        get
        {
            if (!FolderSessionPathSafety.TryReadTextFile(LedgerPath, out var text)) return null;
            try
            {
                return JsonDocument.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}

/// <summary>
/// Dead-lettered artifact entries (one file each under the state root's <c>capsec-dead-letter</c>)
/// are handed to the drain in batches; a drained batch is removed, and the first batch that does
/// not drain stops the reconciliation.
/// </summary>
internal static class ArtifactCapsecWriter
{
    public const int BatchSize = 64;

    public static string PoolDirectory => Path.Combine(CoreProductConstants.LocalData.StateRoot, "capsec-dead-letter");

    public static bool ReconcilePool(Func<IReadOnlyList<string>, CancellationToken, bool> drainBatch, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(PoolDirectory)) return true;
        foreach (var batch in Directory.EnumerateFiles(PoolDirectory).Order(StringComparer.Ordinal).Chunk(BatchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!drainBatch(batch, cancellationToken)) return false;
            foreach (var entry in batch) File.Delete(entry);
        }
        return true;
    }
}

internal static partial class Agent
{
    /// <summary>
    /// Waits until no local outbound mutation is in flight (the outbound side-effect turn is free),
    /// so what follows sees a settled working tree. False when cancelled first.
    /// </summary>
    public static bool DrainLocalMutationFence(string rootFolder, IReadOnlyList<string>? entries = null, CancellationToken cancellationToken = default)
    {
        try
        {
            OutboundSideEffects.Wait(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        OutboundSideEffects.Release();
        return true;
    }
}
