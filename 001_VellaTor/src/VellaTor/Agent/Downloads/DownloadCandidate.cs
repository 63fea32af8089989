using System.Collections.Concurrent;
using System.Security.Cryptography;
using VellaTor.AgentHost;
using VellaTor.Core.Crypto;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// One staged download waiting to replace its target: where its bytes sit, the extra staging
/// files that go with them (a delta body), the target as captured before the download, and the
/// sizes and hashes the manifest promised for the logical and the wire form.
/// </summary>
internal sealed record DownloadCandidate(
    string Id,
    string StagedPath,
    IReadOnlyList<string> ExtraStagedPaths,
    string DownloadsRoot,
    string TargetPath,
    DownloadTargetSnapshot Target,
    string? ExpectedContentHash,
    string? EncFolderRoot,
    string? EncFolderId,
    InboundMoveSuppressionRegistry? InboundMoveSuppression,
    string? LogicalContentHash,
    long? LogicalSizeBytes,
    string? WireContentHash,
    DownloadPayloadRepresentation Representation,
    long? WireSizeBytes);

/// <summary>The framing-aware ceiling of a download's wire bytes, and whether the payload is
/// TBE1-encrypted.</summary>
internal record struct DownloadWireLimit(long MaximumWireLength, bool IsEncrypted);

/// <summary>
/// How a successful download response continues the staging file: whether it resumes staged
/// bytes, the offset it writes at, the object's total wire length and the bytes this response
/// must deliver (null when unknown).
/// </summary>
internal sealed record DownloadResponsePlan(bool Resumes, long StagedOffset, long? TotalWireLength, long? ResponseWireLength);

/// <summary>The download cannot be staged: the volume lacks room for its bytes.</summary>
internal sealed class DownloadCapacityException(string message) : IOException(message);

/// <summary>An encrypted download arrived, but this device holds no key to open the folder's
/// payloads.</summary>
internal sealed class FolderKeyUnavailableForDownloadException(string? folderId)
    : IOException($"No folder key is available to open the encrypted download (folder {folderId ?? "unknown"}).")
{
    public string? FolderId { get; } = folderId;
}

/// <summary>
/// A read-only wrapper whose every read must make progress within the idle timeout; a stalled
/// read fails as an IOException instead of hanging the download. The caller's own cancellation
/// passes through unchanged.
/// </summary>
internal sealed class IdleBoundedReadStream(Stream inner, TimeSpan idleTimeout) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        idle.CancelAfter(idleTimeout);
        try
        {
            return await inner.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new IOException($"No download bytes arrived within {idleTimeout.TotalSeconds:0.#}s.", ex);
        }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }

    public override ValueTask DisposeAsync() => inner.DisposeAsync();
}

/// <summary>Captures a download target before the download, so the commit can refuse a target
/// that changed meanwhile.</summary>
internal static class DownloadTargetCommitGuard
{
    public static Task<DownloadTargetSnapshot> CaptureAsync(string folderRoot, string relativePath, CancellationToken cancellationToken)
        => RootedInboundMutation.CaptureAsync(folderRoot, relativePath, cancellationToken);
}

/// <summary>
/// The last steps of every download path: a staging-capacity preflight, the integrity checks of
/// the staged bytes against the manifest, and the rooted commit that replaces the target only if
/// it is still what was captured. Staged bytes that can never match are deleted so no later
/// attempt resumes them.
/// </summary>
internal static class DownloadCandidateFinalizer
{
    /// <summary>
    /// Room the staging volume must have for the wire bytes; an encrypted payload also needs room
    /// for its opened plaintext beside them.
    /// </summary>
    public static void EnsureStagingCapacity(DownloadCandidate candidate, long maximumWireLength, bool isEncrypted)
    {
        var required = isEncrypted ? checked(maximumWireLength * 2) : maximumWireLength;
        var root = Path.GetPathRoot(Path.GetFullPath(candidate.DownloadsRoot));
        if (string.IsNullOrEmpty(root)) return;
        var available = new DriveInfo(root).AvailableFreeSpace;
        if (available < required)
        {
            throw new DownloadCapacityException(
                $"Not enough free space to stage the download id={candidate.Id}: required={required} available={available}.");
        }
    }

