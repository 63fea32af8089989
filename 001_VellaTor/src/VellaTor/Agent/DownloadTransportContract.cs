/*
 * Validates HTTP download responses and copies their bodies into a staging stream under size
 * limits. The static checks compare the status code, Content-Range and Content-Length with what a
 * resumable download expects. CopyResponseBodyAsync first reads enough of the body to recognise an
 * encrypted TBE1 header. It then derives a wire-size ceiling from that header, runs the caller's
 * capacity check, and writes to the staging stream, checking each chunk against the ceiling and
 * the declared lengths. When neither a response length nor a total length was declared, the staged
 * bytes are read again and their frames are walked to confirm that the download is complete.
 * Poison failures raised while copying also truncate the staging stream to zero, while
 * DownloadTransportException leaves the staged bytes in place.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;

namespace VellaTor.Agent;

/// <summary>
/// Pure policies for a downloader transport surface.
///
/// The remote tracked-sync downloader intentionally remains the source of truth for
/// durable epochs, encrypted rehashing, and the final swap. These helpers only name
/// those responsibilities so the inline downloader can keep its operational effects
/// unchanged while a real-HTTP harness exercises the same policy decisions.
/// </summary>
internal static partial class DownloadTransportContract
{
    /// <summary>
    /// Size of the fixed TBE1 header as this code reads it: the byte at index 4 must be 1 or 2, the
    /// byte at index 5 must be 1, and indices 6 to 9 hold a little-endian Int32 frame size. This is
    /// also the most that CopyResponseBodyAsync and ReadStagedPrefix take from the start of a
    /// download to inspect it.
    /// </summary>
    private const int TbeHeaderSize = 10;
    /// <summary>
    /// Per-frame wire overhead added once for each logical frame in CalculateWireLimit; it totals
    /// 33 bytes.
    /// </summary>
    private const int TbeFrameOverhead = 1 + 4 + 4 + 24;
    /// <summary>
    /// Upper bound on a declared TBE1 frame size, 67,108,864 bytes; larger or non-positive values
    /// are poison.
    /// </summary>
    private const int TbeMaximumFrameSize = 64 * 1024 * 1024;
    /// <summary>
    /// 50 MiB, that is 52,428,800 bytes, computed in long arithmetic.
    /// </summary>
    internal const long BatchMaximumBytes = 50L * 1024L * 1024L;

    /// <summary>
    /// Decide which response headers may reset a partial resumable download, and which
    /// remaining byte count the response must deliver.
    /// </summary>
    public static DownloadResponsePlan PlanSuccessfulResponse(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange,
        long? contentLength,
        long existingBytes)
    {
        if (existingBytes < 0) throw new ArgumentOutOfRangeException(nameof(existingBytes));

        // A 200 ignores existingBytes apart from the sign check above, so even a partly staged
        // download restarts from byte zero.
        if (statusCode == HttpStatusCode.OK)
        {
            // A complete response deliberately overwrites any stale staging bytes.
            long? length = NormalizeLength(contentLength);
            // The normalized length appears twice, once as the satisfied total and once as the
            // expected wire bytes, and is null when Content-Length was absent or negative.
            return new DownloadResponsePlan(false, 0, length, length);
        }

        if (statusCode != HttpStatusCode.PartialContent)
        {
            throw new DownloadTransportException(
                $"Unexpected successful download status HTTP {(int)statusCode}.");
        }

        // Passing existingBytes as the expected start makes a 206 valid only if it resumes exactly
        // where staging stopped. For example, 1000 staged bytes need a range of the form "bytes
        // 1000-…/total".
        long satisfiedTotal = RequireSatisfiedRange(
            contentRange,
            existingBytes,
            expectedEnd: null);
        // RequireSatisfiedRange has already proven that From, To and Length are present, which
        // justifies the null-forgiving operators. For "bytes 1000-4999/5000" this gives 4000 wire
        // bytes.
        long expectedWireBytes = checked(contentRange!.To!.Value - contentRange.From!.Value + 1);
        // A missing or negative Content-Length is accepted; only a present value that disagrees
        // with the range is rejected.
        if (contentLength.HasValue && contentLength.Value >= 0 &&
                contentLength.Value != expectedWireBytes)
        {
            throw new DownloadTransportException(
                $"Download Content-Length does not match Content-Range: contentLength={contentLength.Value} rangeBytes={expectedWireBytes}.");
        }

        // The first argument is true only when earlier bytes are kept, so a 206 that starts at
        // offset 0 is treated like a fresh download that keeps nothing.
        return new DownloadResponsePlan(
            existingBytes > 0,
            existingBytes,
            satisfiedTotal,
            expectedWireBytes);
    }

    /// <summary>
    /// Resolve the authoritative reporting denominator for all download wire bytes.
    /// Only an observed plan length wins. Otherwise the server's validated wire size
    /// wins; plaintext falls back to itself, while an encrypted manifest's logical
    /// size must not become a misleading encrypted-byte progress denominator.
    /// </summary>
    public static long? ProgressWireTotal(
        long? planWireLength,
        long? expectedWireSizeBytes,
        long expectedSizeBytes)
    {
        // Pattern matching treats null, zero and negative values alike. For example, plan 0,
        // expected wire null and expected size 500 fall through to 500, and if all three are
        // non-positive the result is null.
        if (planWireLength is > 0) return planWireLength;
        if (expectedWireSizeBytes is > 0) return expectedWireSizeBytes;
        return expectedSizeBytes > 0 ? expectedSizeBytes : null;
    }

    /// <summary>
    /// Resolve the authenticated transfer total from a one-byte HTTP range probe.
    /// The body must be the first byte and its length must equal the declared total.
    /// </summary>
    public static long RequireProbeTotal(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange,
        long? contentLength)
    {
        if (statusCode != HttpStatusCode.PartialContent)
            throw new DownloadTransportException($"Range probe returned HTTP {(int)statusCode} instead of 206.");

        if (contentRange == null ||
            !contentRange.HasLength ||
            !contentRange.Length.HasValue ||
            contentRange.Length.Value <= 0)
        {
            throw new DownloadTransportException("Range probe returned an invalid total.");
        }

        // The end must be the last header byte or the last byte of the file, whichever comes
        // first. For a total of 1000 the range must be exactly 0-9; for a total of 4 it must be
        // 0-3.
        long total = RequireSatisfiedRange(
            contentRange,
            expectedStart: 0,
            expectedEnd: Math.Min(TbeHeaderSize - 1L, contentRange.Length.Value - 1));
        // The body length expected from the probe: 10 bytes for a total of 1000, 4 bytes for a
        // total of 4.
        long expectedBytes = Math.Min(TbeHeaderSize, total);
        if (contentLength.HasValue && contentLength.Value >= 0 &&
                contentLength.Value != expectedBytes)
        {
            throw new DownloadTransportException(
                $"Range probe returned Content-Length {contentLength.Value} instead of {expectedBytes}.");
        }

        return total;
    }

    /// <summary>
    /// Validate a single-range 206 response before its body may be staged.
    /// </summary>
    public static void ValidateChunkResponse(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange,
        long? contentLength,
        long expectedStart,
        long expectedEnd,
        long expectedTotal,
        long? maximumTotalWireLength = null)
    {
        if (statusCode != HttpStatusCode.PartialContent)
            throw new DownloadTransportException($"Chunk range returned HTTP {(int)statusCode} instead of 206.");

        // The start and end must match the requested chunk exactly, and the returned value is the
        // server's declared total.
        long actualTotal = RequireSatisfiedRange(contentRange, expectedStart, expectedEnd);
        // The wire-limit check runs before the total comparison, so an oversized total is reported
        // as poison with reason "wire-size-limit" rather than as a changed total. A negative or
        // null maximum turns the check off.
        if (maximumTotalWireLength.HasValue &&
            maximumTotalWireLength.Value >= 0 &&
            actualTotal > maximumTotalWireLength.Value)
        {
            throw new DownloadPoisonException(
                "wire-size-limit",
                $"Chunk range total exceeds the framing-aware wire limit: maximum={maximumTotalWireLength.Value} actual={actualTotal}.");
        }
        // The total must stay identical across every chunk, which catches a file that changed size
        // on the server between requests.
        if (actualTotal != expectedTotal)
        {
            throw new DownloadTransportException(
                $"Chunk range total changed: expected={expectedTotal} actual={actualTotal}.");
        }

        // Inclusive range length: a chunk requested as 100-199 must carry 100 bytes.
        long expectedBytes = checked(expectedEnd - expectedStart + 1);
        if (contentLength.HasValue && contentLength.Value >= 0 && contentLength.Value != expectedBytes)
        {
            throw new DownloadTransportException(
                $"Chunk Content-Length does not match requested range: expected={expectedBytes} actual={contentLength.Value}.");
        }
    }

    /// <summary>
    /// Detect an unsatisfied byte range whose declared total equals the bytes already staged,
    /// meaning the resumable download is already complete.
    /// </summary>
    public static bool IsCompleteUnsatisfiedRange(
        ContentRangeHeaderValue? contentRange,
        long existingBytes)
    {
        return existingBytes >= 0 &&
            contentRange != null &&
            !contentRange.HasRange &&
            contentRange.HasLength &&
            string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase) &&
            contentRange.Length == existingBytes;
    }

    /// <summary>
    /// Classify a 206 byte range that declares no total length.
    /// </summary>
    public static bool HasUnknownTotalPartialRange(
        HttpStatusCode statusCode,
        ContentRangeHeaderValue? contentRange)
    {
        return statusCode == HttpStatusCode.PartialContent &&
            contentRange != null &&
            contentRange.HasRange &&
            !contentRange.HasLength &&
            string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Authenticate the downloaded wire length against the expected wire length
    /// before accepting the whole file.
    /// </summary>
    public static void RequireWireLength(
        string id,
        long? expectedWireBytes,
        long actualWireBytes)
    {
        // A null or negative expectation skips the check, so a caller can only enforce a length it
        // actually knows.
        if (expectedWireBytes.HasValue &&
            expectedWireBytes.Value >= 0 &&
            actualWireBytes != expectedWireBytes.Value)
        {
            throw new DownloadTransportException(
                $"Download response wire size mismatch id={id} wireExpected={expectedWireBytes.Value} wireActual={actualWireBytes}");
        }
    }

    /// <summary>
    /// Compute the authenticated wire-size ceiling for one logical byte range.
    /// A plaintext range has identity framing; an AEAD range must additionally fit
    /// its TBE1 header and one 33-byte frame overhead for every declared logical frame.
    /// </summary>
    public static DownloadWireLimit CalculateWireLimit(
        long logicalBytes,
        ReadOnlySpan<byte> prefix)
    {
        if (logicalBytes < 0) throw new ArgumentOutOfRangeException(nameof(logicalBytes));
        // A prefix too short to hold the magic, or one that does not look encrypted, is treated as
        // plaintext, so the ceiling is just the logical size.
        if (prefix.Length < PayloadCipher.Magic.Length ||
            !PayloadCipher.LooksEncrypted(prefix))
        {
            return new DownloadWireLimit(logicalBytes, false);
        }

        // Once the magic matches, a prefix shorter than the full 10-byte header is poison here.
        // CopyResponseBodyAsync avoids calling this with a short encrypted prefix by reading more
        // header first.
        if (prefix.Length < TbeHeaderSize ||
            (prefix[4] is not (1 or 2)) ||
            prefix[5] != 1)
        {
            throw new DownloadPoisonException(
                "invalid-framing-header",
                "Encrypted download has a truncated or unsupported TBE1 header.");
        }

        // The frame size is read from indices 6 to 9, and it is only validated, never used to
        // decide the header length.
        int declaredFrameSize = BinaryPrimitives.ReadInt32LittleEndian(prefix.Slice(6, 4));
        if (declaredFrameSize <= 0 || declaredFrameSize > TbeMaximumFrameSize)
        {
            throw new DownloadPoisonException(
                "invalid-framing-header",
                $"Encrypted download declares an invalid TBE1 frame size ({declaredFrameSize}).");
        }

        // Frame count is the ceiling of logical bytes divided by frame size, with at least one
        // frame. For example, 100 bytes with frame size 64 give 1 full frame plus a remainder of
        // 36, so 2 frames; 0 bytes still count as 1 frame.
        long logicalFrames = logicalBytes / declaredFrameSize;
        long frameCount = Math.Max(1, logicalFrames + (logicalBytes % declaredFrameSize == 0 ? 0 : 1));
        long maximum;
        try
        {
            // Continuing that example with header byte 4 equal to 1: 10 + 100 + 33 × 2 = 176 wire
            // bytes. With 0 logical bytes the ceiling is 10 + 0 + 33 = 43.
            maximum = checked(
                MaximumHeaderLength(prefix) +
                logicalBytes +
                TbeFrameOverhead * frameCount);
        }
        catch (OverflowException exception)
        {
            throw new DownloadPoisonException(
                "wire-size-limit",
                "Encrypted download framing exceeds the supported wire-size range.",
                exception);
        }
        return new DownloadWireLimit(maximum, true);
    }

    /// <summary>
    /// Runs the same header checks as CalculateWireLimit without computing a ceiling. Plaintext and
    /// short non-matching prefixes pass silently, and the byte at index 10, when present, is
    /// validated as a lineage length.
    /// </summary>
    public static void ValidateFramingHeader(ReadOnlySpan<byte> prefix)
    {
        if (prefix.Length < PayloadCipher.Magic.Length ||
            !PayloadCipher.LooksEncrypted(prefix))
        {
            return;
        }
        if (prefix.Length < TbeHeaderSize ||
            (prefix[4] is not (1 or 2)) ||
            prefix[5] != 1)
        {
            throw new DownloadPoisonException(
                "invalid-framing-header",
                "Encrypted download has a truncated or unsupported TBE1 header.");
        }
        // Called only for its exceptions: a present but invalid lineage length throws here.
        _ = MaximumHeaderLength(prefix);
        int declaredFrameSize = BinaryPrimitives.ReadInt32LittleEndian(prefix.Slice(6, 4));
        if (declaredFrameSize <= 0 || declaredFrameSize > TbeMaximumFrameSize)
        {
            throw new DownloadPoisonException(
                "invalid-framing-header",
                $"Encrypted download declares an invalid TBE1 frame size ({declaredFrameSize}).");
        }
    }

    /// <summary>
    /// Returns the byte length of the TBE1 header that the ceiling should assume. Callers that pass
    /// only the fixed 10-byte header, as CopyResponseBodyAsync and ValidateUnknownLengthCompletion
    /// do, always get the 75-byte worst case for a v2 header.
    /// </summary>
    private static int MaximumHeaderLength(ReadOnlySpan<byte> prefix)
    {
        // Any value other than 2 at index 4 gets the fixed 10-byte size; callers have already
        // limited that byte to 1 or 2.
        if (prefix[4] != 2) return TbeHeaderSize;
        // Without the lineage length byte, assume the largest v2 header.
        if (prefix.Length <= TbeHeaderSize) return 11 + 64;
        byte lineageLength = prefix[TbeHeaderSize];
        // The lineage length must fall in 1 to 64; zero is rejected along with anything above 64.
        if (lineageLength > 64 || lineageLength == 0)
        {
            throw new DownloadPoisonException(
                "invalid-framing-header",
                "Encrypted download declares an invalid TBE1 lineage id.");
        }
        // The fixed header, the length byte itself, then the lineage bytes. A lineage length of 20
        // gives 31.
        return 10 + 1 + lineageLength;
    }

    /// <summary>
    /// Array overload used by CopyResponseBodyAsync, which keeps its partial header in a fixed
    /// 10-byte array with a separate valid length.
    /// </summary>
    public static DownloadWireLimit CalculateWireLimit(long logicalBytes, byte[] source, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Comparing offset with Length minus count avoids the overflow that offset plus count
        // could produce for large values.
        if (offset < 0 || count < 0 || offset > source.Length - count) throw new ArgumentOutOfRangeException(nameof(offset));
        return CalculateWireLimit(logicalBytes, source.AsSpan(offset, count));
    }

    /// <summary>
    /// Returns up to the first 10 bytes already staged, so that a resumed download can still
    /// recognise a TBE1 header written by an earlier attempt.
    /// </summary>
    public static byte[] ReadStagedPrefix(Stream stagedStream, long stagedBytes)
    {
        ArgumentNullException.ThrowIfNull(stagedStream);
        if (stagedBytes < 0) throw new ArgumentOutOfRangeException(nameof(stagedBytes));
        // With nothing staged the stream is not touched, so a fresh download needs no readable or
        // seekable stream here.
        if (stagedBytes == 0) return [];
        if (!stagedStream.CanRead || !stagedStream.CanSeek)
            throw new DownloadTransportException("Resumable download staging stream is not readable and seekable.");

        long originalPosition = stagedStream.Position;
        // Limiting by the stream length as well means a stream shorter than stagedBytes yields a
        // shorter prefix instead of a failed read.
        byte[] prefix = new byte[(int)Math.Min(TbeHeaderSize, Math.Min(stagedBytes, stagedStream.Length))];
        try
        {
            stagedStream.Position = 0;
            int read = 0;
            while (read < prefix.Length)
            {
                int chunk = stagedStream.Read(prefix, read, prefix.Length - read);
                if (chunk == 0) break;
                read += chunk;
            }
            // An early end of stream returns only the bytes actually read.
            return read == prefix.Length ? prefix : prefix[..read];
        }
        finally
        {
            // The position is restored even on failure, so a caller that is appending keeps
            // writing where it was.
            stagedStream.Position = originalPosition;
        }
    }

    /// <summary>
    /// Reads at most maximumBytes from the response and returns fewer if the body ends early.
    /// Errors are labelled with the id "probe".
    /// </summary>
    public static async Task<byte[]> ReadResponsePrefixAsync(HttpContent content, int maximumBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (maximumBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        byte[] prefix = new byte[maximumBytes];
        if (maximumBytes == 0) return prefix;
        // The response stream is disposed when this method returns, so the rest of the body is not
        // read.
        await using Stream source = await OpenResponseStreamAsync("probe", content, cancellationToken).ConfigureAwait(false);
        int read = 0;
        while (read < prefix.Length)
        {
            int chunk = await ReadResponseAsync("probe", source, prefix.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (chunk == 0) return prefix[..read];
            read += chunk;
        }
        return prefix;
    }

    /// <summary>
    /// Stream an HTTP range response into a staging file, preserving only the stable
    /// prefix of interrupted bytes on transport failure. The file is never renamed here;
    /// the caller remains responsible for integrity and the durable finalization epoch.
    /// </summary>
    public static async Task CopyResponseBodyAsync(
        string id,
        HttpContent content,
        Stream destination,
        long expectedLogicalBytes,
        long alreadyStagedBytes,
        long? expectedResponseBytes,
        long? expectedTotalWireBytes,
        Action<long, bool>? ensureCapacity,
        CancellationToken cancellationToken,
        bool resetDestinationAfterCapacityCheck = false,
        long? logicalBytesForFraming = null,
        bool enforceLogicalSize = true,
        long? maximumWireBytes = null,
        DownloadPayloadRepresentation representation = DownloadPayloadRepresentation.AutoDetect,
        TimeSpan? idleTimeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(destination);
        if (expectedLogicalBytes < 0 || alreadyStagedBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(expectedLogicalBytes));
        if (resetDestinationAfterCapacityCheck && ensureCapacity is null)
        {
            throw new ArgumentException(
                "A full-response staging reset requires a successful capacity preflight.",
                nameof(ensureCapacity));
        }
        // The staged prefix seeds the header buffer, so a header split across an interrupted
        // attempt and this response is judged as one unit.
        byte[] stagedPrefix = ReadStagedPrefix(destination, alreadyStagedBytes);
        byte[] header = new byte[TbeHeaderSize];
        stagedPrefix.CopyTo(header, 0);
        int headerLength = stagedPrefix.Length;
        // Holds only the bytes taken from this response while the header is being completed. They
        // are written to the destination later, after the limit and capacity checks, so no
        // response byte reaches storage before those checks.
        byte[] responseBuffer = new byte[TbeHeaderSize];
        int pendingLength = 0;
        long responseBytes = 0;
        DownloadPayloadRepresentation effectiveRepresentation = representation;

        Stream source = await OpenResponseStreamAsync(id, content, cancellationToken)
            .ConfigureAwait(false);
        // Wraps the response stream only when an idle timeout is given; the wrapper is disposed by
        // the await using below.
        if (idleTimeout is { } timeout)
        {
            source = new IdleBoundedReadStream(source, timeout);
        }
        await using (source)
        {
            // Reads only as many bytes as classification needs: the magic length for any payload,
            // or the full 10-byte header once the magic looks encrypted. Reading stops early when
            // the declared response length is already used up.
            while (NeedsMoreHeader(header, headerLength, effectiveRepresentation) &&
                   !(expectedResponseBytes is >= 0 && responseBytes >= expectedResponseBytes.Value))
            {
                int headerRead = TbeHeaderSize - headerLength;
                // With a declared response length, header reads never ask for more bytes than the
                // response still owes.
                if (expectedResponseBytes is >= 0)
                    headerRead = (int)Math.Min(headerRead, expectedResponseBytes.Value - responseBytes);
                // Zero means the response owes nothing more, which leaves the header incomplete;
                // the truncated-header check below decides how to report it.
                if (headerRead == 0) break;
                int read = await ReadResponseAsync(
                    id,
                    source,
                    responseBuffer.AsMemory(pendingLength, headerRead),
                    cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                // The same bytes are appended to the header after the staged prefix and kept in
                // responseBuffer for the later write.
                Array.Copy(responseBuffer, pendingLength, header, headerLength, read);
                pendingLength += read;
                headerLength += read;
                responseBytes += read;
            }

            // An encrypted magic with fewer than 10 header bytes means the body ended inside the
            // header. The check applies only to AutoDetect, because a caller-fixed representation
            // skips this classification.
            if (representation == DownloadPayloadRepresentation.AutoDetect &&
                headerLength >= PayloadCipher.Magic.Length &&
                IsEncryptedHeader(header, headerLength) &&
                headerLength < TbeHeaderSize)
            {
                // If the whole declared transfer arrived and still holds only part of a header,
                // the content itself is short, so staging is wiped and poison is raised. Example:
                // total 6, nothing staged, 6 response bytes read. Otherwise the connection ended
                // early and the staged bytes are kept.
                if (expectedTotalWireBytes is >= 0
                        ? alreadyStagedBytes <= expectedTotalWireBytes.Value &&
                          responseBytes == expectedTotalWireBytes.Value - alreadyStagedBytes
                        : expectedResponseBytes is >= 0 && responseBytes == expectedResponseBytes.Value)
                {
                    throw ResetAndCreatePoison(destination, "invalid-framing-header",
                        $"Encrypted download has a truncated TBE1 header id={id}.");
                }
                throw new DownloadTransportException(
                    $"Encrypted download response ended before its TBE1 header was complete id={id}.");
            }

            // A caller may give a separate logical size for framing; otherwise the expected
            // logical size sets the frame count.
            long framingLogicalBytes = logicalBytesForFraming ?? expectedLogicalBytes;
            DownloadWireLimit wireLimit;
            // For declared plaintext the ceiling is the first of maximumWireBytes,
            // expectedTotalWireBytes and expectedLogicalBytes that is not null.
            if (representation == DownloadPayloadRepresentation.Plaintext)
            {
                long framedMaximum = maximumWireBytes ??
                    expectedTotalWireBytes ?? expectedLogicalBytes;
                if (framedMaximum < 0)
                    throw new ArgumentOutOfRangeException(nameof(maximumWireBytes));
                wireLimit = new DownloadWireLimit(framedMaximum, false);
            }
            else
            {
                try
                {
                    // Only the bytes actually read count as header, so a short plaintext body
                    // yields a plaintext ceiling rather than a framing error.
                    wireLimit = CalculateWireLimit(framingLogicalBytes, header, 0, headerLength);
                }
                catch (DownloadPoisonException exception)
                {
                    // A bad TBE1 header is tolerated only when representation is AutoDetect, no
                    // framing size was given and logical size is not enforced. The body is then
                    // treated as plaintext bounded by the authenticated size, so that later checks
                    // use plaintext rules.
                    if (representation == DownloadPayloadRepresentation.AutoDetect &&
                        logicalBytesForFraming is null &&
                        !enforceLogicalSize)
                    {
                        long authenticatedLogicalBytes = maximumWireBytes ??
                            expectedTotalWireBytes ?? expectedLogicalBytes;
                        wireLimit = new DownloadWireLimit(authenticatedLogicalBytes, false);
                        effectiveRepresentation = DownloadPayloadRepresentation.Plaintext;
                    }
                    else throw ResetAndCreatePoison(destination, exception.Reason, exception.Message, exception);
                }
                // When logical size is not enforced, a larger authenticated maximum or total can
                // raise the computed ceiling but never lower it.
                long? framedMaximum = maximumWireBytes ?? expectedTotalWireBytes;
                if (!enforceLogicalSize && framedMaximum is >= 0 &&
                    framedMaximum.Value > wireLimit.MaximumWireLength)
                {
                    wireLimit.MaximumWireLength = framedMaximum.Value;
                }
            }
            // A declared total above the ceiling is rejected before any byte is written.
            if (expectedTotalWireBytes is >= 0 &&
                expectedTotalWireBytes.Value > wireLimit.MaximumWireLength)
            {
                throw ResetAndCreatePoison(destination, "wire-size-limit",
                    $"Download total exceeds its framing-aware wire limit id={id} " +
                    $"maximum={wireLimit.MaximumWireLength} actual={expectedTotalWireBytes.Value}.");
            }
            // Also catches staged bytes plus header bytes that already pass the ceiling. The
            // subtraction form keeps the sum from overflowing.
            if (alreadyStagedBytes > wireLimit.MaximumWireLength ||
                responseBytes > wireLimit.MaximumWireLength - alreadyStagedBytes)
            {
                throw ResetAndCreatePoison(destination, "wire-size-limit",
                    $"Download header exceeds its framing-aware wire limit id={id}.");
            }
            // The header phase never asks for more than the response owes, so this guards the
            // declared length before the buffered bytes are written.
            if (expectedResponseBytes is >= 0 && responseBytes > expectedResponseBytes.Value)
            {
                throw new DownloadTransportException($"Download response exceeded its declared body length id={id}.");
            }
            // Checked before a full 200 response may reset a prior resumable stage.
            ensureCapacity?.Invoke(wireLimit.MaximumWireLength, wireLimit.IsEncrypted);
            // The reset happens only after ensureCapacity has returned, so a failed capacity check
            // leaves the earlier staged bytes untouched.
            if (resetDestinationAfterCapacityCheck)
            {
                if (!destination.CanSeek || !destination.CanWrite)
                    throw new DownloadTransportException(
                        $"Fresh download staging cannot be safely reset id={id}.");
                // Truncating to alreadyStagedBytes drops anything past the kept prefix. A full
                // response is expected to pass zero here, which empties the stage before the first
                // write.
                destination.SetLength(alreadyStagedBytes);
                destination.Position = alreadyStagedBytes;
            }
            // Writes the header bytes held back from this response, in their original order,
            // before any body bytes.
            if (pendingLength > 0)
                await destination.WriteAsync(responseBuffer.AsMemory(0, pendingLength), cancellationToken)
                    .ConfigureAwait(false);

            // The pooled buffer can be larger than 81920 bytes, so each read is sliced to its byte
            // count before it is written.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(81920);
            try
            {
                while (true)
                {
                    int read = await ReadResponseAsync(id, source, buffer, cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0) break;
                    // Comparing against long.MaxValue minus the running count detects overflow
                    // before the addition.
                    if (read > long.MaxValue - responseBytes)
                        throw ResetAndCreatePoison(destination, "wire-size-limit",
                            $"Download body byte count overflowed id={id}.");
                    long nextResponseBytes = responseBytes + read;
                    if (expectedResponseBytes is >= 0 && nextResponseBytes > expectedResponseBytes.Value)
                        throw new DownloadTransportException($"Download response exceeded its declared body length id={id}.");
                    // Bound the body before it reaches the local filesystem.
                    long stagedMaximum = wireLimit.MaximumWireLength - alreadyStagedBytes;
                    // The ceiling is reduced by the staged bytes, which stays non-negative because
                    // of the earlier check. Example: ceiling 176 with 10 bytes staged allows 166
                    // response bytes; a read that brings the count to 167 wipes the stage and
                    // raises poison.
                    if (nextResponseBytes > stagedMaximum)
                        throw ResetAndCreatePoison(destination, "wire-size-limit",
                            $"Download body exceeds its framing-aware wire limit id={id} " +
                            $"maximum={wireLimit.MaximumWireLength}.");
                    // The byte count is updated only after a successful write, so on an I/O
                    // failure it reflects bytes already written.
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                        .ConfigureAwait(false);
                    responseBytes = nextResponseBytes;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // Without a declared response or total length, validate the staged file's
            // size or its complete TBE1 framing instead.
            if (expectedResponseBytes is null && expectedTotalWireBytes is null)
            {
                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                // After a plaintext fallback the size check applies only when logical size is
                // enforced, and then it requires an exact match.
                if (effectiveRepresentation == DownloadPayloadRepresentation.Plaintext)
                {
                    if (enforceLogicalSize && destination.Length != expectedLogicalBytes)
                    {
                        throw new DownloadTransportException(
                            $"Unknown-length plaintext download size mismatch id={id} " +
                            $"expected={expectedLogicalBytes} actual={destination.Length}.");
                    }
                }
                else
                {
                    try
                    {
                        // The frame walk always bounds logical bytes by the framing size. It also
                        // requires an exact match only when logical size is enforced.
                        ValidateUnknownLengthCompletion(
                            destination,
                            framingLogicalBytes,
                            enforceLogicalSize
                                ? logicalBytesForFraming ?? expectedLogicalBytes
                                : null);
                    }
                    catch (DownloadPoisonException exception)
                    {
                        throw ResetAndCreatePoison(destination, exception.Reason, exception.Message, exception);
                    }
                }
            }
        }

        // Runs after the response stream is disposed, and catches a body that ended before its
        // declared length.
        if (expectedResponseBytes is >= 0 && responseBytes != expectedResponseBytes.Value)
        {
            throw new DownloadTransportException(
                $"Download response body length mismatch id={id} expected={expectedResponseBytes.Value} actual={responseBytes}.");
        }
    }

    /// <summary>
    /// Read a server-controlled response body without trusting
    /// `Content-Length`, `ReadAsByteArrayAsync`, or an unrestricted
    /// stream copy. The arithmetic below remains valid until the maximum
    /// value and deliberately compares before addition.
    /// </summary>
    public static async Task CopyBoundedResponseBodyAsync(
        string id,
        HttpContent content,
        Stream destination,
        long maximumBytes,
        long? expectedBytes,
        CancellationToken cancellationToken,
        string? expectedSha256 = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(destination);
        if (maximumBytes < 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));

        // A Content-Length above the maximum, or one that differs from the expected length, fails
        // before the body is opened. A missing header defers every check to the byte counts in the
        // loop.
        if (content.Headers.ContentLength is >= 0 &&
                (content.Headers.ContentLength.Value > maximumBytes ||
                 (expectedBytes is >= 0 && content.Headers.ContentLength.Value != expectedBytes.Value)))
        {
            throw new DownloadTransportException(
                $"Download body metadata exceeds its bounded read id={id} maximum={maximumBytes}.");
        }

        await using Stream source = await OpenResponseStreamAsync(id, content, cancellationToken)
            .ConfigureAwait(false);
        byte[] buffer = ArrayPool<byte>.Shared.Rent(81920);
        long totalBytes = 0;
        // Hashing is on only when a non-blank digest is expected, and the using statement disposes
        // the hash on every exit.
        using var hash = string.IsNullOrWhiteSpace(expectedSha256)
            ? null
            : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            while (true)
            {
                int bytesRead = await ReadResponseAsync(id, source, buffer, cancellationToken)
                    .ConfigureAwait(false);
                if (bytesRead == 0) break;
                // Example: with a maximum of 100, 90 bytes read so far and a 20-byte read, 20 >
                // 10, so the read is rejected before anything is written. Bytes already written
                // stay in the destination.
                if (bytesRead > maximumBytes - totalBytes ||
                    (expectedBytes is >= 0 && bytesRead > expectedBytes.Value - totalBytes))
                {
                    throw new DownloadTransportException(
                        $"Download body exceeded its bounded read id={id} maximum={maximumBytes}.");
                }
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken)
                    .ConfigureAwait(false);
                hash?.AppendData(buffer, 0, bytesRead);
                totalBytes += bytesRead;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // Catches a body that ended before the expected length; the overrun case was already
        // rejected inside the loop.
        if (expectedBytes is >= 0 && totalBytes != expectedBytes.Value)
        {
            throw new DownloadTransportException(
                $"Download body length mismatch id={id} expected={expectedBytes.Value} actual={totalBytes}.");
        }
        if (hash is not null)
        {
            // ToHexString yields uppercase hex, so the comparison ignores case to accept a
            // lowercase expected digest.
            string actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new DownloadTransportException(
                    $"Download body hash mismatch id={id} expected={expectedSha256} actual={actual}.");
            }
        }
    }

    /// <summary>
    /// Decides whether the header loop must keep reading, based on the bytes gathered so far.
    /// </summary>
    private static bool NeedsMoreHeader(
        byte[] header,
        int length,
        DownloadPayloadRepresentation representation)
    {
        // A caller-declared plaintext body skips header sniffing entirely, so the first read goes
        // straight into the body loop.
        if (representation == DownloadPayloadRepresentation.Plaintext) return false;
        if (length < PayloadCipher.Magic.Length) return true;
        return IsEncryptedHeader(header, length) && length < TbeHeaderSize;
    }

    /// <summary>
    /// Checks the magic only over the bytes present, so a partial header can be classified once the
    /// magic length is reached.
    /// </summary>
    private static bool IsEncryptedHeader(byte[] header, int length)
    {
        return length >= PayloadCipher.Magic.Length &&
            PayloadCipher.LooksEncrypted(header.AsSpan(0, length));
    }

    /// <summary>
    /// Used only when no length was declared. A plaintext or too-short file is checked only against
    /// a minimum size; an encrypted file has every frame walked from the start to prove that the
    /// stream ends exactly after a final frame.
    /// </summary>
    private static void ValidateUnknownLengthCompletion(
        Stream stagedStream,
        long framingLogicalBytes,
        long? expectedLogicalBytes)
    {
        if (!stagedStream.CanSeek || !stagedStream.CanRead)
            throw new DownloadTransportException("Unknown-length download staging stream cannot be validated.");
        long originalPosition = stagedStream.Position;
        try
        {
            long actualLength = stagedStream.Length;
            stagedStream.Position = 0;
            var magic = new byte[PayloadCipher.Magic.Length];
            // A file shorter than the magic cannot be encrypted, so only a minimum size is
            // enforced, and only when a logical size is expected.
            if (ReadAvailable(stagedStream, magic) < magic.Length)
            {
                if (expectedLogicalBytes is >= 0 && actualLength < expectedLogicalBytes.Value)
                    throw new DownloadTransportException(
                        $"Unknown-length download ended before its declared logical size: expected={expectedLogicalBytes.Value} actual={actualLength}.");
                return;
            }
            if (!PayloadCipher.LooksEncrypted(magic))
            {
                if (expectedLogicalBytes is >= 0 && actualLength < expectedLogicalBytes.Value)
                    throw new DownloadTransportException(
                        $"Unknown-length download ended before its declared logical size: expected={expectedLogicalBytes.Value} actual={actualLength}.");
                return;
            }

            // Rewinds so the full header, magic included, is read from offset 0.
            stagedStream.Position = 0;
            var header = new byte[TbeHeaderSize];
            if (ReadAvailable(stagedStream, header) < header.Length)
                throw new DownloadTransportException("Unknown-length encrypted download ended inside its TBE1 header.");
            // Computed from the 10-byte header only, so a v2 file is bounded using the 75-byte
            // worst-case header length.
            DownloadWireLimit fixedLimit = CalculateWireLimit(framingLogicalBytes, header);
            // A v2 header is followed by a lineage length byte and the lineage bytes. They are
            // skipped only after checking that they fit inside the stream.
            if (header[4] == 2)
            {
                int lineageLength = stagedStream.ReadByte();
                if (lineageLength is <= 0 or > 64 ||
                    stagedStream.Length - stagedStream.Position < lineageLength)
                {
                    throw new DownloadPoisonException(
                        "invalid-framing-header",
                        "Encrypted download declares an invalid TBE1 lineage id.");
                }
                stagedStream.Seek(lineageLength, SeekOrigin.Current);
            }

            long logicalBytes = 0;
            do
            {
                // Each frame starts with a 17-byte prefix. Per the reads below, the byte at index
                // 12 is the final-frame flag and indices 13 to 16 hold the plaintext length.
                var prefix = new byte[17];
                if (ReadAvailable(stagedStream, prefix) < prefix.Length)
                    throw new DownloadTransportException("Unknown-length encrypted download ended before a complete TBE1 frame prefix.");
                byte finalFrame = prefix[12];
                if (finalFrame > 1)
                {
                    throw new DownloadPoisonException(
                        "invalid-framing-frame",
                        "Encrypted download contains an invalid TBE1 final-frame flag.");
                }
                // The plaintext length may be zero but never more than the header's frame size.
                int plaintextLength = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(13));
                int declaredFrameSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(6));
                if (plaintextLength < 0 || plaintextLength > declaredFrameSize)
                {
                    throw new DownloadPoisonException(
                        "invalid-framing-frame",
                        "Encrypted download contains an invalid TBE1 frame length.");
                }
                long remaining = stagedStream.Length - stagedStream.Position;
                // After the prefix, a frame occupies its plaintext length plus 16 more bytes.
                // Example: a 64-byte plaintext frame skips 80 bytes.
                long frameTail = checked(plaintextLength + 16L);
                if (remaining < frameTail)
                    throw new DownloadTransportException("Unknown-length encrypted download ended inside a TBE1 frame.");
                stagedStream.Seek(frameTail, SeekOrigin.Current);
                logicalBytes = checked(logicalBytes + plaintextLength);
                // The running total is checked after each frame, so oversized framing fails before
                // the rest of the file is walked.
                if (logicalBytes > framingLogicalBytes)
                {
                    throw new DownloadPoisonException(
                        "logical-size-mismatch",
                        $"Encrypted download framing exceeds the declared logical size: expected={framingLogicalBytes} actual={logicalBytes}.");
                }
                // A final frame must end exactly at the end of the stream, and with enforcement
                // on, its running total must equal the expected logical size.
                if (finalFrame == 1)
                {
                    if (stagedStream.Position != stagedStream.Length)
                    {
                        throw new DownloadPoisonException(
                            "invalid-framing-trailing-bytes",
                            "Encrypted download contains bytes after its final TBE1 frame.");
                    }
                    if (expectedLogicalBytes is >= 0 && logicalBytes != expectedLogicalBytes.Value)
                    {
                        throw new DownloadPoisonException(
                            "logical-size-mismatch",
                            $"Encrypted download framing does not match its logical size: expected={expectedLogicalBytes.Value} actual={logicalBytes}.");
                    }
                    // The whole staged length is compared with the ceiling only once the final
                    // frame is confirmed.
                    if (stagedStream.Length > fixedLimit.MaximumWireLength)
                    {
                        throw new DownloadPoisonException(
                            "wire-size-limit",
                            $"Encrypted download exceeds its framing-aware wire limit: maximum={fixedLimit.MaximumWireLength} actual={stagedStream.Length}.");
                    }
                    return;
                }
            }
            while (stagedStream.Position != stagedStream.Length);
            // Reached when the stream ends right after a non-final frame.
            throw new DownloadTransportException("Unknown-length encrypted download ended before a final TBE1 frame.");
        }
        finally
        {
            // The restored position is limited by the stream length in case the original position
            // lies past the end.
            stagedStream.Position = Math.Min(originalPosition, stagedStream.Length);
        }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. Returns the byte count,
    /// which is below the buffer length only at end of stream.
    /// </summary>
    private static int ReadAvailable(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int chunk = stream.Read(buffer, read, buffer.Length - read);
            if (chunk == 0) break;
            read += chunk;
        }
        return read;
    }

    /// <summary>
    /// Converts failures while opening the body into DownloadTransportException. Cancellation
    /// requested through the caller's token still surfaces as cancellation.
    /// </summary>
    private static async Task<Stream> OpenResponseStreamAsync(
        string id,
        HttpContent content,
        CancellationToken cancellationToken)
    {
        try
        {
            return await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // An OperationCanceledException while the caller's token is not cancelled is reported
            // as a timeout.
            throw new DownloadTransportException($"Download response body timed out id={id}.", exception);
        }
        catch (Exception exception) when (IsTransportReadFailure(exception))
        {
            // Only IOException and HttpRequestException are wrapped; any other exception passes
            // through unchanged.
            throw new DownloadTransportException($"Download response body could not be opened id={id}.", exception);
        }
    }

    /// <summary>
    /// Same error mapping as OpenResponseStreamAsync, applied to each read, so an interrupted body
    /// becomes a DownloadTransportException.
    /// </summary>
    private static async Task<int> ReadResponseAsync(
        string id,
        Stream source,
        Memory<byte> buffer,
        CancellationToken cancellationToken)
    {
        try
        {
            return await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new DownloadTransportException($"Download response body timed out id={id}.", exception);
        }
        catch (Exception exception) when (IsTransportReadFailure(exception))
        {
            throw new DownloadTransportException($"Download response body was interrupted id={id}.", exception);
        }
    }

    /// <summary>
    /// Builds the poison exception and empties the staging stream, so a later attempt cannot resume
    /// from bytes that failed validation.
    /// </summary>
    private static DownloadPoisonException ResetAndCreatePoison(
        Stream destination,
        string reason,
        string message,
        Exception? innerException = null)
    {
        try
        {
            // A stream that cannot seek or cannot be written is left as it is.
            if (destination.CanSeek && destination.CanWrite)
            {
                destination.SetLength(0);
                destination.Position = 0;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed truncation does not hide the poison. The I/O error becomes the inner
            // exception only when no other cause was given.
            innerException ??= exception;
        }
        return new DownloadPoisonException(reason, message, innerException);
    }

    /// <summary>
    /// Requires a fully specified byte range, "bytes from-to/total", and returns its total.
    /// </summary>
    private static long RequireSatisfiedRange(
        ContentRangeHeaderValue? contentRange,
        long expectedStart,
        long? expectedEnd)
    {
        if (contentRange == null ||
            !contentRange.HasRange ||
            !contentRange.HasLength ||
            !string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase) ||
            !contentRange.From.HasValue ||
            !contentRange.To.HasValue ||
            !contentRange.Length.HasValue)
        {
            throw new DownloadTransportException("Download response is missing a complete byte Content-Range.");
        }

        long actualStart = contentRange.From.Value;
        long actualEnd = contentRange.To.Value;
        long actualTotal = contentRange.Length.Value;
        // The start must match exactly, and the end must match when one is required. The end must
        // not come before the start, and the total must exceed the end: "bytes 0-9/100" returns
        // 100, while "bytes 0-100/100" is rejected.
        if (actualStart != expectedStart ||
            (expectedEnd.HasValue && actualEnd != expectedEnd.Value) ||
            actualEnd < actualStart ||
            actualTotal <= actualEnd)
        {
            throw new DownloadTransportException(
                $"Download Content-Range mismatch: expectedStart={expectedStart} expectedEnd={expectedEnd?.ToString() ?? "any"} actual={actualStart}-{actualEnd}/{actualTotal}.");
        }

        return actualTotal;
    }

    /// <summary>
    /// Treats a negative length as unknown.
    /// </summary>
    private static long? NormalizeLength(long? value) => value is >= 0 ? value : null;

    /// <summary>
    /// Decides which exceptions the read helpers wrap as transport failures.
    /// </summary>
    private static bool IsTransportReadFailure(Exception exception) =>
        exception is IOException or HttpRequestException;
}
