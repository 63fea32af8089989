namespace VellaTor.Agent;

/// <summary>
/// Computes a local file's SHA-256 as a hex string. A read <i>fault</i>
/// (permission denied, file locked) is remembered in
/// <see cref="LocalSyncReadFailures"/> so callers can tell it apart from
/// "the file no longer exists"; both are rethrown.
/// </summary>
internal static class FileContentHasher
{
    /// <summary>
    /// Test seam: invoked with the path of every hash attempt, before the file
    /// is opened.
    /// </summary>
    internal static volatile Action<string>? ObserveComputeForTests;

    public static async Task<string?> ComputeAsync(
        string path,
        CancellationToken cancellationToken = default,
        bool wallClockTotal = false,
        Func<string, Stream>? openStream = null,
        Func<long, TimeSpan>? windowForLength = null)
    {
        ObserveComputeForTests?.Invoke(path);
        // This is called before the open, so the access is noted even when opening fails.
        FileOpenReporter.NoteAgentAccess(path);
        try
        {
            await using var stream = openStream is not null ? openStream(path) : new FileStream(
                path, FileMode.Open, FileAccess.Read,
                // Deletion sharing lets atomic-save transients (.~tmp, save/rename
                // swaps) commit mid-hash instead of failing every open with
                // SHARING_VIOLATION.
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            // The stall window scales with the file's length; wallClockTotal makes
            // the ceiling equal to that window instead of a multiple of it.
            var stallWindow = (windowForLength ?? FileHashTimeoutPolicy.ForLength)(stream.Length);
            var hash = await StallDeadlineHasher.ComputeSha256Async(
                stream, stallWindow, cancellationToken,
                wallClockTotal
                    ? 1
                    : StallDeadlineHasher.CeilingFactor);
            // A successful hash removes any fault recorded earlier for this path.
            LocalSyncReadFailures.Clear(path);
            return Convert.ToHexString(hash);
        }
        catch (FileNotFoundException)
        {
            // A vanished file is not a read fault, so a fault recorded earlier for it is dropped.
            LocalSyncReadFailures.Clear(path);
            throw;
        }
        catch (DirectoryNotFoundException)
        {
            LocalSyncReadFailures.Clear(path);
            throw;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
                                        or IOException and not FileHashTimeoutException)
        {
            // A hash-pass deadline is a scan-budget signal carrying no OS error
            // code, so it is not recorded as a read fault.
            LocalSyncReadFailures.Note(path);
            throw;
        }
        // Cancellation is deliberately not caught here; callers that care catch
        // OperationCanceledException themselves.
    }
}
