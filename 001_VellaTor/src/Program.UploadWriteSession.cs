/*
 * Finishes a relay upload session for one durable queue entry by POSTing to the session-complete
 * path, then turns the reply into a server file record, a null meaning nothing completed this
 * pass, or an exception. A failed reply is read once as text and tested in a fixed order:
 * restageable session conflict, restageable base conflict, permanent rejection, throttling, stale
 * delta base, session not open, integrity conflict, then a generic deferral. The authorization
 * observed at the start is re-validated after the request, the body read, the head lookup and the
 * deserialization.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Sentry;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;


// Local folder sync + optional relay integration.
partial class Program
{
    /// <summary>
    /// Returns the relay record for the upload, or null when the entry was restaged, retired,
    /// recovered or deferred; session and delta problems leave as exceptions.
    /// </summary>
    static async Task<ServerFileRecord?> UploadFileWriteSessionAsync(
        string serverUrl,
        string sessionId,
        DurableUploadQueueEntry entry,
        DurableUploadQueueStore uploadQueue,
        UploadConflictRecoveryScope sessionScope,
        HttpClient httpClient,
        CancellationToken cancellationToken,
        LocalMutationAuthorizationObservation? expectedAuthorization = null,
        LocalStateStore? stateStore = null,
        int retryCount = SyncRetryPolicy.AuthorityRequestAttempts,
        TimeSpan retryBaseDelay = default,
        string? logicalContentHashHeader = null,
        string? sourcePath = null,
        string? rootFolder = null)
    {
        string url = $"{serverUrl}{RelayCatalogOperationsClient.UploadSessionCompletePath(sessionId)}";
        // One observation is taken here and reused for every later validation, so all checks
        // compare against the same snapshot.
        LocalMutationAuthorizationObservation authorization =
            expectedAuthorization
            ?? AgentReaderMode.ObserveMutationAuthorization();
        ValidateMutationAuthorization(authorization, sessionScope, cancellationToken);
        string declaredBaseVersion = UploadOperationConflictRecovery.ResolveRestageBaseVersion(
            httpClient,
            serverUrl,
            uploadQueue,
            entry,
            ResolveConflictRecoveryRelativePath(stateStore, entry.RelativePath));

        // The lambda builds a fresh POST for each attempt, each with the token that attempt
        // receives.
        try
        {
            using HttpResponseMessage response = await ExecuteIdempotentUploadWriteAsync(
                requestToken => SendRequestAsync(HttpMethod.Post, url, httpClient, requestToken),
                retryCount,
                retryBaseDelay,
                cancellationToken,
                true,
                false);
        ValidateMutationAuthorization(authorization, sessionScope, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read once and shared by every classifier below.
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            ValidateMutationAuthorization(authorization, sessionScope, cancellationToken);
            if (IsRestageableSessionConflict(response.StatusCode, body))
            {
                // Only when the conflict body shows the head already holds this content hash, or
                // the queue reports the entry's identity evidence as current, is the head looked
                // up; otherwise the entry goes straight to restaging.
                if (UploadOperationConflictRecovery.VersionConflictHeadHolds(body, entry.ContentHash)
                    || uploadQueue.ReadIdentityEvidence(entry, sessionScope)
                        == UploadIdentityEvidenceOutcome.Current)
                {
                    // The cached head may only be used when a state store exists and reports that
                    // its record matches this entry's path and both hashes; a null store makes the
                    // lambda yield null, which compares unequal to true.
                    RelayHeadLookupResult lookup = await ReadAnchoredHeadAsync(
                        uploadQueue,
                        serverUrl,
                        httpClient,
                        entry,
                        sessionScope,
                        cancellationToken,
                        mustBeAuthoritative: true,
                        canUseCachedHead: () => stateStore?.DeclaredDurableUploadMatchesRecord(
                            entry.RelativePath,
                            entry.ContentHash,
                            entry.LocalXxHash) == true);
                    ValidateMutationAuthorization(authorization, sessionScope, cancellationToken);
                    // A holding head means the relay already has this content, so progress
                    // tracking is dropped and that head is returned instead of restaging.
                    if (lookup.HoldingHead != null)
                    {
                        UploadProgressReporter.Forget(
                            UploadProgressReporter.KeyFor(
                                entry.RelativePath,
                                entry.ContentHash));
                        Console.WriteLine(
                            "[sync] Upload already satisfied at relay head (" +
                            "version_conflict" +
                            $") operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} version={lookup.HoldingHead.Version}");
                        return lookup.HoldingHead with
                        {
                            LocalUploadOperationId = entry.OperationId,
                        };
                    }

                    // When the head cannot be settled, the operation is reminted only if a restage
                    // base version exists, then the source is retired and the throw ends this
                    // attempt.
                    if (lookup.MustDefer)
                    {
                        if (UploadOperationConflictRecovery.HasRestageBaseVersion(
                            httpClient,
                            serverUrl,
                            uploadQueue,
                            entry))
                        {
                            UploadOperationConflictRecovery.TryRemint(
                                uploadQueue,
                                entry,
                                httpClient,
                                serverUrl);
                        }

                        RetireDelayedUploadSource(entry, false);
                        throw UploadOperationConflictRecovery.HeadUnreadable("session", sessionScope);
                    }
                }

                // Reached when the evidence did not hold or the lookup found neither a holding
                // head nor a need to defer.
                RestageDeclaredUploadBase(uploadQueue, entry, sourcePath);
                RetireDelayedUploadSource(entry, false);
                return null;
            }

            if (TryRecoverRestageableBaseConflict(
                response.StatusCode,
                body,
                uploadQueue,
                entry,
                rootFolder,
                serverUrl,
                entry.SizeBytes,
                "upload-session-complete"))
            {
                return null;
            }

            // Permanent rejections retire the source with true, unlike the false passed on the
            // conflict paths, and return without throwing.
            if (IsPermanentUploadRejection(
                response.StatusCode,
                body,
                entry.RelativePath,
                entry.SizeBytes))
            {
                RetireDelayedUploadSource(entry, true);
                return null;
            }

            // After waiting, control falls through to the later checks; if none match, the generic
            // deferral adds 15 more seconds, so a retry-after of 30 ends in about 45 seconds
            // before null is returned.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                int retryAfter = GetRetryAfterSeconds(body, 30);
                Console.WriteLine(
                    $"[sync][BACKPRESSURE] Upload session complete retry delayed for {retryAfter}s path={LogValue.Escape(entry.RelativePath)}");
                await Task.Delay(TimeSpan.FromSeconds(retryAfter), cancellationToken);
            }

            LogUploadBypass(response.StatusCode, body, entry.RelativePath);

            // Both kinds mean the relay could not use the delta base, so the exception tells the
            // caller to send the whole file instead.
            string? uploadRelayKind = TryGetRelayErrorKind(body);
            if (uploadRelayKind != null
                && (uploadRelayKind == "delta_base_not_found"
                    || uploadRelayKind == "delta_reconstruction_failed"))
            {
                Console.WriteLine(
                    "[sync][DELTA][RECOVER] Stale delta base for upload operation=" +
                    $"{entry.OperationId} path={LogValue.Escape(entry.RelativePath)} session={sessionId} relay={LogValue.Escape(body.Length > 300 ? body[..300] : body)}; re-sending the full file.");
                throw new DeltaBaseUnavailableException(entry.RelativePath, (int)response.StatusCode, uploadRelayKind);
            }

            // A session that is no longer open is reported with the relay's "state" value, or
            // "not_open" when the body has none.
            if (UploadSessionGuard.IsSessionNotOpenRejection(
                response.StatusCode,
                TryGetRelayErrorKind(body)))
            {
                throw new UploadSessionUnusableException(
                    entry.RelativePath,
                    sessionId,
                    TryGetRelayString(body, "state") ?? "not_open");
            }

            // Only these three 409 kinds discard the session; any other 409 falls through to the
            // generic deferral.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                string? kind = TryGetRelayErrorKind(body);
                if (kind == "upload_chunk_integrity"
                    || kind == "size_mismatch"
                    || kind == "content_hash_mismatch")
                {
                    Telemetry.CaptureNotice(
                        "Upload session integrity was rejected; retrying the preserved entry with a fresh session.",
                        "sync-upload",
                        ["upload-session-integrity-recovery"]);
                    throw new UploadSessionUnusableException(
                        entry.RelativePath,
                        sessionId,
                        "integrity_rejected");
                }
            }

            int statusCode = (int)response.StatusCode;
            // Server errors add a telemetry notice tagged with the code, such as
            // sync-upload-complete-503, but still take the same 15-second deferral as every other
            // unmatched status.
            if (statusCode >= 500)
            {
                Telemetry.CaptureNotice(
                    $"[sync] Upload session complete returned server status {statusCode}; will retry. body={body}",
                    "sync-upload-complete-server-error",
                    [$"sync-upload-complete-{statusCode}"]);
            }
            Console.WriteLine(
                $"[sync][BACKPRESSURE] Upload session complete deferred operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} session={sessionId} (server status {statusCode}); retrying next cycle.");
            await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);
            return null;
        }

        // On success the record is deserialized straight from the stream, with property names
        // matched case-insensitively.
        await using Stream responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        ServerFileRecord? completed = await System.Text.Json.JsonSerializer.DeserializeAsync<ServerFileRecord>(responseStream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }, cancellationToken);
        ValidateMutationAuthorization(authorization, sessionScope, cancellationToken);
        // A JSON null body yields no record, so the progress entry is kept and null is returned.
        if (completed != null)
        {
            UploadProgressReporter.Forget(
                UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash));
        }

        // The record from KeyedContentIdentity.FromRelay is copied with this entry's operation id,
        // matching the shape returned on the holding-head path.
        return completed == null
            ? null
            : KeyedContentIdentity.FromRelay(completed) with
            {
                LocalUploadOperationId = entry.OperationId,
            };
        }
        catch (RenamePublicationDeferredException)
        {
            throw;
        }
    }
}
