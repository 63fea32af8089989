/*
 * Downloads one server item by splitting its wire payload into contiguous byte ranges. The ranges
 * are fetched concurrently into per-range part files, concatenated into the staged download path,
 * and handed to the finalizer. A ten-byte Range probe first fixes the total wire length, the
 * strong validator tag and the size limit. Conditions that make ranges unusable surface as
 * ParallelDownloadFallbackException, while staged-blob-missing and poison errors propagate as
 * themselves. The chunk tasks share a linked cancellation source and a per-index error array, and
 * the first failure cancels the remaining ranges.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FastRsync.Delta;
using FastRsync.Signature;
using VellaTor.Agent;
using VellaTor.Core.Sync;
using VellaTor.Core;
using VellaTor.Core.Trash;

partial class Program
{
    /// <summary>
    /// Downloads a file from the server using parallel chunk Range requests.
    /// Opens N concurrent HTTP requests, each fetching a byte-range chunk.
    /// Chunks are stitched together locally.
    /// </summary>
    internal static async Task DownloadFileParallelAsync(
        string serverUrl, string id, HttpClient httpClient,
        string downloadsRoot, string targetPath, string encFolderRoot,
        int retryCount, TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        DownloadTargetSnapshot? expectedTarget = null,
        string? expectedContentHash = null,
        string? expectedWireContentHash = null,
        long? expectedLogicalSizeBytes = null,
        long? expectedWireSizeBytes = null,
        string? encFolderId = null,
        InboundMoveSuppressionRegistry? inboundMoveSuppression = null,
        int streamCount = 4,
        long expectedLogicalSize = 0,
        string? progressRelativePath = null)
    {
        // A snapshot supplied by the caller is used as-is; only when it is null is the target
        // resolved from targetPath and the encrypted folder root.
        var targetFull = expectedTarget ?? await ResolveDownloadTargetAsync(
            targetPath, encFolderRoot, cancellationToken);
        // Built before any bytes arrive so EnsureStagingCapacity can check it up front; its
        // StagedPath is replaced with the real staged path only at finalization.
        var finalizationCandidate = new DownloadCandidate(
            id,
            ResolveDownloadPath(downloadsRoot, id, targetPath),
            Array.Empty<string>(),
            downloadsRoot,
            targetPath,
            targetFull,
            expectedContentHash,
            encFolderRoot,
            encFolderId,
            inboundMoveSuppression,
            LogicalContentHash: expectedContentHash,
            LogicalSizeBytes: expectedLogicalSizeBytes,
            WireContentHash: expectedWireContentHash,
            DownloadPayloadRepresentation.AutoDetect,
            WireSizeBytes: expectedWireSizeBytes);

        var sw = Stopwatch.StartNew();
        var downloadUrl = $"{serverUrl}/download/{id}";

        // Only this probe goes through RunWithRetryAsync; the chunk requests below are sent once,
        // and any failure there ends the whole parallel attempt.
        using var response = await RunWithRetryAsync(
            ct =>
            {
                var probeRequest = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                // Range 0-9 is inclusive, so it asks for exactly the ten bytes named by probeBytes
                // below.
                probeRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 9);
                return httpClient.SendAsync(
                    probeRequest,
                    HttpCompletionOption.ResponseHeadersRead,
                    ct);
            },
            retryCount, retryBaseDelay, cancellationToken);

        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            var status = response.StatusCode;
            // Any success status other than 206 means the Range header was ignored, so the body
            // would be the whole payload rather than a ranged slice.
            if (response.IsSuccessStatusCode)
                throw new ParallelDownloadFallbackException("Server returned 200 instead of 206; Range not supported");

            // The error body is read so a 404 can be told apart as a confirmed-missing staged blob
            // rather than a generic HTTP failure.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (status == System.Net.HttpStatusCode.NotFound
                && StagedBlobMissingResponseClassifier.IsMissing(body))
                throw new StagedBlobMissingException(body);
            throw new HttpRequestException($"Download failed: HTTP {(int)status}: {body}", null, status);
        }

        long totalWireSize;
        try
        {
            // Any IOException other than DownloadPoisonException is turned into a fallback; poison
            // exceptions pass through because the filter excludes them.
            totalWireSize = DownloadTransportContract.RequireProbeTotal(
                response.StatusCode,
                response.Content.Headers.ContentRange,
                response.Content.Headers.ContentLength);
        }
        catch (IOException ex) when (ex is not DownloadPoisonException)
        {
            throw new ParallelDownloadFallbackException(
                $"Range probe metadata was unusable: {ex.Message}", ex);
        }

        byte[] probeBody;
        const int probeBytes = 10;
        try
        {
            // For payloads shorter than the probe, only the real length is expected; a 6-byte
            // payload gives probe = 6.
            var probe = (int)Math.Min(probeBytes, totalWireSize);
            probeBody = await DownloadTransportContract
                .ReadResponsePrefixAsync(response.Content, probe, cancellationToken);
            if (probeBody.Length != probe)
            {
                throw new DownloadTransportException(
                    $"Range probe body was truncated: expected={probe} actual={probeBody.Length}.");
            }
        }
        catch (IOException ex) when (ex is not DownloadPoisonException)
        {
            throw new ParallelDownloadFallbackException(
                $"Range probe body was unusable: {ex.Message}", ex);
        }
        // The expected size comes from the logical size, else the wire size, else
        // expectedLogicalSize; the probe prefix is passed along with it.
        var wireLimit = DownloadTransportContract.CalculateWireLimit(
            expectedLogicalSizeBytes ?? expectedWireSizeBytes ?? expectedLogicalSize,
            probeBody);
        // A no-manifest download has no independent expected size, so the
        // probed total becomes the limit; the staging preflight still rejects
        // a total that could not fit.
        if (!expectedLogicalSizeBytes.HasValue && totalWireSize > wireLimit.MaximumWireLength)
            wireLimit = wireLimit with { MaximumWireLength = totalWireSize };
        // Even after the widening above, a total beyond the limit is treated as poison rather than
        // as a fallback.
        if (totalWireSize > wireLimit.MaximumWireLength)
        {
            throw new DownloadPoisonException(
                "wire-size-limit",
                "Parallel download total exceeds its framing-aware wire limit: " +
                $"maximum={wireLimit.MaximumWireLength} actual={totalWireSize}.");
        }
        // Staging space is checked against the limit rather than the probed total, before any part
        // file is written.
        DownloadCandidateFinalizer.EnsureStagingCapacity(
            finalizationCandidate,
            wireLimit.MaximumWireLength,
            wireLimit.IsEncrypted);

        // Each range must hold at least one byte; with 3 bytes and 4 streams, one range would end
        // before it starts.
        if (totalWireSize < streamCount)
            throw new ParallelDownloadFallbackException($"Wire payload ({totalWireSize} bytes) is too small for {streamCount} parallel ranges");

        // Part files go alongside the final download
        var partPaths = new string[streamCount];
        var chunkRanges = new (long start, long end)[streamCount];

        for (var i = 0; i < streamCount; i++)
        {
            // Integer division splits the payload into contiguous ranges that cover bytes 0 to
            // total-1; a total of 10 with 4 streams gives 0-1, 2-4, 5-6 and 7-9.
            var chunkStart = totalWireSize * i / streamCount;
            var chunkEnd = (totalWireSize * (i + 1) / streamCount) - 1;
            chunkRanges[i] = (chunkStart, chunkEnd);
            // Part names depend only on the id and the index, so a later attempt with the same id
            // finds the earlier part files.
            partPaths[i] = Path.Combine(downloadsRoot, $"{id}.pchunk{i}");
        }

        // The probe is bound to the object we are about to trust. A changed or
        // disappeared validator means the old part bytes have no owner.
        var probeTag = DownloadResumeValidator.StrongTagOf(response);
        // A sidecar file records the tag that the existing part bytes were fetched under.
        var chunkIndexPath = Path.Combine(downloadsRoot, $"{id}.pchunk.etag");
        if (!DownloadResumeValidator.ChunkPartsReusable(
                DownloadResumeValidator.Read(downloadsRoot, chunkIndexPath), probeTag))
        {
            // The restart is logged only when part files actually existed and no strong tag was
            // available to match them.
            if (probeTag == null && partPaths.Any(File.Exists))
                Console.WriteLine("[sync][RESUME-RESTART] Parallel chunk files were discarded because the relay (or a hop in front of it) sent no strong ETag.");
            DeleteChunkParts(downloadsRoot, partPaths);
        }
        // If the tag cannot be recorded, the parts are deleted so no part file outlives the record
        // of its object.
        if (!DownloadResumeValidator.Write(downloadsRoot, chunkIndexPath, probeTag))
            DeleteChunkParts(downloadsRoot, partPaths);

        Console.WriteLine($"[sync] Parallel download: {LogValue.Escape(Path.GetFileName(targetPath))} " +
                          $"(logical={expectedLogicalSizeBytes?.ToString() ?? "unknown"} wire={totalWireSize}) " +
                          $"using {streamCount} streams");

        // Bail-on-first-error: once any stream fails — a canceled download, or
        // a confirmed-absent staged item — the remaining streams are canceled
        // instead of completing the whole transfer only to be discarded.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var chunkTasks = new Task[streamCount];
        var chunkErrors = new Exception?[streamCount];
        // Each index carries its own progress, and its Count is used below as the number of bytes
        // already held for that range.
        var chunkProgress = BeginChunkedDownloadProgress(
            progressRelativePath,
            expectedContentHash,
            expectedLogicalSizeBytes ?? expectedLogicalSize,
            totalWireSize,
            out _);

        // Kick off concurrent ranged requests
        for (int i = 0; i < streamCount; i++)
        {
            // The for variable is shared by all iterations, so each task needs its own copy of the
            // index.
            int idx = i; // capture
            chunkTasks[i] = Task.Run(async () =>
            {
                try
                {
                    var successfulWireBytes = DownloadTransportContract.ClaimInterruptedAttemptBytes(
                        DownloadTransportAttemptKind.Range,
                        chunkProgress[idx].Count);
                    IntegrityCheckpointHash checkpoint;
                    try
                    {
                        // Existing part bytes are hashed into a checkpoint when some are held;
                        // otherwise an empty checkpoint is used.
                        checkpoint = DownloadTransportContract.CheckpointByteCount(
                                DownloadTransportAttemptKind.Range,
                                chunkProgress[idx].Count) == 0
                            ? IntegrityCheckpointHash.Empty()
                            : await StreamingPayloadVerifier.CheckpointAsync(
                                partPaths[idx],
                                chunkProgress[idx].Count,
                                cts.Token);
                    }
                    catch (FileNotFoundException)
                    {
                        // The part file is gone, so the range restarts from its first byte with an
                        // empty checkpoint.
                        successfulWireBytes = 0;
                        checkpoint = IntegrityCheckpointHash.Empty();
                        DownloadTransportContract.BeginCheckpointedAttempt(
                            DownloadTransportAttemptKind.Range);
                    }
                    if (successfulWireBytes > 0)
                    {
                        DownloadTransportContract.BeginCheckpointedAttempt(
                            DownloadTransportAttemptKind.Range,
                            successfulWireBytes,
                            checkpoint);
                    }
                    // Resuming skips bytes already held; range 2-4 with 2 bytes on disk requests
                    // 4-4 and expects 1 byte.
                    var rangeStart = chunkRanges[idx].start + successfulWireBytes;
                    var expectedRangeBytes = Math.Max(
                        0,
                        chunkRanges[idx].end - rangeStart + 1);
                    using var rangeRequest = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                    rangeRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(
                        rangeStart, chunkRanges[idx].end);
                    using var resp = await httpClient.SendAsync(
                        rangeRequest,
                        HttpCompletionOption.ResponseHeadersRead,
                        cts.Token);

                    if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                        throw new ParallelDownloadFallbackException($"Chunk {idx}: server returned {resp.StatusCode} instead of 206");
                    try
                    {
                        _ = DownloadTransportContract.AuditContinuationMetadata(
                            resp.StatusCode,
                            resp.Content.Headers.ContentRange,
                            resp.Content.Headers.ContentLength,
                            DownloadTransportAttemptKind.Range,
                            rangeStart,
                            expectedRangeBytes);
                        // The chunk's tag must match the probe's, so bytes from different versions
                        // of the object are never stitched together.
                        DownloadTransportContract.AuditStrongValidator(
                            probeTag,
                            DownloadResumeValidator.StrongTagOf(resp),
                            cts.Token.IsCancellationRequested);
                    }
                    catch (IOException ex) when (ex is not DownloadPoisonException)
                    {
                        throw new ParallelDownloadFallbackException(
                            $"Chunk {idx} continuation metadata was unusable: {ex.Message}",
                            ex);
                    }

                    using var body = await resp.Content.ReadAsStreamAsync(cts.Token);
                    using var partFile = RootedInboundMutation.OpenPartialFile(
                        downloadsRoot,
                        Path.GetRelativePath(downloadsRoot, partPaths[idx]));
                    // Writing starts at the current end, so new bytes append to any bytes already
                    // held for this range.
                    partFile.Position = partFile.Length;
                    await body.CopyToAsync(partFile, cts.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // This cancellation came from the linked source after another range failed, so
                    // it is recorded without canceling again. When the outer token is canceled,
                    // the filter is false and the general catch records the error instead.
                    chunkErrors[idx] = new OperationCanceledException(
                        $"Chunk {idx} canceled because another range completed unsuccessfully.");
                }
                catch (Exception ex)
                {
                    // The first real failure cancels the sibling ranges; tasks that have not
                    // started yet end as canceled without running their body.
                    chunkErrors[idx] = ex;
                    await cts.CancelAsync();
                }
            }, cts.Token);
        }

        try
        {
            // The chunk bodies catch their own exceptions, so outcomes are read from chunkErrors;
            // a WhenAll cancellation caused only by the linked source is ignored.
            await Task.WhenAll(chunkTasks);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }

        // The reported error is the first by range index, not the first in time.
        var firstChunkError = chunkErrors.FirstOrDefault(e => e is not null);
        if (firstChunkError is not null)
        {
            // After any chunk failure, all parts and the tag record are removed, so the next
            // attempt starts with no part files.
            DeleteChunkParts(downloadsRoot, partPaths);
            DownloadResumeValidator.Delete(downloadsRoot, chunkIndexPath);
            // Missing-blob and poison errors keep their type; any other chunk error is wrapped as
            // a fallback.
            if (firstChunkError is StagedBlobMissingException) throw firstChunkError;
            if (firstChunkError is DownloadPoisonException) throw firstChunkError;
            throw new ParallelDownloadFallbackException($"Chunk download failed: {firstChunkError.Message}", firstChunkError);
        }
        // Handles an outer cancellation that arrived after every range finished without recording
        // an error.
        cancellationToken.ThrowIfCancellationRequested();

        var stagedPath = ResolveDownloadPath(downloadsRoot, id, targetPath);
        long wireBytesCommitted;
        var resultRelativePath = Path.GetRelativePath(downloadsRoot, stagedPath);

        // Concatenate all chunks into a single result file
        await using (var resultFile = RootedInboundMutation.OpenPartialFile(
                   downloadsRoot,
                   resultRelativePath))
        {
            // The result is rebuilt from scratch, so leftover bytes from an earlier attempt at
            // this path are discarded.
            resultFile.SetLength(0);
            resultFile.Position = 0;

            for (int i = 0; i < streamCount; i++)
            {
                var ccPartRelativePath = Path.GetRelativePath(downloadsRoot, partPaths[i]);
                await using var ccPartFile = RootedInboundMutation.OpenStagedFile(
                    downloadsRoot,
                    ccPartRelativePath);
                // Parts are copied in index order, which matches the order of their ranges in the
                // payload.
                await ccPartFile.CopyToAsync(resultFile, cancellationToken);
            }

            await resultFile.FlushAsync(cancellationToken);
            wireBytesCommitted = resultFile.Length;
        }

        // The parts are removed once copied, before the length check below, so a length mismatch
        // leaves no parts to resume from.
        DeleteChunkParts(downloadsRoot, partPaths);
        DownloadResumeValidator.Delete(downloadsRoot, chunkIndexPath);

        // The concatenated length must equal the probed total before the staged file is handed on.
        DownloadTransportContract.RequireWireLength(
            id, totalWireSize, wireBytesCommitted);

        // The candidate built at the start is finalized with the real staged path swapped in.
        await DownloadCandidateFinalizer.FinalizeAsync(
            finalizationCandidate with { StagedPath = stagedPath },
            cancellationToken);

        ReportUploadProgress(progressRelativePath, expectedContentHash);
        sw.Stop();

        // The elapsed time is floored at 0.001 s to avoid dividing by zero; for example, 50 MiB in
        // 2 s reports 25.0 MB/s.
        var downloadMbps = (totalWireSize / (1024.0 * 1024.0)) / Math.Max(sw.Elapsed.TotalSeconds, 0.001);
        Console.WriteLine($"[sync] Downloaded {LogValue.Escape(Path.GetFileName(targetPath))} " +
                          $"in {sw.Elapsed.TotalSeconds:F1}s ({downloadMbps:F1} MB/s) via {streamCount} parallel streams");
    }
}
