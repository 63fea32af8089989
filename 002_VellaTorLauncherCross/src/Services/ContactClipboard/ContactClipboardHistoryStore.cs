/*
 * Keeps a per-device history of clipboard offers received from contacts in one SQLite file, along
 * with per-offer comments, an optional encoded content blob, and tombstones for offers removed for
 * good. Each history row is a JSON-serialized ContactClipboardHistoryRecord keyed by relay,
 * account, device, participant and offer id. The local-content flag lives in its own column rather
 * than in the JSON. Every public store method takes the same lock, opens a fresh connection (the
 * first open creates the schema), binds the owner scope through Scoped, and turns storage errors
 * into an empty, false or null result. Upsert merges incoming rows with stored ones so that
 * archive, local-content and adoption flags carry over, and WithAdoption prepares the adoption
 * flags that merge reads.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using Microsoft.Data.Sqlite;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// One history row as kept in the JSON column; positional members and AdoptedFromOtherDevice are
/// serialized, while the JsonIgnore flags are filled from the has_local column or steer a single
/// Upsert.
/// </summary>
internal sealed record ContactClipboardHistoryRecord(
    string Relay,
    string Account,
    string Device,
    Guid Participant,
    Guid OfferId,
    string Digest,
    long Revision,
    ulong CreatedAtUnixMs,
    uint Format,
    uint Size,
    string SenderLabel,
    string Status,
    string TextKey,
    bool ArchivedOnce,
    long Generation)
{
    /// <summary>The local clipboard item an accepted offer became: it carries the offer's id.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Guid LocalId => OfferId;

    // Local material is deliberately absent from receipts, so a neutral receipt
    // can never downgrade a record previously archived from this device.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasLocalContent { get; init; }

    // True once THIS account has adopted another device's copy. Permanent while
    // the offer is fetchable, so a restarted history keeps the tile instead of
    // letting it vanish after the process that adopted it exits.
    public bool AdoptedFromOtherDevice { get; init; }

    /// <summary>
    /// Set by WithAdoption when a stored adoption must be dropped because the offer is now applied
    /// on this device. Upsert otherwise ORs the stored adoption into the new row, so without this
    /// flag adoption could never be cleared. It is not serialized, so it affects only the write it
    /// travels with.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool ClearsAdoption { get; init; }

    /// <summary>
    /// True when the journal shows an in-flight or applied claim that is not a bare receipt proof.
    /// A null journal yields false before journal! is reached, because the is-pattern binds before
    /// &amp;&amp; and the left side short-circuits.
    /// </summary>
    internal static bool AppliedHere(ContactClipboardApplyJournalEntry? journal) => journal?.State is
        ContactClipboardApplyState.InFlight or ContactClipboardApplyState.Applied
        && !IsReceiptProof(journal!);

    /// <summary>
    /// A receipt proof is an Applied entry at revision 1 with no claim token; AppliedHere excludes
    /// it, so such an entry neither counts as applied here nor clears adoption.
    /// </summary>
    internal static bool IsReceiptProof(ContactClipboardApplyJournalEntry journal) =>
        journal.State == ContactClipboardApplyState.Applied
        && journal.Revision == 1L
        && journal.ClaimToken == null;

    // A cancelled or otherwise released claim deleted its journal. Try-cleanup
    // then proves this was not applied on this device, so an adoption already
    // observed must survive the cancellation instead of collapsing as "elsewhere".
    internal static bool ResolveAdoption(
        bool adoptedNow,
        bool previouslyAdopted,
        ContactClipboardApplyJournalEntry? journal) =>
        !AppliedHere(journal) && (adoptedNow || previouslyAdopted);

    /// <summary>
    /// Example: stored row adopted, journal Applied at revision 2 with a claim token. AppliedHere
    /// is true, so AdoptedFromOtherDevice becomes false and ClearsAdoption true, which makes Upsert
    /// drop the stored flag. With a null journal, a stored true stays true and ClearsAdoption is
    /// false.
    /// </summary>
    internal ContactClipboardHistoryRecord WithAdoption(
        bool adoptedNow,
        ContactClipboardHistoryRecord? stored,
        ContactClipboardApplyJournalEntry? journal) => this with {
            AdoptedFromOtherDevice = ResolveAdoption(
                adoptedNow,
                stored?.AdoptedFromOtherDevice ?? false,
                journal),
            ClearsAdoption = stored?.AdoptedFromOtherDevice == true
                && AppliedHere(journal),
        };

    public bool OwnedBy(TransferOperationContext context, Guid participant)
    {
        var relay = RelayForContext(context);
        // An empty relay means normalization failed, so a malformed owner relay makes every row
        // unowned; the Owns check on account, device and generation is then never reached.
        return relay.Length > 0 && Participant == participant && string.Equals(Relay, relay, StringComparison.Ordinal)
            && context.Owns(Account, context.OwnerRelay, Device, Generation);
    }

    internal static string RelayForContext(TransferOperationContext context)
    {
        try
        {
            // A FormatException becomes an empty string, which OwnedBy rejects and which Scoped
            // binds as the relay value.
            return ContactClipboardCanonical.NormalizeRelayOrigin(context.OwnerRelay);
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }
}

internal static class ContactClipboardSaveResultExtensions
{
    /// <summary>
    /// Exactly these three results count as permanent; every other result, including success, does
    /// not.
    /// </summary>
    public static bool IsPermanentRefusal(this ContactClipboardSaveResult result) =>
        result is ContactClipboardSaveResult.DisabledPolicy
            or ContactClipboardSaveResult.DigestMismatch
            or ContactClipboardSaveResult.TooLarge;
}

/// <summary>
/// Available is true only when the query completed, and Items is then ordered newest first.
/// </summary>
internal sealed record ContactClipboardHistoryLoad(
    bool Available,
    IReadOnlyList<ContactClipboardHistoryRecord> Items)
{
    /// <summary>Nothing read; <see cref="Failure"/> stays null until a read fails.</summary>
    public static ContactClipboardHistoryLoad Empty { get; } = new(false, Array.Empty<ContactClipboardHistoryRecord>());

    /// <summary>
    /// Holds the exception message when Read failed; successful reads leave it null.
    /// </summary>
    public string? Failure { get; init; }

    public IReadOnlyList<ContactClipboardHistoryRecord> Records => Items;

    /// <summary>The accepted-contact history source of each record, in the same order.</summary>
    public IReadOnlyList<ClipboardHistorySource> Sources =>
        Items.Select(record => (ClipboardHistorySource)new ClipboardHistorySource.AcceptedContact(record)).ToArray();
}

/// <summary>
/// Contact clipboard history rows, their comments and terminal tombstones, per relay, account,
/// device and participant, in one SQLite file. Rows past retention are not returned.
/// </summary>
internal sealed class ContactClipboardHistoryStore(string? databasePath = null)
{
    /// <summary>
    /// Defaults to a file under the launcher's VellaTor data path; its directory is created on each
    /// Open.
    /// </summary>
    private readonly string _path = databasePath ?? LauncherRuntimeOptions.GetVellaTorPath("contact-clipboard-history.db");
    /// <summary>
    /// Serializes every database access through this instance, including the one-time schema setup
    /// guarded by _created.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Read and written only inside the lock; left false if setup throws, so the next Open retries
    /// it.
    /// </summary>
    private bool _created;

    /// <summary>Rows of one participant in the context's relay, account and device.</summary>
    public ContactClipboardHistoryLoad Read(TransferOperationContext context, Guid participant, long nowUnixMs)
    {
        try
        {
            lock (_gate)
            {
                using var db = Open();
                // Selects every row in the owner and participant scope; expired rows are skipped
                // in memory, not deleted.
                using var cmd = Scoped(db, "SELECT json, has_local FROM history WHERE " + Scope, context, participant);
                using var reader = cmd.ExecuteReader();
                var items = new List<ContactClipboardHistoryRecord>();
                while (reader.Read())
                {
                    var row = JsonSerializer.Deserialize<ContactClipboardHistoryRecord>(reader.GetString(0));
                    // A JSON literal null or a row past retention is left out of the result.
                    if (row is null || !ContactClipboardLifecyclePolicy.Retained(row.CreatedAtUnixMs, nowUnixMs)) continue;
                    // HasLocalContent is not in the JSON, so it is restored from the has_local
                    // column here.
                    items.Add(row with { HasLocalContent = reader.GetInt64(1) != 0 });
                }
                return new ContactClipboardHistoryLoad(true, items.OrderByDescending(row => row.CreatedAtUnixMs).ToArray());
            }
        }
        catch (Exception ex) when (ex is DbException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Any storage or JSON error discards rows already read and returns Available false
            // with the message.
            return ContactClipboardHistoryLoad.Empty with { Failure = ex.Message };
        }
    }

    public ContactClipboardHistoryLoad Read(TransferOperationContext context, Guid participant, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked once, before reading; the read itself is not cancellable and
        // uses the current UTC time.
        return Read(context, participant, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Writes rows in one transaction. A stored row with a newer revision is kept; archived-once,
    /// local content (same digest) and adoption (until cleared) carry over. False when any row
    /// belongs to another owner or participant, or the write fails; then nothing is written.
    /// </summary>
    public bool Upsert(
        TransferOperationContext context,
        Guid participant,
        IEnumerable<ContactClipboardHistoryRecord> records,
        long nowUnixMs,
        CancellationToken cancellationToken)
    {
        // Materialized once so the ownership check and the write loop see the same rows.
        var rows = records.ToArray();
        // One foreign row refuses the whole batch before the database is opened.
        if (rows.Any(row => !row.OwnedBy(context, participant))) return false;
        try
        {
            lock (_gate)
            {
                // Checked once, inside the lock; the resulting exception is not caught and
                // propagates to the caller.
                cancellationToken.ThrowIfCancellationRequested();
                using var db = Open();
                // If any statement throws, the transaction is disposed without Commit and rolls
                // back, so the batch is all-or-nothing.
                using var tx = db.BeginTransaction();
                // Rows past retention are skipped without failing the batch, so the method can
                // return true having written none.
                foreach (var row in rows.Where(row => ContactClipboardLifecyclePolicy.Retained(row.CreatedAtUnixMs, nowUnixMs)))
                {
                    ContactClipboardHistoryRecord? stored = null;
                    var storedLocal = false;
                    using (var find = Scoped(db, "SELECT json, has_local FROM history WHERE " + Scope + " AND offer_id = $offer", context, participant))
                    {
                        find.Parameters.AddWithValue("$offer", row.OfferId.ToString("D"));
                        using var reader = find.ExecuteReader();
                        if (reader.Read())
                        {
                            stored = JsonSerializer.Deserialize<ContactClipboardHistoryRecord>(reader.GetString(0));
                            storedLocal = reader.GetInt64(1) != 0;
                        }
                    }
                    // An older incoming revision never overwrites, but an equal one does. Example:
                    // with stored revision 5, incoming 4 is skipped and incoming 5 replaces.
                    if (stored is not null && stored.Revision > row.Revision) continue;
                    // ArchivedOnce only ever turns on. Adoption is kept from either side unless
                    // the incoming row carries ClearsAdoption, which forces it false.
                    var merged = row with
                    {
                        ArchivedOnce = row.ArchivedOnce || stored?.ArchivedOnce == true,
                        AdoptedFromOtherDevice = !row.ClearsAdoption && (row.AdoptedFromOtherDevice || stored?.AdoptedFromOtherDevice == true),
                    };
                    // Local content carries over from the stored row only while the digest is
                    // unchanged; a new digest without local content of its own writes 0.
                    var local = row.HasLocalContent || (storedLocal && stored?.Digest == row.Digest);
                    using var write = Scoped(db,
                        "INSERT OR REPLACE INTO history (relay, account, device, participant, offer_id, json, has_local) " +
                        "VALUES ($relay, $account, $device, $participant, $offer, $json, $local)", context, participant);
                    write.Parameters.AddWithValue("$offer", row.OfferId.ToString("D"));
                    write.Parameters.AddWithValue("$json", JsonSerializer.Serialize(merged));
                    write.Parameters.AddWithValue("$local", local ? 1 : 0);
                    write.ExecuteNonQuery();
                }
                tx.Commit();
                return true;
            }
        }
        catch (Exception ex) when (ex is DbException or JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The clipboard content kept for one history row (encoded bundle in the content column); null
    /// when the row is not the caller's, is past retention, has no content or cannot be read.
    /// </summary>
    public ClipboardBundle? ReadContent(TransferOperationContext context, Guid participant, ContactClipboardHistoryRecord record, long nowUnixMs)
    {
        // Ownership and retention are checked before any database access, so a foreign or expired
        // record returns null without opening the file.
        if (!record.OwnedBy(context, participant) || !ContactClipboardLifecyclePolicy.Retained(record.CreatedAtUnixMs, nowUnixMs))
            return null;
        try
        {
            byte[] encoded;
            lock (_gate)
            {
                using var db = Open();
                using var cmd = Scoped(db, "SELECT content FROM history WHERE " + Scope + " AND offer_id = $offer AND content IS NOT NULL", context, participant);
                cmd.Parameters.AddWithValue("$offer", record.OfferId.ToString("D"));
                // A missing row or NULL content yields null.
                if (cmd.ExecuteScalar() is not byte[] bytes) return null;
                encoded = bytes;
            }
            // Decoding runs after the lock is released, and the encoded buffer is zeroed whether
            // Decode succeeds or throws.
            try
            {
                return ClipboardBundleCodec.Decode(encoded);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(encoded);
            }
        }
        catch (Exception ex) when (ex is DbException or IOException or UnauthorizedAccessException or ClipboardBundleFormatException)
        {
            // Storage errors and malformed bundles both read as no content.
            return null;
        }
    }

    /// <summary>Comments of one participant's offers, by offer id; empty when unreadable.</summary>
    public IReadOnlyDictionary<Guid, string> ReadComments(TransferOperationContext context, Guid participant, long nowUnixMs)
    {
        var comments = new Dictionary<Guid, string>();
        // Only comments for offers still in retained history are returned, so a comment left in
        // the table after its row expires is not returned.
        var retained = Read(context, participant, nowUnixMs);
        // A failed history read yields no comments at all.
        if (!retained.Available) return comments;
        var offers = retained.Items.Select(row => row.OfferId).ToHashSet();
        try
        {
            lock (_gate)
            {
                using var db = Open();
                using var cmd = Scoped(db, "SELECT offer_id, comment FROM comments WHERE " + Scope, context, participant);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    if (Guid.TryParse(reader.GetString(0), out var offer) && offers.Contains(offer))
                        comments[offer] = reader.GetString(1);
            }
        }
        catch (Exception ex) when (ex is DbException or IOException or UnauthorizedAccessException) { }
        return comments;
    }

    /// <summary>
    /// One comment per offer in the scope; writing again replaces the earlier text. The offer need
    /// not exist in history.
    /// </summary>
    public bool WriteComment(TransferOperationContext context, Guid participant, Guid offerId, string comment)
        => Execute("INSERT OR REPLACE INTO comments (relay, account, device, participant, offer_id, comment) " +
                   "VALUES ($relay, $account, $device, $participant, $offer, $value)", context, participant, offerId.ToString("D"), comment);

    /// <summary>True once the offer was deleted from this account's history for good.</summary>
    public bool IsTerminalTombstone(TransferOperationContext context, string offerId)
    {
        try
        {
            lock (_gate)
            {
                using var db = Open();
                // Tombstones are keyed without participant; the Guid.Empty given to Scoped fills a
                // $participant binding this query does not use.
                using var cmd = Scoped(db, "SELECT COUNT(*) FROM tombstones WHERE relay = $relay AND account = $account AND device = $device AND offer_id = $offer", context, Guid.Empty);
                cmd.Parameters.AddWithValue("$offer", offerId);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }
        catch (Exception ex) when (ex is DbException or IOException or UnauthorizedAccessException)
        {
            // A read failure reports no tombstone.
            return false;
        }
    }

    /// <summary>
    /// Marking again replaces the same key. No $value is bound because the value passed is null.
    /// </summary>
    public bool MarkTerminalTombstone(TransferOperationContext context, string offerId)
        => Execute("INSERT OR REPLACE INTO tombstones (relay, account, device, offer_id) VALUES ($relay, $account, $device, $offer)",
            context, Guid.Empty, offerId, null);

    /// <summary>
    /// Owner scope shared by history and comment queries; every command built by Scoped binds these
    /// four names.
    /// </summary>
    private const string Scope = "relay = $relay AND account = $account AND device = $device AND participant = $participant";

    /// <summary>
    /// Shared single-statement writer: binds the scope and $offer, adds $value only when it is
    /// non-null, and turns storage errors into false.
    /// </summary>
    private bool Execute(string sql, TransferOperationContext context, Guid participant, string offerId, string? value)
    {
        try
        {
            lock (_gate)
            {
                using var db = Open();
                using var cmd = Scoped(db, sql, context, participant);
                cmd.Parameters.AddWithValue("$offer", offerId);
                if (value is not null) cmd.Parameters.AddWithValue("$value", value);
                cmd.ExecuteNonQuery();
                return true;
            }
        }
        catch (Exception ex) when (ex is DbException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Binds the participant as a hyphenated GUID and a null account as empty. Callers add any
    /// further parameters and dispose the returned command.
    /// </summary>
    private static SqliteCommand Scoped(SqliteConnection db, string sql, TransferOperationContext context, Guid participant)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$relay", ContactClipboardHistoryRecord.RelayForContext(context));
        cmd.Parameters.AddWithValue("$account", context.OwnerAccountId ?? string.Empty);
        cmd.Parameters.AddWithValue("$device", context.DeviceId);
        cmd.Parameters.AddWithValue("$participant", participant.ToString("D"));
        return cmd;
    }

    /// <summary>
    /// Opens a new connection per call; the caller disposes it.
    /// </summary>
    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path }.ToString());
        db.Open();
        // Runs once per instance, under the caller's lock.
        if (!_created)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText =
                "CREATE TABLE IF NOT EXISTS history (relay TEXT NOT NULL, account TEXT NOT NULL, device TEXT NOT NULL, participant TEXT NOT NULL, offer_id TEXT NOT NULL, json TEXT NOT NULL, has_local INTEGER NOT NULL, PRIMARY KEY (relay, account, device, participant, offer_id));" +
                "CREATE TABLE IF NOT EXISTS comments (relay TEXT NOT NULL, account TEXT NOT NULL, device TEXT NOT NULL, participant TEXT NOT NULL, offer_id TEXT NOT NULL, comment TEXT NOT NULL, PRIMARY KEY (relay, account, device, participant, offer_id));" +
                "CREATE TABLE IF NOT EXISTS tombstones (relay TEXT NOT NULL, account TEXT NOT NULL, device TEXT NOT NULL, offer_id TEXT NOT NULL, PRIMARY KEY (relay, account, device, offer_id));";
            cmd.ExecuteNonQuery();
            using var columns = db.CreateCommand();
            // CREATE TABLE leaves out the content column, so both new databases and older history
            // tables get it added here.
            columns.CommandText = "SELECT COUNT(*) FROM pragma_table_info('history') WHERE name = 'content'";
            if (Convert.ToInt64(columns.ExecuteScalar()) == 0)
            {
                using var alter = db.CreateCommand();
                alter.CommandText = "ALTER TABLE history ADD COLUMN content BLOB";
                alter.ExecuteNonQuery();
            }
            _created = true;
        }
        return db;
    }
}