    /// <summary>Deletes the delta body and the reconstructed file of a delta download; false when
    /// either could not be removed.</summary>
    public static bool CleanupDeltaStagingArtifacts(string downloadsRoot, string id)
    {
        var clean = true;
        foreach (var name in new[] { $"{id}.delta-dl", $"{id}.delta-reconstructed" })
        {
            try
            {
                RootedInboundMutation.DeleteStagedFile(downloadsRoot, name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                clean = false;
            }
        }

        return clean;
    }

    public static async Task FinalizeAsync(DownloadCandidate candidate, CancellationToken cancellationToken)
    {
        var staged = new FileInfo(candidate.StagedPath);
        if (!staged.Exists)
        {
            throw new DownloadTransportException($"The staged download is missing id={candidate.Id}.");
        }

        var encrypted = candidate.Representation == DownloadPayloadRepresentation.AutoDetect
            && ObjectCrypto.IsEncryptedFile(candidate.StagedPath);
        var hash = await HashFileAsync(candidate.StagedPath, cancellationToken);
        if (encrypted)
        {
            if (candidate.WireSizeBytes is >= 0 && staged.Length != candidate.WireSizeBytes.Value)
                throw Poison(candidate, "wire-size-mismatch", $"wire size expected={candidate.WireSizeBytes.Value} actual={staged.Length}");
            if (!string.IsNullOrWhiteSpace(candidate.WireContentHash) && !HashEquals(hash, candidate.WireContentHash))
                throw Poison(candidate, "wire-hash-mismatch", $"wire hash expected={candidate.WireContentHash} actual={hash}");
            // The agent has no folder-key store to open TBE1 payloads with, so the bytes stay staged
            // until a key is available.
            throw new FolderKeyUnavailableForDownloadException(candidate.EncFolderId);
        }

        var expectedHash = candidate.LogicalContentHash ?? candidate.ExpectedContentHash;
        if (candidate.LogicalSizeBytes is >= 0 && staged.Length != candidate.LogicalSizeBytes.Value)
            throw Poison(candidate, "logical-size-mismatch", $"size expected={candidate.LogicalSizeBytes.Value} actual={staged.Length}");
        if (!string.IsNullOrWhiteSpace(expectedHash) && !HashEquals(hash, expectedHash))
            throw Poison(candidate, "content-hash-mismatch", $"hash expected={expectedHash} actual={hash}");

        var target = RelativeInboundPath.Parse(candidate.Target.RelativePath);
        var targetFullPath = Path.Combine(candidate.Target.FolderRoot, target.Canonical.Replace('/', Path.DirectorySeparatorChar));
        IDisposable? moveSuppression = null;
        RootedCommitOutcome outcome;
        try
        {
            outcome = await UnixRootedMutation.CommitFileAsync(
                candidate.Target.FolderRoot,
                target,
                candidate.StagedPath,
                candidate.Target,
                cancellationToken,
                expectedHash,
                // The install is a rename of the candidate onto the target; the watcher must not
                // report it as a local rename.
                candidatePath => moveSuppression = candidate.InboundMoveSuppression?.Register(candidatePath, targetFullPath),
                null,
                null);
        }
        finally
        {
            moveSuppression?.Dispose();
        }

        DeleteStaging(candidate);
        // The replaced file, moved aside by the commit, becomes an earlier version in the local trash
        // the versions view reads; without a running folder's trash it stays in "replaced".
        if (outcome is { PreservedPath: { } preserved, RecoveryOwnerIdentity: { } recoveryOwner } && VersionHistoryContext.Trash is { } trash)
        {
            var root = candidate.Target.FolderRoot;
            var trashOwner = RootedInboundMutation.CapturePathIdentity(root,
                Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(root)) + "/trash/witness");
            await RemoteDeleteCommitGuard.RetainCommittedReplacementAsync(root, recoveryOwner, trashOwner, trash,
                Path.GetRelativePath(root, preserved).Replace('\\', '/'), target.Canonical, CancellationToken.None,
                resolveForRetainedHash: candidate.Target.ResolveRetainedVersion);
        }
    }

    private static DownloadPoisonException Poison(DownloadCandidate candidate, string reason, string detail)
    {
        DeleteStaging(candidate);
        return new DownloadPoisonException(reason, $"The downloaded payload does not match its manifest id={candidate.Id}: {detail}.");
    }

    private static void DeleteStaging(DownloadCandidate candidate)
    {
        foreach (var path in candidate.ExtraStagedPaths.Prepend(candidate.StagedPath))
        {
            try
            {
                RootedInboundMutation.DeleteStagedFile(candidate.DownloadsRoot, Path.GetRelativePath(candidate.DownloadsRoot, path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"[sync] Staged download file could not be removed id={candidate.Id}: {ex.GetType().Name}");
            }
        }
    }

    private static bool HashEquals(string actual, string expected)
        => string.Equals(actual, expected.Trim(), StringComparison.OrdinalIgnoreCase);

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}

/// <summary>
/// Progress of a download split into ranged chunks: one counter per chunk of the wire bytes it
/// holds, all feeding the download's single progress line.
/// </summary>
internal sealed class ChunkedDownloadProgress(UploadProgressReporter? reporter, long wireTotal)
{
    private static readonly ConcurrentDictionary<string, ChunkedDownloadProgress> Active = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<int, Chunk> _chunks = new();
    private readonly UploadProgressReporter? _reporter = reporter;
    private readonly long _wireTotal = wireTotal;

    public Chunk this[int index] => _chunks.GetOrAdd(index, _ => new Chunk(this));

    public long WireBytes => _chunks.Values.Sum(chunk => chunk.Count);

    internal static ChunkedDownloadProgress Begin(string? key, UploadProgressReporter? reporter, long wireTotal)
    {
        var progress = new ChunkedDownloadProgress(reporter, wireTotal);
        if (key is not null) Active[key] = progress;
        return progress;
    }

    /// <summary>Shows the download as complete and forgets it; false when none was active.</summary>
    internal static bool Complete(string key)
    {
        if (!Active.TryRemove(key, out var progress)) return false;
        var remaining = progress._wireTotal - progress.WireBytes;
        if (remaining > 0) progress._reporter?.AddWireBytes(remaining);
        return true;
    }

    internal sealed class Chunk(ChunkedDownloadProgress owner)
    {
        private long _count;

        /// <summary>Wire bytes this chunk already holds.</summary>
        public long Count => Interlocked.Read(ref _count);

        public void Add(long bytes)
        {
            Interlocked.Add(ref _count, bytes);
            owner._reporter?.AddWireBytes(bytes);
        }
    }
}
