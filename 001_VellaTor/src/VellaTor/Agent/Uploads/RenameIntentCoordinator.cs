namespace VellaTor.Agent;

/// <summary>
/// Orders rename hints against uploads. Uploads touching a path wait for an in-flight rename hint
/// on that path, so the relay sees the rename before the content. A source whose rename hint was
/// accepted keeps its absence on the relay without a separate removal, until the path is seen again
/// locally or the pending set is expanded back into plain removals.
/// </summary>
internal sealed partial class RenameIntentCoordinator
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (int Version, string Hash)> _committed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task> _hintsInFlight = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _absentSources = new();

    /// <summary>A path that exists locally again is no longer an absent source.</summary>
    internal void ObservePath(string relativePath)
    {
        lock (_gate)
            _absentSources.Remove(relativePath);
    }

    /// <summary>The committed version and hash are what a rename of this path must announce to carry its absence.</summary>
    internal void RememberCommittedUploadedFile(string relativePath, int version, string contentHash, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            _committed[relativePath] = (version, contentHash);
            _absentSources.Remove(relativePath);
        }
    }

    /// <summary>A queued path is unusable while it is the source of an in-flight or accepted rename.</summary>
    internal bool IsUsableQueuedPath(string relativePath)
    {
        lock (_gate)
            return !_hintsInFlight.ContainsKey(relativePath) && !_absentSources.Contains(relativePath);
    }

    internal bool PreservesSourceAbsence(string oldRelativePath)
    {
        lock (_gate)
            return _absentSources.Contains(oldRelativePath);
    }

    /// <summary>The oldest <paramref name="count"/> accepted sources fall back to plain removal handling.</summary>
    internal void ExpandPending(int count)
    {
        lock (_gate)
            for (int i = 0; i < count && _absentSources.First is { } first; i++)
                _absentSources.Remove(first);
    }

    /// <summary>
    /// The hint holds both paths while it runs. A success response records the source as absent by
    /// rename, unless a different version was committed at the source since the intent was made.
    /// </summary>
    internal Task<HttpResponseMessage> StartHintPublication(RenameIntent intent, Func<Task<HttpResponseMessage>> start)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _hintsInFlight[intent.OldPath] = completion.Task;
            _hintsInFlight[intent.NewPath] = completion.Task;
        }
        return Run();

        async Task<HttpResponseMessage> Run()
        {
            bool accepted = false;
            try
            {
                var response = await start().ConfigureAwait(false);
                accepted = response.IsSuccessStatusCode;
                return response;
            }
            finally
            {
                lock (_gate)
                {
                    _hintsInFlight.Remove(intent.OldPath);
                    _hintsInFlight.Remove(intent.NewPath);
                    if (accepted && (!_committed.TryGetValue(intent.OldPath, out var source)
                        || (source.Version == intent.SourceVersion && source.Hash == intent.SourceHash)))
                    {
                        _committed.Remove(intent.OldPath);
                        _committed[intent.NewPath] = (intent.SourceVersion, intent.SourceHash);
                        _absentSources.Remove(intent.OldPath);
                        _absentSources.AddLast(intent.OldPath);
                    }
                }
                completion.SetResult();
            }
        }
    }

    /// <summary>Starts the upload once no rename hint on any of its paths is in flight.</summary>
    internal async Task<T> StartPublication<T>(IReadOnlyList<string> paths, Func<Task<T>> start, CancellationToken cancellationToken)
    {
        while (true)
        {
            Task[] pending;
            lock (_gate)
                pending = [.. paths.Where(_hintsInFlight.ContainsKey).Select(path => _hintsInFlight[path]).Distinct()];
            if (pending.Length == 0)
                return await start().ConfigureAwait(false);
            await Task.WhenAll(pending).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
