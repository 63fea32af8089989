namespace VellaTor.Core.FolderLifecycle;

/// <summary>
/// Owns the waits on control edges (capacity, quota, relay pause) for one loop pass: each wait runs
/// on a token linked to the owner, and disposing the owner ends every wait still running.
/// </summary>
public sealed class LocalSnapshotControlEdgeOwner : IDisposable
{
    private readonly CancellationTokenSource _owner = new();

    public async Task WaitAsync(Func<CancellationToken, Task> wait, CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_owner.Token, cancellationToken);
        try
        {
            await wait(linked.Token);
        }
        catch (OperationCanceledException) when (_owner.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // The owner ended the wait; that is a normal end of the pass, not a fault.
        }
    }

    public void Dispose()
    {
        _owner.Cancel();
        _owner.Dispose();
    }
}
