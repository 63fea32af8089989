using Microsoft.Data.Sqlite;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>One queued upload a request is about to carry, and whether the request names it in the
/// keyed content identity form (a folder-key hash, matched again only with that key).</summary>
internal sealed record PreparedUploadIdentity(string OperationId, bool Keyed);

/// <summary>A persisted dispatch intent; it must be settled once the request has or has not started.</summary>
internal sealed record UploadIdentityDispatchToken(string AttemptToken, string OperationId, string ScopeKey, bool Keyed);

/// <summary>
/// Per-operation dispatch evidence kept inside the upload queue's database. Every write runs in the
/// caller's transaction. An intent is written before a request starts and settled after it; an
/// intent left by an earlier process is folded into history as "possibly sent" at startup.
/// </summary>
internal static class UploadIdentityDispatchHistory
{
    /// <summary>Identifies this process's dispatches; intents from another lifetime were interrupted.</summary>
    internal static readonly string ProducerLifetime = Guid.NewGuid().ToString("N");

    /// <summary>Schema step for v6. Rows queued before history existed get no evidence (legacy unknown).</summary>
    internal static void CreateSchema(SqliteConnection connection, SqliteTransaction transaction)
    {
        Execute(connection, transaction, """
            CREATE TABLE upload_identity_history (
              operation_id TEXT NOT NULL PRIMARY KEY,
              scope_key TEXT NULL,
              evidence_version INTEGER NOT NULL DEFAULT 1,
              legacy_unknown INTEGER NOT NULL DEFAULT 0 CHECK(legacy_unknown IN (0,1)),
              has_dispatch INTEGER NOT NULL DEFAULT 0 CHECK(has_dispatch IN (0,1)),
              may_have_keyed_dispatch INTEGER NOT NULL DEFAULT 0 CHECK(may_have_keyed_dispatch IN (0,1))
            );
            CREATE TABLE upload_identity_dispatch_intents (
              attempt_token TEXT NOT NULL PRIMARY KEY,
              operation_id TEXT NOT NULL,
              scope_key TEXT NOT NULL,
              declared_keyed INTEGER NOT NULL CHECK(declared_keyed IN (0,1))
            );
            CREATE INDEX ix_upload_identity_dispatch_intents_operation ON upload_identity_dispatch_intents(operation_id);
            INSERT OR IGNORE INTO upload_identity_history(operation_id, legacy_unknown)
              SELECT operation_id, 1 FROM upload_queue WHERE operation_id IS NOT NULL;
            """);
    }

    /// <summary>A freshly minted operation id has never been sent.</summary>
    internal static void RecordNewOperation(SqliteConnection connection, SqliteTransaction transaction, string operationId) =>
        Execute(connection, transaction, "INSERT OR IGNORE INTO upload_identity_history(operation_id) VALUES($operation);",
            ("$operation", operationId));

    /// <summary>History moves to the fresh id; without any history the fresh id is legacy unknown.</summary>
    internal static void Remint(SqliteConnection connection, SqliteTransaction transaction, string operationId, string fresh)
    {
        if (Execute(connection, transaction, "UPDATE upload_identity_history SET operation_id = $fresh WHERE operation_id = $operation;",
                ("$fresh", fresh), ("$operation", operationId)) == 0)
            Execute(connection, transaction,
                "INSERT OR IGNORE INTO upload_identity_history(operation_id, legacy_unknown) VALUES($fresh, 1);", ("$fresh", fresh));
    }

    /// <summary>History is dropped only when no queue row, quarantine row, lease or open intent refers to it.</summary>
    internal static void RemoveUnownedSettledHistory(SqliteConnection connection, SqliteTransaction transaction) =>
        Execute(connection, transaction, """
            DELETE FROM upload_identity_history
            WHERE NOT EXISTS(SELECT 1 FROM upload_queue q WHERE q.operation_id = upload_identity_history.operation_id)
              AND NOT EXISTS(SELECT 1 FROM upload_queue_quarantine q WHERE q.operation_id = upload_identity_history.operation_id)
              AND NOT EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i WHERE i.operation_id = upload_identity_history.operation_id);
            """);

