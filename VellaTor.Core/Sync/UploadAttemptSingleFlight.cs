using System.Collections.Concurrent;

namespace VellaTor.Core.Sync;

/// <summary>
/// Lets concurrent callers that want the same upload attempt (same operation, path, content,
/// scope, authorization epoch and publication identity) share one send instead of racing two to
/// the relay. The attempt counts as in flight while it runs; each caller keeps the shared result
/// only while its own history context is still current.
/// </summary>
public sealed class UploadAttemptSingleFlight(Func<string, IDisposable> enterInFlight)
{
    public sealed record Key(string OperationId, string Path, string Hash, string ScopeKey, long Epoch, object? PublicationIdentity);

    private sealed class Attempt
    {
        public required Task<object?> Task { get; init; }
        public List<Action> DeferredCallbacks { get; } = [];
    }

    private readonly object _gate = new();
    private readonly Dictionary<Key, Attempt> _attempts = new();

    public async Task<T?> RunAsync<T>(Key key, Func<Action, Task<T?>> body, Func<bool> contextStillCurrent,
        CancellationToken cancellationToken, Action? onRenameDeferred = null) where T : class
    {
        Attempt attempt;
        TaskCompletionSource<object?>? started = null;
        lock (_gate)
        {
            if (!_attempts.TryGetValue(key, out attempt!) || attempt.Task.IsCompleted)
            {
                started = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
                attempt = new Attempt { Task = started.Task };
                _attempts[key] = attempt;
            }
            if (onRenameDeferred is not null) attempt.DeferredCallbacks.Add(onRenameDeferred);
        }
        // The send starts outside the gate, so the upload body never runs while it is held.
        if (started is not null) _ = RunSharedAsync(key, attempt, body, started);
        object? result = await attempt.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        return contextStillCurrent() ? (T?)result : null;
    }

    private async Task RunSharedAsync<T>(Key key, Attempt attempt, Func<Action, Task<T?>> body, TaskCompletionSource<object?> completion)
    {
        try
        {
            using var inFlight = enterInFlight(key.OperationId);
            T? result = await body(() =>
            {
                Action[] callbacks;
                lock (_gate) callbacks = attempt.DeferredCallbacks.ToArray();
                foreach (var callback in callbacks) callback();
            }).ConfigureAwait(false);
            completion.TrySetResult(result);
        }
        catch (OperationCanceledException ex)
        {
            completion.TrySetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
        finally
        {
            lock (_gate)
            {
                if (_attempts.TryGetValue(key, out var current) && ReferenceEquals(current, attempt)) _attempts.Remove(key);
            }
        }
    }

    /// <summary>Detaches attempts of one operation so the next caller starts afresh.</summary>
    public void Forget(string operationId, string relativePath, string contentHash) =>
        ForgetWhere(key => key.OperationId == operationId && key.Path == relativePath && key.Hash == contentHash);

    public void ForgetWhere(Func<Key, bool> predicate)
    {
        lock (_gate)
        {
            foreach (var key in _attempts.Keys.Where(predicate).ToList()) _attempts.Remove(key);
        }
    }

    private static readonly ConcurrentDictionary<string, DateTimeOffset> ReportedFailures = new(StringComparer.Ordinal);
    private static readonly TimeSpan FailureReportInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Runs <paramref name="report"/> for a failure at most once an hour per failure kind (type and
    /// message), so an attempt that keeps failing the same way is not reported every time.
    /// </summary>
    public static void ReportFailure(Exception exception, Action report)
    {
        string signature = exception.GetType().FullName + "\n" + exception.Message;
        var now = DateTimeOffset.UtcNow;
        bool due = true;
        ReportedFailures.AddOrUpdate(signature, now, (_, last) =>
        {
            if (now - last < FailureReportInterval)
            {
                due = false;
                return last;
            }
            return now;
        });
        if (due) report();
    }
}
