/*
 * Downloads one byte range of a remote object into a part file that can be resumed, and reports
 * download acknowledgements back to the server. AppendDownloadedChunkAsync keeps whatever prefix
 * the part file already holds and requests only the missing range, with retries. It checks the
 * response headers, copies a bounded body and then verifies the final length.
 * GetDeterministicPartPath gives a path that stays the same across restarts, which is what lets a
 * later cycle resume. The exception classifiers decide whether a failure is retried, deferred to a
 * later cycle, treated as a locked file or treated as a full disk, while ack delivery posts outbox
 * records in batches and retires the ones the server reports as terminal.
 */
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Sync;

partial class Program
{
    // Reads exactly the remaining chunk from the response body, appends it to the part file, and verifies the length.
    internal static async Task AppendDownloadedChunkAsync(
        HttpClient httpClient,
        string downloadUrl,
        long rangeStart,
        long rangeEnd,
        long expectedTotalWireSize,
        long maximumTotalWireSize,
        string downloadsRoot,
        string partPath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Action<long>? onBytes = null,
        string? objectTag = null)
    {
        // currentStart is captured by the request lambda below, and every retry attempt reads it
        // again to build its Range header, so it must hold the resume offset before
        // ExecuteWithRetryAsync runs.
        var currentStart = rangeStart;
        // Range bounds are inclusive: rangeStart 0 and rangeEnd 1023 give a chunk of 1024 bytes.
        var expectedChunkSize = rangeEnd - rangeStart + 1;
        FileStream? targetStream = null;
        // Opening and deleting both go through the rooted mutation helpers, which take the path
        // relative to downloadsRoot.
        var partRelativePath = Path.GetRelativePath(downloadsRoot, partPath);
        try
        {
        targetStream = RootedInboundMutation.OpenPartialFile(downloadsRoot, partRelativePath);
        var existingBytes = targetStream.Length;
        if (existingBytes > expectedChunkSize)
        {
            // Partial file is larger than the chunk the server just planned: the
            // file is no longer aligned to this chunk's boundaries. Start over
            // from an empty part file.
            await targetStream.DisposeAsync();
            // Cleared before the delete so that, if the delete or the reopen throws, the finally
            // block has no stream left to dispose.
            targetStream = null;
            RootedInboundMutation.DeleteStagedFile(downloadsRoot, partRelativePath);
            targetStream = RootedInboundMutation.OpenPartialFile(downloadsRoot, partRelativePath);
            existingBytes = 0;
        }

        if (existingBytes > 0)
        {
            // Reports the resumed prefix to the progress callback once, up front, so progress
            // totals count kept bytes as well as newly written ones.
            onBytes?.Invoke(existingBytes);
        }

        // When the part file already holds exactly expectedChunkSize bytes, no request is sent and
        // the method only disposes the stream, for example a 1024-byte chunk with 1024 bytes on
        // disk.
        if (existingBytes < expectedChunkSize)
        {
            // The request resumes right after the kept prefix: rangeStart 4096 with 1000 bytes on
            // disk asks for 5096 through rangeEnd.
            currentStart = rangeStart + existingBytes;

            using var response = await ExecuteWithRetryAsync(
                ct =>
                {
                    // A fresh HttpRequestMessage is built for each attempt, because HttpClient
                    // refuses to send the same request message twice.
                    var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(currentStart, rangeEnd);
                    DownloadResumeValidator.ApplyChunk(request, objectTag);
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed to disk instead of being buffered in memory.
                    return httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                },
                retryCount,
                retryBaseDelay,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                // Only a 404 whose body the classifier recognises as a missing staged blob becomes
                // StagedBlobMissingException. Every other failure status becomes an
                // HttpRequestException that carries the status code.
                if (response.StatusCode == HttpStatusCode.NotFound &&
                    StagedBlobMissingResponseClassifier.IsMissing(error))
                {
                    throw new StagedBlobMissingException(error);
                }
                throw new HttpRequestException($"Chunk download failed: HTTP {(int)response.StatusCode}: {error}", null, response.StatusCode);
            }

            // Status, Content-Range and Content-Length are checked against the requested range and
            // the size limits before any byte is written, so a mismatched response never touches
            // the part file.
            DownloadTransportContract.ValidateChunkResponse(
                response.StatusCode,
                response.Content.Headers.ContentRange,
                response.Content.Headers.ContentLength,
                currentStart,
                rangeEnd,
                expectedTotalWireSize,
                maximumTotalWireSize);

            // A fresh download truncates and writes from offset 0, while a resumed one positions
            // the stream directly after the kept prefix.
            var appendMode = existingBytes > 0;
            if (!appendMode)
            {
                targetStream.SetLength(0);
            }

            targetStream.Position = appendMode ? existingBytes : 0;
            // Exactly the missing bytes are copied, and this count is passed as both bounds of the
            // copy: 1024 expected with 1000 on disk leaves 24.
            var remainingBytes = expectedChunkSize - existingBytes;
            // With a callback, every write also reports its byte count through
            // ProgressWriteStream; without one, bytes go straight to the file.
            var output = onBytes is null ? (Stream)targetStream : new ProgressWriteStream(targetStream, onBytes);
            await DownloadTransportContract.CopyBoundedResponseBodyAsync(
                partPath,
                response.Content,
                output,
                remainingBytes,
                remainingBytes,
                cancellationToken);
            // Flushed before Length is read, so buffered writes count toward the size check.
            await targetStream.FlushAsync(cancellationToken);
            var finalLength = targetStream.Length;
            // The prefix plus the copied bytes must equal the chunk size. Otherwise an IOException
            // is thrown, and the part file keeps whatever was written.
            if (finalLength != expectedChunkSize)
            {
                throw new IOException($"Chunk size mismatch: expected={expectedChunkSize} actual={finalLength}");
            }
        }
        }
        finally
        {
            if (targetStream is not null)
            {
                // Disposing here releases the part file handle on success, on HTTP and validation
                // errors, and on cancellation alike.
                await targetStream.DisposeAsync();
            }
        }
    }

