using System.Net;
using System.Net.Http.Headers;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Attempt rules of a resumable download: which staged bytes an interrupted attempt may hand to
/// the next one, how many of them the integrity checkpoint must cover, and the audit of a
/// continuation response against what the attempt asked for.
/// </summary>
internal static partial class DownloadTransportContract
{
    /// <summary>
    /// Bytes of an interrupted attempt that the next attempt keeps. A range attempt continues
    /// after all of them; a full attempt restarts at byte zero and keeps none.
    /// </summary>
    public static long ClaimInterruptedAttemptBytes(DownloadTransportAttemptKind kind, long stagedBytes)
    {
        if (stagedBytes < 0) throw new ArgumentOutOfRangeException(nameof(stagedBytes));
        return kind == DownloadTransportAttemptKind.Range ? stagedBytes : 0;
    }

    /// <summary>The staged bytes the integrity checkpoint must hash before the attempt continues:
    /// exactly the claimed ones.</summary>
    public static long CheckpointByteCount(DownloadTransportAttemptKind kind, long stagedBytes)
        => ClaimInterruptedAttemptBytes(kind, stagedBytes);

    /// <summary>
    /// Starts an attempt over its checkpoint. A full attempt never resumes, and a resumed attempt
    /// must carry a checkpoint over exactly its resumed bytes.
    /// </summary>
    public static void BeginCheckpointedAttempt(
        DownloadTransportAttemptKind kind,
        long resumedBytes = 0,
        IntegrityCheckpointHash? checkpoint = null)
    {
        if (resumedBytes < 0) throw new ArgumentOutOfRangeException(nameof(resumedBytes));
        if (kind == DownloadTransportAttemptKind.Full && resumedBytes > 0)
            throw new DownloadTransportException("A full download attempt cannot resume staged bytes.");
        if (resumedBytes > 0 && (checkpoint is null || checkpoint.ByteCount != resumedBytes))
        {
            throw new DownloadTransportException(
                $"Resumed bytes are not covered by the integrity checkpoint: resumed={resumedBytes} checkpoint={checkpoint?.ByteCount.ToString() ?? "none"}.");
        }
    }

    /// <summary>
    /// Audits the metadata of a continuation response and returns the object's total wire length
    /// (null when a full response declares none). A range attempt needs a 206 starting exactly at
    /// rangeStart and delivering expectedBytes; a full attempt needs a 200 whose length, when
    /// declared, is expectedBytes.
    /// </summary>
    public static long? AuditContinuationMetadata(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange,
        long? contentLength,
        DownloadTransportAttemptKind kind,
        long rangeStart,
        long expectedBytes)
    {
        if (kind == DownloadTransportAttemptKind.Full)
        {
            if (statusCode != HttpStatusCode.OK)
                throw new DownloadTransportException($"Full download returned HTTP {(int)statusCode} instead of 200.");
            if (contentLength is >= 0 && contentLength.Value != expectedBytes)
                throw new DownloadTransportException($"Full download Content-Length mismatch: expected={expectedBytes} actual={contentLength.Value}.");
            return NormalizeLength(contentLength);
        }

        if (statusCode != HttpStatusCode.PartialContent)
            throw new DownloadTransportException($"Range continuation returned HTTP {(int)statusCode} instead of 206.");
        long total = RequireSatisfiedRange(contentRange, rangeStart, rangeStart + expectedBytes - 1);
        if (contentLength is >= 0 && contentLength.Value != expectedBytes)
            throw new DownloadTransportException($"Range continuation Content-Length mismatch: expected={expectedBytes} actual={contentLength.Value}.");
        return total;
    }

    /// <summary>
    /// A continuation must carry the strong validator the attempt was bound to, or its bytes may
    /// belong to another version of the object. An attempt already canceled is not audited.
    /// </summary>
    public static void AuditStrongValidator(string? boundValidator, string? responseValidator, bool attemptCanceled)
    {
        if (attemptCanceled) return;
        if (!string.Equals(boundValidator, responseValidator, StringComparison.Ordinal))
        {
            throw new DownloadTransportException(
                $"Download validator changed between requests: bound={boundValidator ?? "none"} response={responseValidator ?? "none"}.");
        }
    }
}
