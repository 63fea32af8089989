using VellaTor.Core;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>Why preserved buckets were moved into quarantine (the suffix of the quarantine directory).</summary>
internal static class StagingQuarantineReasons
{
    public const string IdentityActivation = "identity-activation";
}

/// <summary>
/// A folder-context change announced before it happens is planned, not unexpected: the marker
/// (<c>planned-folder-switch</c> under the state root, with its time) tells whoever watches the
/// context that the next switch is this process's own.
/// </summary>
internal static class UnexpectedFolderContextPublisher
{
    public static string PlannedSwitchMarkerPath => Path.Combine(CoreProductConstants.LocalData.StateRoot, "planned-folder-switch");

    public static void BeginPlannedFolderSwitch()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PlannedSwitchMarkerPath)!);
        FolderSessionPathSafety.TryWriteAtomicFile(PlannedSwitchMarkerPath, DateTimeOffset.UtcNow.ToString("O"));
    }
}

/// <summary>
/// Relay open-commit handlers in flight; the idle wait ends when one of them is dropped (its
/// commit settled), so the next pass sees the result.
/// </summary>
internal static class RelayOpenCommitHandlerRegistry
{
    private static readonly object Gate = new();
    private static TaskCompletionSource _dropped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static int _open;

    public static int OpenCount => Volatile.Read(ref _open);

    public static IDisposable Register()
    {
        Interlocked.Increment(ref _open);
        return new Handler();
    }

    public static Task WaitForOpenCommitDropAsync(CancellationToken cancellationToken)
    {
        lock (Gate) return _dropped.Task.WaitAsync(cancellationToken);
    }

    private sealed class Handler : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Interlocked.Decrement(ref _open);
            TaskCompletionSource dropped;
            lock (Gate)
            {
                dropped = _dropped;
                _dropped = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            dropped.TrySetResult();
        }
    }
}

/// <summary>
/// The folder's original worker can take the folder back by writing its hold file
/// (<c>worker-holds/&lt;folder&gt;.hold</c> under the state root); a waiting replacement returns once the hold exists.
/// </summary>
internal static class OriginalWorkerContract
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(2);

    public static string HoldPath(string folderId)
        => Path.Combine(CoreProductConstants.LocalData.StateRoot, "worker-holds", string.Concat(folderId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_')) + ".hold");

    /// <summary>Blocks until the hold exists; cancellation throws.</summary>
    public static void WaitForHold(string folderId, CancellationToken cancellationToken)
    {
        var path = HoldPath(folderId);
        while (!File.Exists(path))
        {
            cancellationToken.WaitHandle.WaitOne(ProbeInterval);
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
