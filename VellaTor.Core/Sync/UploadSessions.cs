using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace VellaTor.Core.Sync;

/// <summary>The body of <c>POST /upload-sessions</c>; a delta session names its patch kind and base blob.</summary>
public sealed record CreateUploadSessionRequest(
    [property: JsonPropertyName("operationId")] string OperationId,
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("fileName")] string FileName,
    [property: JsonPropertyName("contentHash")] string ContentHash,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("chunkSizeBytes")] long ChunkSizeBytes,
    [property: JsonPropertyName("patchKind"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PatchKind = null,
    [property: JsonPropertyName("baseBlobHash"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BaseBlobHash = null,
    [property: JsonPropertyName("logicalSizeBytes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? LogicalSizeBytes = null);

/// <summary>A relay upload session (<c>GET/POST /upload-sessions</c>): its layout, accepted chunks and state.</summary>
public sealed class UploadSessionDto
{
    public string SessionId { get; set; } = "";
    public string? OperationId { get; set; }
    public string RelativePath { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public long SizeBytes { get; set; }
    public long ChunkSizeBytes { get; set; }
    public int TotalChunks { get; set; }
    public List<int>? UploadedChunkIndexes { get; set; }
    /// <summary>"open", "completed", "aborted", "expired"...</summary>
    public string State { get; set; } = "";
    /// <summary>"full" or "delta".</summary>
    public string? TransferType { get; set; }
    public string? CommittedFilePath { get; set; }
    public DateTimeOffset? UpdatedAtUtc { get; set; }
}

/// <summary>The content identity of bytes the agent produced itself (a delta, a wire form).</summary>
public sealed record ProducedUploadIdentity(string ContentHash, long Length);

/// <summary>A write-only stream that hashes (SHA-256) and counts what passes through to the inner stream.</summary>
public sealed class ProducedUploadDigestStream(Stream inner, bool ownsInner) : Stream
{
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    private long _length;
    private ProducedUploadIdentity? _completed;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => _completed is null;
    public override long Length => _length;
    public override long Position { get => _length; set => throw new NotSupportedException(); }
    public override void Flush() => inner.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (_completed is not null) throw new InvalidOperationException("The produced upload is already complete.");
        inner.Write(buffer);
        _hash.AppendData(buffer);
        _length += buffer.Length;
    }

    /// <summary>Ends the stream: the hash and length of everything written.</summary>
    public ProducedUploadIdentity Complete()
    {
        inner.Flush();
        return _completed ??= new ProducedUploadIdentity(Convert.ToHexStringLower(_hash.GetHashAndReset()), _length);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hash.Dispose();
            if (ownsInner) inner.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Whose relay history an upload's stability tracking belongs to: one relay, one folder, one
/// account. Incomplete (a part unknown) means nothing may be keyed to it.
/// </summary>
public record UploadStabilityScope(string ServerUrl, string FolderId, string? AccountId)
{
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(ServerUrl) && !string.IsNullOrWhiteSpace(FolderId) && !string.IsNullOrWhiteSpace(AccountId);
}

/// <summary>
/// The scope conflict recovery and upload-identity history are stored under; <see cref="StorageKey"/>
/// is a stable digest of the normalised relay, folder and account.
/// </summary>
public sealed record UploadConflictRecoveryScope(string ServerUrl, string FolderId, string? AccountId)
    : UploadStabilityScope(ServerUrl, FolderId, AccountId)
{
    public string StorageKey { get; } = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
        ServerUrl.Trim().TrimEnd('/').ToLowerInvariant() + "\n" + FolderId.Trim() + "\n" + (AccountId ?? "").Trim())));
}

/// <summary>The relay's result for one file of <c>POST /upload-batch</c>.</summary>
public sealed class BatchUploadResultEntry
{
    public string RelativePath { get; set; } = "";
    public bool Ok { get; set; }
    /// <summary>"uploaded", "deduplicated", "version_conflict", "rejected"...</summary>
    public string? Status { get; set; }
    public string? Id { get; set; }
    public int? Version { get; set; }
    public string? ContentHash { get; set; }
    public string? Error { get; set; }
}