    // Deletes the given part files. Failures are ignored so that a poisoned or
    // abandoned download does not stop the cleanup of the remaining leftovers.
    internal static void DeletePartFiles(
        string downloadsRoot,
        string[] partPaths)
    {
        // Each delete has its own try, so one failing part file does not stop the others from
        // being removed.
        foreach (var partPath in partPaths)
        {
            try
            {
                RootedInboundMutation.DeleteStagedFile(downloadsRoot,
                    Path.GetRelativePath(downloadsRoot, partPath));
            }
            catch
            {
                // Best effort cleanup only.
            }
        }
    }

    // Stable, restart-proof staging path for one download: the id plus the SHA256 of the
    // upper-cased full target path, so a later cycle can resume the same part file.
    internal static string GetDeterministicPartPath(
        string downloadsRoot,
        string id,
        string targetPath)
    {
        // Hashing the upper-cased full path makes relative and absolute forms, and spellings that
        // differ only in case, map to the same part file. The result is id, a dash, 64 hex
        // characters and ".part" under downloadsRoot.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(targetPath).ToUpperInvariant())));
        return Path.Combine(downloadsRoot, id + "-" + hash + ".part");
    }

    // True for download errors worth retrying or polling past. A full volume, a caller
    // cancellation or a permanent fault is not: retrying would just repeat the same failure.
    internal static bool IsTransientDownloadFailure(
        Exception ex,
        CancellationToken callerToken)
    {
        // Checked first: once the caller has cancelled, no exception counts as transient, whatever
        // its type.
        if (callerToken.IsCancellationRequested)
        {
            return false; // Graceful wind-down, not a transient failure.
        }

        // Disk-full faults are rejected before the type checks, because they can arrive as plain
        // IOExceptions or database exceptions.
        if (IsDiskFullDownloadException(ex))
        {
            return false;
        }

        if (ex is DownloadPoisonException or DownloadCapacityException
            or FolderKeyUnavailableForDownloadException
            or ProtectedProfilePayloadException or UnsafeInboundMutationPathException
            or InboundMutationIOException or InboundFileLockedException
            or LocalFileChangedDuringDownloadException
            or InboundMoveSuppressionRegistry.CapacityException)
        {
            return false; // Resuming the recorded state would repeat the same failure.
        }

        // Any exception not matched above is transient only if it is a DownloadTransportException
        // or a stall that TspuTransportBudget recognises; everything else returns false.
        return ex is DownloadTransportException
               || TspuTransportBudget.IsTransportStall(ex, callerToken);
    }

