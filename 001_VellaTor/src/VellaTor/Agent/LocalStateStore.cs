/*
 * Persists the agent's per-path sync bookkeeping in one local SQLite file. It holds synced
 * baselines in file_state, accepted letter-case renames, the change cursor and counters in the
 * single sync_meta row, and durable blocked-download, incompatible-path, hold, ACK and
 * unrestorable records. Opening first looks for a disk-full marker and may delete and recreate the
 * file, then registers two custom collations and creates or widens the schema. All SQL runs on one
 * connection under _gate. Most writes go through ExecuteWrite, which reopens on SQLITE_READONLY,
 * leaves the marker on SQLITE_FULL and bumps in-memory revision counters that scan snapshots
 * capture, so callers can later tell whether file_state or the holds changed.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

internal sealed partial class LocalStateStore : IDisposable, IPreservedLocalStateStore
{
    /// <summary>
    /// Marker file left beside the database when a write hit a full disk. The next open runs
    /// PRAGMA quick_check before trusting the file and rebuilds it from schema if that check fails.
    /// </summary>
    private const string DiskFullMarkerSuffix = ".diskfull";
    /// <summary>
    /// Kept after opening because ExecuteWrite reopens this path, writes the disk-full marker
    /// beside it, and asks SyncRootGuard whether the sync root containing it is gone.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Process-local counter that starts at 0 for each instance and is never persisted.
    /// ExecuteWrite bumps it after every write flagged mutatesFileState, even one that changed no
    /// rows, and CreateScanSnapshot records it so a stale snapshot can be detected.
    /// </summary>
    private long _fileStateRevision;
    /// <summary>
    /// Works like _fileStateRevision but for case_variant_holds, and is bumped only when a hold
    /// write actually changed at least one row.
    /// </summary>
    private long _caseVariantHoldRevision;
    /// <summary>
    /// Not readonly: the SQLITE_READONLY path in ExecuteWrite replaces it with a freshly opened
    /// connection while holding _gate.
    /// </summary>
    private SqliteConnection _connection;
    /// <summary>
    /// Serialises every use of _connection. A C# lock is reentrant, and
    /// ApplyCommittedRenameAtomically, TryUpsertIfNewerVersion and RebindCaseBaseline depend on
    /// that: they call Get, Upsert or ExecuteWrite while already inside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Counts point reads from Get and bulk reads from ListAll and CreateScanSnapshot; the internal
    /// Get calls made by the rename bookkeeping methods are counted as well.
    /// </summary>
    internal LocalStateReadDiagnostics ReadDiagnostics { get; } = new();

    public LocalStateStore(string dbPath)
    {
        _dbPath = dbPath;
        // The database is opened, and repaired if needed, inside the constructor, so any open
        // failure surfaces as a constructor exception and no half-built store is returned.
        _connection = OpenWithDiskFullRecovery(dbPath);
    }

    /// <summary>
    /// Opens the database and verifies it only when a disk-full marker exists. There are three
    /// outcomes. With no marker the connection is returned untouched. With a marker and a passing
    /// quick_check, the marker is cleared. With a marker and either a failed check or a corruption
    /// error during open, the file and its sidecars are deleted, an empty schema is reopened and
    /// the marker is cleared. The marker goes only after a successful reopen, so a crash
    /// mid-recovery repeats the check on the next start.
    /// </summary>
    private SqliteConnection OpenWithDiskFullRecovery(string dbPath)
    {
        var markerPath = dbPath + DiskFullMarkerSuffix;
        // Read before the open attempt because the catch filter below depends on it: a corruption
        // error without a marker is not handled here and propagates to the constructor.
        var hadDiskFullMarker = File.Exists(markerPath);

        SqliteConnection connection;
        try
        {
            connection = OpenConnection(dbPath);
        }
        catch (SqliteException ex) when (hadDiskFullMarker && IsCorruptionError(ex))
        {
            // A full disk can corrupt the file badly enough that the open itself fails, before any
            // PRAGMA runs. Recovery is the same as a failed quick_check: rebuild, then retry.
            RebuildDatabaseFile(dbPath);
            // If this second open also fails, the exception propagates and the marker stays in
            // place, so the next start attempts the same recovery again.
            connection = OpenConnection(dbPath);
            TryClearMarker(markerPath);
            Telemetry.CaptureNotice(
                $"Agent local-state.db was corrupt after a full-disk episode and would not open ({ex.SqliteExtendedErrorCode}); " +
                $"rebuilt it from schema — local sync state will be re-derived by a full scan. db={dbPath}",
                "agent-db",
                new[] { "agent-state-db-rebuilt-after-diskfull" });
            return connection;
        }

        // Normal starts skip quick_check entirely; its cost is paid only after a write that
        // recorded a full disk.
        if (!hadDiskFullMarker)
        {
            return connection;
        }

        if (QuickCheckOk(connection))
        {
            TryClearMarker(markerPath);
            Telemetry.CaptureNotice(
                "Agent local-state.db survived a full-disk episode intact (PRAGMA quick_check ok). db=" + dbPath,
                "agent-db",
                new[] { "agent-state-db-diskfull-verified-ok" });
            return connection;
        }

        // Pooling is off, so disposing really closes the file before RebuildDatabaseFile tries to
        // delete it; a failing Dispose is ignored because the connection is discarded either way.
        try { connection.Dispose(); } catch { }
        RebuildDatabaseFile(dbPath);
        connection = OpenConnection(dbPath);
        TryClearMarker(markerPath);
        Telemetry.CaptureNotice(
            "Agent local-state.db was corrupt after a full-disk episode (PRAGMA quick_check failed); rebuilt it from schema — " +
            "local sync state will be re-derived by a full scan. db=" + dbPath,
            "agent-db",
            new[] { "agent-state-db-rebuilt-after-diskfull" });
        return connection;
    }

    /// <summary>
    /// quick_check(1) asks SQLite to stop after the first problem found, and a healthy database
    /// answers with the single row "ok". Anything else, including a null scalar or an exception,
    /// counts as a failed check.
    /// </summary>
    private static bool QuickCheckOk(SqliteConnection connection)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA quick_check(1);";
            return string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch (SqliteException)
        {
            // quick_check itself failing is treated as a failed check.
            return false;
        }
    }

    /// <summary>
    /// Accepts either the primary SQLITE_CORRUPT code or matching message text, so an open failure
    /// reported under another code but describing a malformed file or a non-database file still
    /// triggers recovery.
    /// </summary>
    private static bool IsCorruptionError(SqliteException ex)
    {
        return ex.SqliteErrorCode == 11 // SQLITE_CORRUPT
            || ex.Message.Contains("malformed", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("not a database", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only deletes the main file and its WAL and shared-memory companions; the tables come back
    /// from InitializeStateSchema on the next OpenConnection. Delete failures are swallowed, so a
    /// file that cannot be removed is simply reopened as it is.
    /// </summary>
    private static void RebuildDatabaseFile(string dbPath)
    {
        foreach (var path in new[] { dbPath, dbPath + "-wal", dbPath + "-shm" })
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// A marker that cannot be deleted costs only time: the next open runs quick_check once more.
    /// </summary>
    private static void TryClearMarker(string markerPath)
    {
        try
        {
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds a fully prepared connection. It creates the database directory, opens with pooling
    /// off, applies the busy timeout, registers the collations that later queries name, and ensures
    /// the schema. Collations belong to a single connection, so every reopen has to repeat this
    /// whole sequence, which is why ExecuteWrite calls this method rather than Open alone.
    /// </summary>
    private static SqliteConnection OpenConnection(string dbPath)
    {
        SyncRootGuard.CreateDirectoryForDb(dbPath);
        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Pooling = false
        };

        var connection = new SqliteConnection(connectionStringBuilder.ConnectionString);
        try
        {
            connection.Open();
            SqliteBusyTimeout.Apply(connection);
            // SQLite's built-in NOCASE folds only ASCII letters, while this collation uses .NET
            // ordinal ignore-case comparison. For example, "É" and "é" are equal here but not
            // under NOCASE. Queries pick it for paths containing any non-ASCII character.
            connection.CreateCollation("TB_ORDINAL_NOCASE", (left, right) => StringComparer.OrdinalIgnoreCase.Compare(left, right));
            // Both sides are normalised to NFC before the ignore-case comparison, so a precomposed
            // "é" and an "e" followed by a combining acute accent compare equal; null inputs stay
            // null.
            connection.CreateCollation("TB_CANONICAL", (left, right) => StringComparer.OrdinalIgnoreCase.Compare(
                left?.Normalize(NormalizationForm.FormC),
                right?.Normalize(NormalizationForm.FormC)));
            InitializeStateSchema(connection);
            using var command = connection.CreateCommand();
            // Runs on every open after the schema is ensured; IF EXISTS makes it a no-op once the
            // index is absent.
            command.CommandText = "DROP INDEX IF EXISTS idx_file_state_unicode_canonical;";
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // Any failure during setup disposes the connection before rethrowing, so callers never
            // receive a connection that lacks collations or schema.
            try { connection.Dispose(); } catch { }
            throw;
        }
    }

    private static void InitializeStateSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
CREATE TABLE IF NOT EXISTS file_state (
  relative_path TEXT PRIMARY KEY,
  version INTEGER NOT NULL,
  last_synced_hash TEXT NULL,
  updated_at_utc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_file_state_case_path ON file_state(relative_path COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS accepted_case_rename (
  old_path TEXT PRIMARY KEY,
  new_path TEXT NOT NULL,
  version INTEGER NOT NULL,
  content_hash TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_accepted_case_rename_new ON accepted_case_rename(new_path COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS sync_meta (
  id INTEGER PRIMARY KEY CHECK(id = 1),
  change_cursor INTEGER NOT NULL,
  updated_at_utc TEXT NOT NULL
);
-- Downloads that were blocked by a locked local file. These used to live ONLY in an in-memory
-- map (blockedRetryItems) while the change-cursor advanced past them, so a crash/update/reboot
-- while a file was locked lost the item permanently — the server only re-delivers changes AFTER
-- the acked cursor, so it never came back = silent under-sync (audit 2026-07-01 §2.1). Persist
-- them here so a restart re-attempts them.
CREATE TABLE IF NOT EXISTS blocked_downloads (
  relative_path TEXT PRIMARY KEY,
  item_id TEXT NOT NULL,
  version INTEGER NOT NULL,
  content_hash TEXT NULL,
  size_bytes INTEGER NOT NULL,
  blocked_at_utc TEXT NOT NULL
);
-- Live relay paths that cannot be represented safely on this platform (for example a Windows
-- filename containing ':'). The change cursor is allowed to advance so one bad name cannot pin
-- every later file, therefore the blocker must survive agent restarts until a delete/rename event
-- for that exact path arrives.
CREATE TABLE IF NOT EXISTS incompatible_inbound_paths (
  relative_path TEXT PRIMARY KEY,
  version INTEGER NOT NULL,
  detected_at_utc TEXT NOT NULL
);
-- Local files on a case-sensitive volume whose name differs from a syncing sibling only by letter
-- case. The relay and peers treat both spellings as one path, so these stay on this device only
-- and are reported as a name conflict until the user renames or removes them.
CREATE TABLE IF NOT EXISTS case_variant_holds (
  relative_path TEXT PRIMARY KEY,
  syncing_path TEXT NOT NULL,
  detected_at_utc TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS download_ack_outbox (
  item_id TEXT NOT NULL,
  version INTEGER NOT NULL,
  terminal INTEGER NOT NULL DEFAULT 0,
  updated_at_utc TEXT NOT NULL,
  PRIMARY KEY(item_id, version)
);
-- Items the relay has proven unrestorable: their staged blob expired and no connected device
-- holds the content. Without a durable marker the receiver re-requested every one of them on
-- every cycle forever (2026-07-22 audit: 6,203 attempts for 363 unique paths on one device,
-- 7,416 relay 404s in 17 minutes). Keyed by the identity of the version we failed on, so a
-- donor's restage — which supersedes the swept blob under version+1 — is a different record and
-- re-attempts at once. See UnrestorableItemPolicy.
CREATE TABLE IF NOT EXISTS unrestorable_items (
  relative_path TEXT PRIMARY KEY,
  item_id TEXT NOT NULL,
  version INTEGER NOT NULL,
  content_hash TEXT NULL,
  marked_at_utc TEXT NOT NULL,
  last_probe_utc TEXT NOT NULL,
  reason TEXT NOT NULL DEFAULT 'donor-wait',
  detail TEXT NULL,
  logical_size_bytes INTEGER NULL,
  failure_count INTEGER NOT NULL DEFAULT 0,
  next_attempt_utc TEXT NULL,
  is_terminal INTEGER NOT NULL DEFAULT 0
);";
        // Microsoft.Data.Sqlite executes each statement of the batch in turn, so this single call
        // creates every table and index listed above.
        command.ExecuteNonQuery();
        using (var metaColumn = connection.CreateCommand())
        {
            metaColumn.CommandText = "SELECT COUNT(*) FROM pragma_table_info('sync_meta') WHERE name = 'reset_epoch';";
            // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given. The
            // DEFAULT 0 also fills an existing sync_meta row, which GetResetEpoch then reads as
            // epoch 0.
            if (global::System.Convert.ToInt64(metaColumn.ExecuteScalar()) == 0)
            {
                using var alter = connection.CreateCommand();
                alter.CommandText = "ALTER TABLE sync_meta ADD COLUMN reset_epoch INTEGER NOT NULL DEFAULT 0;";
                alter.ExecuteNonQuery();
            }
        }
        using (var metaColumn = connection.CreateCommand())
        {
            // Lazy upgrade for the write probe's timestamp (see ProbeWritable).
            metaColumn.CommandText = "SELECT COUNT(*) FROM pragma_table_info('sync_meta') WHERE name = 'restage_probe_utc';";
            if (global::System.Convert.ToInt64(metaColumn.ExecuteScalar()) == 0L)
            {
                using var alter = connection.CreateCommand();
                alter.CommandText = "ALTER TABLE sync_meta ADD COLUMN restage_probe_utc TEXT NULL;";
                alter.ExecuteNonQuery();
            }
        }
        using (var metaColumn = connection.CreateCommand())
        {
            // Durable scan-submit generation (see NextSyncProgressGeneration).
            metaColumn.CommandText = "SELECT COUNT(*) FROM pragma_table_info('sync_meta') WHERE name = 'sync_progress_generation';";
            if (global::System.Convert.ToInt64(metaColumn.ExecuteScalar()) == 0L)
            {
                using var alter = connection.CreateCommand();
                alter.CommandText = "ALTER TABLE sync_meta ADD COLUMN sync_progress_generation INTEGER NOT NULL DEFAULT 0;";
                alter.ExecuteNonQuery();
            }
        }
        foreach (var (columnName, alterSql) in new[]
        {
            // Additive lazy upgrades for the durable unrestorable record.
            ("reason", "ALTER TABLE unrestorable_items ADD COLUMN reason TEXT NOT NULL DEFAULT 'donor-wait';"),
            ("detail", "ALTER TABLE unrestorable_items ADD COLUMN detail TEXT NULL;"),
            ("logical_size_bytes", "ALTER TABLE unrestorable_items ADD COLUMN logical_size_bytes INTEGER NULL;"),
            ("failure_count", "ALTER TABLE unrestorable_items ADD COLUMN failure_count INTEGER NOT NULL DEFAULT 0;"),
            ("next_attempt_utc", "ALTER TABLE unrestorable_items ADD COLUMN next_attempt_utc TEXT NULL;"),
            ("is_terminal", "ALTER TABLE unrestorable_items ADD COLUMN is_terminal INTEGER NOT NULL DEFAULT 0;"),
        })
        {
            using var column = connection.CreateCommand();
            // The column name is bound as a parameter, but the ALTER text stays a fixed literal
            // because SQLite does not accept parameters in DDL statements.
            column.CommandText = "SELECT COUNT(*) FROM pragma_table_info('unrestorable_items') WHERE name = $c;";
            column.Parameters.AddWithValue("$c", columnName);
            if (global::System.Convert.ToInt64(column.ExecuteScalar()) == 0L)
            {
                using var alter = connection.CreateCommand();
                alter.CommandText = alterSql;
                alter.ExecuteNonQuery();
            }
        }
        // Lazy upgrades for file_state: each column is checked and added on its own, since older
        // databases may be missing any subset of them.
        foreach (var (columnName, alterSql) in new[]
        {
            ("size_bytes", "ALTER TABLE file_state ADD COLUMN size_bytes INTEGER NULL;"),
            ("last_write_ticks", "ALTER TABLE file_state ADD COLUMN last_write_ticks INTEGER NULL;"),
            ("preserved_local", "ALTER TABLE file_state ADD COLUMN preserved_local INTEGER NOT NULL DEFAULT 0;"),
            ("content_sample", "ALTER TABLE file_state ADD COLUMN content_sample TEXT NULL;"),
            ("deep_verified_epoch", "ALTER TABLE file_state ADD COLUMN deep_verified_epoch INTEGER NOT NULL DEFAULT 0;"),
            ("synced_size_bytes", "ALTER TABLE file_state ADD COLUMN synced_size_bytes INTEGER NULL;"),
            // Version attribution. All nullable: NULL means "never recorded for this version".
            ("last_uploaded_by", "ALTER TABLE file_state ADD COLUMN last_uploaded_by TEXT NULL;"),
            ("last_uploaded_by_scope", "ALTER TABLE file_state ADD COLUMN last_uploaded_by_scope TEXT NULL;"),
            ("last_acted_by", "ALTER TABLE file_state ADD COLUMN last_acted_by TEXT NULL;"),
            ("last_acted_by_scope", "ALTER TABLE file_state ADD COLUMN last_acted_by_scope TEXT NULL;"),
            ("version_created_at_utc", "ALTER TABLE file_state ADD COLUMN version_created_at_utc TEXT NULL;"),
        })
        {
            using var column = connection.CreateCommand();
            column.CommandText = "SELECT COUNT(*) FROM pragma_table_info('file_state') WHERE name = $c;";
            column.Parameters.AddWithValue("$c", columnName);
            if (global::System.Convert.ToInt64(column.ExecuteScalar()) == 0L)
            {
                using var alter = connection.CreateCommand();
                alter.CommandText = alterSql;
                alter.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Shared write path for most mutations. It runs the caller's configure callback on a new
    /// command, optionally inside a transaction, and returns the change count the provider reports
    /// for the whole batch. After a SQLITE_READONLY reopen the callback runs a second time, so it
    /// may only set text and parameters on the command it is given.
    /// </summary>
    private int ExecuteWrite(
        Action<SqliteCommand> configure,
        bool mutatesFileState = false,
        bool transactional = false,
        bool mutatesCaseVariantHolds = false)
    {
        // A local function, so the retry after reopening reads the new _connection instead of the
        // disposed one.
        int ExecuteOnCurrentConnection()
        {
            // With transactional set, a multi-statement batch such as upsert-then-delete commits
            // as one unit. Without it each statement autocommits, so an error part-way through
            // leaves the earlier statements applied.
            using var transaction = transactional ? _connection.BeginTransaction() : null;
            using var command = _connection.CreateCommand();
            if (transaction is not null)
            {
                command.Transaction = transaction;
            }

            configure(command);
            var rowsChanged = command.ExecuteNonQuery();
            // Commit precedes the revision bumps, so a write that throws never advances either
            // counter.
            transaction?.Commit();
            // Bumped whenever the flag is set, even when rowsChanged is 0, so a write that changed
            // nothing still makes existing scan snapshots report stale.
            if (mutatesFileState)
            {
                BumpFileStateRevision();
            }

            // Unlike the file-state counter, this one moves only when rows changed, so removing a
            // hold that does not exist leaves snapshots current.
            if (mutatesCaseVariantHolds && rowsChanged > 0)
            {
                _caseVariantHoldRevision++;
            }

            return rowsChanged;
        }

        // The whole attempt, including any reopen and retry, runs under the lock, so no other
        // caller can use the connection while it is being replaced.
        lock (_gate)
        {
            try
            {
                return ExecuteOnCurrentConnection();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 8) // SQLITE_READONLY
            {
                // Either the sync root (and the database with it) is gone, or the connection went
                // stale underneath us; in the latter case reopen and retry once.
                if (SyncRootGuard.RootLostWithStateDb(_dbPath))
                {
                    // When the sync root and the database disappeared together, the error is
                    // raised as SyncRootRemovedException instead of reopening.
                    throw new SyncRootRemovedException(SyncRootGuard.SyncRootForDb(_dbPath) ?? _dbPath);
                }

                Console.WriteLine($"[sync] local-state.db unwritable ({ex.SqliteExtendedErrorCode}); reopening and retrying.");
                Telemetry.CaptureNotice(
                    $"Agent local-state.db went unwritable (SQLITE_READONLY {ex.SqliteExtendedErrorCode}); " +
                    "reopening the connection and retrying. Recurring reopens mean the DB file/dir is unstable.",
                    "agent-db",
                    new[] { "agent-localstate-db-readonly-reopen" });
                // The old connection is disposed and its pool cleared on a best-effort basis;
                // failures in either step are ignored and the reopen follows regardless.
                var deadConnection = _connection;
                try { deadConnection.Dispose(); } catch { }
                try { SqliteConnection.ClearPool(deadConnection); } catch { }
                _connection = OpenConnection(_dbPath);
                // There is only one retry: an exception from this second attempt is thrown from
                // inside the catch block and is not handled again here.
                return ExecuteOnCurrentConnection();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 13) // SQLITE_FULL
            {
                // Leave the marker first so the next open runs the quick_check path above.
                try { File.WriteAllText(_dbPath + DiskFullMarkerSuffix, string.Empty); } catch { }
                Telemetry.CaptureNotice(
                    $"Agent local-state.db write hit a full disk (SQLITE_FULL {ex.SqliteExtendedErrorCode}); " +
                    "pausing sync until space is freed. The DB is integrity-checked on the next start.",
                    "agent-db",
                    new[] { "agent-localstate-db-diskfull" });
                // Rethrown after the marker and the notice, so the failed write is not retried and
                // the caller still sees SQLITE_FULL.
                throw;
            }
        }
    }

    /// <summary>
    /// Exact lookup under the column's default BINARY collation, so "Docs/A.txt" does not find a
    /// row stored as "docs/a.txt"; returns null when no row exists.
    /// </summary>
    public LocalStateEntry? Get(string relativePath)
    {
        // Counted before the lock is taken, so callers still waiting for _gate are already
        // included in the totals.
        ReadDiagnostics.IncrementPointRead();
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"
SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, synced_size_bytes, last_uploaded_by, last_uploaded_by_scope, last_acted_by, last_acted_by_scope, version_created_at_utc
FROM file_state
WHERE relative_path = $path";
            command.Parameters.AddWithValue("$path", relativePath);
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            return ReadEntry(reader);
        }
    }

    internal HashSet<string> PathsWithUnsetUploaderScope()
    {
        var paths = new HashSet<string>(StringComparer.Ordinal);
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Both NULL and the literal 'unknown' count as unset; results go into an ordinal set
            // because file_state keys are case-sensitive.
            command.CommandText = "SELECT relative_path FROM file_state WHERE last_uploaded_by_scope IS NULL OR last_uploaded_by_scope = 'unknown'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                paths.Add(reader.GetString(0));
            }
        }

        return paths;
    }

    /// <summary>
    /// Fills the uploader scope (and, when given, the uploader) of rows whose scope is unset or
    /// 'unknown'. A row is only written while it still matches the exact path, version and hash,
    /// so a scope recorded since the caller's snapshot is never overwritten.
    /// Returns how many rows were actually filled.
    /// </summary>
    internal int BackfillUploaderScopes(IReadOnlyList<(string Path, int Version, string Hash, string Scope, string? By)> rows)
    {
        // Empty input returns 0 without taking the lock. All rows share one transaction and one
        // prepared statement whose parameter values are swapped per row. An exception disposes the
        // transaction uncommitted, so a failure fills none of the rows. Because it bypasses
        // ExecuteWrite, the file-state revision is not bumped, and SQLITE_READONLY is translated
        // only when the sync root is gone.
        if (rows.Count == 0) return 0;
        lock (_gate)
        {
            try
            {
                using var tx = _connection.BeginTransaction();
                using var command = _connection.CreateCommand();
                command.Transaction = tx;
                // The path must match exactly (BINARY) while the hash uses NOCASE, so a row stored
                // with "ABC1" matches a caller hash "abc1". NULLIF turns an empty uploader into
                // NULL, after which COALESCE keeps the stored uploader; a null By behaves the
                // same.
                command.CommandText = @"
UPDATE file_state SET
 last_uploaded_by_scope = $scope,
 last_uploaded_by = COALESCE(NULLIF($by, ''), last_uploaded_by)
WHERE relative_path = $path COLLATE BINARY AND version = $version
 AND last_synced_hash = $hash COLLATE NOCASE
 AND (last_uploaded_by_scope IS NULL OR last_uploaded_by_scope = 'unknown');";
                var path = command.Parameters.Add("$path", SqliteType.Text);
                var version = command.Parameters.Add("$version", SqliteType.Integer);
                var hash = command.Parameters.Add("$hash", SqliteType.Text);
                var scope = command.Parameters.Add("$scope", SqliteType.Text);
                var by = command.Parameters.Add("$by", SqliteType.Text);
                command.Prepare();
                var filled = 0;
                foreach (var row in rows)
                {
                    path.Value = row.Path;
                    version.Value = row.Version;
                    hash.Value = row.Hash;
                    scope.Value = row.Scope;
                    by.Value = (object?)row.By ?? DBNull.Value;
                    // Each execution returns 1 for a filled row and 0 when the guard rejected it,
                    // so the sum counts only real fills.
                    filled += command.ExecuteNonQuery();
                }

                tx.Commit();
                return filled;
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 8 && SyncRootGuard.RootLostWithStateDb(_dbPath))
            {
                throw new SyncRootRemovedException(SyncRootGuard.SyncRootForDb(_dbPath) ?? _dbPath);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 13)
            {
                // Mirrors ExecuteWrite's SQLITE_FULL handling: the marker makes the next open run
                // quick_check, and the error still reaches the caller.
                try { File.WriteAllText(_dbPath + DiskFullMarkerSuffix, string.Empty); } catch { }
                throw;
            }
        }
    }

    /// <summary>
    /// Plain upsert without attribution: an unchanged hash keeps the stored attribution and a
    /// changed hash clears it. It always invalidates scan snapshots.
    /// </summary>
    public void Upsert(
        string relativePath,
        int version,
        string? lastSyncedHash,
        long? sizeBytes = null,
        long? lastWriteTicks = null,
        bool preservedLocal = false,
        string? contentSample = null,
        long? syncedSizeBytes = null)
    {
        UpsertCore(relativePath, version, lastSyncedHash, sizeBytes, lastWriteTicks, preservedLocal, invalidatesScanSnapshot: true, contentSample, syncedSizeBytes);
    }

    /// <summary>
    /// Same as Upsert, but when an attribution is given together with a non-null hash, it
    /// overwrites all five attribution columns.
    /// </summary>
    public void UpsertAttributed(
        string relativePath,
        int version,
        string? lastSyncedHash,
        long? sizeBytes = null,
        long? lastWriteTicks = null,
        bool preservedLocal = false,
        string? contentSample = null,
        long? syncedSizeBytes = null,
        VersionAttribution? attribution = null)
        => UpsertCore(relativePath, version, lastSyncedHash, sizeBytes, lastWriteTicks, preservedLocal, invalidatesScanSnapshot: true, contentSample, syncedSizeBytes, attribution);

    /// <summary>
    /// Records verified local bytes for a version that is already current, without changing that
    /// version. The row is only updated while its path, version and hash still match; otherwise
    /// nothing is written.
    /// </summary>
    internal bool TryBackfillSyncedFingerprint(
        string relativePath,
        int expectedVersion,
        string expectedHash,
        long sizeBytes,
        long lastWriteTicks,
        string? contentSample,
        int? verifiedEpoch = null)
        => ExecuteWrite(command =>
        {
            // The fingerprint columns are written together, and synced_size_bytes gets the same
            // size; a null epoch keeps the stored deep_verified_epoch through COALESCE. Success is
            // reported only when exactly one row matched. The write is not flagged as a file-state
            // mutation, so existing scan snapshots stay current after a backfill.
            command.CommandText = @"
UPDATE file_state SET size_bytes = $size, last_write_ticks = $ticks, content_sample = $sample,
 synced_size_bytes = $size,
 deep_verified_epoch = COALESCE($epoch, deep_verified_epoch), updated_at_utc = $updated
WHERE relative_path = $path COLLATE BINARY AND version = $version
 AND last_synced_hash = $hash COLLATE NOCASE;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$version", expectedVersion);
            command.Parameters.AddWithValue("$hash", expectedHash);
            command.Parameters.AddWithValue("$size", sizeBytes);
            command.Parameters.AddWithValue("$ticks", lastWriteTicks);
            command.Parameters.AddWithValue("$sample", (object?)contentSample ?? DBNull.Value);
            command.Parameters.AddWithValue("$epoch", verifiedEpoch ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }) == 1;

    /// <summary>
    /// Commits the path/hash/version produced by a scan upload, provided the current scan cycle
    /// still owns the queue entry. The synced size is taken from the entry only when its hash
    /// matches the committed one. This write does not invalidate the scan snapshot.
    /// </summary>
    internal void UpsertFromScanDrainCompletion(
        DurableUploadQueueEntry entry,
        int version,
        string lastSyncedHash,
        ScanDrainOwnership ownership,
        VersionAttribution? attribution = null)
    {
        // Ownership is checked first, so a completion from a superseded scan cycle throws before
        // anything is written.
        if (!ownership.Owns(entry)) throw new InvalidOperationException("Scan-drain completion is not owned by the current scan cycle.");
        // No fingerprint is passed, so size, ticks and sample stay as recorded. Example: entry
        // hash "AB12" and committed "ab12" match ignoring case, so the entry's SizeBytes becomes
        // synced_size_bytes. A different hash passes null, which clears the old synced size
        // whenever the stored hash changes.
        UpsertCore(
            entry.RelativePath!,
            version,
            lastSyncedHash,
            sizeBytes: null,
            lastWriteTicks: null,
            preservedLocal: false,
            invalidatesScanSnapshot: false,
            contentSample: null,
            syncedSizeBytes: string.Equals(lastSyncedHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase) ? entry.SizeBytes : null,
            attribution ?? VersionAttribution.SelfUpload());
    }

    /// <summary>
    /// Writes the state row only when no row for this path (compared without letter case) already
    /// holds the same or a newer version. Returns whether a row was written.
    /// </summary>
    internal bool TryUpsertIfNewerVersion(
        string relativePath,
        int version,
        string? lastSyncedHash,
        long? syncedSizeBytes = null,
        VersionAttribution? attribution = null)
    {
        // The check and the write happen under one lock acquisition, and ExecuteWrite re-enters
        // it, so no other call on this store can write between MAX(version) and the upsert.
        lock (_gate)
        {
            using (var existing = _connection.CreateCommand())
            {
                // NOCASE spans every ASCII letter-case spelling. Example: with rows "A.txt" v5 and
                // "a.txt" v3, a call for "a.txt" v4 returns false, while a call for v6 proceeds.
                existing.CommandText = "SELECT MAX(version) FROM file_state WHERE relative_path = $path COLLATE NOCASE;";
                existing.Parameters.AddWithValue("$path", relativePath);
                // MAX over no rows yields NULL, which arrives as DBNull and lets the write go
                // ahead.
                if (existing.ExecuteScalar() is { } value && value != DBNull.Value && Convert.ToInt32(value) >= version) return false;
            }
            // The conflict WHERE also demands a strictly higher version, so an equal version never
            // overwrites. The DELETE then removes other spellings holding a lower version, but
            // only when a hash is given. Continuing the example, v6 with a hash deletes "A.txt"
            // v5.
            return ExecuteWrite(command =>
            {
                // Same case collapse as UpsertCore, limited to older versions. Deliberately
                // hash-conditional: a null completion hash never deletes a case-variant row.
                command.CommandText = @"
INSERT INTO file_state(relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, updated_at_utc, synced_size_bytes, last_uploaded_by, last_uploaded_by_scope, last_acted_by, last_acted_by_scope, version_created_at_utc)
VALUES($path, $version, $hash, NULL, NULL, 0, NULL, 0, $updated, $synced, $attrBy, $attrByScope, $attrActor, $attrActorScope, $attrCreated)
ON CONFLICT(relative_path) DO UPDATE SET
  version = excluded.version,
  last_synced_hash = excluded.last_synced_hash,
  preserved_local = 0," + AttributionUpdateSql("$attr") + @"
  deep_verified_epoch = CASE
    WHEN excluded.last_synced_hash IS NOT file_state.last_synced_hash THEN 0
    ELSE file_state.deep_verified_epoch
  END,
  synced_size_bytes = CASE
    WHEN excluded.synced_size_bytes IS NOT NULL THEN excluded.synced_size_bytes
    WHEN excluded.last_synced_hash IS NOT file_state.last_synced_hash THEN NULL
    ELSE file_state.synced_size_bytes
  END,
  updated_at_utc = excluded.updated_at_utc
WHERE excluded.version > file_state.version;
DELETE FROM file_state WHERE $hash IS NOT NULL AND relative_path = $path COLLATE NOCASE
 AND relative_path <> $path COLLATE BINARY AND version < $version;";
                command.Parameters.AddWithValue("$path", relativePath);
                command.Parameters.AddWithValue("$version", version);
                command.Parameters.AddWithValue("$hash", lastSyncedHash ?? (object)DBNull.Value);
                // A hashless write stores no synced size and supplies no attribution, so the $attr
                // = 0 branch decides whether the existing attribution is kept or cleared.
                command.Parameters.AddWithValue("$synced", lastSyncedHash is null ? DBNull.Value : (object?)syncedSizeBytes ?? DBNull.Value);
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
                AddAttributionParameters(command, lastSyncedHash is null ? null : attribution);
            }, mutatesFileState: true, transactional: true) > 0;
        }
    }

    /// <summary>
    /// Shared attribution part of the file_state upserts. With the flag set, the new attribution is
    /// taken; otherwise a changed hash clears every attribution column and an unchanged hash keeps them.
    /// </summary>
    private static string AttributionUpdateSql(string attributionFlag) => $@"
  last_uploaded_by = CASE WHEN {attributionFlag} = 1 THEN excluded.last_uploaded_by WHEN excluded.last_synced_hash COLLATE NOCASE IS NOT file_state.last_synced_hash THEN NULL ELSE file_state.last_uploaded_by END,
  last_uploaded_by_scope = CASE WHEN {attributionFlag} = 1 THEN excluded.last_uploaded_by_scope WHEN excluded.last_synced_hash COLLATE NOCASE IS NOT file_state.last_synced_hash THEN NULL ELSE file_state.last_uploaded_by_scope END,
  last_acted_by = CASE WHEN {attributionFlag} = 1 THEN excluded.last_acted_by WHEN excluded.last_synced_hash COLLATE NOCASE IS NOT file_state.last_synced_hash THEN NULL ELSE file_state.last_acted_by END,
  last_acted_by_scope = CASE WHEN {attributionFlag} = 1 THEN excluded.last_acted_by_scope WHEN excluded.last_synced_hash COLLATE NOCASE IS NOT file_state.last_synced_hash THEN NULL ELSE file_state.last_acted_by_scope END,
  version_created_at_utc = CASE WHEN {attributionFlag} = 1 THEN excluded.version_created_at_utc WHEN excluded.last_synced_hash COLLATE NOCASE IS NOT file_state.last_synced_hash THEN NULL ELSE file_state.version_created_at_utc END,";

    /// <summary>
    /// Binds $attr as 1 or 0 together with five value parameters. With no attribution every value
    /// is NULL, and AttributionUpdateSql's fallback branches decide between keeping and clearing.
    /// The creation time is stored as an ISO 8601 round-trip string, which ReadEntry parses back.
    /// </summary>
    private static void AddAttributionParameters(SqliteCommand command, VersionAttribution? attribution)
    {
        // Without an attribution the write records none.
        command.Parameters.AddWithValue("$attr", attribution is null ? 0 : 1);
        command.Parameters.AddWithValue("$attrBy", (object?)attribution?.UploadedBy ?? DBNull.Value);
        command.Parameters.AddWithValue("$attrByScope", (object?)attribution?.UploadedByScope ?? DBNull.Value);
        command.Parameters.AddWithValue("$attrActor", (object?)attribution?.ActedBy ?? DBNull.Value);
        command.Parameters.AddWithValue("$attrActorScope", (object?)attribution?.ActedByScope ?? DBNull.Value);
        command.Parameters.AddWithValue("$attrCreated", attribution?.CreatedAtUtc?.ToString("O") ?? (object)DBNull.Value);
    }

    /// <summary>
    /// Core upsert used by Upsert, UpsertAttributed and UpsertFromScanDrainCompletion. It has no
    /// version guard, so even a lower version replaces the stored one. With a non-null hash, the
    /// trailing DELETE removes every other letter-case spelling regardless of its version, unlike
    /// TryUpsertIfNewerVersion.
    /// </summary>
    private void UpsertCore(
        string relativePath,
        int version,
        string? lastSyncedHash,
        long? sizeBytes,
        long? lastWriteTicks,
        bool preservedLocal,
        bool invalidatesScanSnapshot,
        string? contentSample,
        long? syncedSizeBytes = null,
        VersionAttribution? attribution = null)
    {
        // A fresh fingerprint means size or ticks was supplied. Example: the stored row has hash
        // H, epoch 7 and sample S. A call with hash H and no size or ticks keeps S and epoch 7.
        // The same call with a size replaces the sample with the argument and resets the epoch to
        // 0. A different hash always resets the epoch, and preserved_local is always overwritten.
        ExecuteWrite(command =>
        {
            // `sizeBytes`/`lastWriteTicks` are the on-disk fingerprint of the file whose bytes
            // lastSyncedHash describes. COALESCE keeps a recorded fingerprint when the caller has
            // no fresh observation. With a hash, the trailing DELETE drops rows for other letter-case
            // spellings of the same path.
            command.CommandText = @"
INSERT INTO file_state(relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, updated_at_utc, synced_size_bytes, last_uploaded_by, last_uploaded_by_scope, last_acted_by, last_acted_by_scope, version_created_at_utc)
VALUES($path, $version, $hash, $size, $ticks, $preserved, $sample, 0, $updated, $synced, $attrBy, $attrByScope, $attrActor, $attrActorScope, $attrCreated)
ON CONFLICT(relative_path) DO UPDATE SET
  version = excluded.version,
  last_synced_hash = excluded.last_synced_hash," + AttributionUpdateSql("$attr") + @"
  size_bytes = COALESCE(excluded.size_bytes, file_state.size_bytes),
  synced_size_bytes = CASE
    WHEN excluded.synced_size_bytes IS NOT NULL THEN excluded.synced_size_bytes
    WHEN excluded.last_synced_hash IS NOT file_state.last_synced_hash THEN NULL
    ELSE file_state.synced_size_bytes
  END,
  last_write_ticks = COALESCE(excluded.last_write_ticks, file_state.last_write_ticks),
  preserved_local = excluded.preserved_local,
  content_sample = CASE
    WHEN excluded.size_bytes IS NULL AND excluded.last_write_ticks IS NULL THEN file_state.content_sample
    ELSE excluded.content_sample
  END,
  deep_verified_epoch = CASE
    WHEN excluded.last_synced_hash IS NOT file_state.last_synced_hash THEN 0
    WHEN excluded.size_bytes IS NULL AND excluded.last_write_ticks IS NULL THEN file_state.deep_verified_epoch
    ELSE 0
  END,
  updated_at_utc = excluded.updated_at_utc;
DELETE FROM file_state WHERE $hash IS NOT NULL AND relative_path = $path COLLATE NOCASE
 AND relative_path <> $path COLLATE BINARY;";

            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$version", version);
            // The epoch and synced-size CASEs compare hashes with IS NOT under the column's BINARY
            // collation, while AttributionUpdateSql compares with NOCASE. As a result, a hash that
            // differs only in letter case resets the epoch but keeps the attribution.
            command.Parameters.AddWithValue("$hash", lastSyncedHash ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$size", sizeBytes ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$ticks", lastWriteTicks ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$preserved", preservedLocal ? 1 : 0);
            command.Parameters.AddWithValue("$sample", contentSample ?? (object)DBNull.Value);
            // A null hash stores no synced size, so the CASE then clears any recorded one when the
            // stored hash was non-null.
            command.Parameters.AddWithValue("$synced", lastSyncedHash is null ? DBNull.Value : (object?)syncedSizeBytes ?? DBNull.Value);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
            // Attribution is dropped for hashless writes, since the hash is what the attribution
            // describes.
            AddAttributionParameters(command, lastSyncedHash is null ? null : attribution);
        }, mutatesFileState: invalidatesScanSnapshot);
    }

    /// <summary>
    /// Records a committed rename in two steps under _gate. First, the source row gets the
    /// committed version with no hash, if it still matches the caller's snapshot. Second, the
    /// destination gets the committed version and hash, if it holds no conflicting baseline. Each
    /// step commits on its own; the lock only keeps other callers of this store out between them.
    /// The result reports which of the two steps was applied.
    /// </summary>
    internal CommittedRenameBookkeepingResult ApplyCommittedRenameAtomically(
        LocalStateEntry oldSnapshotEntry,
        string newRelativePath,
        int committedVersion,
        string contentHash,
        long? sizeBytes,
        long? lastWriteTicks,
        bool sourceNotFound,
        string? contentSample = null)
    {
        lock (_gate)
        {
            // The source counts as unchanged only with the same version and an ordinally equal
            // hash, so a row rewritten since the snapshot is left alone.
            var currentSource = Get(oldSnapshotEntry.RelativePath);
            var sourceUnchanged = currentSource is not null &&
                currentSource.Version == oldSnapshotEntry.Version &&
                string.Equals(currentSource.LastSyncedHash, oldSnapshotEntry.LastSyncedHash, StringComparison.Ordinal);
            // Upserting with a null hash clears the hash, synced size, attribution, preserved flag
            // and epoch, keeps the size, ticks and sample, and skips the case-variant DELETE.
            if (sourceUnchanged) Upsert(oldSnapshotEntry.RelativePath, committedVersion, null);

            // When the source was not found, the destination is left untouched and reported as not
            // applied.
            if (sourceNotFound)
                return new CommittedRenameBookkeepingResult(sourceUnchanged, false);

            var newBaseline = Get(newRelativePath);
            // && binds tighter than ||, so the destination is free when absent, or when it has no
            // hash and a version no higher than the snapshot's. Example: destination v2 without
            // hash and snapshot v3 is written over; a destination with any hash is kept.
            var destinationUnchanged = newBaseline is null ||
                string.IsNullOrWhiteSpace(newBaseline.LastSyncedHash) && newBaseline.Version <= oldSnapshotEntry.Version;
            if (destinationUnchanged)
            {
                // Carry the source's attribution over when the bytes are unchanged by the move.
                var attribution = string.Equals(oldSnapshotEntry.LastSyncedHash, contentHash, StringComparison.OrdinalIgnoreCase)
                    ? VersionAttribution.CarriedFrom(oldSnapshotEntry)
                    : null;
                // Because contentHash is non-null, UpsertCore's DELETE also drops other
                // letter-case spellings of the new path, including the old path itself when the
                // rename changed only case.
                UpsertAttributed(
                    newRelativePath,
                    committedVersion,
                    contentHash,
                    sizeBytes,
                    lastWriteTicks,
                    false,
                    contentSample,
                    attribution: attribution);
            }

            return new CommittedRenameBookkeepingResult(sourceUnchanged, destinationUnchanged);
        }
    }

    public int CountPreservedLocal()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM file_state WHERE preserved_local = 1";
            // COUNT(*) always yields exactly one row; the ?? 0 only guards a null scalar.
            return Convert.ToInt32(command.ExecuteScalar() ?? 0);
        }
    }

    /// <summary>
    /// Paths whose local bytes were deliberately preserved as a conflict, with the preserved hash.
    /// Bounded by <paramref name="limit"/>.
    /// </summary>
    public IReadOnlyList<(string RelativePath, string? PreservedHash)> ListPreservedLocal(int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Ordering by path gives repeated calls the same subset when more rows exist than the
            // limit; SQLite treats a negative LIMIT as no limit.
            command.CommandText = "SELECT relative_path, last_synced_hash FROM file_state WHERE preserved_local = 1 ORDER BY relative_path LIMIT @limit";
            var param = command.CreateParameter();
            param.ParameterName = "@limit";
            param.Value = limit;
            command.Parameters.Add(param);

            var rows = new List<(string RelativePath, string? PreservedHash)>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
            }

            return rows;
        }
    }

    public HashSet<string> EnumerateSyncedHashes()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT DISTINCT last_synced_hash FROM file_state WHERE last_synced_hash IS NOT NULL";
            using var reader = command.ExecuteReader();
            // The set ignores letter case, so hashes stored as "AB" and "ab" collapse into one
            // entry.
            var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                {
                    hashes.Add(reader.GetString(0));
                }
            }

            return hashes;
        }
    }

    /// <summary>
    /// Loads the entire table into memory in one read; EnumerateAllPaged is the bounded
    /// alternative.
    /// </summary>
    public IReadOnlyList<LocalStateEntry> ListAll()
    {
        ReadDiagnostics.IncrementBulkRead();
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = @"
SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, synced_size_bytes, last_uploaded_by, last_uploaded_by_scope, last_acted_by, last_acted_by_scope, version_created_at_utc
FROM file_state";
            using var reader = command.ExecuteReader();
            var entries = new List<LocalStateEntry>();
            while (reader.Read())
            {
                entries.Add(ReadEntry(reader));
            }

            return entries;
        }
    }

    /// <summary>
    /// Lazy: no query runs until enumeration starts. Each page is a separate query, so writes made
    /// between pages may be seen or missed. The keyset continues strictly after the last path in
    /// BINARY order.
    /// </summary>
    public IEnumerable<LocalStateEntry> EnumerateAllPaged(int pageSize = 2000)
    {
        // Keyset pagination: one page is read under `_gate`, the reader is closed and the lock
        // released, and only then are the rows yielded, so no reader stays open while the caller
        // uses the store. Paging also keeps memory bounded on very large trees.
        string? after = null;
        while (true)
        {
            var page = new List<LocalStateEntry>(pageSize);
            lock (_gate)
            {
                using var command = _connection.CreateCommand();
                command.CommandText = @"
SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, synced_size_bytes, last_uploaded_by, last_uploaded_by_scope, last_acted_by, last_acted_by_scope, version_created_at_utc
FROM file_state WHERE ($after IS NULL OR relative_path > $after) ORDER BY relative_path LIMIT $limit";
                command.Parameters.AddWithValue("$after", (object?)after ?? DBNull.Value);
                command.Parameters.AddWithValue("$limit", pageSize);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        page.Add(ReadEntry(reader));
                    }
                // The page reader is disposed here, before the lock release and the yields.
            }
            foreach (var entry in page) yield return entry;
            // A short page ends the loop. When the row count is an exact multiple of pageSize, one
            // extra query returns an empty page: 4000 rows with pageSize 2000 give pages of 2000,
            // 2000 and 0.
            if (page.Count < pageSize) break;
            after = page[^1].RelativePath;
        }
    }

    /// <summary>
    /// Rows, holds and both revisions are read under one lock acquisition, so the captured
    /// revisions describe exactly the captured rows. Comparing them later through
    /// IsFileStateRevisionCurrent or IsCaseVariantHoldRevisionCurrent tells whether anything
    /// changed since.
    /// </summary>
    public LocalStateScanSnapshot CreateScanSnapshot()
    {
        ReadDiagnostics.IncrementBulkRead();
        lock (_gate)
        {
            using var stateCommand = _connection.CreateCommand();
            stateCommand.CommandText = @"
SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, synced_size_bytes, last_uploaded_by, last_uploaded_by_scope, last_acted_by, last_acted_by_scope, version_created_at_utc
FROM file_state";
            using var stateReader = stateCommand.ExecuteReader();
            var entries = new List<LocalStateEntry>();
            while (stateReader.Read())
            {
                entries.Add(ReadEntry(stateReader));
            }

            using var holdCommand = _connection.CreateCommand();
            holdCommand.CommandText = "SELECT relative_path FROM case_variant_holds";
            using var holdReader = holdCommand.ExecuteReader();
            var holds = new List<string>();
            while (holdReader.Read()) holds.Add(holdReader.GetString(0));
            return new LocalStateScanSnapshot(entries, _fileStateRevision, holds, _caseVariantHoldRevision);
        }
    }

    internal bool IsFileStateRevisionCurrent(long revision)
    {
        // Exact equality: any flagged write after the snapshot, by any caller, makes this false.
        lock (_gate) return _fileStateRevision == revision;
    }

    internal bool IsCaseVariantHoldRevisionCurrent(long revision)
    {
        lock (_gate) return _caseVariantHoldRevision == revision;
    }

    /// <summary>
    /// Scopes the file-state revision-bump accounting consumed by
    /// <see cref="IsFileStateRevisionCurrentIgnoringOwnWrites"/> to the caller's async call
    /// chain. Disposing the scope restores the previous one.
    /// </summary>
    internal static IDisposable AttributeFileStateWritesToCaller()
    {
        var previous = _ownFileStateWrites.Value;
        // A fresh zero counter is installed in the AsyncLocal. The box reference flows into
        // awaited calls and child tasks started inside the scope, so all their writes increment
        // the same counter. The previous box is kept for restoration, so writes in a nested scope
        // do not add to the outer count.
        _ownFileStateWrites.Value = new StrongBox<long>(0);
        return new OwnFileStateWriteScope(previous);
    }

    /// <summary>The current task's own-bookkeeping write count, for telemetry attribution.</summary>
    internal static long CurrentOwnFileStateWrites => Volatile.Read(ref (_ownFileStateWrites.Value ?? ZeroWrites).Value);

    internal bool IsFileStateRevisionCurrentIgnoringOwnWrites(long revision)
    {
        // Example: a snapshot at revision 10, followed by 2 writes in the caller's scope and none
        // elsewhere, gives current 12 == 10 + 2, so true. One foreign write makes it 13 and the
        // answer false. The own count is read before the lock.
        var ownWrites = CurrentOwnFileStateWrites;
        lock (_gate)
        {
            return _fileStateRevision == revision + ownWrites;
        }
    }

    /// <summary>
    /// Runs inside _gate from ExecuteWrite. The owner box may be shared by parallel tasks of one
    /// async flow, so it is incremented atomically.
    /// </summary>
    private void BumpFileStateRevision()
    {
        _fileStateRevision++;
        var owner = _ownFileStateWrites.Value;
        if (owner is not null)
        {
            Interlocked.Increment(ref owner.Value);
        }
    }

    /// <summary>
    /// Dispose is idempotent and restores the previous box in the execution context where Dispose
    /// itself runs.
    /// </summary>
    private sealed class OwnFileStateWriteScope : IDisposable
    {
        private readonly StrongBox<long>? _previous;
        private bool _disposed;
        internal OwnFileStateWriteScope(StrongBox<long>? previous) => _previous = previous;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _ownFileStateWrites.Value = _previous;
        }
    }

    /// <summary>
    /// Static, so the own-write count belongs to the async flow rather than to one store: writes to
    /// any LocalStateStore inside a scope increment it.
    /// </summary>
    private static readonly AsyncLocal<StrongBox<long>?> _ownFileStateWrites = new();
    /// <summary>
    /// Fallback read when no scope is active, yielding 0 without allocating a box.
    /// </summary>
    private static readonly StrongBox<long> ZeroWrites = new(0);

    internal bool HasStateForCaseInsensitivePath(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // ASCII-only paths use built-in NOCASE, which matches the collation of
            // ix_file_state_case_path. A path with any character above 127 needs TB_ORDINAL_NOCASE
            // to fold non-ASCII letters, and that index cannot serve such a query.
            var collation = relativePath.All(static c => c <= sbyte.MaxValue) ? "NOCASE" : "TB_ORDINAL_NOCASE";
            command.CommandText = $"SELECT 1 FROM file_state WHERE relative_path = $path COLLATE {collation} LIMIT 1";
            command.Parameters.AddWithValue("$path", relativePath);
            return command.ExecuteScalar() is not null;
        }
    }

    internal string? FindCaseVariant(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            var collation = relativePath.All(static c => c <= sbyte.MaxValue) ? "NOCASE" : "TB_ORDINAL_NOCASE";
            // The exact spelling and rows without a hash are excluded. With several variants,
            // which one LIMIT 1 returns is unspecified because there is no ORDER BY.
            command.CommandText = "SELECT relative_path FROM file_state WHERE relative_path = $path COLLATE " +
                collation + " AND relative_path <> $path COLLATE BINARY AND length(last_synced_hash)>0 LIMIT 1";
            command.Parameters.AddWithValue("$path", relativePath);
            return command.ExecuteScalar() as string;
        }
    }

    internal string? FindCanonicalUnicodeVariant(string relativePath)
    {
        // NFC normalisation cannot change an ASCII-only string, so such a path has no canonical
        // variant and no query runs.
        if (relativePath.All(static c => c <= sbyte.MaxValue)) return null;
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Matches rows that are equal after NFC plus ignore-case but not equal under
            // ignore-case alone, that is, spellings differing in Unicode composition, such as
            // "Café" with a precomposed é versus one with a combining accent.
            command.CommandText = "SELECT relative_path FROM file_state WHERE relative_path=$path COLLATE TB_CANONICAL " +
                "AND relative_path<>$path COLLATE TB_ORDINAL_NOCASE AND length(last_synced_hash)>0 LIMIT 1";
            command.Parameters.AddWithValue("$path", relativePath);
            return command.ExecuteScalar() as string;
        }
    }

    internal IReadOnlyList<string> ListCanonicalUnicodeVariants(string relativePath)
    {
        if (relativePath.All(static c => c <= sbyte.MaxValue)) return [];
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Same match as FindCanonicalUnicodeVariant, but returns up to 17 rows in unspecified
            // order.
            command.CommandText = "SELECT relative_path FROM file_state WHERE relative_path=$path COLLATE TB_CANONICAL " +
                "AND relative_path<>$path COLLATE TB_ORDINAL_NOCASE AND length(last_synced_hash)>0 LIMIT 17";
            command.Parameters.AddWithValue("$path", relativePath);
            using var reader = command.ExecuteReader();
            var result = new List<string>();
            while (reader.Read()) result.Add(reader.GetString(0));
            return result;
        }
    }

    internal void RetireCaseSpelling(string oldPath, string newPath)
    {
        // Only two spellings that differ solely by letter case, under .NET ordinal ignore-case
        // rules, are handled; anything else returns without writing.
        if (string.Equals(oldPath, newPath, StringComparison.Ordinal) ||
            !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return;
        _ = ExecuteWrite(command =>
        {
            // The old row is deleted only while the new spelling has a row of its own, so the path
            // keeps a baseline. The revision is bumped even when nothing was deleted.
            command.CommandText = "DELETE FROM file_state WHERE relative_path = $old COLLATE BINARY " +
                "AND EXISTS (SELECT 1 FROM file_state WHERE relative_path = $new COLLATE BINARY)";
            command.Parameters.AddWithValue("$old", oldPath);
            command.Parameters.AddWithValue("$new", newPath);
        }, mutatesFileState: true);
    }

    /// <summary>
    /// Moves a synced baseline from one letter-case spelling to another and records the accepted
    /// rename. It returns false without writing when the spellings are not case variants, the
    /// source has no hash, the announced version or hash contradicts the source, or the destination
    /// already holds a conflicting baseline. Otherwise it writes one transaction and returns true,
    /// even when the destination row is kept.
    /// </summary>
    internal bool RebindCaseBaseline(string oldPath, string newPath,
        int? announcedVersion, string? announcedHash, bool verifiedMove = false)
    {
        if (oldPath == newPath || !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return false;
        lock (_gate)
        {
            // A verified move needs an announced version and never rolls back a newer local baseline.
            var existingSource = Get(oldPath);
            if (verifiedMove)
            {
                // A missing source row does not block the move, because a null Version compared
                // with > evaluates to false.
                if (announcedVersion is null || existingSource?.Version > announcedVersion) return false;
            }
            // A verified move with a positive version and a non-blank hash takes the announcement
            // as the source; otherwise the stored row is the source.
            var source = verifiedMove && announcedVersion is > 0 &&
                    !string.IsNullOrWhiteSpace(announcedHash)
                ? new LocalStateEntry(oldPath, announcedVersion.Value, announcedHash)
                : Get(oldPath);
            var sourceHash = source?.LastSyncedHash;
            if (sourceHash is not { Length: > 0 }) return false;
            var version = announcedVersion ?? source!.Version;
            // Precedence groups this as: version below the source's, or a higher version with no
            // announced hash, or an announced hash that differs ignoring case. Example: for a
            // source at v3 with hash H, announced v4 with no hash fails, v4 with H passes, and v3
            // with K fails.
            if (version < source!.Version || (version > source.Version && string.IsNullOrEmpty(announcedHash) ||
                announcedHash is not null &&
                    !string.Equals(sourceHash, announcedHash, StringComparison.OrdinalIgnoreCase))) return false;
            var destination = Get(newPath);
            // An accepted move may verify existing case-alias bytes and heal this baseline, but it
            // must never erase an object appended at the destination name.
            var updateDestination = true;
            // A destination that is newer, or at the same version with a hash, is checked rather
            // than overwritten. With no hash, or with a different hash at the same version, the
            // move is refused. Otherwise its row stays as it is, and only the rename record and
            // the removal of the old row are written.
            if (destination is not null && (destination.Version > version ||
                destination.Version == version && destination.LastSyncedHash is not null))
            {
                if (destination.LastSyncedHash is null ||
                    destination.Version == version && !string.Equals(
                        destination.LastSyncedHash, sourceHash, StringComparison.OrdinalIgnoreCase)) return false;
                updateDestination = false;
            }
            // The destination upsert clears size, ticks, sample and epoch and overwrites every
            // attribution column from the bound values. The reverse record (new to old) is
            // deleted, so a pair is never recorded in both directions.
            _ = ExecuteWrite(command =>
            {
                // Moves the baseline to the new spelling (unless the destination is kept), records the
                // accepted rename, drops its reverse record and removes the old spelling's row.
                command.CommandText = (updateDestination ? @"INSERT INTO file_state(relative_path,version,last_synced_hash,updated_at_utc,synced_size_bytes,last_uploaded_by,last_uploaded_by_scope,last_acted_by,last_acted_by_scope,version_created_at_utc)
VALUES($new,$version,$hash,$updated,$syncedSize,$attrBy,$attrByScope,$attrActor,$attrActorScope,$attrCreated)
ON CONFLICT(relative_path) DO UPDATE SET version=excluded.version,
  last_synced_hash=excluded.last_synced_hash,size_bytes=NULL,last_write_ticks=NULL,
  content_sample=NULL,deep_verified_epoch=0,synced_size_bytes=excluded.synced_size_bytes,
  last_uploaded_by=excluded.last_uploaded_by,last_uploaded_by_scope=excluded.last_uploaded_by_scope,
  last_acted_by=excluded.last_acted_by,last_acted_by_scope=excluded.last_acted_by_scope,
  version_created_at_utc=excluded.version_created_at_utc,
  updated_at_utc=excluded.updated_at_utc;" : "") + @"INSERT INTO accepted_case_rename(old_path,new_path,version,content_hash)
VALUES($old,$new,$version,$hash)
ON CONFLICT(old_path) DO UPDATE SET new_path=excluded.new_path,
  version=excluded.version,content_hash=excluded.content_hash;
DELETE FROM accepted_case_rename WHERE old_path=$new COLLATE BINARY AND new_path=$old COLLATE BINARY;
DELETE FROM file_state WHERE relative_path=$old COLLATE BINARY;";
                command.Parameters.AddWithValue("$new", newPath);
                command.Parameters.AddWithValue("$old", oldPath);
                command.Parameters.AddWithValue("$version", version);
                command.Parameters.AddWithValue("$hash", sourceHash);
                command.Parameters.AddWithValue("$syncedSize", source.SyncedSizeBytes ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
                // Attribution comes from the stored source row when its hash equals the hash being
                // moved, and otherwise from the entry used as the source.
                AddAttributionParameters(
                    command,
                    VersionAttribution.CarriedFrom(
                        existingSource is not null &&
                            string.Equals(existingSource.LastSyncedHash, sourceHash, StringComparison.OrdinalIgnoreCase)
                            ? existingSource
                            : source));
            }, mutatesFileState: true, transactional: true);
            return true;
        }
    }

    internal string? FindAcceptedCaseDestination(string oldPath)
    {
        lock (_gate)
        {
            // Example: with a rename recorded at v4 and hash H, a destination row at v4 with hash
            // "h" matches (NOCASE), v5 with any hash matches, and v3 or a hashless row yields
            // null.
            using var command = _connection.CreateCommand();
            // Accept only a destination already recorded at or beyond the accepted rename's version.
            command.CommandText = @"SELECT a.new_path FROM accepted_case_rename a JOIN file_state f
  ON f.relative_path=a.new_path COLLATE BINARY
WHERE a.old_path=$old COLLATE BINARY AND length(f.last_synced_hash)>0
  AND (f.version>a.version OR (f.version=a.version AND f.last_synced_hash=a.content_hash COLLATE NOCASE))
LIMIT 1;";
            command.Parameters.AddWithValue("$old", oldPath);
            return command.ExecuteScalar() as string;
        }
    }

    internal IReadOnlyList<string> ListAcceptedCaseSources(string destination, int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Sources recorded for a destination spelling, in ordinal order, capped at 17 rows.
            var collation = destination.All(static c => c <= sbyte.MaxValue) ? "NOCASE" : "TB_ORDINAL_NOCASE";
            command.CommandText = "SELECT old_path FROM accepted_case_rename WHERE\n" +
                "  new_path=$new COLLATE " + collation + "\n" +
                "  AND old_path<>$new COLLATE BINARY ORDER BY old_path LIMIT $limit;";
            command.Parameters.AddWithValue("$new", destination);
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 17));
            using var reader = command.ExecuteReader();
            var result = new List<string>();
            while (reader.Read()) result.Add(reader.GetString(0));
            return result;
        }
    }

    internal void ForgetAcceptedCaseDestination(string oldPath, string newPath)
    {
        // Same case-variant guard as RebindCaseBaseline: identical strings and unrelated paths
        // return without writing.
        if (oldPath == newPath ||
            !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return;
        _ = ExecuteWrite(command =>
        {
            // Removes the pair in either direction. file_state is untouched and no revision is
            // bumped.
            command.CommandText = @"DELETE FROM accepted_case_rename WHERE
  (old_path=$old COLLATE BINARY AND new_path=$new COLLATE BINARY) OR
  (old_path=$new COLLATE BINARY AND new_path=$old COLLATE BINARY);";
            command.Parameters.AddWithValue("$old", oldPath);
            command.Parameters.AddWithValue("$new", newPath);
        });
    }

    // Retires the old letter-case spelling's row once the new spelling has a row of its own.
    internal bool TryRetireCaseSpelling(string oldPath, string newPath, int sourceVersion, string sourceHash,
        bool sourceDirectoryRoot = false)
    {
        if (string.Equals(oldPath, newPath, StringComparison.Ordinal) ||
            !string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return false;
        lock (_gate)
        {
            // For a directory root, true means there was nothing to retire: version 0, no hash and
            // no row under the old spelling.
            if (sourceDirectoryRoot)
            {
                // A directory root carries no baseline of its own: nothing to retire.
                return sourceVersion == 0 && sourceHash is null && Get(oldPath) is null;
            }
            // A non-positive version or a blank hash cannot identify a baseline, so nothing is
            // deleted.
            if (sourceVersion <= 0 || string.IsNullOrWhiteSpace(sourceHash)) return false;
            // If `oldPath`'s baseline no longer matches the caller's version and hash there is
            // nothing safe to retire against.
            bool StillMatchesSource(string path)
            {
                var candidate = Get(path);
                return candidate?.Version == sourceVersion &&
                    string.Equals(candidate.LastSyncedHash, sourceHash, StringComparison.OrdinalIgnoreCase);
            }

            // Checked inside the lock, so the source cannot change between this test and the
            // DELETE through this store.
            if (!StillMatchesSource(oldPath)) return false;
            if (ExecuteWrite(command =>
            {
                // `EXISTS (destination baseline present)` keeps the DELETE a no-op unless the new
                // spelling already has its own row, so the only version knowledge is never erased.
                command.CommandText = @"
DELETE FROM file_state WHERE relative_path = $old COLLATE BINARY
 AND version = $version AND last_synced_hash = $hash COLLATE NOCASE
 AND EXISTS (SELECT 1 FROM file_state WHERE relative_path = $new COLLATE BINARY)";
                command.Parameters.AddWithValue("$old", oldPath);
                command.Parameters.AddWithValue("$new", newPath);
                command.Parameters.AddWithValue("$version", sourceVersion);
                command.Parameters.AddWithValue("$hash", sourceHash);
            }, mutatesFileState: true) > 0)
            {
                return true;
            }

            // Reached when the DELETE removed nothing, for example because newPath has no row yet.
            // The source normally still matches here, so the result is true while the old row
            // stays in place; false comes only when the source baseline no longer matches.
            return StillMatchesSource(oldPath);
        }
    }

    /// <summary>
    /// Keyset-paged listing of rows under a folder prefix, strictly after `after` in BINARY order.
    /// The limit is clamped to 1..128, and an empty prefix lists all rows.
    /// </summary>
    internal IReadOnlyList<LocalStateEntry> ListSyncedByPrefixPage(string prefix, string after, int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            var prefixFilter = prefix.Length == 0 ? "" : """
AND relative_path >= $prefix COLLATE BINARY AND relative_path < $upper COLLATE BINARY
AND substr(relative_path,1,length($prefix))=$prefix COLLATE BINARY
""";
            command.CommandText = "SELECT relative_path,version,last_synced_hash,size_bytes,last_write_ticks,preserved_local,content_sample,deep_verified_epoch,synced_size_bytes,last_uploaded_by,last_uploaded_by_scope,last_acted_by,last_acted_by_scope,version_created_at_utc\n" +
                "FROM file_state WHERE relative_path > $after COLLATE BINARY\n" + prefixFilter +
                "\nORDER BY relative_path COLLATE BINARY LIMIT $limit;";
            if (prefix.Length != 0)
            {
                command.Parameters.Add("$prefix", SqliteType.Text).Value = prefix;
                // For a prefix ending in '/', replacing that character with '0' (the next ASCII
                // code) gives an exclusive upper bound. "docs/" yields the range ["docs/",
                // "docs0"), which holds "docs/a.txt" but not "docs-old" or "docsx". The substr
                // test then keeps only rows that literally start with the prefix.
                command.Parameters.Add("$upper", SqliteType.Text).Value = prefix[..^1] + "0";
            }
            command.Parameters.Add("$after", SqliteType.Text).Value = after;
            command.Parameters.Add("$limit", SqliteType.Integer).Value = Math.Clamp(limit, 1, 128);
            using var reader = command.ExecuteReader();
            var rows = new List<LocalStateEntry>();
            while (reader.Read()) rows.Add(ReadEntry(reader));
            return rows;
        }
    }

    internal IReadOnlyList<LocalStateEntry> ListHeldByPrefixPage(string prefix, string after, int limit)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Same paging as ListSyncedByPrefixPage, but the prefix is matched with LIKE, which
            // SQLite treats as case-insensitive for ASCII letters by default, so "Docs/" also
            // returns rows under "docs/".
            command.CommandText = @"SELECT relative_path,version,last_synced_hash,size_bytes,last_write_ticks,preserved_local,content_sample,deep_verified_epoch,synced_size_bytes,last_uploaded_by,last_uploaded_by_scope,last_acted_by,last_acted_by_scope,version_created_at_utc
FROM file_state WHERE relative_path LIKE $prefix ESCAPE '~' AND relative_path > $after COLLATE BINARY
ORDER BY relative_path COLLATE BINARY LIMIT $limit;";
            command.Parameters.Add("$prefix", SqliteType.Text).Value =
                prefix.Replace("~", "~~", StringComparison.Ordinal)
                    .Replace("%", "~%", StringComparison.Ordinal)
                    .Replace("_", "~_", StringComparison.Ordinal) + "%";
            command.Parameters.Add("$after", SqliteType.Text).Value = after;
            command.Parameters.Add("$limit", SqliteType.Integer).Value = Math.Clamp(limit, 1, 128);
            using var reader = command.ExecuteReader();
            var rows = new List<LocalStateEntry>();
            while (reader.Read()) rows.Add(ReadEntry(reader));
            return rows;
        }
    }

    public IReadOnlyList<LocalStateEntry> ListByPrefix(string prefix)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, synced_size_bytes, last_uploaded_by, last_uploaded_by_scope, last_acted_by, last_acted_by_scope, version_created_at_utc FROM file_state WHERE relative_path LIKE $prefix ESCAPE '~'";
            // Escape SQLite LIKE wildcards in the prefix so a `%`/`_` in a real folder name cannot
            // match the wrong rows: callers apply bulk delete/rename bookkeeping to every row
            // returned, so an over-match would touch the wrong file's state.
            var likePrefix = prefix.Replace("~", "~~", StringComparison.Ordinal)
                .Replace("%", "~%", StringComparison.Ordinal)
                .Replace("_", "~_", StringComparison.Ordinal) + "%";
            // Example: the prefix "a_b%/" becomes "a~_b~%/%", so only that literal folder matches.
            // An empty prefix becomes "%" and returns every row. LIKE's default ASCII
            // case-insensitivity applies here too.
            command.Parameters.AddWithValue("$prefix", likePrefix);
            using var reader = command.ExecuteReader();
            var entries = new List<LocalStateEntry>();
            while (reader.Read())
            {
                entries.Add(ReadEntry(reader));
            }

            return entries;
        }
    }

    /// <summary>
    /// Positional: every SELECT in this class that feeds ReadEntry lists the same fourteen columns
    /// in this order, so adding a column means changing those queries and these ordinals together.
    /// </summary>
    private static LocalStateEntry ReadEntry(SqliteDataReader reader)
    {
        // Columns added by lazy upgrade read as NULL on older rows; the FieldCount/IsDBNull guards
        // map them to null.
        var relativePath = reader.GetString(0);
        var version = reader.GetInt32(1);
        var lastSyncedHash = reader.IsDBNull(2) ? null : reader.GetString(2);
        var sizeBytes = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3);
        var lastWriteTicks = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4);
        // Any non-zero integer reads as preserved; NULL reads as false.
        var preservedLocal = !reader.IsDBNull(5) && reader.GetInt64(5) != 0;
        var contentSample = reader.IsDBNull(6) ? null : reader.GetString(6);
        var deepVerifiedEpoch = reader.IsDBNull(7) ? 0 : reader.GetInt32(7);
        var syncedSizeBytes = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8);
        // Attribution columns sit after synced_size_bytes (the SELECT-list order).
        string? DbString(int ordinal) => reader.FieldCount > ordinal && !reader.IsDBNull(ordinal) ? reader.GetString(ordinal) : null;
        var uploadedBy = DbString(9);
        var uploadedByScope = DbString(10);
        var actedBy = DbString(11);
        var actedByScope = DbString(12);
        // TryParse rather than Parse, so a null or unreadable timestamp becomes null instead of
        // failing the whole read; RoundtripKind keeps the offset written by "O".
        var versionCreatedAt = DateTimeOffset.TryParse(
            DbString(13), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedCreated)
            ? parsedCreated
            : (DateTimeOffset?)null;
        return new LocalStateEntry(
            relativePath,
            version,
            lastSyncedHash,
            sizeBytes,
            lastWriteTicks,
            preservedLocal,
            contentSample,
            deepVerifiedEpoch,
            syncedSizeBytes,
            uploadedBy,
            uploadedByScope,
            actedBy,
            actedByScope,
            versionCreatedAt);
    }

    public void MarkFingerprintVerified(string relativePath, int epoch) =>
        ExecuteWrite(command =>
        {
            // Stamps the epoch only on rows that have a hash, matching the path exactly. This is
            // not flagged as a file-state mutation, so snapshots stay current.
            command.CommandText = @"
UPDATE file_state
SET deep_verified_epoch = $epoch
WHERE relative_path = $path AND last_synced_hash IS NOT NULL;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$epoch", epoch);
        });

    public void MarkFingerprintVerifiedBatch(IReadOnlyList<string> relativePaths, int epoch)
    {
        if (relativePaths.Count == 0) return;
        // One transaction per 500 rows rather than one command per path.
        const int batchSize = 500;
        // Example: 1,200 paths run as batches of 500, 500 and 200. Each batch commits separately,
        // so a failure in the third leaves the first two applied.
        for (int offset = 0; offset < relativePaths.Count; offset += batchSize)
        {
            var length = Math.Min(batchSize, relativePaths.Count - offset);
            ExecuteWrite(command =>
            {
                var placeholders = new string[length];
                for (int i = 0; i < length; i++)
                {
                    var parameterName = $"$p{i}";
                    placeholders[i] = parameterName;
                    command.Parameters.AddWithValue(parameterName, relativePaths[offset + i]);
                }
                // The parameters are bound at execution time, so adding them before the command
                // text is set is harmless.
                command.CommandText = "UPDATE file_state SET deep_verified_epoch = $epoch WHERE last_synced_hash IS NOT NULL AND relative_path IN (" +
                    string.Join(", ", placeholders) + ");";
                command.Parameters.AddWithValue("$epoch", epoch);
            }, transactional: true);
        }
    }

    /// <summary>
    /// Records a deep hash result for <paramref name="hashed"/>, only while the state row still
    /// holds the same path, version and hash that were hashed. With a new content sample the
    /// fingerprint is rewritten as well; otherwise only the epoch is stamped. Returns whether a
    /// row was updated.
    /// </summary>
    public bool RecordVerifiedMatchIfUnchanged(LocalStateEntry hashed, long sizeBytes, long lastWriteTicks, string? contentSample, int? epoch)
    {
        if (hashed.LastSyncedHash is null) return false; // nothing to verify
        // A sample is written only when it is non-empty and differs ordinally from the one the
        // snapshot carried. With neither a new sample nor an epoch there is nothing to record.
        var writeSample = !string.IsNullOrEmpty(contentSample) && !string.Equals(hashed.ContentSample, contentSample, StringComparison.Ordinal);
        if (!writeSample && epoch is null) return false;
        // writeSample doubles as mutatesFileState, so only fingerprint rewrites invalidate scan
        // snapshots; an epoch-only stamp does not.
        return ExecuteWrite(command =>
        {
            // Both statements require path, version and hash to equal the hashed snapshot under
            // BINARY comparison. The sample branch rewrites the full fingerprint and uses epoch 0
            // when none was given; the other branch only stamps the epoch.
            command.CommandText = writeSample ? @"
UPDATE file_state
SET size_bytes = $size, last_write_ticks = $ticks, content_sample = $sample, synced_size_bytes = $size,
    deep_verified_epoch = COALESCE($epoch, 0), updated_at_utc = $updated
WHERE relative_path = $path AND version = $version AND last_synced_hash = $hash;" : @"
UPDATE file_state
SET deep_verified_epoch = $epoch
WHERE relative_path = $path AND version = $version AND last_synced_hash = $hash;";
            command.Parameters.AddWithValue("$path", hashed.RelativePath);
            command.Parameters.AddWithValue("$version", hashed.Version);
            command.Parameters.AddWithValue("$hash", hashed.LastSyncedHash);
            command.Parameters.AddWithValue("$size", sizeBytes);
            command.Parameters.AddWithValue("$ticks", lastWriteTicks);
            command.Parameters.AddWithValue("$sample", contentSample ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$epoch", (object?)epoch ?? DBNull.Value);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }, writeSample) > 0;
    }

    public bool HasFingerprintVerificationPending(int epoch)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // True when any hashed row carries an epoch other than the given one; EXISTS stops at
            // the first such row.
            command.CommandText = @"
SELECT EXISTS(
  SELECT 1
  FROM file_state
  WHERE last_synced_hash IS NOT NULL
    AND deep_verified_epoch <> $epoch
  LIMIT 1
);";
            command.Parameters.AddWithValue("$epoch", epoch);
            return Convert.ToInt64(command.ExecuteScalar() ?? 0) != 0L;
        }
    }

    public long GetSyncCursor()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT change_cursor FROM sync_meta WHERE id = 1";
            var value = command.ExecuteScalar();
            // A store without a sync_meta row reports cursor 0.
            if (value is null || value == DBNull.Value)
            {
                return 0L;
            }

            return Convert.ToInt64(value);
        }
    }

    public void SetSyncCursor(long cursor)
    {
        ExecuteWrite(command =>
        {
            // CHECK(id = 1) keeps sync_meta to a single row, so this either creates it or moves
            // its cursor. No revision is bumped.
            command.CommandText = @"
INSERT INTO sync_meta(id, change_cursor, updated_at_utc)
VALUES(1, $cursor, $updated)
ON CONFLICT(id) DO UPDATE SET
  change_cursor = excluded.change_cursor,
  updated_at_utc = excluded.updated_at_utc;";
            command.Parameters.AddWithValue("$cursor", cursor);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    /// <summary>
    /// Forces an actual write to the state DB so an unwritable DB is detected now, via the
    /// SQLITE_READONLY reopen-and-retry path or the SQLITE_FULL diagnostic. Only the probe
    /// timestamp is written; the change cursor is left as it is.
    /// </summary>
    public void ProbeWritable()
    {
        ExecuteWrite(command =>
        {
            // Seeds the row with cursor 0 only when none exists. On conflict only
            // restage_probe_utc changes, so the stored cursor and epoch are kept.
            command.CommandText = @"
INSERT INTO sync_meta(id, change_cursor, updated_at_utc, restage_probe_utc)
VALUES(1, 0, $now, $now)
ON CONFLICT(id) DO UPDATE SET
  restage_probe_utc = excluded.restage_probe_utc;";
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    public bool EnqueueDownloadAck(string itemId, int version)
    {
        return ExecuteWrite(command =>
        {
            // Returns true only when a new row was inserted. A duplicate item and version, even
            // one already terminal, is left as it is and returns false.
            command.CommandText = @"
INSERT INTO download_ack_outbox(item_id, version, terminal, updated_at_utc)
VALUES($item_id, $version, 0, $updated)
ON CONFLICT(item_id, version) DO NOTHING;";
            command.Parameters.AddWithValue("$item_id", itemId);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }) > 0;
    }

    /// <summary>
    /// Applies local upload acknowledgements in transactions of up to 100 items: records each
    /// path's version and hash as a self-authored upload (never lowering a newer version), deletes
    /// older rows for other letter-case spellings, and queues a download ACK.
    /// </summary>
    public void ApplyLocalUploadAcknowledgements(IReadOnlyList<(string Path, int Version, string Hash, string ItemId)> items)
    {
        if (items.Count == 0) return;
        // Items are processed in slices of 100, each in one transaction: 4 parameters per item
        // plus the shared $updated and $ackBy, at most 402 per statement. Example: 250 items run
        // as 100, 100 and 50.
        for (var offset = 0; offset < items.Count; offset += 100)
        {
            // The callback reads offset from the loop. That works because ExecuteWrite runs it
            // synchronously, including any retry, before the loop advances.
            ExecuteWrite(command =>
            {
                var statement = new System.Text.StringBuilder();
                // Passing the literal "1" as the flag makes every acknowledged row take the new
                // attribution: the device label as uploader, scope 'self', no actor, and this
                // batch's timestamp as creation time.
                var ownerFragment = AttributionUpdateSql("1");
                var updatedUtc = DateTimeOffset.UtcNow.ToString("O");
                command.Parameters.AddWithValue("$updated", updatedUtc);
                command.Parameters.AddWithValue("$ackBy", VersionAttribution.OwnDeviceLabel());
                for (var slot = 0; slot < Math.Min(100, items.Count - offset); slot++)
                {
                    var item = items[offset + slot];
                    var pathParam = $"$p{slot}";
                    var versionParam = $"$v{slot}";
                    var hashParam = $"$h{slot}";
                    var idParam = $"$id{slot}";
                    command.Parameters.AddWithValue(pathParam, item.Path);
                    command.Parameters.AddWithValue(versionParam, item.Version);
                    command.Parameters.AddWithValue(hashParam, item.Hash);
                    command.Parameters.AddWithValue(idParam, item.ItemId);
                    // The conflict WHERE accepts equal versions but skips a stored newer one, and
                    // the ACK is queued either way. Example: a stored "a.txt" v7 and an ACK for v6
                    // leave the row unchanged but still enqueue (itemId, 6). The DELETE drops
                    // other spellings at or below the acknowledged version whatever their hash.
                    // New rows omit synced_size_bytes, so it starts as NULL.
                    statement.Append($@"
INSERT INTO file_state(relative_path, version, last_synced_hash, size_bytes, last_write_ticks, preserved_local, content_sample, deep_verified_epoch, updated_at_utc, last_uploaded_by, last_uploaded_by_scope, last_acted_by, last_acted_by_scope, version_created_at_utc)
VALUES({pathParam}, {versionParam}, {hashParam}, NULL, NULL, 0, NULL, 0, $updated, $ackBy, 'self', NULL, NULL, $updated)
ON CONFLICT(relative_path) DO UPDATE SET
  version = excluded.version,
  last_synced_hash = excluded.last_synced_hash,
  preserved_local = 0,{ownerFragment}
  deep_verified_epoch = CASE
    WHEN excluded.last_synced_hash IS NOT file_state.last_synced_hash THEN 0
    ELSE file_state.deep_verified_epoch
  END,
  synced_size_bytes = CASE
    WHEN excluded.last_synced_hash IS NOT file_state.last_synced_hash THEN NULL
    ELSE file_state.synced_size_bytes
  END,
  updated_at_utc = excluded.updated_at_utc
WHERE file_state.version <= excluded.version;
DELETE FROM file_state WHERE relative_path = {pathParam} COLLATE NOCASE
  AND relative_path <> {pathParam} COLLATE BINARY
  AND version <= {versionParam};
INSERT INTO download_ack_outbox(item_id, version, terminal, updated_at_utc)
VALUES({idParam}, {versionParam}, 0, $updated)
ON CONFLICT(item_id, version) DO NOTHING;");
                }
                command.CommandText = statement.ToString();
            }, mutatesFileState: true, transactional: true);
        }
    }

    public IReadOnlyList<DownloadAckOutboxRecord> ListPendingDownloadAcks(int? limit = null)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Oldest first by text timestamp. Every stamp comes from UtcNow in round-trip format,
            // so all share the same width and offset, and text order is time order. Without a
            // limit, every pending ACK is returned.
            command.CommandText = @"
SELECT item_id, version
FROM download_ack_outbox
WHERE terminal = 0
ORDER BY updated_at_utc" + (limit is null ? ";" : " LIMIT $limit;");
            if (limit is not null) command.Parameters.AddWithValue("$limit", limit.Value);
            var result = new List<DownloadAckOutboxRecord>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(new DownloadAckOutboxRecord(reader.GetString(0), reader.GetInt32(1)));
            return result;
        }
    }

    public void MarkDownloadAckTerminal(string itemId, int version)
    {
        // Rows are kept and flagged terminal rather than deleted, so a later EnqueueDownloadAck
        // for the same item and version stays a no-op.
        ExecuteWrite(command =>
        {
            command.CommandText = @"
UPDATE download_ack_outbox
SET terminal = 1, updated_at_utc = $updated
WHERE item_id = $item_id AND version = $version;";
            command.Parameters.AddWithValue("$item_id", itemId);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    /// <summary>
    /// Marks a batch of download ACKs terminal in one transaction, so a failure leaves none of
    /// them marked.
    /// </summary>
    public void MarkDownloadAckTerminalBatch(IReadOnlyList<DownloadAckOutboxRecord> items)
    {
        // One transaction with a reused statement; an exception disposes it uncommitted, so none
        // of the items are marked. All rows share one timestamp. It runs on _connection directly,
        // so ExecuteWrite's reopen and disk-full handling do not apply.
        if (items.Count == 0) return;
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"
UPDATE download_ack_outbox
SET terminal = 1, updated_at_utc = $updated
WHERE item_id = $item_id AND version = $version;";
            var itemId = command.Parameters.Add("$item_id", SqliteType.Text);
            var version = command.Parameters.Add("$version", SqliteType.Integer);
            command.Parameters.Add("$updated", SqliteType.Text).Value = DateTimeOffset.UtcNow.ToString("O");
            foreach (var item in items)
            {
                itemId.Value = item.ItemId;
                version.Value = item.Version;
                _ = command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
    }

    /// <summary>
    /// Persists an incoming file download that could not be applied right now (most notably its on-disk
    /// target path is locked by another process), so a restart re-attempts it after the change-cursor
    /// has advanced past it. Keyed by path so a newer version of the same file replaces, rather than
    /// duplicates, the entry.
    /// </summary>
    public void UpsertBlockedDownload(string relativePath, string itemId, int version, string? contentHash, long sizeBytes)
    {
        ExecuteWrite(command =>
        {
            // blocked_at_utc is refreshed on every call, so it records the latest block rather
            // than the first.
            command.CommandText = @"
INSERT INTO blocked_downloads(relative_path, item_id, version, content_hash, size_bytes, blocked_at_utc)
VALUES($path, $id, $version, $hash, $size, $blocked)
ON CONFLICT(relative_path) DO UPDATE SET
  item_id = excluded.item_id,
  version = excluded.version,
  content_hash = excluded.content_hash,
  size_bytes = excluded.size_bytes,
  blocked_at_utc = excluded.blocked_at_utc;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$id", itemId);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$hash", contentHash ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$size", sizeBytes);
            command.Parameters.AddWithValue("$blocked", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    /// <summary>Clears a blocked-download record once the file has finally been applied (or superseded by a deletion).</summary>
    public void RemoveBlockedDownload(string relativePath)
    {
        ExecuteWrite(command =>
        {
            // Deleting a path with no record is a no-op.
            command.CommandText = "DELETE FROM blocked_downloads WHERE relative_path = $path;";
            command.Parameters.AddWithValue("$path", relativePath);
        });
    }

    /// <summary>Blocked downloads persisted from a prior run, re-seeded into memory at startup so they are retried.</summary>
    public IReadOnlyList<BlockedDownloadRecord> ListBlockedDownloads()
    {
        lock (_gate)
        {
            var result = new List<BlockedDownloadRecord>();
            using var command = _connection.CreateCommand();
            // Rows come back in no particular order; a null content hash stays null.
            command.CommandText = "SELECT relative_path, item_id, version, content_hash, size_bytes FROM blocked_downloads;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new BlockedDownloadRecord(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.GetInt64(4)));
            }

            return result;
        }
    }

    public void UpsertIncompatibleInboundPath(string relativePath, int version)
    {
        ExecuteWrite(command =>
        {
            // Reporting a path again refreshes detected_at_utc, which moves it later in
            // ListIncompatibleInboundPaths' ordering.
            command.CommandText = @"
INSERT INTO incompatible_inbound_paths(relative_path, version, detected_at_utc)
VALUES($path, $version, $detected)
ON CONFLICT(relative_path) DO UPDATE SET
  version = excluded.version,
  detected_at_utc = excluded.detected_at_utc;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$detected", DateTimeOffset.UtcNow.ToString("O"));
        });
    }

    public bool HasIncompatibleInboundPath(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // Exact BINARY match on the stored path.
            command.CommandText = @"
SELECT EXISTS(
  SELECT 1
  FROM incompatible_inbound_paths
  WHERE relative_path = $path
);";
            command.Parameters.AddWithValue("$path", relativePath);
            return Convert.ToInt32(command.ExecuteScalar()) != 0;
        }
    }

    public void RemoveIncompatibleInboundPath(string relativePath, bool includeDescendants = false)
    {
        ExecuteWrite(command =>
        {
            // With includeDescendants, the substr test matches the path followed by '/', so
            // removing "dir" also removes "dir/a" and "dir/sub/b" but not "dirx". Without it, only
            // the exact path goes.
            command.CommandText = @"
DELETE FROM incompatible_inbound_paths
WHERE relative_path = $path
   OR ($includeDescendants = 1 AND
       substr(relative_path, 1, length($path) + 1) = $path || '/');";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$includeDescendants", includeDescendants ? 1 : 0);
        });
    }

    public int CountIncompatibleInboundPaths()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM incompatible_inbound_paths;";
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    /// <summary>
    /// Returns true only when the hold is new. The read and the write take the lock separately. An
    /// existing hold with the same syncing path is not rewritten, so the hold revision stays put. A
    /// changed syncing path is updated in place with its first detection time kept, and false is
    /// returned.
    /// </summary>
    public bool UpsertCaseVariantHold(string relativePath, string syncingPath)
    {
        string? current;
        lock (_gate)
        {
            using var existing = _connection.CreateCommand();
            existing.CommandText = "SELECT syncing_path FROM case_variant_holds WHERE relative_path = $path;";
            existing.Parameters.AddWithValue("$path", relativePath);
            current = existing.ExecuteScalar() as string;
        }
        if (string.Equals(current, syncingPath, StringComparison.Ordinal)) return false;
        ExecuteWrite(command =>
        {
            command.CommandText = @"
INSERT INTO case_variant_holds(relative_path, syncing_path, detected_at_utc)
VALUES($path, $syncing, $detected)
ON CONFLICT(relative_path) DO UPDATE SET syncing_path = excluded.syncing_path;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$syncing", syncingPath);
            command.Parameters.AddWithValue("$detected", DateTimeOffset.UtcNow.ToString("O"));
        }, mutatesCaseVariantHolds: true);
        return current is null;
    }

    public string? GetCaseVariantHoldSyncingPath(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT syncing_path FROM case_variant_holds WHERE relative_path = $path;";
            command.Parameters.AddWithValue("$path", relativePath);
            return command.ExecuteScalar() as string;
        }
    }

    public bool HasCaseVariantHold(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM case_variant_holds WHERE relative_path = $path);";
            command.Parameters.AddWithValue("$path", relativePath);
            return Convert.ToInt32(command.ExecuteScalar()) != 0;
        }
    }

    public void RemoveCaseVariantHold(string relativePath)
    {
        // Removing a path with no hold changes no row, so the hold revision is left unchanged.
        ExecuteWrite(command =>
        {
            command.CommandText = "DELETE FROM case_variant_holds WHERE relative_path = $path;";
            command.Parameters.AddWithValue("$path", relativePath);
        }, mutatesCaseVariantHolds: true);
    }

    public int CountCaseVariantHolds()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM case_variant_holds;";
            return Convert.ToInt32(command.ExecuteScalar());
        }
    }

    public IReadOnlyList<string> ListCaseVariantHolds(int limit)
    {
        lock (_gate)
        {
            var result = new List<string>();
            using var command = _connection.CreateCommand();
            // Oldest detections first. detected_at_utc is not updated on conflict, so the order
            // reflects first detection.
            command.CommandText = @"
SELECT relative_path FROM case_variant_holds
ORDER BY detected_at_utc, relative_path
LIMIT $limit;";
            // A negative limit is raised to 0 and returns nothing, instead of SQLite treating it
            // as unlimited.
            command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            using var reader = command.ExecuteReader();
            while (reader.Read()) result.Add(reader.GetString(0));
            return result;
        }
    }

    public bool HasSyncedStateAtOrUnder(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // '0' is the ASCII character right after '/', so the range ["docs/", "docs0") holds
            // exactly the strings that start with "docs/". "docs/a.txt" matches, while "docs-old"
            // and "docsx" do not; the exact path is checked separately.
            command.CommandText = @"
SELECT EXISTS(
  SELECT 1 FROM file_state
  WHERE relative_path = $path
     OR (relative_path >= $path || '/' AND relative_path < $path || '0')
);";
            command.Parameters.AddWithValue("$path", relativePath);
            return Convert.ToInt32(command.ExecuteScalar()) != 0;
        }
    }

    public IReadOnlyList<string> ListIncompatibleInboundPaths(int limit)
    {
        lock (_gate)
        {
            var result = new List<string>();
            using var command = _connection.CreateCommand();
            command.CommandText = @"
SELECT relative_path
FROM incompatible_inbound_paths
ORDER BY detected_at_utc, relative_path
LIMIT $limit;";
            // Same clamp as ListCaseVariantHolds: a negative limit returns an empty list.
            command.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Add(reader.GetString(0));
            }

            return result;
        }
    }

    /// <summary>
    /// Records or refreshes the durable unrestorable marker for a path. The first mark time is
    /// kept; every other column is replaced by the new values.
    /// </summary>
    public void UpsertUnrestorable(
        string relativePath,
        string itemId,
        int version,
        string? contentHash,
        DateTimeOffset probedAtUtc,
        VellaTor.Core.Sync.UnrestorableReason reason = VellaTor.Core.Sync.UnrestorableReason.DonorWait,
        string? detail = null,
        long? logicalSizeBytes = null,
        int failureCount = 0,
        DateTimeOffset? nextAttemptUtc = null,
        bool isTerminal = false)
    {
        ExecuteWrite(command =>
        {
            // marked_at_utc takes the probe time only on insert and is never updated, so it keeps
            // the first mark while last_probe_utc moves with every call.
            command.CommandText = @"
INSERT INTO unrestorable_items(relative_path, item_id, version, content_hash, marked_at_utc, last_probe_utc, reason, detail, logical_size_bytes, failure_count, next_attempt_utc, is_terminal)
VALUES($path, $id, $version, $hash, $probed, $probed, $reason, $detail, $logical_size, $failure_count, $next_attempt, $is_terminal)
ON CONFLICT(relative_path) DO UPDATE SET
  item_id = excluded.item_id,
  version = excluded.version,
  content_hash = excluded.content_hash,
  last_probe_utc = excluded.last_probe_utc,
  reason = excluded.reason,
  detail = excluded.detail,
  logical_size_bytes = excluded.logical_size_bytes,
  failure_count = excluded.failure_count,
  next_attempt_utc = excluded.next_attempt_utc,
  is_terminal = excluded.is_terminal;";
            command.Parameters.AddWithValue("$path", relativePath);
            command.Parameters.AddWithValue("$id", itemId);
            command.Parameters.AddWithValue("$version", version);
            command.Parameters.AddWithValue("$hash", contentHash ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$probed", probedAtUtc.ToString("O"));
            command.Parameters.AddWithValue("$reason", VellaTor.Core.Sync.UnrestorableItemPolicy.ToToken(reason));
            command.Parameters.AddWithValue("$detail", detail ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$logical_size", logicalSizeBytes ?? (object)DBNull.Value);
            // A negative failure count is stored as 0.
            command.Parameters.AddWithValue("$failure_count", Math.Max(0, failureCount));
            command.Parameters.AddWithValue("$next_attempt", nextAttemptUtc is { } next ? next.ToString("O") : DBNull.Value);
            command.Parameters.AddWithValue("$is_terminal", isTerminal ? 1 : 0);
        });
    }

    public void RemoveUnrestorable(string relativePath)
    {
        ExecuteWrite(command =>
        {
            // Exact BINARY match, whereas GetUnrestorable looks paths up ignoring ASCII case.
            command.CommandText = "DELETE FROM unrestorable_items WHERE relative_path = $path;";
            command.Parameters.AddWithValue("$path", relativePath);
        });
    }

    public VellaTor.Core.Sync.UnrestorableMarker? GetUnrestorable(string relativePath)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            // NOCASE lookup: a marker stored as "Docs/A.bin" is found for "docs/a.bin". With
            // several case spellings, which row comes back is unspecified. Timestamps are parsed
            // strictly, so an unreadable stored value throws.
            command.CommandText = @"
SELECT relative_path, item_id, version, content_hash, marked_at_utc, last_probe_utc, reason, detail, logical_size_bytes, failure_count, next_attempt_utc, is_terminal
FROM unrestorable_items
WHERE relative_path = $path COLLATE NOCASE;";
            command.Parameters.AddWithValue("$path", relativePath);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            return new VellaTor.Core.Sync.UnrestorableMarker(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
                DateTimeOffset.Parse(reader.GetString(5), null, DateTimeStyles.RoundtripKind),
                VellaTor.Core.Sync.UnrestorableItemPolicy.ParseReason(reader.IsDBNull(6) ? null : reader.GetString(6)),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8),
                reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                reader.IsDBNull(10) ? null : DateTimeOffset.Parse(reader.GetString(10), null, DateTimeStyles.RoundtripKind),
                !reader.IsDBNull(11) && reader.GetInt32(11) != 0);
        }
    }

    public Dictionary<string, VellaTor.Core.Sync.UnrestorableMarker> ListUnrestorable()
    {
        lock (_gate)
        {
            // Keyed ignoring case. If two rows differ only by case, the one read last replaces the
            // other, and the query imposes no order.
            var result = new Dictionary<string, VellaTor.Core.Sync.UnrestorableMarker>(StringComparer.OrdinalIgnoreCase);
            using var command = _connection.CreateCommand();
            command.CommandText =
                "SELECT relative_path, item_id, version, content_hash, marked_at_utc, last_probe_utc, reason, detail, logical_size_bytes, failure_count, next_attempt_utc, is_terminal FROM unrestorable_items;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var relativePath = reader.GetString(0);
                result[relativePath] = new VellaTor.Core.Sync.UnrestorableMarker(
                    relativePath,
                    reader.GetString(1),
                    reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    DateTimeOffset.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
                    DateTimeOffset.Parse(reader.GetString(5), null, DateTimeStyles.RoundtripKind),
                    VellaTor.Core.Sync.UnrestorableItemPolicy.ParseReason(reader.IsDBNull(6) ? null : reader.GetString(6)),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetInt64(8),
                    reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                    reader.IsDBNull(10) ? null : DateTimeOffset.Parse(reader.GetString(10), null, DateTimeStyles.RoundtripKind),
                    !reader.IsDBNull(11) && reader.GetInt32(11) != 0);
            }

            return result;
        }
    }

    public long GetResetEpoch()
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT reset_epoch FROM sync_meta WHERE id = 1";
            var value = command.ExecuteScalar();
            // 0 when sync_meta has no row yet.
            return value is null || value == DBNull.Value ? 0L : Convert.ToInt64(value);
        }
    }

    /// <summary>
    /// Allocates the next durable scan-submit generation in one transaction.
    /// </summary>
    public long NextSyncProgressGeneration()
    {
        // Seed, increment and read happen in one transaction under the lock. The first call on a
        // new file returns 1, and a stored 4 yields 5. Unlike _fileStateRevision, the value
        // survives restarts. It bypasses ExecuteWrite, so there is no reopen or disk-full
        // handling.
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            using (var seed = _connection.CreateCommand())
            {
                seed.Transaction = transaction;
                // INSERT OR IGNORE leaves an existing row untouched, so seeding never resets the
                // counter.
                seed.CommandText = """
INSERT OR IGNORE INTO sync_meta(id, change_cursor, updated_at_utc, sync_progress_generation)
VALUES(1, 0, $now, 0);
""";
                seed.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                seed.ExecuteNonQuery();
            }

            using (var update = _connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = """
UPDATE sync_meta
SET sync_progress_generation = sync_progress_generation + 1,
    updated_at_utc = $now
WHERE id = 1;
""";
                update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                update.ExecuteNonQuery();
            }

            using var read = _connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = "SELECT sync_progress_generation FROM sync_meta WHERE id = 1;";
            var generation = Convert.ToInt64(read.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            // Committed before returning, so any generation handed out is already stored.
            transaction.Commit();
            return generation;
        }
    }

    /// <summary>
    /// Clears the per-device file state, unrestorable markers and incompatible paths in one
    /// transaction, resets the change cursor and stamps the new reset epoch. Local data stays.
    /// </summary>
    public void ClearForReset(long newEpoch)
    {
        ExecuteWrite(command =>
        {
            // blocked_downloads, case_variant_holds, download_ack_outbox and accepted_case_rename
            // are left untouched. The deletes and the cursor reset share one transaction, and the
            // file-state revision is bumped after it commits.
            command.CommandText = @"
DELETE FROM file_state;
DELETE FROM unrestorable_items;
DELETE FROM incompatible_inbound_paths;
INSERT INTO sync_meta(id, change_cursor, reset_epoch, updated_at_utc)
VALUES(1, 0, $epoch, $updated)
ON CONFLICT(id) DO UPDATE SET
  change_cursor = excluded.change_cursor,
  reset_epoch = excluded.reset_epoch,
  updated_at_utc = excluded.updated_at_utc;";
            command.Parameters.AddWithValue("$epoch", newEpoch);
            command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        }, mutatesFileState: true, transactional: true);
        // Runs only after the reset committed; an exception from ExecuteWrite skips it.
        SnapshotScopeBackfill.ForgetSettled(this);
    }

    public void Dispose()
    {
        // Taking the lock keeps Dispose from closing the connection while another call is using
        // it.
        lock (_gate)
        {
            _connection.Dispose();
        }
    }
}
