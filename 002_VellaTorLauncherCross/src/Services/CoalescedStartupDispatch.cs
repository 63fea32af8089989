namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Runs one start-up dispatch at a time. Requests made while one runs are merged into a single
/// pending request, which runs next; every caller that queued it gets that run's outcome.
/// </summary>
internal sealed class CoalescedStartupDispatch<TRequest, TOutcome>(
    Func<TRequest, Task<TOutcome>> dispatch,
    Func<TRequest, TRequest, TRequest> merge)
{
    private readonly object _gate = new();
    private Task<TOutcome>? _running;
    private bool _hasPending;
    private TRequest _pending = default!;
    private TaskCompletionSource<TOutcome>? _pendingCompletion;

    /// <summary>The dispatch in progress (or the last one), if any.</summary>
    public Task<TOutcome>? Running
    {
        get { lock (_gate) return _running; }
    }

    public Task<TOutcome> Enqueue(TRequest request)
    {
        lock (_gate)
        {
            if (_running is { IsCompleted: false })
            {
                _pending = _hasPending ? merge(_pending, request) : request;
                _hasPending = true;
                _pendingCompletion ??= new TaskCompletionSource<TOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
                return _pendingCompletion.Task;
            }
        }
        return Start(request);
    }

    private Task<TOutcome> Start(TRequest request)
    {
        var run = RunAsync(request);
        lock (_gate)
        {
            if (!run.IsCompleted) _running = run;
        }
        return run;
    }

    private async Task<TOutcome> RunAsync(TRequest request)
    {
        try
        {
            return await dispatch(request);
        }
        finally
        {
            StartPending();
        }
    }

    private void StartPending()
    {
        TRequest next;
        TaskCompletionSource<TOutcome> completion;
        lock (_gate)
        {
            if (!_hasPending || _pendingCompletion is null) return;
            next = _pending;
            completion = _pendingCompletion;
            _hasPending = false;
            _pending = default!;
            _pendingCompletion = null;
            _running = null;
        }
        Start(next).ContinueWith(task =>
        {
            if (task.IsFaulted) completion.TrySetException(task.Exception!.InnerExceptions);
            else if (task.IsCanceled) completion.TrySetCanceled();
            else completion.TrySetResult(task.Result);
        }, TaskScheduler.Default);
    }
}