    // Cycle-itemized retry queue: only transport/overload failures are deferred, never
    // cancellation, permanent faults, cascade exhaustion, or disk pressure.
    internal static bool IsTransportRetryDeferral(
        Exception ex,
        CancellationToken callerToken)
    {
        // A transient failure qualifies here. A DownloadTransportException must in addition be a
        // stall by RetryExhaustionNoticeBuilder's test, while a transient non-transport exception
        // qualifies on its own.
        return IsTransientDownloadFailure(ex, callerToken)
            && (ex is not DownloadTransportException || RetryExhaustionNoticeBuilder.IsTransportStall(ex));
    }

    /// <summary>
    /// Gives at least three attempts and always one more than configured: retryCount 1 gives 3, and
    /// retryCount 5 gives 6.
    /// </summary>
    internal static int GetAdaptiveChunkRetryCount(
        int retryCount)
        => Math.Max(3, retryCount + 1);

    /// <summary>
    /// Forwards with no request timeout, so each batch falls back to the 15-second default.
    /// </summary>
    internal static Task<bool> DeliverDownloadAckOutboxAsync(
        HttpClient httpClient,
        string serverUrl,
        LocalStateStore stateStore,
        IReadOnlyList<DownloadAckOutboxRecord> acks,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken)
        => DeliverDownloadAckOutboxAsync(httpClient, serverUrl, stateStore, acks, retryCount, retryBaseDelay, cancellationToken, null);

