/*
 * Moves a queued upload from admission to dispatch and handles what happens when the relay refuses
 * it. Before a request goes out, the principal scope and the mutation-authorization epoch are
 * checked more than once. A dispatch intent is persisted before the request and settled
 * afterwards, so a send that cannot be ruled out is never recorded as not sent. Conflict recovery
 * reads that persisted evidence to decide whether to look up and confirm the relay head. A
 * version-conflict refusal retires the pending entry, writing a conflict copy of the losing edit
 * when there is a target path.
 */
using System.Net;
using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    internal static bool TryAuthorizeUploadAdmission(
        DurableUploadQueueStore? uploadQueue,
        DurableUploadQueueEntry entry,
        string? sourcePath,
        bool validatedCachedRestage = false
    )
    {
        // Returns true only when it has removed the entry, which happens when the source path is
        // non-blank and no file exists there; for example, a queued entry whose source was deleted
        // is removed and reported as abandoned, while a validated cached restage or a blank path
        // returns false and leaves the queue untouched.
        if (validatedCachedRestage || string.IsNullOrWhiteSpace(sourcePath) || File.Exists(sourcePath)) return false;
        // A source that vanished while its upload waited in the queue is
        // dropped instead of being retried.
        EmitPendingRemovals(uploadQueue!.RemovePendingEntries(entry.RelativePath, entry.ContentHash, true));
        Console.WriteLine($"[sync][AUDIT] removed stale upload queue entry path={LogValue.Escape(entry.RelativePath)}");
        return true;
    }

    internal static Task<T> RunTrackedUploadAsync<T>(
        DurableUploadQueueStore queue,
        IReadOnlyList<string> paths,
        Func<Task<T>> start,
        CancellationToken cancellationToken
    )
    {
        // With no rename-intent tracker on the queue the request starts directly; otherwise the
        // tracker runs the start callback as a publication over the given paths.
        return queue.RenameIntents is not { } intents
            ? start()
            : intents.StartPublication(paths, start, cancellationToken);
    }

    internal static bool IsCurrentMutationAuthorization(
        LocalMutationAuthorizationObservation expected,
        CancellationToken cancellationToken
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The epoch is read before the refresh and again after it. For example, with expected
        // epoch 4 and a first read of 4, a refresh that moves the epoch to 5 makes the second read
        // fail the check, so an authorization change that happens during the refresh is still
        // caught.
        var before = AgentReaderMode.PeekMutationAuthorization();
        if (!expected.Authorized || !before.Authorized || expected.Epoch != before.Epoch)
            return false;
        // Suppressed outbound traffic counts as not current even when the epoch still matches.
        if (AgentReaderMode.RefreshAndIsOutboundSuppressed())
            return false;
        var after = AgentReaderMode.PeekMutationAuthorization();
        return after.Authorized && expected.Epoch == after.Epoch;
    }

    internal static void ThrowIfPrincipalScopeCannotDispatchAfterMaterialization(
        LocalMutationAuthorizationObservation expected,
        UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Both checks throw rather than return false, so callers stop before any request exists.
        if (!UploadOperationConflictRecovery.IsCurrentScope(scope))
        {
            throw new UploadIdentityHistoryUnavailableException(
                "Principal lifetime changed before dispatch; no request was sent."
            );
        }
        if (!IsCurrentMutationAuthorization(expected, cancellationToken))
        {
            throw new UploadMutationAuthorizationChangedException();
        }
    }

    internal static async Task<HttpResponseMessage> StartTrackedUploadRequestAsync(
        DurableUploadQueueStore queue,
        IReadOnlyList<DurableUploadQueueEntry> entries,
        UploadConflictRecoveryScope scope,
        HttpRequestMessage request,
        Func<Task<HttpResponseMessage>> start,
        CancellationToken cancellationToken,
        string? completionSessionId = null
    )
    {
        // The authorization is observed once and that observation is used for every later check,
        // so a change at any point until the request starts aborts the dispatch.
        var admissionAuthorization = AgentReaderMode.ObserveMutationAuthorization();
        ThrowIfPrincipalScopeCannotDispatchAfterMaterialization(
            admissionAuthorization,
            scope,
            cancellationToken
        );
        // The identity read awaits, so scope and authorization may change meanwhile; the check is
        // repeated after it.
        var uploads = await UploadIdentityDispatchHistory
            .ReadPreparedIdentitiesAsync(
                request,
                entries,
                scope,
                cancellationToken,
                completionSessionId
            )
            .ConfigureAwait(false);
        ThrowIfPrincipalScopeCannotDispatchAfterMaterialization(
            admissionAuthorization,
            scope,
            cancellationToken
        );
        IReadOnlyList<UploadIdentityDispatchToken> tokens;
        try
        {
            // The intent is persisted before the request is built, so if the process dies during
            // the send, history shows an open intent instead of nothing.
            tokens = queue.BeginIdentityDispatch(uploads, scope);
        }
        catch (Exception exception) when (exception is SqliteException or IOException)
        {
            // Missing dispatch evidence is never inferred as "not sent".
            throw new UploadIdentityHistoryUnavailableException(
                "Intent could not be persisted; no request was sent."
            );
        }

        // This flag is read in the finally block to settle the intent as started or not; it stays
        // 0 if the publication wrapper throws before the callback runs.
        var started = 0;
        try
        {
            return await RunTrackedUploadAsync(
                queue,
                [.. entries.Select(entry => entry.RelativePath)],
                () =>
                {
                    // Scope and authorization are checked again right before
                    // the request is started.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!UploadOperationConflictRecovery.IsCurrentScope(scope))
                    {
                        throw new UploadIdentityHistoryUnavailableException(
                            "Principal lifetime changed before dispatch; no request was sent."
                        );
                    }
                    ThrowIfPrincipalScopeCannotDispatchAfterMaterialization(
                        admissionAuthorization,
                        scope,
                        cancellationToken
                    );
                    // The flag is set before start() so that an exception escaping after the
                    // request may have been created is still settled as started.
                    Interlocked.Exchange(ref started, 1);
                    try
                    {
                        return start();
                    }
                    catch (UploadMutationAuthorizationChangedException)
                    {
                        // An authorization change raised synchronously by start() is the only case
                        // treated as not sent; the flag is reset before rethrowing.
                        Interlocked.Exchange(ref started, 0);
                        throw;
                    }
                },
                cancellationToken
            ).ConfigureAwait(false);
        }
        finally
        {
            // Settlement runs on success, failure and cancellation alike.
            try
            {
                // An escaped attempt may still own its request, so it is never
                // settled as not sent.
                queue.SettleIdentityDispatch(tokens, Volatile.Read(in started) != 0);
            }
            catch (Exception settlementError) when (settlementError is SqliteException or IOException or UploadIdentityHistoryUnavailableException)
            {
                // Explicit conservation failure: hold, never fail open.
                Console.WriteLine($"[sync][HOLD] Dispatch history settlement unavailable; uncertain intent retained. type={settlementError.GetType().Name}");
            }
        }
    }

    internal static async Task<RelayHeadLookupResult> TryLookupRelayHeadMatchAsync(
        DurableUploadQueueStore queue,
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueEntry entry,
        UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken,
        bool forceHeadRead = false,
        Func<bool>? hasCurrentAuthority = null
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null authority callback counts as authority still held; only an explicit false from it
        // makes the result Unverifiable.
        if (!UploadOperationConflictRecovery.IsCurrentScope(scope)
            || hasCurrentAuthority?.Invoke() == false)
            return new(RelayHeadLookupState.Unverifiable, null);
        UploadIdentityEvidence evidence;
        try
        {
            // Storage failures become the history-unavailable exception, so recovery never
            // continues without evidence.
            evidence = queue.ReadIdentityEvidence(entry, scope);
        }
        catch (Exception exception) when (exception is SqliteException or IOException)
        {
            throw new UploadIdentityHistoryUnavailableException(
                "Conflict recovery cannot read scoped dispatch evidence."
            );
        }
        // Evidence recorded for another principal or relay scope must never
        // drive recovery.
        if (evidence is UploadIdentityEvidence.Unavailable or UploadIdentityEvidence.ScopeMismatch)
        {
            throw new UploadIdentityHistoryUnavailableException(
                "Conflict recovery belongs to a different principal or relay scope."
            );
        }
        // Unknown (an open intent or missing history) counts as sent because that request may have
        // reached the relay; a settled plain dispatch is matched by its plain hash like PlainOnly.
        var sent = evidence is UploadIdentityEvidence.MayHaveKeyedDispatch or UploadIdentityEvidence.Unknown;
        // A possibly sent upload can only be matched against a keyed identity; without the
        // recovery key the head cannot be judged, so the result is Unverifiable.
        if (sent && !KeyedContentIdentity.HasKeyForHistoryRecovery)
            return new(RelayHeadLookupState.Unverifiable, null);
        // The relay head is read when forced, when the upload may have been sent, or when an
        // operation conflict may exist in the other identity form; in any other case the result is
        // NoMatch.
        return forceHeadRead || sent || UploadOperationConflictRecovery.OperationConflictMayBeOtherForm
            ? await ObserveRelayHeadForConflictAsync(
                serverUrl,
                httpClient,
                queue,
                entry,
                scope,
                cancellationToken,
                hasCurrentAuthority
            ).ConfigureAwait(false)
            // An upload proven never sent cannot have been accepted by the relay.
            : new(RelayHeadLookupState.NoMatch, null);
    }

    internal static void ThrowIfUploadAuthorizationRejected(
        HttpStatusCode statusCode,
        string? body,
        string relativePath
    )
    {
        // Only 401 and 403 throw here; every other status returns normally for the caller to
        // handle.
        if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // A refusal for the member's role turns the folder read-only: held local changes are
            // quarantined and no longer retried until a writing role comes back.
            if (statusCode == HttpStatusCode.Forbidden && AuthRejectionClassifier.IsWriteAccessDenied(body))
                AgentReaderMode.NoteWriteAccessDenied(AuthRejectionClassifier.TryGetDeniedRole(body));
            throw new HttpRequestException(
                $"Upload rejected (path={LogValue.Escape(relativePath)}): HTTP {(int)statusCode}: {body}",
                null,
                statusCode
            )
            {
                Data = { ["tb.upload.body"] = body ?? string.Empty }
            };
        }
    }

    internal static bool UploadBaseVersionEnabled()
    {
        // Base versions are enabled only when the setting reads back as 1.
        return ReadEnvironmentInt64("VELLATOR_UPLOAD_BASE_VERSION", 1L, 0L, 1L) == 1L;
    }

    internal static int? BaseVersionFor(LocalStateStore stateStore, string relativePath)
    {
        if (!UploadBaseVersionEnabled())
            return null;
        // Returns null when the feature is off, and 0 when there is no local state record or it
        // has no version. For example, a path that has never been synced sends base version 0.
        return stateStore.Get(relativePath)?.Version ?? 0;
    }

    internal static bool IsVersionConflict(HttpStatusCode statusCode, string body)
    {
        // Requires both a 409 and the ordinal, case-sensitive marker in the body; a 409 without
        // the marker is not treated as a version conflict.
        return statusCode == HttpStatusCode.Conflict && body.Contains("version_conflict", StringComparison.Ordinal);
    }

    internal static void EmitUploadAbandoned(DurableUploadQueueEntry entry, bool final)
    {
        // The progress key is forgotten in every case; only a final abandonment also updates stall
        // backoff and reports the entry's size, while a non-final one passes a null size.
        UploadProgressReporter.Forget(UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash));
        if (final) SyncStallBackoff.NoteRefusedEntryLeft(entry.RelativePath, entry.ContentHash, abandoned: true);
        Console.WriteLine(UploadProgressReporter.AbandonLine(entry.RelativePath, final ? entry.SizeBytes : null));
    }

    internal static void EmitPendingRemovals(IReadOnlyList<DurableUploadQueueEntry> removed)
    {
        foreach (var entry in removed)
        {
            // Every entry removed from the queue is reported as a final abandonment.
            EmitUploadAbandoned(entry, true);
        }
    }

    internal static async Task<RelayHeadLookupResult> ObserveRelayHeadForConflictAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken,
        Func<bool>? hasCurrentAuthority = null
    )
    {
        var manifest = await LoadManifestForConflictAsync(
            serverUrl,
            httpClient,
            scope,
            cancellationToken,
            hasCurrentAuthority
        ).ConfigureAwait(false);
        // Loading the manifest awaits, so cancellation, scope and authority are checked again
        // before the manifest is used.
        cancellationToken.ThrowIfCancellationRequested();
        if (!UploadOperationConflictRecovery.IsCurrentScope(scope)
            || hasCurrentAuthority?.Invoke() == false)
            return new(RelayHeadLookupState.Unverifiable, null);
        var lookup = UploadOperationConflictRecovery.LookupRelayHead(
            manifest,
            entry.RelativePath,
            entry.ContentHash
        );
        // A lookup with no head is returned unchanged, whatever state it carries.
        if (lookup.Head is not { } head)
            return lookup;

        // A matching head still has to be confirmed before it counts as held.
        var confirmation = await ObserveRelayHeadConfirmationAsync(
            serverUrl,
            httpClient,
            uploadQueue,
            entry,
            head,
            cancellationToken,
            hasCurrentAuthority
        ).ConfigureAwait(false);
        // Any confirmation state other than Satisfied or RestageRequired becomes Unverifiable with
        // no head.
        return confirmation.State switch
        {
            RelayHeadConfirmationState.Satisfied => new(
                RelayHeadLookupState.Holds,
                confirmation.Head
            ),
            RelayHeadConfirmationState.RestageRequired => new(
                RelayHeadLookupState.RestageRequired,
                confirmation.Head
            ),
            _ => new(RelayHeadLookupState.Unverifiable, null),
        };
    }

    internal static ServerFileRecord ResolveForeignRelayHead(
        DurableUploadQueueEntry entry,
        ServerFileRecord head,
        string reason
    )
    {
        Console.WriteLine(
            $"[sync] Relay head already holds this content ({reason}, other identity form); completing without a new version path={LogValue.Escape(entry.RelativePath)} version={head.Version}"
        );
        UploadProgressReporter.Forget(UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash));
        // The returned record is a copy of the relay head that carries this entry's operation id
        // and is marked as deduplicated, so the caller can complete the upload without publishing
        // a new version.
        return head with { LocalUploadOperationId = entry.OperationId, RelayDeduplicated = true };
    }

    internal static void HandleVersionConflictRejection(
        DurableUploadQueueStore uploadQueue,
        DurableUploadQueueEntry entry,
        string? targetPath
    )
    {
        // Directory markers have no losing edit to preserve; the relay head
        // is adopted without writing a conflict copy.
        if (!DirectoryMarkerPolicy.ShouldPreserveVersionConflict(entry.RelativePath))
        {
            // For a marker the entry is removed and counted as done, and the conflict notice below
            // is not raised.
            uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
            Console.WriteLine(
                $"[sync][DIRECTORY] marker upload lost an idempotent version race; adopting relay head path={LogValue.Escape(entry.RelativePath)}"
            );
            Console.WriteLine(
                $"[sync][METRICS] done-add size={entry.SizeBytes} type=UPLOAD path={LogValue.Escape(entry.RelativePath)}"
            );
            return;
        }
        if (targetPath is not null)
        {
            try
            {
                // A queued upload that is no longer pending must not write a
                // conflict copy.
                var handled = VersionConflictCopyCoordinator.TryHandle(
                    validate: () => uploadQueue.ContainsPending(entry.RelativePath, entry.ContentHash),
                    write: () =>
                    {
                        // The staged object is what gets preserved, so a missing object throws and
                        // this conflict takes the skip path below.
                        if (!File.Exists(entry.ObjectPath))
                        {
                            throw new FileNotFoundException("Staged conflict content is unavailable.", entry.ObjectPath);
                        }
                        // A copy that already holds this content is not written twice.
                        string? existingCopy = ConflictCopyGuard.FindExistingCopyWithContent(
                            targetPath,
                            entry.ContentHash,
                            Directory.EnumerateFiles,
                            path => ComputeConflictCopyContentHashAsync(path).GetAwaiter().GetResult()
                        );
                        if (existingCopy is not null)
                        {
                            Console.WriteLine(
                                $"[sync][CONFLICT] reason=UPLOAD_VERSION_CONFLICT_ALREADY_PRESERVED path={LogValue.Escape(entry.RelativePath)} existing-copy='{LogValue.Escape(Path.GetFileName(existingCopy))}' (no duplicate written)"
                            );
                            return;
                        }

                        // Unique sibling path, then a relative save under the
                        // root that holds the target.
                        var conflictPath = ComputeNextConflictPath(targetPath);
                        var targetRoot = ResolveConflictCopyRoot(targetPath, entry.RelativePath);
                        // For example, with a target root of C:\r and a conflict path of
                        // C:\r\docs\x.txt, the saved relative path is docs/x.txt, always with
                        // forward slashes.
                        var conflictRelative = Path.GetRelativePath(
                            targetRoot,
                            conflictPath
                        ).Replace('\\', '/');
                        // The copy runs with no cancellation token and blocks until it finishes,
                        // because it sits inside the synchronous write callback.
                        RootedInboundMutation.CopyExternalFileToNewPathAsync(
                            targetRoot,
                            entry.ObjectPath,
                            conflictRelative,
                            entry.ContentHash,
                            CancellationToken.None
                        ).GetAwaiter().GetResult();
                        Console.WriteLine(
                            $"[sync][CONFLICT] reason=UPLOAD_VERSION_CONFLICT preserved-losing-edit-as='{LogValue.Escape(Path.GetFileName(conflictPath))}' path={LogValue.Escape(entry.RelativePath)}"
                        );
                    },
                    retire: () => uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash)
                );
                if (!handled)
                {
                    Console.WriteLine(
                        $"[sync][CONFLICT] reason=UPLOAD_VERSION_CONFLICT_ALREADY_HANDLED path={LogValue.Escape(entry.RelativePath)} (pending entry already retired; no duplicate written)"
                    );
                }
            }
            catch (Exception exception)
            {
                // On any failure the closing log lines, the metrics and the telemetry notice are
                // skipped; this path does not itself remove the pending entry.
                var cause = Telemetry.ConflictPreservationCause(exception);
                Console.WriteLine($"[sync][CONFLICT] cause={cause} preserve-losing-edit skipped path={LogValue.Escape(entry.RelativePath)}: {exception.GetType().Name}. result=skip");
                return;
            }
        }

        // Without a target path nothing can be preserved; the pending entry is
        // still cleared so the conflict does not repeat.
        if (targetPath is null)
        {
            // With a target path the entry is removed through the retire callback instead, so this
            // call is limited to the null case.
            uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
        }

        Console.WriteLine($"[sync][CONFLICT] reason=UPLOAD_VERSION_CONFLICT path={LogValue.Escape(entry.RelativePath)} (peer edit is head; the next pull preserves both as a conflict copy)");
        Console.WriteLine(
            $"[sync][METRICS] done-add size={entry.SizeBytes} type=UPLOAD path={LogValue.Escape(entry.RelativePath)}"
        );
        // The notice is raised both after a successful preservation and when no target path
        // allowed one.
        Telemetry.CaptureNotice(
            $"Upload rejected by relay (version_conflict): a peer edited '{entry.RelativePath}' concurrently. The queued upload was retired after preserving this device's losing edit beside the published peer version.",
            "upload-conflict",
            ["client-upload-version-conflict"]
        );
    }

    internal static async Task<ServerFileRecord?> UploadRelativePathAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        string? sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Action? onRenameDeferred = null,
        string? rootFolder = null
    )
    {
        // When the folder id variable is unset the scope is built from a fixed default folder id;
        // scope and authorization are captured once here and passed down as the reference for
        // every later currency check.
        var folderId = ReadEnvironmentVariable("VELLATOR_FOLDER_ID") ?? "default-folder";
        var conflictRecoveryScope = UploadOperationConflictRecovery.CaptureScope(serverUrl, folderId);
        var conflictRecoveryAuthorization = AgentReaderMode.ObserveMutationAuthorization();
        try
        {
            return await UploadRelativePathAttemptAsync(
                serverUrl,
                httpClient,
                uploadQueue,
                stateStore,
                entry,
                sourcePath,
                retryCount,
                retryBaseDelay,
                cancellationToken,
                onRenameDeferred,
                rootFolder,
                conflictRecoveryScope,
                conflictRecoveryAuthorization
            );
        }
        catch (RelayCapacityRefusal)
        {
            // A relay capacity refusal, including one thrown by the held-capacity check in the
            // attempt, yields null instead of an exception, so the entry is not uploaded on this
            // pass.
            return null;
        }
    }

    internal static async Task<ServerFileRecord?> UploadRelativePathAttemptAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        string? sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Action? onRenameDeferred,
        string? rootFolder,
        UploadConflictRecoveryScope conflictRecoveryScope,
        LocalMutationAuthorizationObservation conflictRecoveryAuthorization
    )
    {
        // A deferred entry stays queued and is not attempted now.
        if (UnattributedUploadRefusalBackoff.IsDeferred(
                entry.RelativePath, entry.ContentHash, DateTimeOffset.UtcNow))
        {
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Leaving the refused state is noted as not abandoned before the capacity gate, which can
        // throw a RelayCapacityRefusal for the caller to absorb.
        SyncStallBackoff.NoteRefusedEntryLeft(entry.RelativePath, entry.ContentHash, abandoned: false);
        SyncStallBackoff.ThrowIfRelayCapacityHeld();

        // Final authority gate before the source read: an operation that is no
        // longer pending must not be uploaded.
        if (!IsCurrentMutationAuthorization(conflictRecoveryAuthorization, cancellationToken)
            || !uploadQueue.ContainsPendingOperation(entry))
            return null;

        // The single-flight key includes the scope storage key, the authorization epoch and the
        // publication identity, so a change in any of them starts a separate attempt instead of
        // joining one already in flight.
        var publicationIdentity = HistoryRecoveryPublicationIdentity();
        var key = new UploadAttemptSingleFlight.Key(
            entry.OperationId,
            entry.RelativePath,
            entry.ContentHash,
            conflictRecoveryScope.StorageKey,
            conflictRecoveryAuthorization.Epoch,
            publicationIdentity);
        // The in-flight counter covers the whole shared attempt.
        using var inFlightAttempt = uploadQueue.EnterInFlightUpload(
            entry.OperationId,
            entry.SizeBytes
        );
        var result = await uploadQueue.UploadAttempts.RunAsync(
            key,
            deferred => UploadRelativePathBodyAsync(
                serverUrl,
                httpClient,
                uploadQueue,
                stateStore,
                entry,
                sourcePath,
                retryCount,
                retryBaseDelay,
                cancellationToken,
                deferred,
                rootFolder,
                conflictRecoveryScope,
                conflictRecoveryAuthorization
            ),
            () => AttemptHistoryContextRemainsCurrent(
                publicationIdentity,
                conflictRecoveryScope,
                conflictRecoveryAuthorization
            ),
            cancellationToken,
            onRenameDeferred
        ).ConfigureAwait(false);
        // Cancellation is checked after the shared attempt, since its result may come from another
        // caller's run.
        cancellationToken.ThrowIfCancellationRequested();

        // Size refusals learned for this path are cleared only while the
        // authorization is still current.
        if (result is not null && IsCurrentMutationAuthorization(conflictRecoveryAuthorization, cancellationToken))
            RelayUploadSizeRefusals.NoteUploadSucceeded(rootFolder, entry.RelativePath, entry.SizeBytes, serverUrl);
        // A result produced under an authorization that is no longer current is returned as null,
        // so the caller does not record it.
        return IsCurrentMutationAuthorization(conflictRecoveryAuthorization, cancellationToken) ? result : null;
    }

    internal static async Task<ServerFileRecord?> UploadRelativePathCoreAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        string? sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        bool forceFullUpload = false,
        bool sessionRecoveryAttempted = false,
        string? rootFolder = null
    )
    {
        // Authorization and scope are captured here, and the attempt receives null for every
        // prepared payload, path, content type, size and capability value.
        var conflictRecoveryAuthorization = AgentReaderMode.ObserveMutationAuthorization();
        var conflictRecoveryScope = UploadOperationConflictRecovery.CaptureScope(
            serverUrl,
            ReadEnvironmentVariable("VELLATOR_FOLDER_ID") ?? "default-folder"
        );
        return await UploadRelativePathAttemptAsync(
            serverUrl,
            httpClient,
            uploadQueue,
            stateStore,
            entry,
            sourcePath,
            retryCount,
            retryBaseDelay,
            cancellationToken,
            forceFullUpload: forceFullUpload,
            sessionRecoveryAttempted: sessionRecoveryAttempted,
            rootFolder,
            conflictRecoveryAuthorization,
            conflictRecoveryScope,
            preparedPayload: null,
            preparedWirePath: null,
            preparedContentType: null,
            preparedSizeBytes: null,
            preparedCapabilitiesAuthorityGeneration: null,
            preparedCapabilitiesGeneration: null,
            preparedCapabilitiesResolutionCount: null
        ).ConfigureAwait(false);
    }
}
