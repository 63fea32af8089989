/*
 * Keeps a folder's upload queue in a SQLite file: live rows in upload_queue keyed by
 * (relative_path, content_hash), plus tables for quarantined rows, quarantine prefix policies,
 * removed-in-flight markers, cached-restage permits and version-conflict leases. A row is pending
 * when uploaded_at_utc and quarantined_at_utc are null and version_conflict_pending_apply is 0.
 * Database work runs under _gate, most of it inside WithReopenRetry, which reopens once on
 * SQLITE_READONLY and then prunes upload attempts whose row stopped being pending. Construction
 * migrates the file to schema 8, whose triggers quarantine policy-covered rows and shield leased
 * rows. In-flight counts live in memory under a second lock.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.Sync;

internal sealed partial class DurableUploadQueueStore : IDisposable
{
    /// <summary>
    /// Serializes every command on _connection and the connection swap done by WithReopenRetry. C#
    /// lock is reentrant, so helpers such as ContainsPendingOperation can take it again while a
    /// caller already holds it.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _dbPath;
    /// <summary>
    /// Not readonly because OpenConnection replaces it when WithReopenRetry reopens the database
    /// after a read-only error.
    /// </summary>
    private SqliteConnection _connection;
    internal const int LatestKnownSchemaVersion = 8;
    /// <summary>
    /// Created on first use by the UploadAttempts property; null until then.
    /// </summary>
    private UploadAttemptSingleFlight? _uploadAttempts;
    /// <summary>
    /// Cursor for ReadNextPendingWindow: the rowid of the last entry handed out in the current
    /// pass, or 0 at the start of a pass.
    /// </summary>
    private long _pendingWindowAfterRowId;
    /// <summary>
    /// Ceiling rowid captured when a pass starts; rows inserted later get higher rowids and wait
    /// for the next pass instead of extending the current one.
    /// </summary>
    private long _pendingWindowHighWatermark;
    /// <summary>
    /// Guards only _inFlightUploads, so in-flight bookkeeping and status reads do not wait behind
    /// database work held under _gate.
    /// </summary>
    private readonly object _inFlightGate = new();
    /// <summary>
    /// Operation id mapped to the number of open in-flight leases for it and the largest size any
    /// of them reported; keys compare ordinally.
    /// </summary>
    private readonly Dictionary<string, (int Count, long SizeBytes)> _inFlightUploads
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-path lock registry handed out by AcquireVersionConflictPathAsync; no database method in
    /// this class takes it.
    /// </summary>
    private readonly PathLockRegistry _versionConflictPathLocks = new();
    /// <summary>
    /// Set by MarkVersionConflictPendingApply; once true, RecoverInterruptedDispatchesAtStartup
    /// refuses to run.
    /// </summary>
    private bool _dispatchLifetimeStarted;
    /// <summary>
    /// Set after a successful startup recovery so that recovery runs at most once per store
    /// instance.
    /// </summary>
    private bool _dispatchStartupRecoveryCompleted;

    internal RenameIntentCoordinator? RenameIntents { get; set; }

    /// <summary>
    /// Optional callback from a relative path to a provenance string that UpsertCore passes to
    /// RenameProvenance.NewOperationId when minting a new operation id; null yields no provenance.
    /// </summary>
    internal Func<string, string?>? OperationIdProvenance { get; set; }

    /// <summary>
    /// Invokes the provenance callback and turns SQLite, IO and InvalidOperation failures into a
    /// console line, a telemetry notice and a null result, so the upsert still proceeds without
    /// provenance. Any other exception type propagates to the caller.
    /// </summary>
    private string? ProvenanceFor(string relativePath)
    {
        try
        {
            return OperationIdProvenance?.Invoke(relativePath);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
        {
            // The path goes through LogValue.Escape before it is written to the console.
            Console.WriteLine($"[sync] Rename provenance unavailable for {LogValue.Escape(relativePath)} ({ex.GetType().Name}).");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"A held rename's renamed-from record could not be read ({ex.GetType().Name}); the upload goes without it and other devices keep both names.",
                "agent-rename-provenance",
                ["agent-rename-provenance-unavailable"]);
            return null;
        }
    }

    /// <summary>
    /// Opens and migrates the database during construction, so a migration failure or a too-new
    /// schema surfaces as an exception from the constructor.
    /// </summary>
    public DurableUploadQueueStore(string dbPath)
    {
        _dbPath = dbPath;
        _connection = OpenConnection(dbPath);
    }

    /// <summary>
    /// Creates the database directory, opens a non-pooled connection, applies the busy timeout and
    /// then runs migrations. Used by the constructor and again by WithReopenRetry after a read-only
    /// error. On any failure the new connection is disposed and the exception rethrown.
    /// </summary>
    private SqliteConnection OpenConnection(string dbPath)
    {
        SyncRootGuard.CreateDirectoryForDb(dbPath);
        // Pooling is off so disposing a connection closes the file rather than parking it in a
        // pool; the reopen path then gets a fresh handle.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false,
        }.ConnectionString);
        try
        {
            connection.Open();
            SqliteBusyTimeout.Apply(connection);
            // Assigned before ApplyMigrations because the migration helpers all work through the
            // _connection field, not through the local.
            _connection = connection;
            ApplyMigrations();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs a body, and if it fails with SQLite error 8 (read-only) disposes the connection,
    /// reopens and migrates the file again, and runs the body a second time. The retry is not
    /// wrapped, so a second failure propagates. Because the body may run twice, each body does its
    /// writes inside its own transaction; an exception before Commit disposes the transaction and
    /// rolls those writes back. Callers hold _gate, so no other command sees the connection being
    /// swapped.
    /// </summary>
    private T WithReopenRetry<T>(Func<T> body)
    {
        try
        {
            T result = body();
            // Every successful body, read or write, ends by dropping single-flight attempts whose
            // operation is no longer pending.
            RetireUnavailableUploadAttempts();
            return result;
        }
        // 8 = SQLITE_READONLY
        catch (SqliteException ex) when (ex.SqliteErrorCode == 8)
        {
            // When the sync root has gone along with the state database, no reopen is tried; the
            // exception names the root, or the database path when no root resolves.
            if (SyncRootGuard.RootLostWithStateDb(_dbPath))
                throw new SyncRootRemovedException(SyncRootGuard.SyncRootForDb(_dbPath) ?? _dbPath);
            Console.WriteLine($"[sync] upload-queue.db unwritable ({ex.SqliteExtendedErrorCode}); reopening and retrying.");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Agent upload-queue.db went unwritable (SQLITE_READONLY {ex.SqliteExtendedErrorCode}); "
                + "reopening the connection and retrying. Recurring reopens mean queued uploads may not persist.",
                "agent-db", ["agent-uploadqueue-db-readonly-reopen"]);
            // The old connection is captured first because OpenConnection overwrites _connection.
            var stale = _connection;
            // Disposal and pool clearing are best effort; their errors are swallowed so the reopen
            // still happens.
            try { stale.Dispose(); } catch { }
            try { SqliteConnection.ClearPool(stale); } catch { }
            // The returned connection is ignored because OpenConnection already stored it in
            // _connection.
            OpenConnection(_dbPath);
            // Second attempt uses the fresh connection; attempt pruning below runs again only
            // after this retry succeeds.
            T retried = body();
            RetireUnavailableUploadAttempts();
            return retried;
        }
    }

    /// <summary>
    /// Adapts an action to the Func overload by returning a dummy true.
    /// </summary>
    private void WithReopenRetry(Action body)
    {
        WithReopenRetry(() =>
        {
            body();
            return true;
        });
    }

    /// <summary>
    /// Plain enqueue with no authorization or scan ownership. UpsertCore returns null only when an
    /// authorization or restage check fails, and none is requested here, so the result is never
    /// null.
    /// </summary>
    public string Upsert(string relativePath, string contentHash, long sizeBytes, string objectPath)
        => UpsertCore(relativePath, contentHash, sizeBytes, objectPath, null)!;

    /// <summary>
    /// Enqueues only if the mutation authorization observed earlier is still authorized and at the
    /// same epoch; returns null otherwise.
    /// </summary>
    internal string? TryUpsert(
        string relativePath, string contentHash, long sizeBytes, string objectPath,
        VellaTor.Agent.LocalMutationAuthorizationObservation expectedAuthorization)
        => UpsertCore(relativePath, contentHash, sizeBytes, objectPath, null, expectedAuthorization);

    /// <summary>
    /// Early exit when the recovery scope is incomplete or no longer current; UpsertCore repeats
    /// these checks under _gate, where the decision actually holds.
    /// </summary>
    internal string? TryUpsertCachedRestage(
        string relativePath, string contentHash, long sizeBytes, string objectPath,
        VellaTor.Agent.LocalMutationAuthorizationObservation expectedAuthorization,
        UploadConflictRecoveryScope expectedScope)
    {
        // Checked before ProvenanceFor runs, so a stale scope does not invoke the provenance
        // callback.
        if (!expectedScope.IsComplete || !UploadOperationConflictRecovery.IsCurrentScope(expectedScope))
            return null;
        return UpsertCore(relativePath, contentHash, sizeBytes, objectPath, null, expectedAuthorization,
            cachedRestage: true,
            cachedRestageScopeKey: expectedScope.StorageKey,
            cachedRestageScope: expectedScope,
            cachedRestageAuthorizationEpoch: expectedAuthorization.Epoch);
    }

    /// <summary>
    /// Restage without an authorization observation or scope object; UpsertCore still rejects a
    /// malformed scope key or a negative epoch.
    /// </summary>
    internal string? UpsertCachedRestage(
        string relativePath, string contentHash, long sizeBytes, string objectPath,
        string scopeKey, int authorizationEpoch)
        => UpsertCore(relativePath, contentHash, sizeBytes, objectPath, null, null,
            cachedRestage: true,
            cachedRestageScopeKey: scopeKey,
            cachedRestageScope: null,
            cachedRestageAuthorizationEpoch: authorizationEpoch);

    /// <summary>
    /// Scan variant with an authorization check; a newly minted operation is registered with the
    /// scan ownership after commit.
    /// </summary>
    internal string? TryUpsertForScan(
        string relativePath, string contentHash, long sizeBytes, string objectPath,
        ScanDrainOwnership scanDrainOwnership,
        VellaTor.Agent.LocalMutationAuthorizationObservation expectedAuthorization)
        => UpsertCore(relativePath, contentHash, sizeBytes, objectPath, scanDrainOwnership, expectedAuthorization);

    /// <summary>
    /// Scan variant without authorization; as with Upsert, the null-forgiving operator holds
    /// because no check can fail.
    /// </summary>
    internal string UpsertForScan(
        string relativePath, string contentHash, long sizeBytes, string objectPath,
        ScanDrainOwnership scanDrainOwnership)
        => UpsertCore(relativePath, contentHash, sizeBytes, objectPath, scanDrainOwnership)!;

    /// <summary>
    /// Shared enqueue path. Outside the lock it reads rename provenance; under _gate and
    /// WithReopenRetry it checks authorization and restage inputs, then in one transaction reuses
    /// or mints the operation id, upserts the row, writes or clears the restage permit, records a
    /// new operation in dispatch history, cancels removed-in-flight markers and prunes unowned
    /// history. Returns the operation id, or null when a check rejects the call before anything is
    /// written.
    /// </summary>
    private string? UpsertCore(
        string relativePath,
        string contentHash,
        long sizeBytes,
        string objectPath,
        ScanDrainOwnership? scanDrainOwnership,
        VellaTor.Agent.LocalMutationAuthorizationObservation? expectedAuthorization = null,
        bool cachedRestage = false,
        string? cachedRestageScopeKey = null,
        UploadConflictRecoveryScope? cachedRestageScope = null,
        int cachedRestageAuthorizationEpoch = -1)
    {
        // Called before taking _gate so the external callback never runs while the database lock
        // is held.
        string? provenance = ProvenanceFor(relativePath);
        lock (_gate)
        {
            return WithReopenRetry(() =>
            {
                // Compares the caller's earlier observation with the current one; a changed epoch,
                // or either side unauthorized, returns null with nothing written.
                if (expectedAuthorization is { } expected)
                {
                    var current = AgentReaderMode.PeekMutationAuthorization();
                    if (!expected.Authorized || !current.Authorized || current.Epoch != expected.Epoch)
                        return null;
                }
                // A restage is rejected when the scope key is not 64 hex characters, the epoch is
                // negative (for example the default -1), the authorization observation is
                // unauthorized or carries a different epoch, or a supplied scope is incomplete,
                // not current, or keyed differently from the scope key.
                if (cachedRestage
                    && (!IsValidCachedRestageScopeKey(cachedRestageScopeKey)
                        || cachedRestageAuthorizationEpoch < 0
                        || (expectedAuthorization is { } restageAuthorization
                            && (!restageAuthorization.Authorized
                                || restageAuthorization.Epoch != cachedRestageAuthorizationEpoch))
                        || (cachedRestageScope is not null
                            && (!cachedRestageScope.IsComplete
                                || !UploadOperationConflictRecovery.IsCurrentScope(cachedRestageScope)
                                || !string.Equals(cachedRestageScope.StorageKey, cachedRestageScopeKey, StringComparison.Ordinal)))))
                    return null;

                // One transaction so the id lookup, the row upsert, the permit and the history
                // bookkeeping commit together or not at all.
                using var transaction = _connection.BeginTransaction();
                // Looks for a not-yet-uploaded live row or a quarantine row with the same path and
                // hash; an already uploaded row does not count, so re-queuing uploaded content
                // gets a new operation id.
                string? existingOperationId = TryGetOperationId(relativePath, contentHash, transaction);
                // Reusing the id keeps an in-progress operation stable when the same content is
                // enqueued again.
                string operationId = existingOperationId ?? RenameProvenance.NewOperationId(provenance);
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // On a key clash the row takes the new id, size, object path and timestamp and
                // uploaded_at_utc is cleared, making it pending again; upload_session_id is left
                // as it was. When a policy covers the path, the v5 triggers recreated at each open
                // move the row to quarantine right after this statement. A row held by a
                // version-conflict lease is guarded by the v8 BEFORE UPDATE trigger, which skips
                // the update when it would change id, size or object path.
                command.CommandText = """
                    INSERT INTO upload_queue(operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc)
                    VALUES($operationId, $path, $hash, $size, $objectPath, $updated, NULL)
                    ON CONFLICT(relative_path, content_hash) DO UPDATE SET
                      operation_id = excluded.operation_id,
                      size_bytes = excluded.size_bytes,
                      object_path = excluded.object_path,
                      updated_at_utc = excluded.updated_at_utc,
                      uploaded_at_utc = NULL;
                    """;
                command.Parameters.AddWithValue("$operationId", operationId);
                command.Parameters.AddWithValue("$path", relativePath);
                command.Parameters.AddWithValue("$hash", contentHash);
                command.Parameters.AddWithValue("$size", sizeBytes);
                command.Parameters.AddWithValue("$objectPath", objectPath);
                // Round-trip "O" format in UTC gives fixed-width text, so ListPending can order
                // rows by comparing these strings.
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
                command.ExecuteNonQuery();
                // The permit is keyed like the queue row; a non-restage upsert deletes any earlier
                // permit so a plain requeue does not inherit one.
                using (var restage = _connection.CreateCommand())
                {
                    restage.Transaction = transaction;
                    restage.CommandText = cachedRestage
                        ? """
                          INSERT INTO upload_queue_cached_restages(relative_path, content_hash, size_bytes, object_path, scope_key, authorization_epoch)
                          VALUES($path, $hash, $size, $objectPath, $scopeKey, $authorizationEpoch)
                          ON CONFLICT(relative_path, content_hash) DO UPDATE SET
                            size_bytes = excluded.size_bytes, object_path = excluded.object_path,
                            scope_key = excluded.scope_key, authorization_epoch = excluded.authorization_epoch;
                          """
                        : "DELETE FROM upload_queue_cached_restages WHERE relative_path = $path AND content_hash = $hash;";
                    restage.Parameters.AddWithValue("$path", relativePath);
                    restage.Parameters.AddWithValue("$hash", contentHash);
                    if (cachedRestage)
                    {
                        restage.Parameters.AddWithValue("$size", sizeBytes);
                        restage.Parameters.AddWithValue("$objectPath", objectPath);
                        restage.Parameters.AddWithValue("$scopeKey", cachedRestageScopeKey);
                        restage.Parameters.AddWithValue("$authorizationEpoch", cachedRestageAuthorizationEpoch);
                    }
                    restage.ExecuteNonQuery();
                }
                // Only freshly minted ids are recorded; a reused id already has its history.
                if (existingOperationId is null)
                    UploadIdentityDispatchHistory.RecordNewOperation(_connection, transaction, operationId);
                // A requeue cancels markers for this operation id and for this path and hash, so a
                // later ConsumeRemovedInFlight no longer reports the row as removed.
                DeleteRemovedInFlightByPathHash(transaction, relativePath, contentHash, operationId);
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
                // Registration happens after commit and only for new ids whose row is still in
                // upload_queue; a quarantine trigger may already have moved it out in the same
                // transaction.
                if (existingOperationId is null && scanDrainOwnership is not null
                    && RowIsInLiveQueue(relativePath, contentHash))
                    scanDrainOwnership.Register(operationId, relativePath, contentHash);
                return operationId;
            });
        }
    }

    /// <summary>
    /// Returns ScopeMismatch for an incomplete scope without touching the database; unlike
    /// BeginIdentityDispatch it does not require the scope to be current.
    /// </summary>
    internal UploadIdentityEvidence ReadIdentityEvidence(DurableUploadQueueEntry entry, UploadConflictRecoveryScope scope)
    {
        lock (_gate)
        {
            if (!scope.IsComplete)
                return UploadIdentityEvidence.ScopeMismatch;
            return WithReopenRetry(() =>
                UploadIdentityDispatchHistory.Read(_connection, entry.OperationId, scope.StorageKey));
        }
    }

    /// <summary>
    /// Opens dispatch records for the given identities in one transaction and returns the tokens
    /// that SettleIdentityDispatch later needs. Throws UploadIdentityHistoryUnavailableException
    /// when the scope is incomplete or no longer current.
    /// </summary>
    internal IReadOnlyList<UploadIdentityDispatchToken> BeginIdentityDispatch(
        IReadOnlyList<PreparedUploadIdentity> identities, UploadConflictRecoveryScope scope)
    {
        lock (_gate)
        {
            if (!scope.IsComplete || !UploadOperationConflictRecovery.IsCurrentScope(scope))
                throw new UploadIdentityHistoryUnavailableException(
                    "No current complete account/relay/folder/device scope.");
            return WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                var tokens = UploadIdentityDispatchHistory.Begin(_connection, transaction, identities, scope.StorageKey);
                transaction.Commit();
                return tokens;
            });
        }
    }

    /// <summary>
    /// Closes the dispatch records opened by BeginIdentityDispatch; started is passed through to
    /// the history as given.
    /// </summary>
    internal void SettleIdentityDispatch(IReadOnlyList<UploadIdentityDispatchToken> tokens, bool started)
    {
        lock (_gate) WithReopenRetry(() =>
        {
            using var transaction = _connection.BeginTransaction();
            UploadIdentityDispatchHistory.Settle(_connection, transaction, tokens, started);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Accepts exactly 64 characters, all hex digits in either case; a null key or one with 63
    /// characters fails.
    /// </summary>
    private static bool IsValidCachedRestageScopeKey(string? scopeKey)
        => scopeKey is { Length: 64 } && scopeKey.All(Uri.IsHexDigit);

    /// <summary>
    /// True only when a permit row matches the entry's path, hash, size and object path together
    /// with the scope key and epoch, so any drift in one of them withdraws the permit. It runs
    /// outside WithReopenRetry.
    /// </summary>
    private bool HasCachedRestagePermit(DurableUploadQueueEntry entry, string scopeKey, int authorizationEpoch)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT 1 FROM upload_queue_cached_restages
                WHERE relative_path = $path AND content_hash = $hash
                  AND size_bytes = $size AND object_path = $objectPath AND scope_key = $scopeKey
                  AND authorization_epoch = $authorizationEpoch
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$path", entry.RelativePath);
            command.Parameters.AddWithValue("$hash", entry.ContentHash);
            command.Parameters.AddWithValue("$size", entry.SizeBytes);
            command.Parameters.AddWithValue("$objectPath", entry.ObjectPath);
            command.Parameters.AddWithValue("$scopeKey", scopeKey);
            command.Parameters.AddWithValue("$authorizationEpoch", authorizationEpoch);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// Decides whether a cached object may be reused for an entry. It checks the hash format, the
    /// scope, the authorization and the stored permit, then the object's location and name,
    /// resolves it under the root, rejects links and directories, compares the length and the
    /// SHA-256 of the contents, and finally rechecks the permit. Listed IO, access, argument, state
    /// and SQLite failures give false; other exceptions propagate.
    /// </summary>
    internal bool HasValidatedCachedRestage(
        DurableUploadQueueEntry entry,
        string rootFolder,
        string? currentScopeKey,
        int currentAuthorizationEpoch,
        bool currentAuthorizationAllowed)
    {
        try
        {
            string hash = entry.ContentHash;
            // The hash format is checked first so the two-character slices taken below are always
            // in range.
            if (hash.Length != 64
                || !hash.All(Uri.IsHexDigit)
                || !IsValidCachedRestageScopeKey(currentScopeKey)
                || !currentAuthorizationAllowed
                || currentAuthorizationEpoch < 0
                || !HasCachedRestagePermit(entry, currentScopeKey!, currentAuthorizationEpoch))
                return false;
            // Objects are fanned out by the first two pairs of hash characters: a hash beginning
            // ab12 must live in objects/ab/12 under the service directory.
            string expectedDirectory = Path.GetFullPath(Path.Combine(
                Path.GetFullPath(Path.Combine(
                    VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "objects")),
                hash.Substring(0, 2),
                hash.Substring(2, 2)));
            string objectPath = Path.GetFullPath(entry.ObjectPath);
            // Ordinal comparison of full directory paths, so a difference only in letter case
            // fails even on a case-insensitive file system.
            if (!string.Equals(Path.GetDirectoryName(objectPath), expectedDirectory, StringComparison.Ordinal))
                return false;
            string fileName = Path.GetFileName(objectPath);
            // The file name must equal the hash exactly or be the hash followed by a dot and an
            // extension; the extension form is compared ignoring case.
            if (!string.Equals(fileName, hash, StringComparison.Ordinal)
                && !fileName.StartsWith(hash + ".", StringComparison.OrdinalIgnoreCase))
                return false;
            // Resolution is done relative to the root through RootedPathGuard; a null result or
            // any reported failure rejects the object.
            string relativeObject = Path.GetRelativePath(Path.GetFullPath(rootFolder), objectPath);
            string? resolved = RootedPathGuard.ResolveExistingPath(rootFolder, relativeObject, out var failure);
            if (resolved is null || failure != RootedPathResolutionFailure.None)
                return false;
            // Reparse points and directories are refused so the check below reads a plain file at
            // that location.
            var attributes = File.GetAttributes(resolved);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) != 0)
                return false;
            var info = new FileInfo(resolved);
            // A missing file or a length different from the queued size fails before any hashing.
            if (!info.Exists || info.Length != entry.SizeBytes)
                return false;
            using var stream = new FileStream(resolved, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Convert.ToHexString yields uppercase hex, so the comparison with the stored hash
            // ignores case.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), entry.ContentHash, StringComparison.OrdinalIgnoreCase))
                return false;
            // Hashing reads the file without _gate, so the permit is checked again in case it was
            // removed or replaced meanwhile.
            return HasCachedRestagePermit(entry, currentScopeKey!, currentAuthorizationEpoch);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or InvalidOperationException or SqliteException)
        {
            // These failures mean the cached object cannot be trusted for reuse, and the caller
            // gets false rather than an exception.
            return false;
        }
    }

    /// <summary>
    /// Marks one row uploaded only if its id, path and hash still match and it is pending; true
    /// means this call made the change. Then it deletes the removed-in-flight marker and forgets
    /// recovery and single-flight state for the operation. The v7 trigger drops any restage permit
    /// once uploaded_at_utc is set.
    /// </summary>
    public bool MarkUploaded(string operationId, string relativePath, string contentHash)
    {
        lock (_gate) return WithReopenRetry(() =>
        {
            using var command = _connection.CreateCommand();
            // A reminted id, a removed row, a quarantined or leased row, or an already uploaded
            // one all leave the update at zero rows and the method returns false.
            command.CommandText = """
                UPDATE upload_queue
                SET uploaded_at_utc = $uploaded, updated_at_utc = $updated
                WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                """;
            command.Parameters.AddWithValue("$operationId", operationId);
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            command.Parameters.AddWithValue("$uploaded", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            // Runs without an explicit transaction, so the update and the marker delete commit as
            // separate statements.
            bool updated = command.ExecuteNonQuery() > 0;
            if (updated)
            {
                using var cleanup = _connection.CreateCommand();
                cleanup.CommandText = "DELETE FROM upload_queue_removed_inflight WHERE operation_id = $operationId;";
                cleanup.Parameters.AddWithValue("$operationId", operationId);
                cleanup.ExecuteNonQuery();
                // In-memory state is forgotten only after the row update has taken effect.
                UploadOperationConflictRecovery.ForgetRetiredEntry(this, operationId, relativePath, contentHash);
                UploadAttempts.Forget(operationId, relativePath, contentHash);
            }
            return updated;
        });
    }

    /// <summary>
    /// Replaces a pending row's operation id with a fresh one that carries the old id's claim,
    /// clears its upload session and moves its dispatch history to the new id in one transaction.
    /// Returns null when no pending row matches the old id, path and hash.
    /// </summary>
    public string? RemintOperationId(string operationId, string relativePath, string contentHash)
    {
        lock (_gate) return WithReopenRetry(() =>
        {
            // The fresh id is minted before the update; if no row matches it is discarded.
            string fresh = RenameProvenance.NewOperationId(RenameProvenance.ClaimOf(operationId));
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE upload_queue
                SET operation_id = $fresh, upload_session_id = NULL, updated_at_utc = $updated
                WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                """;
            command.Parameters.AddWithValue("$fresh", fresh);
            command.Parameters.AddWithValue("$operationId", operationId);
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            // Returning without Commit disposes the transaction and leaves the row and history
            // unchanged.
            if (command.ExecuteNonQuery() == 0)
                return null;
            // History follows the new id so evidence recorded under the old id is not lost.
            UploadIdentityDispatchHistory.Remint(_connection, transaction, operationId, fresh);
            transaction.Commit();
            return fresh;
        });
    }

    /// <summary>
    /// Batch form of MarkUploaded: one prepared update is rerun per entry with new parameter
    /// values, and only entries that changed a row are reported. Markers are deleted and the
    /// transaction committed before any in-memory state is forgotten.
    /// </summary>
    public IReadOnlyList<string> MarkUploadedBatch(IReadOnlyList<DurableUploadQueueEntry> entries)
    {
        // An empty batch returns without taking the lock or opening a transaction.
        if (entries.Count == 0)
            return Array.Empty<string>();
        lock (_gate) return WithReopenRetry(() =>
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE upload_queue
                SET uploaded_at_utc = $uploaded, updated_at_utc = $updated
                WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                """;
            // Parameters are created once and reassigned per entry rather than rebuilt for every
            // row.
            var operationParameter = command.Parameters.Add("$operationId", SqliteType.Text);
            var pathParameter = command.Parameters.Add("$path", SqliteType.Text);
            var hashParameter = command.Parameters.Add("$hash", SqliteType.Text);
            string now = DateTimeOffset.UtcNow.ToString("O");
            command.Parameters.AddWithValue("$uploaded", now);
            command.Parameters.AddWithValue("$updated", now);
            var completed = new List<string>(entries.Count);
            foreach (var entry in entries)
            {
                operationParameter.Value = entry.OperationId;
                pathParameter.Value = entry.RelativePath;
                hashParameter.Value = entry.ContentHash;
                // Entries that no longer match a pending row are skipped silently and left out of
                // the result.
                if (command.ExecuteNonQuery() > 0)
                    completed.Add(entry.OperationId);
            }
            if (completed.Count > 0)
            {
                using var cleanup = _connection.CreateCommand();
                cleanup.Transaction = transaction;
                cleanup.CommandText = "DELETE FROM upload_queue_removed_inflight WHERE operation_id = $operationId;";
                var cleanupParameter = cleanup.Parameters.Add("$operationId", SqliteType.Text);
                foreach (string operationId in completed)
                {
                    cleanupParameter.Value = operationId;
                    cleanup.ExecuteNonQuery();
                }
            }
            // Commit comes before the forget loop so recovery and single-flight state is cleared
            // only for rows that are durably settled.
            transaction.Commit();
            // Matching is by operation id against the completed list, so every input entry with
            // that id is forgotten.
            foreach (var retired in entries.Where(candidate => completed.Contains(candidate.OperationId)))
            {
                UploadOperationConflictRecovery.ForgetRetiredEntry(this, retired.OperationId, retired.RelativePath, retired.ContentHash);
                UploadAttempts.Forget(retired.OperationId, retired.RelativePath, retired.ContentHash);
            }
            return completed;
        });
    }

    /// <summary>
    /// Records the upload session for a pending row, matched by path and hash only, not by
    /// operation id; nothing changes when no pending row matches.
    /// </summary>
    public void MarkUploadSession(string relativePath, string contentHash, string sessionId)
    {
        lock (_gate) WithReopenRetry(() =>
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                UPDATE upload_queue
                SET upload_session_id = $sessionId, updated_at_utc = $updated
                WHERE relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            command.Parameters.AddWithValue("$sessionId", sessionId);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Clears the upload session of a pending row matched by path and hash; a no-op when the row is
    /// uploaded, quarantined, leased or gone.
    /// </summary>
    public void ClearUploadSession(string relativePath, string contentHash)
    {
        lock (_gate) WithReopenRetry(() =>
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                UPDATE upload_queue
                SET upload_session_id = NULL, updated_at_utc = $updated
                WHERE relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Deletes the marker that records a pending row removed while its upload may still be running,
    /// and returns true only if one existed. A second call for the same marker returns false, so
    /// each removal is reported once.
    /// </summary>
    public bool ConsumeRemovedInFlight(string operationId, string relativePath, string contentHash)
    {
        lock (_gate) return WithReopenRetry(() =>
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                DELETE FROM upload_queue_removed_inflight
                WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash;
                """;
            command.Parameters.AddWithValue("$operationId", operationId);
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            return command.ExecuteNonQuery() > 0;
        });
    }

    /// <summary>
    /// Maps rows from the eight-column select used by the removal and quarantine queries: id, path,
    /// hash, size, object path, updated, uploaded and session. The sequence is 0 because rowid is
    /// not selected.
    /// </summary>
    private static List<DurableUploadQueueEntry> ReadEntries(SqliteCommand command)
    {
        using var reader = command.ExecuteReader();
        var entries = new List<DurableUploadQueueEntry>();
        while (reader.Read())
        {
            entries.Add(new DurableUploadQueueEntry(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetString(4),
                DateTimeOffset.Parse(reader.GetString(5)),
                reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6)),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                0L));
        }
        return entries;
    }

    /// <summary>
    /// Records markers inside the caller's transaction for rows just removed from the queue. It
    /// first prunes markers older than one day, then writes one marker per entry with the same
    /// timestamp. An empty list returns before pruning.
    /// </summary>
    private void RecordRemovedInFlight(SqliteTransaction transaction, IReadOnlyList<DurableUploadQueueEntry> entries)
    {
        if (entries.Count == 0)
            return;
        var now = DateTimeOffset.UtcNow;
        using (var prune = _connection.CreateCommand())
        {
            prune.Transaction = transaction;
            prune.CommandText = "DELETE FROM upload_queue_removed_inflight WHERE removed_at_utc < $cutoff;";
            // The cutoff is compared as text; both sides are UTC "O" strings of equal width, so
            // the text order matches time order.
            prune.Parameters.AddWithValue("$cutoff", now.AddDays(-1).ToString("O"));
            prune.ExecuteNonQuery();
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // One marker per operation id; removing the same operation again refreshes its path, hash
        // and time instead of adding a row.
        command.CommandText = """
            INSERT INTO upload_queue_removed_inflight(operation_id, relative_path, content_hash, removed_at_utc)
            VALUES($operationId, $path, $hash, $removed)
            ON CONFLICT(operation_id) DO UPDATE SET
              relative_path = excluded.relative_path,
              content_hash = excluded.content_hash,
              removed_at_utc = excluded.removed_at_utc;
            """;
        var operationParameter = command.Parameters.Add("$operationId", SqliteType.Text);
        var pathParameter = command.Parameters.Add("$path", SqliteType.Text);
        var hashParameter = command.Parameters.Add("$hash", SqliteType.Text);
        command.Parameters.AddWithValue("$removed", now.ToString("O"));
        foreach (var entry in entries)
        {
            operationParameter.Value = entry.OperationId;
            pathParameter.Value = entry.RelativePath;
            hashParameter.Value = entry.ContentHash;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Clears markers for this operation id or for this path and hash inside the caller's
    /// transaction, so both an old marker and one under a reminted id go away.
    /// </summary>
    private void DeleteRemovedInFlightByPathHash(
        SqliteTransaction transaction, string relativePath, string contentHash, string operationId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM upload_queue_removed_inflight
            WHERE operation_id = $operationId OR (relative_path = $path AND content_hash = $hash);
            """;
        command.Parameters.AddWithValue("$operationId", operationId);
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$hash", contentHash);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Path removal that records removed-in-flight markers for the deleted rows.
    /// </summary>
    public void RemovePending(string relativePath)
    {
        RemovePendingEntries(relativePath, true);
    }

    /// <summary>
    /// Deletes every pending row for a path and returns them. The select and the delete share one
    /// predicate and one transaction, so the returned list is exactly what was deleted. Uploaded,
    /// quarantined and leased rows stay.
    /// </summary>
    internal IReadOnlyList<DurableUploadQueueEntry> RemovePendingEntries(string relativePath, bool recordRemovedInFlight = true)
    {
        lock (_gate)
        {
            var removed = WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var select = _connection.CreateCommand();
                select.Transaction = transaction;
                // Path comparison here is exact text equality, unlike the LIKE-based prefix
                // removal.
                select.CommandText = """
                    SELECT operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc, upload_session_id
                    FROM upload_queue
                    WHERE relative_path = $path AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                    """;
                select.Parameters.AddWithValue("$path", relativePath);
                var entries = ReadEntries(select);
                // Markers are written before the delete, in the same transaction, so either both
                // happen or neither does.
                if (recordRemovedInFlight)
                    RecordRemovedInFlight(transaction, entries);
                using var delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = """
                    DELETE FROM upload_queue
                    WHERE relative_path = $path AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                    """;
                delete.Parameters.AddWithValue("$path", relativePath);
                delete.ExecuteNonQuery();
                // Dispatch history no longer owned by any row is pruned in the same transaction as
                // the delete.
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
                return entries;
            });
            // Runs after the retry body returns and drops all recovery state for this store, not
            // only the rows removed here.
            UploadOperationConflictRecovery.ForgetQueue(this);
            return removed;
        }
    }

    /// <summary>
    /// Path-and-hash removal; unlike path removal it records no markers by default.
    /// </summary>
    public void RemovePending(string relativePath, string contentHash)
    {
        RemovePendingEntries(relativePath, contentHash, false);
    }

    /// <summary>
    /// Same select-then-delete pattern as the path overload, narrowed to one content hash.
    /// </summary>
    internal IReadOnlyList<DurableUploadQueueEntry> RemovePendingEntries(
        string relativePath, string contentHash, bool recordRemovedInFlight = false)
    {
        lock (_gate)
        {
            var removed = WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var select = _connection.CreateCommand();
                select.Transaction = transaction;
                select.CommandText = """
                    SELECT operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc, upload_session_id
                    FROM upload_queue
                    WHERE relative_path = $path AND content_hash = $hash
                      AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                    """;
                select.Parameters.AddWithValue("$path", relativePath);
                select.Parameters.AddWithValue("$hash", contentHash);
                var entries = ReadEntries(select);
                if (recordRemovedInFlight)
                    RecordRemovedInFlight(transaction, entries);
                using var delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = """
                    DELETE FROM upload_queue
                    WHERE relative_path = $path AND content_hash = $hash
                      AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                    """;
                delete.Parameters.AddWithValue("$path", relativePath);
                delete.Parameters.AddWithValue("$hash", contentHash);
                delete.ExecuteNonQuery();
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
                return entries;
            });
            UploadOperationConflictRecovery.ForgetQueue(this);
            return removed;
        }
    }

    /// <summary>
    /// Deletes each listed row only if its id, path and hash still match a pending row; markers are
    /// recorded just for rows actually deleted, in the same transaction.
    /// </summary>
    public void RemoveMissingBatch(IReadOnlyList<DurableUploadQueueEntry> entries)
    {
        if (entries.Count == 0)
            return;
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // The operation id is part of the match, so a row reminted or re-queued under a
                // new id survives.
                command.CommandText = """
                    DELETE FROM upload_queue
                    WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
                      AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                    """;
                var operationParameter = command.Parameters.Add("$operationId", SqliteType.Text);
                var pathParameter = command.Parameters.Add("$path", SqliteType.Text);
                var hashParameter = command.Parameters.Add("$hash", SqliteType.Text);
                var removed = new List<DurableUploadQueueEntry>(entries.Count);
                foreach (var entry in entries)
                {
                    operationParameter.Value = entry.OperationId;
                    pathParameter.Value = entry.RelativePath;
                    hashParameter.Value = entry.ContentHash;
                    // A row counts as removed only when this statement deleted it.
                    if (command.ExecuteNonQuery() > 0)
                        removed.Add(entry);
                }
                // Called even with an empty list; RecordRemovedInFlight returns early then and
                // skips pruning.
                RecordRemovedInFlight(transaction, removed);
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
            });
            // Recovery state is dropped after the transaction body, whether or not any row was
            // removed.
            UploadOperationConflictRecovery.ForgetQueue(this);
        }
    }

    /// <summary>
    /// Prefix removal that records removed-in-flight markers.
    /// </summary>
    public void RemovePendingByPrefix(string relativePathPrefix)
    {
        RemovePendingByPrefixEntries(relativePathPrefix, true);
    }

    /// <summary>
    /// Deletes pending rows equal to the prefix without its trailing slashes or starting with the
    /// prefix, returning them. The select and the delete use the same predicate inside one
    /// transaction.
    /// </summary>
    internal IReadOnlyList<DurableUploadQueueEntry> RemovePendingByPrefixEntries(
        string relativePathPrefix, bool recordRemovedInFlight = true)
    {
        lock (_gate)
        {
            var removed = WithReopenRetry(() =>
            {
                using var transaction = _connection.BeginTransaction();
                // Backslash is escaped first so the backslashes added for % and _ are not doubled;
                // a prefix "a_b/" becomes the pattern "a\_b/%" and matches a literal underscore.
                string escaped = relativePathPrefix.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
                // With "docs/" the exact arm matches a file named "docs" and the pattern "docs/%"
                // matches everything below it.
                string exactPath = relativePathPrefix.TrimEnd('/');
                using var select = _connection.CreateCommand();
                select.Transaction = transaction;
                // SQLite's LIKE ignores ASCII letter case by default, so the pattern arm is
                // case-insensitive while the exact arm is not.
                select.CommandText = """
                    SELECT operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc, upload_session_id
                    FROM upload_queue
                    WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                      AND (relative_path = $path OR relative_path LIKE $prefix ESCAPE '\');
                    """;
                select.Parameters.AddWithValue("$path", exactPath);
                select.Parameters.AddWithValue("$prefix", escaped + "%");
                var entries = ReadEntries(select);
                if (recordRemovedInFlight)
                    RecordRemovedInFlight(transaction, entries);
                using var delete = _connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = """
                    DELETE FROM upload_queue
                    WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                      AND (relative_path = $path OR relative_path LIKE $prefix ESCAPE '\');
                    """;
                delete.Parameters.AddWithValue("$path", exactPath);
                delete.Parameters.AddWithValue("$prefix", escaped + "%");
                delete.ExecuteNonQuery();
                UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
                transaction.Commit();
                return entries;
            });
            UploadOperationConflictRecovery.ForgetQueue(this);
            return removed;
        }
    }

    /// <summary>
    /// Moves pending rows under a prefix into quarantine and installs a policy for it, only if no
    /// existing policy overlaps and the pending count still equals expectedCount. A mismatch writes
    /// nothing and reports the observed count so the caller can confirm again. On success it
    /// reports the moved count and total bytes.
    /// </summary>
    public QueueQuarantineOutcome QuarantineByPrefix(string relativePathPrefix, string reason, int expectedCount)
    {
        // The prefix is normalized once, outside the lock; the policy row stores this normalized
        // form.
        string prefix = UploadQueueRecovery.NormalizePrefix(relativePathPrefix);
        lock (_gate) return WithReopenRetry(() =>
        {
            using var transaction = _connection.BeginTransaction();
            // Overlap is checked against every stored policy inside the transaction.
            foreach (string policy in ReadPolicyPrefixes(transaction))
            {
                // PrefixesIntersect treats equal prefixes and prefixes nested by path component as
                // overlapping, ignoring case.
                if (PrefixesIntersect(policy, prefix))
                    return new QueueQuarantineOutcome(false, 0, 0L, 0,
                        $"an active quarantine policy '{policy}/' overlaps '{prefix}/' — release it first");
            }
            var (count, bytes) = CountPendingUnderPrefix(transaction, prefix);
            // Returning here disposes the uncommitted transaction, so nothing is written.
            if (count != expectedCount)
                return new QueueQuarantineOutcome(false, 0, 0L, count, null);
            string now = DateTimeOffset.UtcNow.ToString("O");
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Rows are copied before they are deleted, so the v7 delete trigger sees the
                // quarantine copy and keeps any restage permit. The policy is inserted last; from
                // then on the quarantine triggers divert matching inserts and updates. An existing
                // quarantine row for the same key keeps its reason and quarantine time but takes
                // the new size, path, timestamp and session.
                command.CommandText = $"""
                    INSERT INTO upload_queue_quarantine
                      (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                       operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
                    SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                           operation_id, upload_session_id, $now, $reason
                    FROM upload_queue
                    WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                      AND {UploadQueueRecovery.PrefixPredicateSql("$prefix")}
                    ON CONFLICT(relative_path, content_hash) DO UPDATE SET
                      size_bytes = excluded.size_bytes,
                      object_path = excluded.object_path,
                      updated_at_utc = excluded.updated_at_utc,
                      upload_session_id = excluded.upload_session_id;

                    DELETE FROM upload_queue
                    WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                      AND {UploadQueueRecovery.PrefixPredicateSql("$prefix")};

                    INSERT INTO upload_queue_quarantine_policy(prefix, reason, created_at_utc)
                    VALUES($prefix, $reason, $now);
                    """;
                command.Parameters.AddWithValue("$prefix", prefix);
                command.Parameters.AddWithValue("$reason", reason);
                command.Parameters.AddWithValue("$now", now);
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            // Recovery state is dropped because rows left the live queue.
            UploadOperationConflictRecovery.ForgetQueue(this);
            // Requested and moved counts are equal here because the count was confirmed under the
            // same transaction.
            return new QueueQuarantineOutcome(true, count, bytes, count, null);
        });
    }

    /// <summary>
    /// Moves every pending row into quarantine with reason "authorization-epoch-N" and returns the
    /// rows moved; epoch 7 gives "authorization-epoch-7". No policy is written, so later upserts go
    /// to the live queue as usual.
    /// </summary>
    internal IReadOnlyList<DurableUploadQueueEntry> QuarantineForAuthorizationEpoch(int authorizationEpoch)
    {
        lock (_gate) return WithReopenRetry(() =>
        {
            using var transaction = _connection.BeginTransaction();
            List<DurableUploadQueueEntry> entries;
            using (var select = _connection.CreateCommand())
            {
                select.Transaction = transaction;
                // Rows are read first so the caller gets exactly the set moved by the statement
                // below in this transaction.
                select.CommandText = """
                    SELECT operation_id, relative_path, content_hash, size_bytes, object_path,
                           updated_at_utc, uploaded_at_utc, upload_session_id
                    FROM upload_queue
                    WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                    """;
                entries = ReadEntries(select);
            }
            // With nothing pending, the move is skipped but the empty transaction still commits.
            if (entries.Count > 0)
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // Same copy-then-delete order as QuarantineByPrefix, so restage permits survive
                // the move.
                command.CommandText = """
                    INSERT INTO upload_queue_quarantine
                      (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                       operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
                    SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                           operation_id, upload_session_id, $now, $reason
                    FROM upload_queue
                    WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                    ON CONFLICT(relative_path, content_hash) DO UPDATE SET
                      size_bytes = excluded.size_bytes,
                      object_path = excluded.object_path,
                      updated_at_utc = excluded.updated_at_utc,
                      upload_session_id = excluded.upload_session_id;

                    DELETE FROM upload_queue
                    WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;
                    """;
                command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                command.Parameters.AddWithValue("$reason", $"authorization-epoch-{authorizationEpoch}");
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            UploadOperationConflictRecovery.ForgetQueue(this);
            return entries;
        });
    }

    /// <summary>
    /// Lists rows quarantined by epoch, oldest quarantine first and then by path, with the epoch
    /// parsed from the reason. Rows whose reason passes the SQL filter but lacks the exact prefix
    /// or a parseable integer suffix are skipped.
    /// </summary>
    internal IReadOnlyList<AuthorizationEpochQuarantinedUpload> ListAuthorizationEpochQuarantine()
    {
        lock (_gate) return WithReopenRetry(() =>
        {
            using var command = _connection.CreateCommand();
            // LIKE matches the reason ignoring ASCII case, so the ordinal StartsWith below is the
            // check that counts.
            command.CommandText = """
                SELECT operation_id, relative_path, content_hash, size_bytes, object_path,
                       updated_at_utc, uploaded_at_utc, upload_session_id, quarantine_reason
                FROM upload_queue_quarantine
                WHERE quarantine_reason LIKE 'authorization-epoch-%'
                ORDER BY quarantined_at_utc ASC, relative_path ASC;
                """;
            using var reader = command.ExecuteReader();
            var uploads = new List<AuthorizationEpochQuarantinedUpload>();
            while (reader.Read())
            {
                // The reason sits in the ninth column, after the eight entry columns.
                string reason = reader.GetString(8);
                if (!reason.StartsWith("authorization-epoch-", StringComparison.Ordinal)
                    || !int.TryParse(reason["authorization-epoch-".Length..], out int epoch))
                    continue;
                uploads.Add(new AuthorizationEpochQuarantinedUpload(
                    new DurableUploadQueueEntry(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetInt64(3),
                        reader.GetString(4),
                        DateTimeOffset.Parse(reader.GetString(5)),
                        reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6)),
                        reader.IsDBNull(7) ? null : reader.GetString(7),
                        0L),
                    epoch));
            }
            return uploads;
        });
    }

    /// <summary>
    /// Settles epoch-quarantined rows: superseded ones are relabelled so they leave the epoch set
    /// but stay quarantined; restorable ones covered by a policy take that policy's reason and
    /// stay; restorable ones not covered go back to the live queue and are returned. Rows in
    /// neither list are untouched. Keys ignore case.
    /// </summary>
    internal IReadOnlyList<DurableUploadQueueEntry> ResolveAuthorizationEpochQuarantine(
        IReadOnlyList<DurableUploadQueueEntry> restorable,
        IReadOnlyList<DurableUploadQueueEntry> superseded)
    {
        lock (_gate) return WithReopenRetry(() =>
        {
            using var transaction = _connection.BeginTransaction();
            // Keys join path and hash with a NUL character so no path and hash pair can collide
            // with another.
            var restorableKeys = restorable
                .Select(entry => entry.RelativePath + "\0" + entry.ContentHash)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var supersededKeys = superseded
                .Select(entry => entry.RelativePath + "\0" + entry.ContentHash)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var restored = new List<DurableUploadQueueEntry>();
            var quarantined = new List<(DurableUploadQueueEntry Entry, bool PolicyCovered)>();
            using (var select = _connection.CreateCommand())
            {
                select.Transaction = transaction;
                // The ninth column flags whether any quarantine policy covers the path: equal
                // ignoring case, or the path starts with the prefix plus "/". Policy "Docs" covers
                // "docs/a.txt" but not "docs2/a.txt".
                select.CommandText = """
                    SELECT operation_id, relative_path, content_hash, size_bytes, object_path,
                           updated_at_utc, uploaded_at_utc, upload_session_id,
                           EXISTS (
                             SELECT 1 FROM upload_queue_quarantine_policy p
                             WHERE lower(upload_queue_quarantine.relative_path) = lower(p.prefix)
                                OR substr(lower(upload_queue_quarantine.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
                    FROM upload_queue_quarantine
                    WHERE quarantine_reason LIKE 'authorization-epoch-%';
                    """;
                using var reader = select.ExecuteReader();
                while (reader.Read())
                {
                    quarantined.Add((
                        new DurableUploadQueueEntry(
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetInt64(3),
                            reader.GetString(4),
                            DateTimeOffset.Parse(reader.GetString(5)),
                            reader.IsDBNull(6) ? null : DateTimeOffset.Parse(reader.GetString(6)),
                            reader.IsDBNull(7) ? null : reader.GetString(7),
                            0L),
                        reader.GetInt32(8) != 0));
                }
            }
            // Copies one row back to the live queue and removes its quarantine copy; INSERT OR
            // IGNORE leaves an existing live row for the same key in place.
            using var restore = _connection.CreateCommand();
            restore.Transaction = transaction;
            restore.CommandText = """
                INSERT OR IGNORE INTO upload_queue
                  (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                   operation_id, upload_session_id)
                SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                       operation_id, upload_session_id
                FROM upload_queue_quarantine
                WHERE quarantine_reason LIKE 'authorization-epoch-%'
                  AND relative_path = $path AND content_hash = $hash;

                DELETE FROM upload_queue_quarantine
                WHERE quarantine_reason LIKE 'authorization-epoch-%'
                  AND relative_path = $path AND content_hash = $hash;
                """;
            var restorePath = restore.Parameters.Add("$path", SqliteType.Text);
            var restoreHash = restore.Parameters.Add("$hash", SqliteType.Text);
            using var supersede = _connection.CreateCommand();
            supersede.Transaction = transaction;
            // Relabelling drops the "authorization-epoch-" prefix, so the row no longer appears in
            // ListAuthorizationEpochQuarantine or in later passes of this method.
            supersede.CommandText = """
                UPDATE upload_queue_quarantine
                SET quarantine_reason = 'authorization-superseded-reader-mutation'
                WHERE quarantine_reason LIKE 'authorization-epoch-%'
                  AND relative_path = $path AND content_hash = $hash;
                """;
            var supersedePath = supersede.Parameters.Add("$path", SqliteType.Text);
            var supersedeHash = supersede.Parameters.Add("$hash", SqliteType.Text);
            using var repolicy = _connection.CreateCommand();
            repolicy.Transaction = transaction;
            // When several policies cover the path, the longest prefix wins: with policies "a" and
            // "a/b", path "a/b/c" takes the reason of "a/b".
            repolicy.CommandText = """
                UPDATE upload_queue_quarantine
                SET quarantine_reason = (
                  SELECT p.reason FROM upload_queue_quarantine_policy p
                  WHERE lower(upload_queue_quarantine.relative_path) = lower(p.prefix)
                     OR substr(lower(upload_queue_quarantine.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
                  ORDER BY length(p.prefix) DESC LIMIT 1)
                WHERE quarantine_reason LIKE 'authorization-epoch-%'
                  AND relative_path = $path AND content_hash = $hash;
                """;
            var repolicyPath = repolicy.Parameters.Add("$path", SqliteType.Text);
            var repolicyHash = repolicy.Parameters.Add("$hash", SqliteType.Text);
            // Superseded is checked before restorable, so an entry present in both lists is
            // relabelled, not restored.
            foreach (var item in quarantined)
            {
                string key = item.Entry.RelativePath + "\0" + item.Entry.ContentHash;
                if (supersededKeys.Contains(key))
                {
                    supersedePath.Value = item.Entry.RelativePath;
                    supersedeHash.Value = item.Entry.ContentHash;
                    supersede.ExecuteNonQuery();
                }
                else if (restorableKeys.Contains(key))
                {
                    // A policy-covered row is not restored, since the insert trigger would send it
                    // straight back to quarantine.
                    if (item.PolicyCovered)
                    {
                        repolicyPath.Value = item.Entry.RelativePath;
                        repolicyHash.Value = item.Entry.ContentHash;
                        repolicy.ExecuteNonQuery();
                    }
                    else
                    {
                        // Restored rows come back with version_conflict_pending_apply at its
                        // default of 0.
                        restorePath.Value = item.Entry.RelativePath;
                        restoreHash.Value = item.Entry.ContentHash;
                        restore.ExecuteNonQuery();
                        restored.Add(item.Entry);
                    }
                }
            }
            // Only rows restored to the live queue are returned; relabelled rows are not reported.
            transaction.Commit();
            return restored;
        });
    }

    /// <summary>
    /// Releases a quarantine prefix back to the live queue. It refuses when another policy
    /// overlaps, when no exact policy exists and no rows match, when the count differs from
    /// expectedCount, when any row was quarantined for authorization, or when a live row already
    /// holds a quarantined key. Otherwise it drops the policy, copies the rows back and deletes
    /// them from quarantine in one transaction.
    /// </summary>
    public QueueQuarantineOutcome ReleaseByPrefix(string relativePathPrefix, int expectedCount)
    {
        // Normalized the same way as in QuarantineByPrefix, so the ordinal policy match below
        // compares like forms.
        string prefix = UploadQueueRecovery.NormalizePrefix(relativePathPrefix);
        lock (_gate) return WithReopenRetry(() =>
        {
            using var transaction = _connection.BeginTransaction();
            var policies = ReadPolicyPrefixes(transaction);
            // An exact policy match is case-sensitive, while overlap checks ignore case.
            bool exactPolicy = policies.Any(policy => string.Equals(policy, prefix, StringComparison.Ordinal));
            // With no exact policy, any overlapping policy blocks the release.
            if (!exactPolicy && policies.Any(policy => PrefixesIntersect(policy, prefix)))
                return new QueueQuarantineOutcome(false, 0, 0L, 0,
                    "a different active quarantine policy overlaps '" + prefix + "/' — release that prefix instead");
            // With an exact policy, any other overlapping policy, nested above or below, still
            // blocks the release.
            foreach (string other in policies)
            {
                if (!string.Equals(other, prefix, StringComparison.Ordinal) && PrefixesIntersect(other, prefix))
                    return new QueueQuarantineOutcome(false, 0, 0L, 0,
                        $"a different active quarantine policy '{other}/' still covers '{prefix}/' — release that prefix instead");
            }
            // An exact policy is counted with PrefixPredicateSqlCaseInsensitive; rows without a
            // policy are counted with PrefixPredicateSql.
            var (count, bytes) = exactPolicy
                ? CountQuarantinedUnderPrefix(transaction, prefix)
                : CountQuarantinedUnderPrefixExact(transaction, prefix);
            // Without a policy the release is allowed only for leftover rows matched by the exact
            // predicate.
            if (!exactPolicy && count == 0)
                return new QueueQuarantineOutcome(false, 0, 0L, 0,
                    "no active quarantine policy exactly named '" + prefix + "/' exists and no exact legacy quarantine rows are present");
            // A count mismatch writes nothing and reports the observed count for reconfirmation.
            if (count != expectedCount)
                return new QueueQuarantineOutcome(false, 0, 0L, count, null);
            using (var denied = _connection.CreateCommand())
            {
                denied.Transaction = transaction;
                // Any reason starting "authorization-" (epoch or superseded) under the prefix
                // blocks the whole release.
                denied.CommandText = """
                    SELECT COUNT(*) FROM upload_queue_quarantine
                    WHERE (lower(relative_path) = lower($prefix)
                       OR substr(lower(relative_path), 1, length($prefix) + 1) = lower($prefix) || '/')
                      AND quarantine_reason LIKE 'authorization-%';
                    """;
                denied.Parameters.AddWithValue("$prefix", prefix);
                int deniedCount = Convert.ToInt32(denied.ExecuteScalar() ?? 0);
                if (deniedCount > 0)
                    return new QueueQuarantineOutcome(false, 0, 0L, count,
                        $"{deniedCount} row(s) were created in a denied authorization epoch and cannot be released");
            }
            using (var occupied = _connection.CreateCommand())
            {
                occupied.Transaction = transaction;
                // A quarantined key that also has a live row would collide with the plain INSERT
                // below, so the release stops first.
                occupied.CommandText = """
                    SELECT COUNT(*)
                    FROM upload_queue_quarantine q
                    JOIN upload_queue u ON u.relative_path = q.relative_path AND u.content_hash = q.content_hash
                    WHERE (lower(q.relative_path) = lower($prefix)
                       OR substr(lower(q.relative_path), 1, length($prefix) + 1) = lower($prefix) || '/');
                    """;
                occupied.Parameters.AddWithValue("$prefix", prefix);
                int occupiedCount = Convert.ToInt32(occupied.ExecuteScalar() ?? 0);
                if (occupiedCount > 0)
                    return new QueueQuarantineOutcome(false, 0, 0L, count,
                        $"{occupiedCount} live queue row(s) already occupy (path, hash) slots of quarantined rows — resolve those rows first");
            }
            using (var release = _connection.CreateCommand())
            {
                release.Transaction = transaction;
                // The policy is deleted first; otherwise the insert trigger would see it and move
                // the restored rows straight back into quarantine. Rows are inserted into
                // upload_queue before their quarantine copies are deleted, so the v7 trigger finds
                // the live row and keeps restage permits.
                release.CommandText = """
                    DELETE FROM upload_queue_quarantine_policy WHERE prefix = $prefix;

                    INSERT INTO upload_queue
                      (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                       operation_id, upload_session_id)
                    SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                           operation_id, upload_session_id
                    FROM upload_queue_quarantine
                    WHERE (lower(relative_path) = lower($prefix)
                       OR substr(lower(relative_path), 1, length($prefix) + 1) = lower($prefix) || '/');

                    DELETE FROM upload_queue_quarantine
                    WHERE (lower(relative_path) = lower($prefix)
                       OR substr(lower(relative_path), 1, length($prefix) + 1) = lower($prefix) || '/');
                    """;
                release.Parameters.AddWithValue("$prefix", prefix);
                release.ExecuteNonQuery();
            }
            transaction.Commit();
            // Recovery state is dropped because the live queue gained rows.
            UploadOperationConflictRecovery.ForgetQueue(this);
            return new QueueQuarantineOutcome(true, count, bytes, count, null);
        });
    }

    /// <summary>
    /// Reads all policy prefixes inside the caller's transaction so the overlap checks see the same
    /// state the writes will.
    /// </summary>
    private IReadOnlyList<string> ReadPolicyPrefixes(SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT prefix FROM upload_queue_quarantine_policy;";
        using var reader = command.ExecuteReader();
        var prefixes = new List<string>();
        while (reader.Read())
            prefixes.Add(reader.GetString(0));
        return prefixes;
    }

    /// <summary>
    /// Compares ignoring case and by whole path components: "a/b" and "A" overlap, "ab" and "a" do
    /// not.
    /// </summary>
    internal static bool PrefixesIntersect(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
           || a.StartsWith(b + "/", StringComparison.OrdinalIgnoreCase)
           || b.StartsWith(a + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Counts pending rows and bytes under a prefix; the aggregate always yields one row, and
    /// COALESCE turns an empty set's null sum into 0.
    /// </summary>
    private (int Count, long SizeBytes) CountPendingUnderPrefix(SqliteTransaction transaction, string prefix)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM upload_queue
            WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
              AND {UploadQueueRecovery.PrefixPredicateSql("$prefix")};
            """;
        command.Parameters.AddWithValue("$prefix", prefix);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt64(1));
    }

    /// <summary>
    /// Same aggregate over quarantine rows using the case-insensitive prefix predicate.
    /// </summary>
    private (int Count, long SizeBytes) CountQuarantinedUnderPrefix(SqliteTransaction transaction, string prefix)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM upload_queue_quarantine
            WHERE {UploadQueueRecovery.PrefixPredicateSqlCaseInsensitive("$prefix")};
            """;
        command.Parameters.AddWithValue("$prefix", prefix);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt64(1));
    }

    /// <summary>
    /// Same aggregate over quarantine rows using PrefixPredicateSql, the form used when no exact
    /// policy exists.
    /// </summary>
    private (int Count, long SizeBytes) CountQuarantinedUnderPrefixExact(SqliteTransaction transaction, string prefix)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT COUNT(*), COALESCE(SUM(size_bytes), 0) FROM upload_queue_quarantine
            WHERE {UploadQueueRecovery.PrefixPredicateSql("$prefix")};
            """;
        command.Parameters.AddWithValue("$prefix", prefix);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt64(1));
    }

    /// <summary>
    /// Checks for any live row with this key, pending or not; UpsertCore calls it after commit to
    /// learn whether a trigger moved the row away.
    /// </summary>
    private bool RowIsInLiveQueue(string relativePath, string contentHash)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM upload_queue WHERE relative_path = $path AND content_hash = $hash LIMIT 1;";
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$hash", contentHash);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Returns all pending rows, oldest update first; runs under _gate but outside WithReopenRetry,
    /// and every entry has sequence 0.
    /// </summary>
    public IReadOnlyList<DurableUploadQueueEntry> ListPending()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc, upload_session_id
                FROM upload_queue
                WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                ORDER BY updated_at_utc ASC;
                """;
            return ReadEntries(command);
        }
    }

    /// <summary>
    /// Hands out pending rows in rowid order, limit at a time, sweeping up to a watermark fixed at
    /// the start of each pass and then starting over. With pending rowids 1 to 5 and limit 2, calls
    /// return 1-2, 3-4, 5, then 1-2 again.
    /// </summary>
    public IReadOnlyList<DurableUploadQueueEntry> ReadNextPendingWindow(int limit)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1, nameof(limit));
        lock (_gate)
        {
            // A finished pass, or a fresh store with both fields 0, starts a new pass with the
            // current maximum rowid.
            if (_pendingWindowAfterRowId >= _pendingWindowHighWatermark)
            {
                _pendingWindowAfterRowId = 0;
                _pendingWindowHighWatermark = GetPendingHighWatermark();
            }
            var batch = ListPendingWindow(_pendingWindowAfterRowId, _pendingWindowHighWatermark, limit);
            // An empty window mid-pass means the remaining rows went away; an empty window at the
            // start can hide rows added above the old watermark.
            if (batch.Count == 0)
            {
                long highWatermark = GetPendingHighWatermark();
                // Either case restarts from rowid 0 with the new watermark and reads once more.
                if (_pendingWindowAfterRowId > 0 || highWatermark > _pendingWindowHighWatermark)
                {
                    _pendingWindowAfterRowId = 0;
                    _pendingWindowHighWatermark = highWatermark;
                    batch = ListPendingWindow(0, _pendingWindowHighWatermark, limit);
                }
            }
            // Sequence carries the rowid; an empty result resets the cursor to 0.
            _pendingWindowAfterRowId = batch.Count > 0 ? batch[^1].Sequence : 0;
            return batch;
        }
    }

    /// <summary>
    /// Reads pending rows with rowid in the half-open range above afterRowId up to highWatermark,
    /// ascending, at most limit of them, with the rowid stored as the entry's sequence.
    /// </summary>
    public IReadOnlyList<DurableUploadQueueEntry> ListPendingWindow(long afterRowId, long highWatermark, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(afterRowId, nameof(afterRowId));
        ArgumentOutOfRangeException.ThrowIfNegative(highWatermark, nameof(highWatermark));
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1, nameof(limit));
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT rowid, operation_id, relative_path, content_hash, size_bytes, object_path,
                       updated_at_utc, uploaded_at_utc, upload_session_id
                FROM upload_queue
                WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                  AND rowid > $after AND rowid <= $high
                ORDER BY rowid ASC
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$after", afterRowId);
            command.Parameters.AddWithValue("$high", highWatermark);
            command.Parameters.AddWithValue("$limit", limit);
            using var reader = command.ExecuteReader();
            var entries = new List<DurableUploadQueueEntry>(limit);
            while (reader.Read())
            {
                entries.Add(new DurableUploadQueueEntry(
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt64(4),
                    reader.GetString(5),
                    DateTimeOffset.Parse(reader.GetString(6)),
                    reader.IsDBNull(7) ? null : DateTimeOffset.Parse(reader.GetString(7)),
                    reader.IsDBNull(8) ? null : reader.GetString(8),
                    reader.GetInt64(0)));
            }
            return entries;
        }
    }

    /// <summary>
    /// Returns up to limit pending rows whose path matches any given path ignoring ASCII case, in
    /// rowid order. Paths are de-duplicated ignoring case and queried in chunks, and the merged
    /// results are sorted and trimmed at the end.
    /// </summary>
    public IReadOnlyList<DurableUploadQueueEntry> ListPendingForPaths(IReadOnlyCollection<string> relativePaths, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1, nameof(limit));
        var entries = new List<DurableUploadQueueEntry>();
        // An empty path set returns an empty list without taking the lock.
        if (relativePaths.Count == 0)
            return entries;
        lock (_gate)
        {
            // Chunks of 200 keep each statement at 200 bound parameters or fewer.
            foreach (string[] chunk in relativePaths.Distinct(StringComparer.OrdinalIgnoreCase).Chunk(200))
            {
                using var command = _connection.CreateCommand();
                var names = new string[chunk.Length];
                for (int i = 0; i < chunk.Length; i++)
                {
                    // Parameter names are $p0, $p1 and so on; only these names enter the SQL text,
                    // never the paths.
                    names[i] = "$p" + i.ToString(CultureInfo.InvariantCulture);
                    command.Parameters.AddWithValue(names[i], chunk[i]);
                }
                // COLLATE NOCASE makes the IN comparison ignore ASCII letter case.
                command.CommandText = $"""
                    SELECT rowid, operation_id, relative_path, content_hash, size_bytes, object_path,
                           updated_at_utc, uploaded_at_utc, upload_session_id
                    FROM upload_queue
                    WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                      AND relative_path COLLATE NOCASE IN ({string.Join(", ", names)})
                    ORDER BY rowid ASC;
                    """;
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    entries.Add(new DurableUploadQueueEntry(
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3),
                        reader.GetInt64(4),
                        reader.GetString(5),
                        DateTimeOffset.Parse(reader.GetString(6)),
                        reader.IsDBNull(7) ? null : DateTimeOffset.Parse(reader.GetString(7)),
                        reader.IsDBNull(8) ? null : reader.GetString(8),
                        reader.GetInt64(0)));
                }
            }
        }
        // Each chunk returns its rows in rowid order, so the merged list is re-sorted before the
        // limit applies.
        return entries.OrderBy(entry => entry.Sequence).Take(limit).ToList();
    }

    /// <summary>
    /// Largest rowid in upload_queue, including uploaded rows, or 0 for an empty table.
    /// </summary>
    public long GetPendingHighWatermark()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COALESCE(MAX(rowid), 0) FROM upload_queue;";
            return Convert.ToInt64(command.ExecuteScalar() ?? 0L);
        }
    }

    /// <summary>
    /// Counts pending rows; converted from SQLite's integer result.
    /// </summary>
    public int CountPending()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM upload_queue WHERE uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0;";
            return Convert.ToInt32(command.ExecuteScalar() ?? 0);
        }
    }

    /// <summary>
    /// True when a pending row exists for this path and hash, whatever its operation id.
    /// </summary>
    public bool ContainsPending(string relativePath, string contentHash)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT 1 FROM upload_queue
                WHERE relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply = 0
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// True only when the scope is complete, the identity evidence is NoDispatch or Dispatched, and
    /// the row with this id, path and hash is uploaded, not quarantined, and has history with a
    /// dispatch in this scope.
    /// </summary>
    internal bool WasUploadedInScope(DurableUploadQueueEntry entry, UploadConflictRecoveryScope scope)
    {
        if (!scope.IsComplete)
            return false;
        lock (_gate) return WithReopenRetry(() =>
        {
            var evidence = UploadIdentityDispatchHistory.Read(_connection, entry.OperationId, scope.StorageKey);
            // Any other evidence value answers false before the join query runs.
            if (evidence is not (UploadIdentityEvidence.NoDispatch or UploadIdentityEvidence.Dispatched))
                return false;
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT 1 FROM upload_queue q
                JOIN upload_identity_history h ON h.operation_id=q.operation_id
                WHERE q.operation_id=$operation AND q.relative_path=$path AND q.content_hash=$hash
                  AND q.uploaded_at_utc IS NOT NULL AND q.quarantined_at_utc IS NULL
                  AND h.has_dispatch=1 AND h.scope_key=$scope
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$operation", entry.OperationId);
            command.Parameters.AddWithValue("$path", entry.RelativePath);
            command.Parameters.AddWithValue("$hash", entry.ContentHash);
            command.Parameters.AddWithValue("$scope", scope.StorageKey);
            return command.ExecuteScalar() is not null;
        });
    }

    /// <summary>
    /// True when a row with this id, path and hash carries an upload time; scope and quarantine are
    /// not considered.
    /// </summary>
    public bool WasUploaded(string operationId, string relativePath, string contentHash)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT 1 FROM upload_queue
                WHERE operation_id = $operationId AND relative_path = $path AND content_hash = $hash
                  AND uploaded_at_utc IS NOT NULL
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$operationId", operationId);
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// Drops and recreates the two quarantine triggers so they also require
    /// version_conflict_pending_apply = 0, leaving leased rows in the live queue. Each trigger
    /// refreshes an existing quarantine row, inserts one if absent with the longest matching
    /// policy's reason or "quarantine-policy", then deletes the live row. Rows with an upload time
    /// are not moved.
    /// </summary>
    private static void RecreateQuarantineTriggers(SqliteCommand command)
    {
        // References the v8 column, so this must run after the v8 step has added it.
        command.CommandText = """
            DROP TRIGGER IF EXISTS trg_upload_queue_quarantine_insert;
            DROP TRIGGER IF EXISTS trg_upload_queue_quarantine_update;

            CREATE TRIGGER trg_upload_queue_quarantine_insert
            AFTER INSERT ON upload_queue
            WHEN NEW.uploaded_at_utc IS NULL AND NEW.version_conflict_pending_apply = 0 AND EXISTS (
              SELECT 1 FROM upload_queue_quarantine_policy p
              WHERE lower(NEW.relative_path) = lower(p.prefix)
                 OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
            BEGIN
              UPDATE upload_queue_quarantine
              SET size_bytes = NEW.size_bytes,
                  object_path = NEW.object_path,
                  updated_at_utc = NEW.updated_at_utc,
                  upload_session_id = NEW.upload_session_id
              WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
              INSERT OR IGNORE INTO upload_queue_quarantine
                (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                 operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
              VALUES (
                NEW.relative_path, NEW.content_hash, NEW.size_bytes, NEW.object_path, NEW.updated_at_utc,
                NEW.uploaded_at_utc, NEW.operation_id, NEW.upload_session_id,
                strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
                COALESCE((SELECT p.reason FROM upload_queue_quarantine_policy p
                          WHERE lower(NEW.relative_path) = lower(p.prefix)
                             OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
                          ORDER BY length(p.prefix) DESC LIMIT 1), 'quarantine-policy'));
              DELETE FROM upload_queue
              WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
            END;

            CREATE TRIGGER trg_upload_queue_quarantine_update
            AFTER UPDATE ON upload_queue
            WHEN NEW.uploaded_at_utc IS NULL AND NEW.version_conflict_pending_apply = 0 AND EXISTS (
              SELECT 1 FROM upload_queue_quarantine_policy p
              WHERE lower(NEW.relative_path) = lower(p.prefix)
                 OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
            BEGIN
              UPDATE upload_queue_quarantine
              SET size_bytes = NEW.size_bytes,
                  object_path = NEW.object_path,
                  updated_at_utc = NEW.updated_at_utc,
                  upload_session_id = NEW.upload_session_id
              WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
              INSERT OR IGNORE INTO upload_queue_quarantine
                (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                 operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
              VALUES (
                NEW.relative_path, NEW.content_hash, NEW.size_bytes, NEW.object_path, NEW.updated_at_utc,
                NEW.uploaded_at_utc, NEW.operation_id, NEW.upload_session_id,
                strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
                COALESCE((SELECT p.reason FROM upload_queue_quarantine_policy p
                          WHERE lower(NEW.relative_path) = lower(p.prefix)
                             OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
                          ORDER BY length(p.prefix) DESC LIMIT 1), 'quarantine-policy'));
              DELETE FROM upload_queue
              WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
            END;
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Brings the schema to LatestKnownSchemaVersion. It first stamps a pre-versioned file, refuses
    /// a newer one, then runs each missing step in order inside one transaction, recreates the
    /// quarantine triggers, stores the version and ensures the removed-in-flight table. Any failure
    /// is reported and rethrown, and the uncommitted transaction is disposed.
    /// </summary>
    private void ApplyMigrations()
    {
        int version = GetUserVersion();
        // A file with user_version 0 but an upload_queue table is stamped 2 if it has
        // operation_id, else 1; this stamp is written before the transaction opens.
        if (version == 0 && HasTable("upload_queue"))
        {
            version = HasColumn("upload_queue", "operation_id") ? 2 : 1;
            SetUserVersion(version);
        }
        // The guard runs before any write in the transaction, so a newer schema is left as it is.
        if (version > LatestKnownSchemaVersion)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Agent upload-queue DB schema (v{version}) is newer than this build understands "
                + $"(v{LatestKnownSchemaVersion}); refusing to open the queue for sync/drain (fail-closed downgrade guard).",
                "agent-db", ["agent-uploadqueue-schema-ahead-fail-closed"]);
            throw new InvalidOperationException(
                $"upload-queue DB schema v{version} is newer than this build understands (v{LatestKnownSchemaVersion}); "
                + "refusing to sync/drain against it. Use a build at least as new as the one that created this DB.");
        }
        // Each step below runs only if version is lower than its number and then raises version,
        // so steps apply in order.
        try
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // A fresh file gets the original table; the later steps add columns to it.
            if (version < 1)
            {
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS upload_queue (
                      relative_path TEXT NOT NULL,
                      content_hash TEXT NOT NULL,
                      size_bytes INTEGER NOT NULL,
                      object_path TEXT NOT NULL,
                      updated_at_utc TEXT NOT NULL,
                      uploaded_at_utc TEXT NULL,
                      PRIMARY KEY(relative_path, content_hash)
                    );
                    """;
                command.ExecuteNonQuery();
                version = 1;
            }
            if (version < 2)
            {
                command.CommandText = "ALTER TABLE upload_queue ADD COLUMN operation_id TEXT NULL;";
                command.ExecuteNonQuery();
                // Existing rows receive random 16-byte ids written as lowercase hex so every row
                // has an operation id.
                command.CommandText = "UPDATE upload_queue SET operation_id = lower(hex(randomblob(16))) WHERE operation_id IS NULL OR operation_id = '';";
                command.ExecuteNonQuery();
                command.CommandText = "CREATE INDEX IF NOT EXISTS idx_upload_queue_operation_id ON upload_queue(operation_id);";
                command.ExecuteNonQuery();
                version = 2;
            }
            if (version < 3)
            {
                command.CommandText = "ALTER TABLE upload_queue ADD COLUMN upload_session_id TEXT NULL;";
                command.ExecuteNonQuery();
                command.CommandText = "CREATE INDEX IF NOT EXISTS idx_upload_queue_upload_session_id ON upload_queue(upload_session_id);";
                command.ExecuteNonQuery();
                version = 3;
            }
            if (version < 4)
            {
                command.CommandText = "ALTER TABLE upload_queue ADD COLUMN quarantined_at_utc TEXT NULL;";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE upload_queue ADD COLUMN quarantine_reason TEXT NULL;";
                command.ExecuteNonQuery();
                version = 4;
            }
            if (version < 5)
            {
                // Moves rows flagged quarantined into their own table, giving a missing reason the
                // value "migrated-from-v4", and adds the policy table and the first form of the
                // quarantine triggers.
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS upload_queue_quarantine (
                      relative_path TEXT NOT NULL,
                      content_hash TEXT NOT NULL,
                      size_bytes INTEGER NOT NULL,
                      object_path TEXT NOT NULL,
                      updated_at_utc TEXT NOT NULL,
                      uploaded_at_utc TEXT NULL,
                      operation_id TEXT NULL,
                      upload_session_id TEXT NULL,
                      quarantined_at_utc TEXT NOT NULL,
                      quarantine_reason TEXT NOT NULL,
                      PRIMARY KEY(relative_path, content_hash)
                    );

                    CREATE TABLE IF NOT EXISTS upload_queue_quarantine_policy (
                      prefix TEXT NOT NULL PRIMARY KEY,
                      reason TEXT NOT NULL,
                      created_at_utc TEXT NOT NULL
                    );

                    INSERT OR REPLACE INTO upload_queue_quarantine
                      (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                       operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
                    SELECT relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                           operation_id, upload_session_id, quarantined_at_utc, COALESCE(quarantine_reason, 'migrated-from-v4')
                    FROM upload_queue
                    WHERE quarantined_at_utc IS NOT NULL;

                    DELETE FROM upload_queue WHERE quarantined_at_utc IS NOT NULL;

                    CREATE TRIGGER IF NOT EXISTS trg_upload_queue_quarantine_insert
                    AFTER INSERT ON upload_queue
                    WHEN NEW.uploaded_at_utc IS NULL AND EXISTS (
                      SELECT 1 FROM upload_queue_quarantine_policy p
                      WHERE lower(NEW.relative_path) = lower(p.prefix)
                         OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
                    BEGIN
                      UPDATE upload_queue_quarantine
                      SET size_bytes = NEW.size_bytes,
                          object_path = NEW.object_path,
                          updated_at_utc = NEW.updated_at_utc,
                          upload_session_id = NEW.upload_session_id
                      WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
                      INSERT OR IGNORE INTO upload_queue_quarantine
                        (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                         operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
                      VALUES (
                        NEW.relative_path, NEW.content_hash, NEW.size_bytes, NEW.object_path, NEW.updated_at_utc,
                        NEW.uploaded_at_utc, NEW.operation_id, NEW.upload_session_id,
                        strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
                        COALESCE((SELECT p.reason FROM upload_queue_quarantine_policy p
                                  WHERE lower(NEW.relative_path) = lower(p.prefix)
                                     OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
                                  ORDER BY length(p.prefix) DESC LIMIT 1), 'quarantine-policy'));
                      DELETE FROM upload_queue
                      WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
                    END;

                    CREATE TRIGGER IF NOT EXISTS trg_upload_queue_quarantine_update
                    AFTER UPDATE ON upload_queue
                    WHEN NEW.uploaded_at_utc IS NULL AND EXISTS (
                      SELECT 1 FROM upload_queue_quarantine_policy p
                      WHERE lower(NEW.relative_path) = lower(p.prefix)
                         OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/')
                    BEGIN
                      UPDATE upload_queue_quarantine
                      SET size_bytes = NEW.size_bytes,
                          object_path = NEW.object_path,
                          updated_at_utc = NEW.updated_at_utc,
                          upload_session_id = NEW.upload_session_id
                      WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
                      INSERT OR IGNORE INTO upload_queue_quarantine
                        (relative_path, content_hash, size_bytes, object_path, updated_at_utc, uploaded_at_utc,
                         operation_id, upload_session_id, quarantined_at_utc, quarantine_reason)
                      VALUES (
                        NEW.relative_path, NEW.content_hash, NEW.size_bytes, NEW.object_path, NEW.updated_at_utc,
                        NEW.uploaded_at_utc, NEW.operation_id, NEW.upload_session_id,
                        strftime('%Y-%m-%dT%H:%M:%fZ', 'now'),
                        COALESCE((SELECT p.reason FROM upload_queue_quarantine_policy p
                                  WHERE lower(NEW.relative_path) = lower(p.prefix)
                                     OR substr(lower(NEW.relative_path), 1, length(p.prefix) + 1) = lower(p.prefix) || '/'
                                  ORDER BY length(p.prefix) DESC LIMIT 1), 'quarantine-policy'));
                      DELETE FROM upload_queue
                      WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
                    END;
                    """;
                command.ExecuteNonQuery();
                version = 5;
            }
            // Dispatch history tables come from UploadIdentityDispatchHistory within the same
            // transaction.
            if (version < 6)
            {
                UploadIdentityDispatchHistory.CreateSchema(_connection, transaction);
                version = 6;
            }
            if (version < 7)
            {
                // Adds the restage permit table and three triggers that drop a permit when its key
                // leaves both the live queue and quarantine, or when the live row is marked
                // uploaded. A move between the two tables keeps the permit as long as the other
                // table holds the key when the delete happens.
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS upload_queue_cached_restages (
                      relative_path TEXT NOT NULL,
                      content_hash TEXT NOT NULL,
                      size_bytes INTEGER NOT NULL,
                      object_path TEXT NOT NULL,
                      scope_key TEXT NOT NULL,
                      authorization_epoch INTEGER NOT NULL,
                      PRIMARY KEY(relative_path, content_hash)
                    );

                    CREATE TRIGGER IF NOT EXISTS trg_upload_queue_cached_restage_live_delete
                    AFTER DELETE ON upload_queue
                    WHEN NOT EXISTS (
                      SELECT 1 FROM upload_queue_quarantine q
                      WHERE q.relative_path = OLD.relative_path AND q.content_hash = OLD.content_hash)
                    BEGIN
                      DELETE FROM upload_queue_cached_restages
                      WHERE relative_path = OLD.relative_path AND content_hash = OLD.content_hash;
                    END;

                    CREATE TRIGGER IF NOT EXISTS trg_upload_queue_cached_restage_quarantine_delete
                    AFTER DELETE ON upload_queue_quarantine
                    WHEN NOT EXISTS (
                      SELECT 1 FROM upload_queue u
                      WHERE u.relative_path = OLD.relative_path AND u.content_hash = OLD.content_hash)
                    BEGIN
                      DELETE FROM upload_queue_cached_restages
                      WHERE relative_path = OLD.relative_path AND content_hash = OLD.content_hash;
                    END;

                    CREATE TRIGGER IF NOT EXISTS trg_upload_queue_cached_restage_settled
                    AFTER UPDATE OF uploaded_at_utc ON upload_queue
                    WHEN NEW.uploaded_at_utc IS NOT NULL
                    BEGIN
                      DELETE FROM upload_queue_cached_restages
                      WHERE relative_path = NEW.relative_path AND content_hash = NEW.content_hash;
                    END;
                    """;
                command.ExecuteNonQuery();
                version = 7;
            }
            // Version-conflict leases and winner observations arrive in one step.
            if (version < 8)
            {
                CreateVersionConflictPendingApplySchema(command);
                version = 8;
            }
            // Runs on every open, not only after a step, so the current trigger form is always in
            // place.
            RecreateQuarantineTriggers(command);
            // The version is written after the steps, in the same transaction as them.
            command.CommandText = $"PRAGMA user_version = {version};";
            command.ExecuteNonQuery();
            // Created outside the numbered steps with IF NOT EXISTS, so it is checked on every
            // open.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS upload_queue_removed_inflight (
                  operation_id TEXT PRIMARY KEY,
                  relative_path TEXT NOT NULL,
                  content_hash TEXT NOT NULL,
                  removed_at_utc TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS ix_upload_queue_removed_inflight_path_hash
                  ON upload_queue_removed_inflight(relative_path, content_hash);
                """;
            command.ExecuteNonQuery();
            transaction.Commit();
        }
        catch (Exception ex)
        {
            // The exception is rethrown after telemetry, so construction or reopening fails.
            VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                "Agent upload-queue DB migration failed; the durable upload queue could not be brought to the expected schema, so queued uploads may not persist for this folder.",
                ex);
            throw;
        }
    }

    /// <summary>
    /// Finds the operation id to reuse for a path and hash: from a live row not yet uploaded or
    /// from a quarantine row. Null, DBNull and blank values all return null so the caller mints a
    /// fresh id.
    /// </summary>
    private string? TryGetOperationId(string relativePath, string contentHash, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT operation_id FROM upload_queue
            WHERE relative_path = $path AND content_hash = $hash AND uploaded_at_utc IS NULL
            UNION ALL
            SELECT operation_id FROM upload_queue_quarantine
            WHERE relative_path = $path AND content_hash = $hash
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$hash", contentHash);
        object? value = command.ExecuteScalar();
        if (value is null || value == DBNull.Value)
            return null;
        string? operationId = Convert.ToString(value);
        return string.IsNullOrWhiteSpace(operationId) ? null : operationId;
    }

    private int GetUserVersion()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private void SetUserVersion(int version)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = $"PRAGMA user_version = {version};";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks up the name in sqlite_master, restricted to tables.
    /// </summary>
    private bool HasTable(string tableName)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        command.Parameters.AddWithValue("$name", tableName);
        return command.ExecuteScalar() is not null;
    }

    private bool HasColumn(string tableName, string columnName)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table);";
        command.Parameters.AddWithValue("$table", tableName);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(0), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Closes the connection under _gate so no command is mid-flight, then drops this store's
    /// recovery state.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _connection.Dispose();
            UploadOperationConflictRecovery.ForgetQueue(this);
        }
    }

    /// <summary>
    /// Created on first use by LazyInitializer. Its factory opens in-flight leases with size 0, so
    /// attempts raise the in-flight count without adding bytes.
    /// </summary>
    internal UploadAttemptSingleFlight UploadAttempts =>
        LazyInitializer.EnsureInitialized(
            ref _uploadAttempts,
            () => new UploadAttemptSingleFlight(operationId => EnterInFlightUpload(operationId, 0L)));

    /// <summary>
    /// Number of distinct operations with at least one open lease.
    /// </summary>
    internal int InFlightUploadCount
    {
        get
        {
            lock (_inFlightGate)
                return _inFlightUploads.Count;
        }
    }

    /// <summary>
    /// Counts one more lease for the operation and keeps the largest size seen; negative sizes
    /// count as 0. Entering 100 then 0 for the same operation gives count 2 and size 100. The
    /// returned lease undoes one entry when disposed.
    /// </summary>
    internal IDisposable EnterInFlightUpload(string operationId, long sizeBytes)
    {
        long size = Math.Max(0L, sizeBytes);
        lock (_inFlightGate)
        {
            _inFlightUploads[operationId] = _inFlightUploads.TryGetValue(operationId, out var current)
                ? (current.Count + 1, Math.Max(current.SizeBytes, size))
                : (1, size);
        }
        return new InFlightUploadLease(this, operationId);
    }

    /// <summary>
    /// Totals the pending list, then adds in-flight operations absent from it, such as ones marked
    /// uploaded or removed while still transferring. With pending A(10) and B(20) and in-flight B
    /// and C(5), it returns 2 in flight, 3 queued and 35 bytes.
    /// </summary>
    internal (int InFlightCount, int QueuedCount, long QueuedBytes) MeasureQueueWithInFlight(
        IReadOnlyList<DurableUploadQueueEntry> pendingUploads)
    {
        int count = pendingUploads.Count;
        long bytes = 0;
        foreach (var entry in pendingUploads)
            bytes += entry.SizeBytes;
        lock (_inFlightGate)
        {
            // With nothing in flight the pending totals are returned without building the id set.
            if (_inFlightUploads.Count == 0)
                return (0, count, bytes);
            var pendingOperationIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in pendingUploads)
                pendingOperationIds.Add(entry.OperationId);
            // In-flight operations already in the pending list are not counted twice.
            foreach (var (operationId, inFlight) in _inFlightUploads)
            {
                if (!pendingOperationIds.Contains(operationId))
                {
                    count++;
                    bytes += inFlight.SizeBytes;
                }
            }
            return (_inFlightUploads.Count, count, bytes);
        }
    }

    /// <summary>
    /// Builds a status report from pending and in-flight totals: Blocked when a cause remains after
    /// UploadsHeldStatus.Apply, Uploading when anything is queued or in flight, else Idle. A
    /// no-subscriber hold adds whole hours held and may replace a None or UploadsHeld cause. The
    /// report passes through SyncStatusInvariant.Normalize.
    /// </summary>
    internal SyncStatusReport ProjectUploadStatus(
        string folderId, SyncCause initialCause, bool coordinationHeld, DateTimeOffset nowUtc)
    {
        var pending = ListPending();
        var (inFlightCount, queuedCount, queuedBytes) = MeasureQueueWithInFlight(pending);
        // The held-uploads rule sees the combined queued count, including in-flight operations no
        // longer pending.
        var cause = UploadsHeldStatus.Apply(initialCause, coordinationHeld, queuedCount);
        var phase = SyncPhase.Idle;
        // The phase is chosen before the no-subscriber check below, which can change the cause but
        // not the phase.
        if (cause != SyncCause.None)
            phase = SyncPhase.Blocked;
        else if (queuedCount > 0 || inFlightCount > 0)
            phase = SyncPhase.Uploading;
        int holdHours = 0;
        if (NoSubscriberHoldTracker.IsHoldingWithoutInFlight(inFlightCount))
        {
            // The cast truncates toward zero: 2.9 hours held reports 2.
            holdHours = (int)NoSubscriberHoldTracker.HeldFor(nowUtc).TotalHours;
            if (cause is SyncCause.None or SyncCause.UploadsHeld)
                cause = SyncCausePriority.SelectPrimary(cause, SyncCause.NoSubscriberHold);
        }
        return SyncStatusInvariant.Normalize(new SyncStatusReport
        {
            FolderId = folderId,
            ReportedAtUtc = nowUtc,
            Phase = phase,
            Cause = cause,
            FilesTotal = queuedCount,
            FilesDone = 0,
            BytesTotal = queuedBytes,
            BytesDone = 0L,
            QueuedUploads = queuedCount,
            NoSubscriberHoldHours = holdHours,
        });
    }

    /// <summary>
    /// Releases one lease: an unknown id is ignored, the last lease removes the entry, and the
    /// stored size is kept otherwise.
    /// </summary>
    private void ExitInFlightUpload(string operationId)
    {
        lock (_inFlightGate)
        {
            if (!_inFlightUploads.TryGetValue(operationId, out var current))
                return;
            if (current.Count <= 1)
            {
                _inFlightUploads.Remove(operationId);
                return;
            }
            _inFlightUploads[operationId] = (current.Count - 1, current.SizeBytes);
        }
    }

    /// <summary>
    /// Pending check that requires the operation id to match as well as path and hash.
    /// </summary>
    internal bool ContainsPendingOperation(DurableUploadQueueEntry entry)
    {
        return ContainsPendingOperation(entry.OperationId, entry.RelativePath, entry.ContentHash);
    }

    /// <summary>
    /// Forgets every single-flight attempt whose operation, path and hash no longer name a pending
    /// row; it runs one query per attempt key.
    /// </summary>
    private void RetireUnavailableUploadAttempts()
    {
        UploadAttempts.ForgetWhere(key => !ContainsPendingOperation(key.OperationId, key.Path, key.Hash));
    }

    /// <summary>
    /// Takes _gate again; the reentrant lock lets it run inside WithReopenRetry while the caller
    /// holds it.
    /// </summary>
    private bool ContainsPendingOperation(string operationId, string relativePath, string contentHash)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                                  SELECT 1 FROM upload_queue
                                  WHERE operation_id=$operation AND relative_path=$path AND content_hash=$hash
                                    AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL AND version_conflict_pending_apply=0
                                  LIMIT 1;
                                  """;
            command.Parameters.AddWithValue("$operation", operationId);
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$hash", contentHash);
            return command.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// One-time startup step that folds dispatches interrupted by a previous run into history,
    /// returning the folded count. It must run before any version-conflict marking and only once.
    /// The database path must be this folder's current or legacy queue file, the owner is
    /// validated, and the file's identity is captured and compared again before commit; a change
    /// throws and rolls the fold back.
    /// </summary>
    internal long RecoverInterruptedDispatchesAtStartup(
        VellaTor.Agent.DownloadFinalizationRecovery.StartupOwner owner)
    {
        lock (_gate)
        {
            // The completed flag is set only after success, so a failed recovery may be attempted
            // again.
            if (_dispatchLifetimeStarted || _dispatchStartupRecoveryCompleted)
                throw new InvalidOperationException(
                    "Dispatch recovery requires startup before mutation workers.");
            // Path comparison ignores case on Windows and is exact elsewhere.
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // Both sides are made full paths so differing spellings of the same location compare
            // equal.
            string full = Path.GetFullPath(_dbPath);
            string current = Path.GetFullPath(Path.Combine(
                VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(owner.FolderRoot),
                "queue", "upload-queue.db"));
            string legacy = Path.GetFullPath(Path.Combine(
                VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(owner.FolderRoot),
                "agent-queue.db"));
            // A store opened on any other file is refused.
            if (!string.Equals(full, current, comparison)
                && !string.Equals(full, legacy, comparison))
                throw new InvalidOperationException(
                    "Startup ownership does not belong to this queue.");
            owner.Validate();
            // Recheck the exact ownership witness while the only startup fold/commit executes.
            string relativeDb = Path.GetRelativePath(owner.FolderRoot, full).Replace('\\', '/');
            // The identity is captured against the owner's root identity before the transaction
            // for later comparison.
            var dbIdentity = RootedInboundMutation.CaptureFileIdentity(
                owner.FolderRoot, relativeDb, owner.RootIdentity);
            // Runs inside WithReopenRetry, so after a reopen the whole validate, fold and compare
            // sequence runs again.
            long folded = WithReopenRetry(() =>
            {
                owner.Validate();
                using var transaction = _connection.BeginTransaction();
                long result = UploadIdentityDispatchHistory.FoldInterruptedAtStartup(
                    _connection, transaction);
                owner.Validate();
                // A differing identity throws IOException before Commit, so the disposed
                // transaction discards the fold.
                if (!string.Equals(
                    dbIdentity,
                    RootedInboundMutation.CaptureFileIdentity(
                        owner.FolderRoot, relativeDb, owner.RootIdentity),
                    StringComparison.Ordinal))
                    throw new IOException("Queue binding changed during startup recovery.");
                transaction.Commit();
                return result;
            });
            // Not set if anything above threw.
            _dispatchStartupRecoveryCompleted = true;
            return folded;
        }
    }

    /// <summary>
    /// Adds the lease flag column with a 0 or 1 check, the lease table (one lease per path and
    /// hash), the producer lifetime on dispatch intents, the startup recovery table and two BEFORE
    /// triggers, then the winner observation table. The triggers use RAISE(IGNORE), which silently
    /// skips a delete or a disallowed update of a leased row without raising an error.
    /// </summary>
    private static void CreateVersionConflictPendingApplySchema(SqliteCommand command)
    {
        command.CommandText = """
            ALTER TABLE upload_queue ADD COLUMN version_conflict_pending_apply INTEGER NOT NULL DEFAULT 0
              CHECK(version_conflict_pending_apply IN (0, 1));
            CREATE TABLE upload_queue_version_conflict_pending_apply (
              lease_id TEXT NOT NULL PRIMARY KEY,
              operation_id TEXT NOT NULL,
              relative_path TEXT NOT NULL,
              content_hash TEXT NOT NULL,
              size_bytes INTEGER NOT NULL,
              object_path TEXT NOT NULL,
              updated_at_utc TEXT NOT NULL,
              scope_key TEXT NULL,
              root_identity TEXT NULL,
              UNIQUE(relative_path, content_hash)
            );

            -- Recovery appends proof markers and conservatively folds possibility into history. It does
            -- not delete any original dispatch evidence, queue entry, staged object or published copy.
            ALTER TABLE upload_identity_dispatch_intents ADD COLUMN producer_lifetime TEXT NULL;
            CREATE TABLE upload_identity_startup_recoveries (
              attempt_token TEXT NOT NULL PRIMARY KEY,
              operation_id TEXT NOT NULL,
              scope_key TEXT NOT NULL,
              declared_keyed INTEGER NOT NULL CHECK(declared_keyed IN (0,1)),
              producer_lifetime TEXT NULL
            );

            -- Protect custody even when a generic writer misses an eligibility predicate. Only exact
            -- retirement removes the lease and its queue row together inside one transaction.
            CREATE TRIGGER trg_upload_queue_version_conflict_delete
            BEFORE DELETE ON upload_queue
            WHEN EXISTS (SELECT 1 FROM upload_queue_version_conflict_pending_apply l
                         WHERE l.operation_id = OLD.operation_id AND l.relative_path = OLD.relative_path
                           AND l.content_hash = OLD.content_hash)
            BEGIN SELECT RAISE(IGNORE); END;
            CREATE TRIGGER trg_upload_queue_version_conflict_update
            BEFORE UPDATE ON upload_queue
            WHEN EXISTS (SELECT 1 FROM upload_queue_version_conflict_pending_apply l
                         WHERE l.operation_id = OLD.operation_id AND l.relative_path = OLD.relative_path
                           AND l.content_hash = OLD.content_hash)
             AND (NEW.operation_id != OLD.operation_id OR NEW.relative_path != OLD.relative_path
                  OR NEW.content_hash != OLD.content_hash OR NEW.size_bytes != OLD.size_bytes
                  OR NEW.object_path != OLD.object_path OR NEW.uploaded_at_utc IS NOT NULL
                  OR NEW.version_conflict_pending_apply != 1)
            BEGIN SELECT RAISE(IGNORE); END;
            """;
        try
        {
            // Draining the reader steps through every statement of the batch before the next
            // schema step runs.
            using (var reader = command.ExecuteReader()) while (reader.Read() || reader.NextResult()) { }
            CreateVersionConflictWinnerObservationSchema(command);
        }
        catch (Exception)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Agent upload-queue v8 migration failed; the queue could not be upgraded.",
                "agent-db", ["agent-uploadqueue-v8-migration-failed"]);
            throw;
        }
    }

    /// <summary>
    /// Puts a pending row under a version-conflict lease: flips its flag and clears its session,
    /// inserts a lease row with a new GUID, reads the lease back and commits only if it matches.
    /// Scope and root identity must be supplied together and be non-blank, or both omitted. Returns
    /// null without committing when the row no longer qualifies or the lease read back differs.
    /// </summary>
    internal VersionConflictPendingApplyLease? MarkVersionConflictPendingApply(
        DurableUploadQueueEntry expected, string? scopeKey = null, string? rootIdentity = null)
    {
        // One of the two without the other, or a blank value, throws before any lock or database
        // work.
        if ((scopeKey is null) != (rootIdentity is null)
            || (scopeKey is not null && (string.IsNullOrWhiteSpace(scopeKey)
                || string.IsNullOrWhiteSpace(rootIdentity))))
            throw new ArgumentException("Scope and root binding must be supplied together.");
        lock (_gate)
        {
            // Set before the database work, so startup recovery is refused from here on even if
            // marking then fails.
            _dispatchLifetimeStarted = true;
            return WithReopenRetry(() =>
            {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The row must match the expected id, path, hash, size and object path and be pending.
            // With a scope, no history row may bind the operation to a different scope. Any
            // dispatch intent for the operation blocks marking unless it came from another
            // producer lifetime and has a matching startup recovery record folded into version-1
            // history with a dispatch recorded.
            command.CommandText = """
                UPDATE upload_queue SET version_conflict_pending_apply=1, upload_session_id=NULL
                WHERE operation_id=$operation AND relative_path=$path AND content_hash=$hash
                 AND size_bytes=$size AND object_path=$object AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL
                 AND version_conflict_pending_apply=0
                 AND ($scope IS NULL OR NOT EXISTS(SELECT 1 FROM upload_identity_history h
                 WHERE h.operation_id=upload_queue.operation_id AND h.scope_key IS NOT NULL AND h.scope_key<>$scope))
                 AND NOT EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i
                 WHERE i.operation_id=upload_queue.operation_id AND NOT
                (i.producer_lifetime IS NOT $producerLifetime AND EXISTS (
                 SELECT 1 FROM upload_identity_startup_recoveries r
                 JOIN upload_identity_history h ON h.operation_id=i.operation_id
                 WHERE r.attempt_token=i.attempt_token AND r.operation_id=i.operation_id
                 AND r.scope_key=i.scope_key AND r.declared_keyed=i.declared_keyed
                 AND r.producer_lifetime IS i.producer_lifetime
                 AND h.evidence_version=1 AND h.scope_key=i.scope_key AND h.legacy_unknown IN (0,1)
                 AND h.may_have_keyed_dispatch IN (0,1) AND h.has_dispatch=1
                 AND h.may_have_keyed_dispatch>=i.declared_keyed)));
                """;
            // BindExpected supplies $operation, $path, $hash, $size and $object.
            BindExpected(command, expected);
            command.Parameters.AddWithValue("$scope", scopeKey ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$producerLifetime", UploadIdentityDispatchHistory.ProducerLifetime);
            // Exactly one row must change; zero means the row moved on or a guard blocked it, and
            // the transaction is discarded.
            if (command.ExecuteNonQuery() != 1) return null;
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            // INSERT OR IGNORE leaves an older lease for the same path and hash in place; the
            // read-back check below then rejects it.
            insert.CommandText = """
                INSERT OR IGNORE INTO upload_queue_version_conflict_pending_apply
                  (lease_id, operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, scope_key, root_identity)
                VALUES ($lease, $operation, $path, $hash, $size, $object, $updated, $scope, $root);
                """;
            BindExpected(insert, expected);
            insert.Parameters.AddWithValue("$scope", scopeKey ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$root", rootIdentity ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$lease", Guid.NewGuid().ToString("N"));
            insert.Parameters.AddWithValue("$updated", expected.UpdatedAtUtc.ToString("O"));
            insert.ExecuteNonQuery();
            // The lease is read by path and hash inside the same transaction.
            var lease = ReadVersionConflictPendingApply(expected.RelativePath, expected.ContentHash, transaction);
            // Never emit a stale or conflicting custody object. The transaction is disposed without commit.
            if (lease is null || !SameCustody(lease.Entry, expected) || lease.ScopeKey != scopeKey || lease.RootIdentity != rootIdentity)
                return null;
            // Committed only once the stored lease matches the expected custody, scope and root.
            transaction.Commit();
            return lease;
            });
        }
    }

    /// <summary>
    /// Collects the content hashes still referenced: not-yet-uploaded live and quarantine rows plus
    /// every lease. The set ignores case and skips null or blank hashes.
    /// </summary>
    internal HashSet<string> EnumerateRetainedObjectHashes()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // UNION removes duplicates across the three sources.
            command.CommandText = """
                SELECT content_hash FROM upload_queue WHERE uploaded_at_utc IS NULL
                UNION SELECT content_hash FROM upload_queue_quarantine WHERE uploaded_at_utc IS NULL
                UNION SELECT content_hash FROM upload_queue_version_conflict_pending_apply;
                """;
            using var reader = command.ExecuteReader();
            var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read()) if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0))) hashes.Add(reader.GetString(0));
            return hashes;
        }
    }

    /// <summary>
    /// Lists leases for an exact path, ordered by lease id, which is a random GUID.
    /// </summary>
    internal IReadOnlyList<VersionConflictPendingApplyLease> ListVersionConflictPendingApply(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = """
                SELECT lease_id, operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, scope_key, root_identity
                FROM upload_queue_version_conflict_pending_apply WHERE relative_path = $path ORDER BY lease_id;
                """;
            command.Parameters.AddWithValue("$path", relativePath);
            using var reader = command.ExecuteReader();
            var leases = new List<VersionConflictPendingApplyLease>();
            while (reader.Read()) leases.Add(ReadLease(reader));
            return leases;
        }
    }

    /// <summary>
    /// Ends a lease and removes its queue row together. The lease is deleted first because the
    /// BEFORE DELETE trigger silently skips deleting a queue row that still has a lease. If either
    /// delete does not affect exactly one row, false is returned and the transaction discarded.
    /// </summary>
    internal bool RetireVersionConflictPendingApply(VersionConflictPendingApplyLease expected)
    {
        lock (_gate) return WithReopenRetry(() =>
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // IS compares scope and root so that null matches null.
            command.CommandText = """
                DELETE FROM upload_queue_version_conflict_pending_apply
                WHERE lease_id = $lease AND operation_id = $operation AND relative_path = $path AND content_hash = $hash
                  AND size_bytes = $size AND object_path = $object
                  AND scope_key IS $scope AND root_identity IS $root;
                """;
            BindExpected(command, expected.Entry);
            command.Parameters.AddWithValue("$scope", expected.ScopeKey ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$root", expected.RootIdentity ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$lease", expected.LeaseId);
            // A lease changed or already retired leaves the queue row untouched.
            if (command.ExecuteNonQuery() != 1) return false;
            using var delete = _connection.CreateCommand();
            delete.Transaction = transaction;
            // The row must still carry the lease flag and be unuploaded and unquarantined, so a
            // row changed after leasing is not deleted.
            delete.CommandText = """
                DELETE FROM upload_queue
                WHERE operation_id = $operation AND relative_path = $path AND content_hash = $hash
                  AND size_bytes = $size AND object_path = $object AND version_conflict_pending_apply = 1
                  AND uploaded_at_utc IS NULL AND quarantined_at_utc IS NULL;
                """;
            BindExpected(delete, expected.Entry);
            // Returning false here also discards the lease delete, since the transaction is never
            // committed.
            if (delete.ExecuteNonQuery() != 1) return false;
            UploadIdentityDispatchHistory.RemoveUnownedSettledHistory(_connection, transaction);
            transaction.Commit();
            UploadOperationConflictRecovery.ForgetRetiredEntry(
                this, expected.Entry.OperationId, expected.Entry.RelativePath, expected.Entry.ContentHash);
            return true;
        });
    }

    /// <summary>
    /// Reads the lease for a path and hash inside the given transaction; the unique key allows at
    /// most one.
    /// </summary>
    private VersionConflictPendingApplyLease? ReadVersionConflictPendingApply(
        string relativePath, string contentHash, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT lease_id, operation_id, relative_path, content_hash, size_bytes, object_path, updated_at_utc, scope_key, root_identity
            FROM upload_queue_version_conflict_pending_apply WHERE relative_path = $path AND content_hash = $hash;
            """;
        command.Parameters.AddWithValue("$path", relativePath);
        command.Parameters.AddWithValue("$hash", contentHash);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadLease(reader) : null;
    }

    /// <summary>
    /// Column order: lease id, the five custody fields, updated time, scope key, root identity.
    /// Upload time and session are null and sequence is 0.
    /// </summary>
    private static VersionConflictPendingApplyLease ReadLease(SqliteDataReader reader) =>
        new(reader.GetString(0), new DurableUploadQueueEntry(reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetInt64(4), reader.GetString(5), DateTimeOffset.Parse(reader.GetString(6)), null, null, 0L),
            reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8));

    /// <summary>
    /// Custody compares id, path, hash, size and object path; the updated time is ignored.
    /// </summary>
    private static bool SameCustody(DurableUploadQueueEntry left, DurableUploadQueueEntry right)
        => left.OperationId == right.OperationId && left.RelativePath == right.RelativePath && left.ContentHash == right.ContentHash
           && left.SizeBytes == right.SizeBytes && left.ObjectPath == right.ObjectPath;
    /// <summary>
    /// Binds the five custody parameters; any command using it must name them $operation, $path,
    /// $hash, $size and $object.
    /// </summary>
    private static void BindExpected(SqliteCommand command, DurableUploadQueueEntry expected)
    {
        command.Parameters.AddWithValue("$operation", expected.OperationId);
        command.Parameters.AddWithValue("$path", expected.RelativePath);
        command.Parameters.AddWithValue("$hash", expected.ContentHash);
        command.Parameters.AddWithValue("$size", expected.SizeBytes);
        command.Parameters.AddWithValue("$object", expected.ObjectPath);
    }

    /// <summary>
    /// Forwards to the per-path registry; the store's database methods do not take this lock
    /// themselves.
    /// </summary>
    internal Task<IDisposable> AcquireVersionConflictPathAsync(
        string relativePath,
        CancellationToken cancellationToken) =>
        _versionConflictPathLocks.AcquireAsync(relativePath, cancellationToken);

    /// <summary>
    /// The primary key spans the lease, scope, root and the whole winner identity, so INSERT OR
    /// IGNORE drops a repeat of the same observation while a different winner adds a row. Checks
    /// require a positive winner version and a non-negative size.
    /// </summary>
    private static void CreateVersionConflictWinnerObservationSchema(SqliteCommand command)
    {
        command.CommandText = """
            CREATE TABLE upload_queue_version_conflict_winner_observations (
             lease_id TEXT NOT NULL,
             operation_id TEXT NOT NULL,
             relative_path TEXT NOT NULL,
             losing_hash TEXT NOT NULL,
             losing_size INTEGER NOT NULL,
             losing_object_path TEXT NOT NULL,
             scope_key TEXT NOT NULL,
             root_identity TEXT NOT NULL,
             winner_id TEXT NOT NULL,
             winner_version INTEGER NOT NULL CHECK(winner_version>0),
             winner_hash TEXT NOT NULL,
             winner_size INTEGER NOT NULL CHECK(winner_size>=0),
             winner_file_identity TEXT NOT NULL,
             PRIMARY KEY(lease_id,scope_key,root_identity,winner_id,winner_version,winner_hash,winner_size,winner_file_identity)
            );
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Records which version won against every losing lease on a path. It validates scope and
    /// authorization, requires the losing set to be non-empty, free of duplicate lease ids and
    /// equal in size to all leases stored for the path, checks each lease against the stored row,
    /// inserts one observation per lease and validates again before commit. Any mismatch throws
    /// InvalidOperationException and the writes are discarded.
    /// </summary>
    internal void RecordVersionConflictWinnerObservation(
        VersionConflictWinnerObservation observation,
        UploadConflictRecoveryScope expectedScope,
        VellaTor.Agent.LocalMutationAuthorizationObservation expectedAuthorization)
    {
        lock (_gate) WithReopenRetry(() =>
        {
            // Checked inside the retry body, so a reopen checks again before writing.
            ValidateObservationAuthorization(
                expectedScope, observation.ScopeKey, expectedAuthorization);
            using var transaction = _connection.BeginTransaction();
            using var count = _connection.CreateCommand();
            count.Transaction = transaction;
            count.CommandText =
                "SELECT COUNT(*) FROM upload_queue_version_conflict_pending_apply WHERE relative_path=$path;";
            count.Parameters.AddWithValue("$path", observation.RelativePath);
            // Comparing with the stored count makes the supplied set cover every lease on the
            // path, not a subset.
            if (observation.LosingLeases.Count == 0
                || observation.LosingLeases.Select(lease => lease.LeaseId).Distinct().Count()
                    != observation.LosingLeases.Count
                || Convert.ToInt64(count.ExecuteScalar()) != observation.LosingLeases.Count)
                throw new InvalidOperationException("The exact losing-version set changed.");
            foreach (var lease in observation.LosingLeases)
            {
                // Each lease must still equal its stored row and share the observation's path,
                // scope and root.
                if (ReadVersionConflictPendingApply(
                        lease.Entry.RelativePath, lease.Entry.ContentHash, transaction) != lease
                    || lease.Entry.RelativePath != observation.RelativePath
                    || lease.ScopeKey != observation.ScopeKey
                    || lease.RootIdentity != observation.RootIdentity)
                    throw new InvalidOperationException("An exact losing-version lease changed.");
                using var insert = _connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT OR IGNORE INTO upload_queue_version_conflict_winner_observations
                    (lease_id,operation_id,relative_path,losing_hash,losing_size,losing_object_path,scope_key,root_identity,
                     winner_id,winner_version,winner_hash,winner_size,winner_file_identity)
                    VALUES($lease,$operation,$path,$hash,$size,$object,$scope,$root,$winner,$version,$winnerHash,$winnerSize,$winnerIdentity);
                    """;
                BindExpected(insert, lease.Entry);
                insert.Parameters.AddWithValue("$lease", lease.LeaseId);
                insert.Parameters.AddWithValue("$scope", observation.ScopeKey);
                insert.Parameters.AddWithValue("$root", observation.RootIdentity);
                insert.Parameters.AddWithValue("$winner", observation.WinnerId);
                insert.Parameters.AddWithValue("$version", observation.WinnerVersion);
                insert.Parameters.AddWithValue("$winnerHash", observation.WinnerHash);
                insert.Parameters.AddWithValue("$winnerSize", observation.WinnerSize);
                insert.Parameters.AddWithValue("$winnerIdentity", observation.WinnerFileIdentity);
                insert.ExecuteNonQuery();
            }
            // Rechecked after the inserts so a scope or authority change during the writes
            // prevents the commit.
            ValidateObservationAuthorization(
                expectedScope, observation.ScopeKey, expectedAuthorization);
            transaction.Commit();
        });
    }

    /// <summary>
    /// Throws unless the scope is complete, keyed like the stored observation and still current,
    /// and the authorization is still granted at the same epoch as observed.
    /// </summary>
    private static void ValidateObservationAuthorization(
        UploadConflictRecoveryScope expectedScope,
        string storedScopeKey,
        VellaTor.Agent.LocalMutationAuthorizationObservation expected)
    {
        if (!expectedScope.IsComplete
            || expectedScope.StorageKey != storedScopeKey
            || !UploadOperationConflictRecovery.IsCurrentScope(expectedScope))
            throw new InvalidOperationException(
                "Principal lifetime changed before recording the observation.");
        var current = VellaTor.Agent.AgentReaderMode.PeekMutationAuthorization();
        if (!expected.Authorized || !current.Authorized || expected.Epoch != current.Epoch)
            throw new InvalidOperationException(
                "Writing authority changed before recording the observation.");
    }

    /// <summary>
    /// Lease returned by EnterInFlightUpload; disposing it releases one in-flight count for its
    /// operation.
    /// </summary>
    private sealed class InFlightUploadLease : IDisposable
    {
        private readonly DurableUploadQueueStore _owner;
        private readonly string _operationId;
        private int _disposed;

        public InFlightUploadLease(DurableUploadQueueStore owner, string operationId)
        {
            _owner = owner;
            _operationId = operationId;
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose, on any thread, release the count,
            // so disposing twice does not undercount.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.ExitInFlightUpload(_operationId);
        }
    }
}
