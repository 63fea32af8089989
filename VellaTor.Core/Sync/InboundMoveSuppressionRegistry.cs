using VellaTor.Core.Paths;

namespace VellaTor.Core.Sync;

/// <summary>
/// Moves the agent itself makes while applying inbound changes (staging → target, remote
/// renames). The watcher sees them as local renames and writes; the registry lets it recognise
/// and drop those echoes instead of publishing them back to the relay.
/// </summary>
public sealed class InboundMoveSuppressionRegistry
{
    /// <summary>Too many inbound moves are pending; the download is not resumed with the same plan.</summary>
    public sealed class CapacityException() : Exception("Too many inbound moves are pending suppression.");

    private const int Capacity = 4096;
    private static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(30);
    private static readonly StringComparer PathComparer = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    private sealed class Move(string source, string target)
    {
        public string Source { get; } = source;
        public string Target { get; } = target;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public DateTimeOffset? CompletedAtUtc { get; set; }
    }

    private readonly object _gate = new();
    private readonly List<Move> _moves = [];
    private readonly TimeProvider _time;

    public InboundMoveSuppressionRegistry(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>Announces a move before it is made; disposing the lease marks it done (its echoes stay suppressed briefly).</summary>
    public IDisposable Register(string sourceFullPath, string targetFullPath)
    {
        var move = new Move(Path.GetFullPath(sourceFullPath), Path.GetFullPath(targetFullPath));
        lock (_gate)
        {
            Prune();
            if (_moves.Count >= Capacity) throw new CapacityException();
            _moves.Add(move);
        }
        return new Lease(this, move);
    }

    /// <summary>True when the watcher's rename is one the agent announced.</summary>
    public bool MatchesExpectedRename(string oldFullPath, string newFullPath)
    {
        string source = Path.GetFullPath(oldFullPath), target = Path.GetFullPath(newFullPath);
        lock (_gate)
        {
            Prune();
            return _moves.Any(m => PathComparer.Equals(m.Source, source) && PathComparer.Equals(m.Target, target));
        }
    }

    /// <summary>
    /// True when a change at <paramref name="fullPath"/> is the agent's own inbound move into it;
    /// a move still in progress is awaited first so the watcher does not read a half-made target.
    /// </summary>
    public async Task<bool> ShouldSuppressTargetMutationAsync(string fullPath, CancellationToken cancellationToken)
    {
        string target = Path.GetFullPath(fullPath);
        Move? move;
        lock (_gate)
        {
            Prune();
            move = _moves.LastOrDefault(m => PathComparer.Equals(m.Target, target));
        }
        if (move is null) return false;
        await move.Done.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>A rename whose source lies in the folder's service directory is the agent's own staging, never a user rename.</summary>
    public static bool IsServiceSourcePath(string folderPath, string oldFullPath)
    {
        string relative = Path.GetRelativePath(folderPath, oldFullPath).Replace('\\', '/');
        return !relative.StartsWith("../", StringComparison.Ordinal) && relative != ".."
            && SyncPathSafety.IsServiceRelativePath(relative);
    }

    private void Complete(Move move)
    {
        lock (_gate) move.CompletedAtUtc = _time.GetUtcNow();
        move.Done.TrySetResult();
    }

    private void Prune()
    {
        var now = _time.GetUtcNow();
        _moves.RemoveAll(m => m.CompletedAtUtc is { } at && now - at > EchoWindow);
    }

    private sealed class Lease(InboundMoveSuppressionRegistry owner, Move move) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.Complete(move);
        }
    }
}
