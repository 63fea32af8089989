namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Runs settings saves one after another, so a received-folder change and the other settings
/// writes never overwrite each other. Saves queued before <see cref="AdvanceLifecycle"/> (sign-out,
/// account change, closing) do not run and report false.
/// </summary>
internal sealed class ReceivedFolderSaveCoordinator(Func<string, Task<bool>> saveReceivedFolder)
{
    private readonly SemaphoreSlim _queue = new(1, 1);
    private long _lifecycle;

    /// <summary>Queues a save whose result says whether the stored settings now hold what was written.</summary>
    public async Task<bool> EnqueueVerifiedSave(Func<Task<bool>> save)
    {
        var lifecycle = Interlocked.Read(ref _lifecycle);
        await _queue.WaitAsync().ConfigureAwait(false);
        try
        {
            return Interlocked.Read(ref _lifecycle) == lifecycle && await save().ConfigureAwait(false);
        }
        finally
        {
            _queue.Release();
        }
    }

    /// <summary>Queues a save nobody waits on; its failure is the save's own business.</summary>
    public void EnqueueBackgroundSave(Func<Task> save)
        => _ = EnqueueVerifiedSave(async () =>
        {
            await save().ConfigureAwait(false);
            return true;
        });

    /// <summary>Queues storing <paramref name="receivedFolder"/> as the received-files folder.</summary>
    public Task<bool> Enqueue(string receivedFolder) => EnqueueVerifiedSave(() => saveReceivedFolder(receivedFolder));

    /// <summary>Saves queued so far belong to an ended lifecycle and are dropped.</summary>
    public void AdvanceLifecycle() => Interlocked.Increment(ref _lifecycle);
}
