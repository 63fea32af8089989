using System.Buffers;
using System.Security.Cryptography;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Staging half of the validated upload snapshot: the private copy of a queued object that an
/// upload reads from, its per-segment hashes, and its release and sweep.
/// </summary>
internal sealed partial class ValidatedUploadSnapshot
{
    /// <summary>
    /// Copies the queued object to a private staged file under the service directory, hashing the
    /// whole copy and each segment on the way. The copy must match the expected size and SHA-256;
    /// with classifyProfilePayload an account-session payload is refused. The source's stamp is
    /// returned so a retained copy can later prove the source unchanged.
    /// </summary>
    private static ValidatedUploadSnapshot CreateCore(
        string folderRoot,
        string objectPath,
        string expectedHash,
        long expectedSize,
        bool classifyProfilePayload,
        CancellationToken cancellationToken,
        out SourceStamp sourceStamp)
    {
        if (expectedSize < 0 || (expectedSize + SegmentSize - 1) / SegmentSize > MaximumSegments)
            throw new IOException("Queued upload is outside the snapshot size bound.");
        cancellationToken.ThrowIfCancellationRequested();
        SweepStaleIfDue(folderRoot);
        var serviceName = System.IO.Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot));
        var directory = $"{serviceName}/{RootedInboundMutation.PayloadDirectory}/{RootedInboundMutation.UploadSnapshotDirectory}";
        RootedInboundMutation.EnsureDirectory(folderRoot, directory);
        var relativePath = $"{directory}/{Guid.NewGuid():N}";
        var stagedPath = System.IO.Path.Combine(folderRoot, relativePath.Replace('/', System.IO.Path.DirectorySeparatorChar));
        lock (SweepGate) ActivePaths.Add(stagedPath);
        var buffer = ArrayPool<byte>.Shared.Rent(SegmentSize);
        try
        {
            using var source = RootedInboundMutation.OpenExistingFile(folderRoot, System.IO.Path.GetRelativePath(folderRoot, objectPath));
            sourceStamp = CaptureSourceStamp(source);
            var segments = new List<byte[]>();
            string hash;
            string fileIdentity;
            using (var staged = RootedInboundMutation.OpenPartialFile(folderRoot, relativePath))
            {
                staged.SetLength(0);
                using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                int filled;
                while ((filled = source.ReadAtLeast(buffer.AsSpan(0, SegmentSize), SegmentSize, throwOnEndOfStream: false)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    whole.AppendData(buffer, 0, filled);
                    segments.Add(SHA256.HashData(buffer.AsSpan(0, filled)));
                    staged.Write(buffer, 0, filled);
                    if (staged.Length > expectedSize)
                        throw new IOException("Queued upload grew past its recorded size.");
                }
                staged.Flush(flushToDisk: true);
                hash = Convert.ToHexString(whole.GetHashAndReset());
                if (staged.Length != expectedSize || !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Queued upload bytes no longer match the queued content.");
                if (classifyProfilePayload)
                {
                    BeforeClassificationForTesting?.Invoke(stagedPath);
                    staged.Position = 0;
                    if (ProfileSyncExclusion.IsAccountSessionPayload(staged))
                        throw new ProtectedProfilePayloadException();
                    AfterClassificationForTesting?.Invoke(stagedPath);
                }
                fileIdentity = RootedInboundMutation.OpenFileIdentity(staged);
            }
            var identity = RootedInboundMutation.CapturePathIdentity(folderRoot, relativePath);
            return new ValidatedUploadSnapshot(folderRoot, relativePath, stagedPath, expectedSize, [.. segments], identity, fileIdentity);
        }
        catch
        {
            DeleteStaged(folderRoot, relativePath, stagedPath);
            throw;
        }
        finally
        {
            // The scratch buffer held file bytes, so it is wiped before going back to the pool.
            Array.Clear(buffer);
            ScratchCleanupForTesting?.Invoke(buffer);
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Releases the snapshot. A plain snapshot deletes its staged copy. A retained copy drops this
    /// lease and is deleted only when it was evicted or discarded and no other lease holds it.
    /// Disposing twice does nothing.
    /// </summary>
    public void Dispose()
    {
        var path = Interlocked.Exchange(ref _path, null);
        if (path is null) return;
        if (_retained is null)
        {
            DeleteStaged(_folderRoot, _relativePath, path);
            return;
        }
        bool delete;
        lock (SweepGate)
        {
            _retained.Leases--;
            _retained.LastUsed = ReuseClock();
            if (_discard) Unregister(_retained);
            delete = _retained.Evicted && _retained.Leases == 0;
        }
        if (delete) DeleteRetained([_retained]);
    }

    /// <summary>
    /// Deletes staged copies under the folder older than maxAge (all of them for zero), skipping
    /// copies a live snapshot still uses. Returns how many were deleted; failures are reported
    /// once.
    /// </summary>
    internal static int SweepOlderThan(string folderRoot, DateTimeOffset now, TimeSpan maxAge)
    {
        var directory = System.IO.Path.Combine(
            SyncPathSafety.ResolveServiceDirectoryPath(folderRoot),
            RootedInboundMutation.PayloadDirectory,
            RootedInboundMutation.UploadSnapshotDirectory);
        if (!Directory.Exists(directory)) return 0;
        var serviceName = System.IO.Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot));
        int deleted = 0, failed = 0;
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles())
        {
            lock (SweepGate)
            {
                if (ActivePaths.Contains(file.FullName)) continue;
            }
            if (now - new DateTimeOffset(file.LastWriteTimeUtc) < maxAge) continue;
            try
            {
                RootedInboundMutation.DeleteStagedFile(
                    folderRoot,
                    $"{serviceName}/{RootedInboundMutation.PayloadDirectory}/{RootedInboundMutation.UploadSnapshotDirectory}/{file.Name}");
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
            }
        }
        if (failed > 0) ReportSweepFailure(failed);
        return deleted;
    }

    private static void DeleteStaged(string folderRoot, string relativePath, string stagedPath)
    {
        try
        {
            RootedInboundMutation.DeleteStagedFile(folderRoot, relativePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A copy that cannot be deleted now is left to the stale sweep.
        }
        finally
        {
            lock (SweepGate) ActivePaths.Remove(stagedPath);
        }
    }
}
