namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>
/// Joins concurrent refreshes with the same key into one run: the first caller starts the work,
/// later callers with that key await the same task until it ends.
/// </summary>
internal sealed class AuthRefreshSingleFlight<T>
{
    private readonly Dictionary<string, Task<T>> _inFlight = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    internal Task<T> RunAsync(string key, Func<Task<T>> work)
    {
        TaskCompletionSource<T> owner;
        lock (_gate)
        {
            if (_inFlight.TryGetValue(key, out var running))
                return running;
            owner = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            _inFlight[key] = owner.Task;
        }
        _ = RunOwnedAsync(key, work, owner);
        return owner.Task;
    }

    private async Task RunOwnedAsync(string key, Func<Task<T>> work, TaskCompletionSource<T> owner)
    {
        try
        {
            owner.TrySetResult(await work().ConfigureAwait(false));
        }
        catch (OperationCanceledException ex)
        {
            owner.TrySetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            owner.TrySetException(ex);
        }
        finally
        {
            lock (_gate)
                _inFlight.Remove(key);
        }
    }
}
