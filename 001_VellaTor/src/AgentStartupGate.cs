/// <summary>Per-step startup deadline outcome. TimedOut wins over any value.</summary>
internal sealed record StartupStepResult<T>(T? Value, bool TimedOut, Exception? Error) {
    internal bool Succeeded => !TimedOut && Error is null;
}

/// <summary>
/// Bounds startup IO wait. The wrapped worker is deliberately one-shot: process
/// ownership stays with its current caller, and late work may finish without
/// being published.
/// </summary>
internal static class AgentStartupGate {
    /// <summary>
    /// Blocks the calling thread until the work finishes or the timeout elapses. The work is never
    /// cancelled.
    /// </summary>
    internal static StartupStepResult<T> Run<T>(Func<T> work, TimeSpan timeout) {
        ArgumentNullException.ThrowIfNull(work);
        if (timeout <= TimeSpan.Zero) timeout = TimeSpan.FromMilliseconds(1);
        var task = Task.Run(work);
        var finished = Task.WhenAny(task, Task.Delay(timeout)).GetAwaiter().GetResult();
        if (!ReferenceEquals(finished, task)) {
            // A late IDisposable result, such as a lock stream, is disposed. A late fault is
            // observed so it never surfaces as an unobserved task exception.
            _ = task.ContinueWith(static completed => {
                if (completed.Status == TaskStatus.RanToCompletion) {
                    (completed.Result as IDisposable)?.Dispose();
                } else _ = completed.Exception;
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
               TaskScheduler.Default);
            return new StartupStepResult<T>(default, true, null);
        }
        // Exceptions from the work are returned as Error, not rethrown.
        try { return new StartupStepResult<T>(task.GetAwaiter().GetResult(), false, null); }
        catch (Exception ex) { return new StartupStepResult<T>(default, false, ex); }
    }
}