    /// <summary>
    /// Missing or legacy evidence reads Unknown and an open intent reads as possibly sent, so "not
    /// sent" is only ever read from a settled record.
    /// </summary>
    internal static UploadIdentityEvidence Read(SqliteConnection connection, string operationId, string scopeKey)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT h.scope_key, h.evidence_version, h.legacy_unknown, h.has_dispatch, h.may_have_keyed_dispatch,
                   (SELECT MAX(i.declared_keyed) FROM upload_identity_dispatch_intents i WHERE i.operation_id = h.operation_id)
            FROM upload_identity_history h WHERE h.operation_id = $operation;
            """;
        command.Parameters.AddWithValue("$operation", operationId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return UploadIdentityEvidence.Unknown;
        if (!reader.IsDBNull(0) && !string.Equals(reader.GetString(0), scopeKey, StringComparison.Ordinal))
            return UploadIdentityEvidence.ScopeMismatch;
        if (reader.GetInt64(1) != 1 || reader.GetInt64(2) != 0)
            return UploadIdentityEvidence.Unknown;
        bool keyed = reader.GetInt64(4) == 1 || (!reader.IsDBNull(5) && reader.GetInt64(5) == 1);
        if (keyed)
            return UploadIdentityEvidence.MayHaveKeyedDispatch;
        if (!reader.IsDBNull(5))
            return UploadIdentityEvidence.Unknown;
        return reader.GetInt64(3) == 1 ? UploadIdentityEvidence.Dispatched : UploadIdentityEvidence.NoDispatch;
    }

    /// <summary>
    /// The request names an operation when it carries X-Upload-Operation-Id (on itself or a multipart
    /// part) or completes that operation's upload session.
    /// </summary>
    internal static Task<IReadOnlyList<PreparedUploadIdentity>> ReadPreparedIdentitiesAsync(
        HttpRequestMessage request, IReadOnlyList<DurableUploadQueueEntry> entries, UploadConflictRecoveryScope scope,
        CancellationToken cancellationToken, string? completionSessionId = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!scope.IsComplete)
            throw new UploadIdentityHistoryUnavailableException("No complete scope for dispatch history.");
        var named = new HashSet<string>(StringComparer.Ordinal);
        var headers = new List<System.Net.Http.Headers.HttpHeaders> { request.Headers };
        if (request.Content is MultipartContent multipart)
            headers.AddRange(multipart.Select(part => part.Headers));
        foreach (var header in headers)
            if (header.TryGetValues("X-Upload-Operation-Id", out var values))
                named.UnionWith(values);
        var keyed = headers.Any(header => header.Any(h => h.Value.Any(KeyedContentHash.IsKeyed)));
        IReadOnlyList<PreparedUploadIdentity> identities = [.. entries.Select(entry => new PreparedUploadIdentity(
            entry.OperationId,
            keyed && (named.Contains(entry.OperationId)
                || (completionSessionId is not null && entry.UploadSessionId == completionSessionId))))];
        return Task.FromResult(identities);
    }

    /// <summary>History already bound to another scope refuses the dispatch.</summary>
    internal static IReadOnlyList<UploadIdentityDispatchToken> Begin(SqliteConnection connection, SqliteTransaction transaction,
        IReadOnlyList<PreparedUploadIdentity> identities, string scopeKey)
    {
        var tokens = new List<UploadIdentityDispatchToken>(identities.Count);
        foreach (var identity in identities)
        {
            Execute(connection, transaction,
                "INSERT OR IGNORE INTO upload_identity_history(operation_id, legacy_unknown) VALUES($operation, 1);",
                ("$operation", identity.OperationId));
            if (Execute(connection, transaction,
                    "UPDATE upload_identity_history SET scope_key = $scope WHERE operation_id = $operation AND (scope_key IS NULL OR scope_key = $scope);",
                    ("$operation", identity.OperationId), ("$scope", scopeKey)) != 1)
                throw new UploadIdentityHistoryUnavailableException("Dispatch history belongs to another scope.");
            var token = new UploadIdentityDispatchToken(Guid.NewGuid().ToString("N"), identity.OperationId, scopeKey, identity.Keyed);
            Execute(connection, transaction, """
                INSERT INTO upload_identity_dispatch_intents(attempt_token, operation_id, scope_key, declared_keyed, producer_lifetime)
                VALUES($token, $operation, $scope, $keyed, $lifetime);
                """, ("$token", token.AttemptToken), ("$operation", token.OperationId), ("$scope", scopeKey),
                ("$keyed", token.Keyed ? 1 : 0), ("$lifetime", ProducerLifetime));
            tokens.Add(token);
        }
        return tokens;
    }

    /// <summary>A started request is recorded as dispatched (keyed if it declared so); either way the intent closes.</summary>
    internal static void Settle(SqliteConnection connection, SqliteTransaction transaction,
        IReadOnlyList<UploadIdentityDispatchToken> tokens, bool started)
    {
        foreach (var token in tokens)
        {
            if (started)
                Execute(connection, transaction, """
                    UPDATE upload_identity_history
                    SET has_dispatch = 1, may_have_keyed_dispatch = MAX(may_have_keyed_dispatch, $keyed)
                    WHERE operation_id = $operation;
                    """, ("$operation", token.OperationId), ("$keyed", token.Keyed ? 1 : 0));
            Execute(connection, transaction, "DELETE FROM upload_identity_dispatch_intents WHERE attempt_token = $token;",
                ("$token", token.AttemptToken));
        }
    }

    /// <summary>
    /// Intents an earlier process left open count as possibly sent, as keyed as they declared. Each
    /// gets a recovery marker; the intent itself stays. Returns the number of intents folded.
    /// </summary>
    internal static long FoldInterruptedAtStartup(SqliteConnection connection, SqliteTransaction transaction)
    {
        Execute(connection, transaction, """
            UPDATE upload_identity_history SET has_dispatch = 1,
              may_have_keyed_dispatch = MAX(may_have_keyed_dispatch, (SELECT MAX(i.declared_keyed)
                FROM upload_identity_dispatch_intents i WHERE i.operation_id = upload_identity_history.operation_id))
            WHERE EXISTS(SELECT 1 FROM upload_identity_dispatch_intents i
              WHERE i.operation_id = upload_identity_history.operation_id AND i.producer_lifetime IS NOT $lifetime
                AND NOT EXISTS(SELECT 1 FROM upload_identity_startup_recoveries r WHERE r.attempt_token = i.attempt_token));
            """, ("$lifetime", ProducerLifetime));
        return Execute(connection, transaction, """
            INSERT INTO upload_identity_startup_recoveries(attempt_token, operation_id, scope_key, declared_keyed, producer_lifetime)
            SELECT attempt_token, operation_id, scope_key, declared_keyed, producer_lifetime FROM upload_identity_dispatch_intents i
            WHERE i.producer_lifetime IS NOT $lifetime
              AND NOT EXISTS(SELECT 1 FROM upload_identity_startup_recoveries r WHERE r.attempt_token = i.attempt_token);
            """, ("$lifetime", ProducerLifetime));
    }

    private static int Execute(SqliteConnection connection, SqliteTransaction transaction, string sql,
        params (string Name, object Value)[] parameters)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command.ExecuteNonQuery();
    }
}
