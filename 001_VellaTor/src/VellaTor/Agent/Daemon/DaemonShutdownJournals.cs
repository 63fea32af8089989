namespace VellaTor.Agent;

/// <summary>
/// Purge identity confirmations other writers staged in <c>&lt;journal&gt;.pending</c>; draining
/// appends them to the journal and removes the staged file, so none is lost at shutdown.
/// </summary>
internal sealed class PurgeIdentityConfirmationJournal(string journalPath)
{
    public async Task DrainAsync()
    {
        var pending = journalPath + ".pending";
        if (!File.Exists(pending)) return;
        var lines = await File.ReadAllLinesAsync(pending);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(journalPath))!);
        await File.AppendAllLinesAsync(journalPath, lines.Where(line => line.Length > 0));
        File.Delete(pending);
    }
}

/// <summary>
/// Holds the folder's formal (durable) upload queue while runtime uploads are admitted; admission
/// may only end once that queue has no pending upload left.
/// </summary>
internal sealed class RuntimeUploadAdmissionController(DurableUploadQueueStore formalQueue) : IDisposable
{
    public bool TryExitAfterFormalQueueQuiescence() => formalQueue.CountPending() == 0;

    public void Dispose() => formalQueue.Dispose();
}