    internal static async Task<bool> DeliverDownloadAckOutboxAsync(
        HttpClient httpClient,
        string serverUrl,
        LocalStateStore stateStore,
        IReadOnlyList<DownloadAckOutboxRecord> acks,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        TimeSpan? requestTimeout = null)
    {
        // An empty outbox counts as delivered without touching the network.
        if (acks.Count is 0)
        {
            return true;
        }

        // ackOriginUri stays null when serverUrl is not absolute. It is used for the per-origin
        // budget check and for recording stalls.
        Uri? ackOriginUri = Uri.TryCreate(serverUrl, UriKind.Absolute, out var parsedAckOrigin)
            ? parsedAckOrigin : null;
        var tspuAckActive = TspuTransportBudget.IsActive || TspuTransportBudget.IsActiveFor(ackOriginUri);
        // Batch size is 32 while the budget is active and 80 otherwise: 100 acks with no active
        // budget are sent as 80 and then 20.
        var chunkLimit = tspuAckActive ? 32 : 80;
        var effectiveTimeout = requestTimeout ?? TimeSpan.FromSeconds(15);
        // index advances only after a batch's results are recorded. A stall that shrinks the batch
        // size continues the loop without advancing, so the same acks are resent in smaller
        // batches.
        for (var index = 0; index < acks.Count;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var currentChunkCount = Math.Min(chunkLimit, acks.Count - index);
            // The batch records are kept because the result join below matches server items
            // against them.
            var chunk = acks.Skip(index).Take(currentChunkCount).ToList();
            var payload = JsonSerializer.Serialize(new
            {
                items = chunk.Select(ack => new { id = ack.ItemId, version = ack.Version }).ToArray()
            });
            // Connection closing is forced when the budget is active or the batch is small; the
            // flag is passed to ConfigureChunkRequest.
            var forceClose = tspuAckActive || currentChunkCount <= 32;
            // A new deadline is made for every batch, so each batch gets the full timeout. Because
            // it is linked to the caller's token, a caller cancellation also ends the request.
            using var ackDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            ackDeadline.CancelAfter(effectiveTimeout);
            try
            {
                // Batches larger than 32 get at most one retry, which keeps a slow large batch
                // from using up the deadline before it can be split.
                using var response = await ExecuteWithRetryAsync(batchToken =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/ack-batch")
                    {
                        Content = new StringContent(payload, Encoding.UTF8, "application/json")
                    };
                    TspuTransportBudget.ConfigureChunkRequest(request, forceClose);
                    return httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        batchToken);
                },
                currentChunkCount > 32 ? Math.Min(retryCount, 1) : retryCount,
                retryBaseDelay,
                ackDeadline.Token);

                // Remembers the URI the response actually came from, so a later stall is recorded
                // against that origin.
                ackOriginUri = response.RequestMessage?.RequestUri ?? ackOriginUri;
                // A 404 or 409 ends delivery with false, and nothing from this batch or later
                // batches is marked.
                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict)
                {
                    return false;
                }
                // Any other failure status leaves the rest of the outbox for the next cycle but
                // still returns true.
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[sync] Ack batch deferred status={(int)response.StatusCode}; will retry next cycle.");
                    return true;
                }

                DownloadAckBatchResponse? result;
                try
                {
                    await using var ackStream = await response.Content.ReadAsStreamAsync(ackDeadline.Token);
                    result = await JsonSerializer.DeserializeAsync<DownloadAckBatchResponse>(
                        ackStream,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                        ackDeadline.Token);
                }
                catch (JsonException)
                {
                    // A body that cannot be parsed marks nothing and returns true, so this batch
                    // stays queued for the next cycle.
                    return true;
                }

                // Join durable rows by value, not by result-array position, so a server
                // reordering or duplicating results can never retire an unrelated local ack.
                var terminal = (result?.Items ?? new List<DownloadAckBatchResult>())
                    .Where(item => string.Equals(item.Status, "acked", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.Status, "already_acked", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.Status, "not_found", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.Status, "expired", StringComparison.OrdinalIgnoreCase))
                    .Join(chunk, item => item.Id, ack => ack.ItemId, (_, ack) => ack)
                    .ToList();
                // Acks the server answered with any other status, or left out of its answer, stay
                // in the outbox. The batch still counts as done for advancing index.
                stateStore.MarkDownloadAckTerminalBatch(terminal);
                index += currentChunkCount;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested
                && (ackDeadline.IsCancellationRequested || TspuTransportBudget.IsTransportStall(ex, cancellationToken, overallRequestTimedOut: true)))
            {
                // Reached only when the caller has not cancelled and either the per-batch deadline
                // fired or the failure is a stall; a caller cancellation propagates instead. The
                // stall is recorded for the origin, which later budget checks consult.
                TspuTransportBudget.RecordStreamStall(ackOriginUri);
                // A large batch gets one retry in reduced mode, at the same index with batches of
                // 32. A stall at 32 or fewer, or in reduced mode, defers everything left to the
                // next cycle.
                if (!tspuAckActive && currentChunkCount > 32)
                {
                    tspuAckActive = true;
                    chunkLimit = 32;
                    continue;
                }
                Console.WriteLine("[sync] Ack batch deferred after transport timeout; remaining acks will retry next cycle.");
                return true;
            }
        }

        return true;
    }

    internal static async Task<bool> AcknowledgeDownloadAsync(
        HttpClient httpClient,
        string serverUrl,
        string id,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken)
    {
        // The 15-second deadline covers all retry attempts together, because it is the token
        // passed to ExecuteWithRetryAsync.
        using var ackDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        ackDeadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await ExecuteWithRetryAsync(ct => httpClient.PostAsync(serverUrl + "/ack/" + id, null, ct),
            retryCount,
            retryBaseDelay,
            ackDeadline.Token);

        // 404 means the blob is already gone and 409 means it has not uploaded yet.
        // Neither is a failure of the downloaded file itself, so both count as acknowledged.
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Conflict)
        {
            return true;
        }

        // The error body is read under the same deadline, so a slow error response cannot outlive
        // the call.
        var error = await response.Content.ReadAsStringAsync(ackDeadline.Token);
        Console.WriteLine($"[sync] Ack failed id={id} status={(int)response.StatusCode} body={error}");
        return false;
    }

    // The change cursor is a pure optimization: if this fails, the next poll just replays the same events.
    // Bounded and retried so that a failure here only costs a cursor checkpoint.
    internal static async Task<bool> AcknowledgeChangeCursorAsync(
        string serverUrl,
        HttpClient httpClient,
        string deviceId,
        long cursor,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken)
    {
        // TryAcknowledgeAsync gets a factory that wraps each send in ExecuteWithRetryAsync, and it
        // reports through Console.WriteLine.
        return await ChangeCursorAcknowledger.TryAcknowledgeAsync(
            ct => ExecuteWithRetryAsync(
                attemptToken => ChangeCursorAcknowledger.SendAsync(
                    httpClient,
                    serverUrl,
                    deviceId,
                    cursor,
                    attemptToken),
                retryCount,
                retryBaseDelay,
                ct),
            Console.WriteLine,
            cancellationToken);
    }

    // Access denials, locked inbound files and sharing or lock violations
    // (Win32 codes 32 and 33) mean another process holds the file.
    internal static bool IsFileLockedException(
        Exception ex)
    {
        // Access denials are treated the same as a held file.
        if (ex is UnauthorizedAccessException or InboundFileLockedException)
        {
            return true;
        }

        if (ex is Win32Exception win32Exception)
        {
            return win32Exception.NativeErrorCode is 32 or 33;
        }

        if (ex is IOException ioException)
        {
            // The low 16 bits of an IOException's HResult carry the Win32 error code, so masking
            // recovers codes 32 and 33 from a full HRESULT.
            var win32Code = ioException.HResult & 0xFFFF;
            if (win32Code is 32 or 33)
            {
                return true;
            }

            // For exceptions whose HResult does not carry those codes, the method falls back to
            // message text, including the POSIX-style wordings listed.
            return ioException.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase)
                || ioException.Message.Contains("because it is being used", StringComparison.OrdinalIgnoreCase)
                || ioException.Message.Contains("Sharing violation", StringComparison.OrdinalIgnoreCase)
                || ioException.Message.Contains("Resource temporarily unavailable", StringComparison.OrdinalIgnoreCase)
                || ioException.Message.Contains("Text file busy", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    // A download that failed because the target or source volume is full must not cause mass poison or tear the
    // service down as unhealthy. Checked by typed fault classification rather than a
    // disk-usage pre-reserve guess, since this agent has no quota accounting.
    internal static bool IsDiskFullDownloadException(
        Exception ex)
    {
        if (ex is IOException diskIOException)
        {
            // The same low-16-bit masking as IsFileLockedException, here matched against the
            // disk-full codes.
            var win32Code = diskIOException.HResult & 0xFFFF;
            if (win32Code is 112 or 39)
            {
                return true; // ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL.
            }
            // For exceptions without those codes, the method falls back to the wording used for a
            // full disk on other platforms.
            if (diskIOException.Message.Contains("No space left on device", StringComparison.OrdinalIgnoreCase)
                || diskIOException.Message.Contains("not enough space", StringComparison.OrdinalIgnoreCase)
                || diskIOException.Message.Contains("disk is full", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // A non-IO exception counts only when its type name contains "Sqlite" and its message says
        // the disk is full, which catches a local database failing to write without referencing
        // its exception type.
        return ex.GetType().Name.Contains("Sqlite", StringComparison.OrdinalIgnoreCase)
               && ex.Message.Contains("disk is full", StringComparison.OrdinalIgnoreCase);
    }
}
