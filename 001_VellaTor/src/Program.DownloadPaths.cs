/*
 * Downloads one relay object into a staged part file, trying in turn a delta against a local base,
 * a parallel ranged fetch, and a single resumable stream. The single stream keeps a validator file
 * beside the deterministic part path. Staged bytes count as a resume offset only while that file
 * exists, and it is removed on success, on a refused resume and on a poison failure. Progress
 * lines are keyed by relative path and content hash: BeginChunkedDownloadProgress opens one, and
 * the finish paths complete or release it.
 */
using System.Net;
using System.Net.Http.Headers;
using VellaTor.Agent;
using VellaTor.Core.Sync;

/// <summary>
/// Download staging paths, the chunked progress line, and the relay download itself: a delta
/// when the relay can diff against the local base, parallel ranges for a large object, else one
/// resumable stream into a deterministic part file bound to the object's strong validator.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// The path is fixed for a given id and target, so a later attempt reopens the same part file
    /// and can resume it.
    /// </summary>
    internal static string ResolveDownloadPath(string downloadsRoot, string id, string targetPath)
        => GetDeterministicPartPath(downloadsRoot, id, targetPath);

    internal static string? ResolveCachedObjectPath(string objectsRoot, string? contentHash, string originalPath)
        => string.IsNullOrWhiteSpace(contentHash) ? null : ResolveObjectPathByHash(objectsRoot, contentHash, originalPath);

    internal static long? TryGetObjectSize(string objectsRoot, string? contentHash, string originalPath)
        => ResolveExistingObjectSizeByHash(objectsRoot, contentHash, originalPath);

    internal static void DeleteChunkParts(string downloadsRoot, string[] partPaths) => DeletePartFiles(downloadsRoot, partPaths);

    internal static Task<DownloadTargetSnapshot> ResolveDownloadTargetAsync(string targetPath, string? folderRoot, CancellationToken cancellationToken)
        => CaptureDownloadTargetAsync(targetPath, folderRoot, cancellationToken);

    /// <summary>
    /// The reporter is created first because it also produces the key; chunked progress then starts
    /// under that key with the wire size, not the logical size, as its total.
    /// </summary>
    internal static ChunkedDownloadProgress BeginChunkedDownloadProgress(
        string? progressRelativePath,
        string? expectedContentHash,
        long logicalSize,
        long wireSize,
        out string? key)
    {
        var reporter = CreateDownloadProgressReporter(progressRelativePath, expectedContentHash, logicalSize, wireSize, out key);
        return ChunkedDownloadProgress.Begin(key, reporter, wireSize);
    }

    /// <summary>Shows a finished download's progress line as complete and releases its key.</summary>
    internal static void ReportUploadProgress(string? progressRelativePath, string? expectedContentHash)
    {
        if (string.IsNullOrEmpty(progressRelativePath))
        {
            return;
        }

        // Completion uses the download form of the key, the literal download and a newline before
        // the shared upload key, and then the per-path release runs.
        ChunkedDownloadProgress.Complete("download\n" + UploadProgressReporter.KeyFor(progressRelativePath, expectedContentHash));
        ReleaseDownloadProgress(progressRelativePath, expectedContentHash);
    }

    internal static async Task DownloadViaRelayCoreAwaited(
        HttpClient httpClient,
        string serverUrl,
        string id,
        string targetPath,
        string downloadsRoot,
        string expectedContentHash,
        long expectedSizeBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        int parallelStreams,
        long parallelMinSizeBytes,
        string? deltaBaseHash,
        string? localBasePath,
        string? encFolderRoot,
        string? encFolderId,
        DownloadTargetSnapshot? expectedTarget,
        InboundMoveSuppressionRegistry? inboundMoveSuppression,
        long? expectedLogicalSizeBytes,
        long? expectedWireSizeBytes,
        string? expectedWireContentHash,
        string? progressRelativePath,
        Func<string?>? materializeLocalBase)
    {
        // A target snapshot from the caller is used as it is. Only without one is the target
        // captured here, rooted at the encrypted folder root or else at the sync root derived from
        // the downloads directory.
        var target = expectedTarget ?? await ResolveDownloadTargetAsync(targetPath, encFolderRoot ?? ResolveSyncRoot(downloadsRoot), cancellationToken);
        // The delta is tried only when a base hash and some way to get the base both exist, and
        // without an explicit base path the target itself serves as the base. A false result falls
        // through to the full download.
        if (!string.IsNullOrWhiteSpace(deltaBaseHash)
            && (localBasePath is not null || materializeLocalBase is not null)
            && await TryDownloadDeltaAsync(
                httpClient, serverUrl, id, targetPath, downloadsRoot, expectedContentHash, expectedSizeBytes, deltaBaseHash,
                localBasePath ?? targetPath, retryCount, retryBaseDelay, cancellationToken, encFolderRoot, encFolderId, target,
                inboundMoveSuppression, expectedLogicalSizeBytes, expectedWireSizeBytes, expectedWireContentHash,
                progressRelativePath, materializeLocalBase))
        {
            return;
        }

        // The wire size, when known, is compared with the threshold. Example: 4 streams, 200 MB on
        // the wire and a 64 MB minimum give a parallel fetch, while 1 stream or a 10 MB object
        // skips it. Only the fallback exception drops to the single stream; any other failure
        // propagates.
        if (parallelStreams > 1 && (expectedWireSizeBytes ?? expectedSizeBytes) >= parallelMinSizeBytes)
        {
            try
            {
                await DownloadFileParallelAsync(
                    serverUrl, id, httpClient, downloadsRoot, targetPath, encFolderRoot ?? target.FolderRoot, retryCount, retryBaseDelay,
                    cancellationToken, target, expectedContentHash, expectedWireContentHash, expectedLogicalSizeBytes, expectedWireSizeBytes,
                    encFolderId, inboundMoveSuppression, parallelStreams, expectedSizeBytes, progressRelativePath);
                return;
            }
            catch (ParallelDownloadFallbackException ex)
            {
                Console.WriteLine($"[sync] Parallel download falls back to one stream id={id}: {LogValue.Escape(ex.Message)}");
            }
        }

        var stagedPath = ResolveDownloadPath(downloadsRoot, id, targetPath);
        // The validator file sits beside the part file and holds the strong tag the staged bytes
        // were fetched under.
        var validatorPath = stagedPath + ".etag";
        var candidate = new DownloadCandidate(
            id, stagedPath, Array.Empty<string>(), downloadsRoot, targetPath, target, expectedContentHash, encFolderRoot, encFolderId,
            inboundMoveSuppression, expectedContentHash, expectedLogicalSizeBytes, expectedWireContentHash,
            DownloadPayloadRepresentation.AutoDetect, expectedWireSizeBytes);
        // Staged bytes are resumed only under the strong validator they were fetched with.
        var recordedTag = DownloadResumeValidator.Read(downloadsRoot, validatorPath);
        try
        {
            await using (var staging = RootedInboundMutation.OpenPartialFile(downloadsRoot, Path.GetRelativePath(downloadsRoot, stagedPath)))
            {
                // Without a recorded tag the staged bytes are not treated as a prefix, so the
                // offset is 0 and the part file is truncated even if it holds data.
                var existing = recordedTag is null ? 0 : staging.Length;
                if (existing == 0)
                {
                    staging.SetLength(0);
                }

                // The request is built inside the delegate, so every retry carries the Range and
                // validator for the same offset. Conflict and not-found answers are not retried.
                using var response = await ValidateAndSendDownloadRequestAsync(
                    ct =>
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/download/{id}");
                        if (existing > 0)
                        {
                            request.Headers.Range = new RangeHeaderValue(existing, null);
                            DownloadResumeValidator.ApplyChunk(request, recordedTag);
                        }
                        return httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                    },
                    retryCount, retryBaseDelay, cancellationToken, false, false);

                // A 416 whose content range is judged complete for the staged length means nothing
                // is left to fetch. The copy is skipped, but the length check below still applies.
                var alreadyComplete = response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
                    && DownloadTransportContract.IsCompleteUnsatisfiedRange(response.Content.Headers.ContentRange, existing);
                if (!alreadyComplete)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var body = await response.Content.ReadAsStringAsync(cancellationToken);
                        if (response.StatusCode is HttpStatusCode.PreconditionFailed or HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            // The object changed under the staged bytes; they have no owner any more.
                            staging.SetLength(0);
                            DownloadResumeValidator.Delete(downloadsRoot, validatorPath);
                            throw new DownloadTransportException($"Download resume refused (HTTP {(int)response.StatusCode}); restarting id={id}.");
                        }
                        // A 404 whose body the classifier recognizes as a missing staged blob gets
                        // its own exception. Every other failure surfaces as an
                        // HttpRequestException carrying the status.
                        if (response.StatusCode == HttpStatusCode.NotFound && StagedBlobMissingResponseClassifier.IsMissing(body))
                        {
                            throw new StagedBlobMissingException(body);
                        }
                        throw new HttpRequestException($"Download failed: HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
                    }

                    var plan = DownloadTransportContract.PlanSuccessfulResponse(
                        response.StatusCode, response.Content.Headers.ContentRange, response.Content.Headers.ContentLength, existing);
                    // The new tag is written before the body is copied, so an interrupted copy
                    // leaves staged bytes that a later attempt can resume under the tag they came
                    // with.
                    DownloadResumeValidator.Write(downloadsRoot, validatorPath, DownloadResumeValidator.StrongTagOf(response));
                    staging.Position = plan.StagedOffset;
                    // When the plan does not resume, the destination is reset after the capacity
                    // check. The logical size is enforced only when the caller supplied it.
                    await DownloadTransportContract.CopyResponseBodyAsync(
                        id,
                        response.Content,
                        staging,
                        expectedLogicalSizeBytes ?? expectedSizeBytes,
                        plan.StagedOffset,
                        plan.ResponseWireLength,
                        plan.TotalWireLength ?? expectedWireSizeBytes,
                        (maximum, encrypted) => DownloadCandidateFinalizer.EnsureStagingCapacity(candidate, maximum, encrypted),
                        cancellationToken,
                        resetDestinationAfterCapacityCheck: !plan.Resumes,
                        logicalBytesForFraming: expectedLogicalSizeBytes,
                        enforceLogicalSize: expectedLogicalSizeBytes.HasValue);
                    await staging.FlushAsync(cancellationToken);
                }

                // The wire length is checked against the staged file's final length on both paths,
                // the fresh copy and the already-complete 416.
                DownloadTransportContract.RequireWireLength(id, expectedWireSizeBytes, staging.Length);
            }
        }
        catch (DownloadPoisonException)
        {
            DownloadResumeValidator.Delete(downloadsRoot, validatorPath);
            throw;
        }

        // Only a completed transfer gets here: the validator is removed before finalizing, and the
        // progress key is released last.
        DownloadResumeValidator.Delete(downloadsRoot, validatorPath);
        await DownloadCandidateFinalizer.FinalizeAsync(candidate, cancellationToken);
        ReleaseDownloadProgress(progressRelativePath, expectedContentHash);
    }
}
