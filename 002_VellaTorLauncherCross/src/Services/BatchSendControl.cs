/*
 * Runs batch sends over HTTP and keeps each batch operation's state in its own JSON journal file
 * on disk. `BatchSendControl` wraps the authenticated executor with a fixed retry policy and
 * cancellation checks around every attempt. `BatchSendJournalStore` sorts journals into per-owner,
 * per-route directories and hands out `BatchSendJournalLease` objects, each backed by an exclusive
 * handle on a lock file. Every write goes through the lease, which is checked before and after the
 * disk change. Writes must carry the stored revision, may not alter fields already fixed, and land
 * through a flushed temporary file that is durably moved over the journal.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using VellaTor.Core.Contacts;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Derives from `IOException`, so handlers that filter on `IOException` also catch it, with the
/// access failure kept as the inner exception.
/// </summary>
internal sealed class BatchSourceUnreadableException : IOException
{
    public BatchSourceUnreadableException(UnauthorizedAccessException inner) : base("Source unreadable.", inner) { }
}

internal static class BatchSendControl
{
    internal static readonly RetryPolicy Policy = new(5, 500, 8000, 2, 0);
    /// <summary>
    /// `check` runs before the send, inside the request factory before every request is built, and
    /// after the send returns, so cancellation stops the work between attempts as well as around
    /// them. The status predicate lists 408, 429, 500, 502, 503 and 504.
    /// </summary>
    internal static ManualTransferControl Create(AuthenticatedRequestExecutor executor, Action<CancellationToken> check, Func<int, CancellationToken, Task>? backoff = null)
        => new(async (factory, cancellation) =>
        {
            check(cancellation);
            var result = await executor.SendAsync(() => { check(cancellation); return factory(); }, Policy,
                status => status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout,
                cancellation, backoff);
            check(cancellation);
            // When no response came back, the batch's server-side outcome is unknown, so the
            // attempt count and the last exception are carried in a dedicated exception type.
            return result.Response ?? throw new BatchTransportExhaustedException(result.Attempts, result.Exception);
        });
}
internal sealed class BatchTransportExhaustedException : HttpRequestException
{
    public BatchTransportExhaustedException(int attempts, Exception last) : base("Batch transport outcome unknown.", last) => Attempts = attempts;
    internal int Attempts { get; }
}

internal sealed class BatchSendJournalStore
{
    private readonly string _root;
    private readonly Action<string, string> _durableMove;
    /// <summary>
    /// Receives the lease generation and the guarded action. The default runs the action and
    /// returns its result; a `false` result makes `TryAcquire` and `Write` throw
    /// `OperationCanceledException`.
    /// </summary>
    private readonly Func<long, Func<bool>, bool> _mutate;
    private readonly object _mutationGate = new();
    internal BatchSendJournalStore(string root, Action<string, string>? durableMove = null, Func<long, Func<bool>, bool>? mutate = null)
    {
        // The root is made absolute once, so every path built from it stays fixed if the working
        // directory later changes.
        _root = Path.GetFullPath(root);
        _durableMove = durableMove ?? NativeReceiveDurability.MoveReplaceDurably;
        _mutate = mutate ?? ((_, action) => action());
        // Construction creates and locks down the root, so it throws if the root is a link or its
        // permissions cannot be set.
        ProtectDirectory(_root);
    }
    internal string Root => _root;
    /// <summary>
    /// The lock is taken inside the callback given to `_mutate`, so the injected hook decides
    /// whether the action runs at all, while the gate serialises the actions that do run within
    /// this store instance.
    /// </summary>
    internal bool TryMutate(long generation, Func<bool> action) => _mutate(generation, () => { lock (_mutationGate) return action(); });
    /// <summary>
    /// Lists the journals under both route namespaces of `owner`. A file is kept only when its
    /// stored owner, its route and its file name match where it was found. Enumeration order is
    /// whatever the file system returns.
    /// </summary>
    internal IReadOnlyList<BatchSendOperationSnapshot> ForOwner(BatchSendOwner owner)
    {
        var result = new List<BatchSendOperationSnapshot>();
        foreach (var route in new[] { "own-device", "contact-account" })
        {
            var directory = Path.Combine(_root, owner.Namespace(route));
            if (!Directory.Exists(directory)) continue;
            foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
            {
                try
                {
                    var snapshot = Read(path);
                    if (snapshot.Owner == owner && snapshot.RouteKind == route && Path.GetFileNameWithoutExtension(path) == snapshot.OperationId) result.Add(snapshot);
                }
                catch (Exception exception) when (exception is JsonException or IOException or InvalidDataException) { }
            }
        }
        return result;
    }
    /// <summary>
    /// Returns `null` when another handle already holds the operation's lock file. Throws
    /// `OperationCanceledException` when the mutation hook declines, or when `isCurrent` is false.
    /// </summary>
    internal BatchSendJournalLease? TryAcquire(BatchSendOwner owner, string route, string operationId, long executionGeneration, Func<bool> isCurrent)
    {
        BatchSendJournalLease? acquired = null;
        if (!TryMutate(executionGeneration, () => { acquired = TryAcquireCore(owner, route, operationId, executionGeneration, isCurrent); return true; }))
        {
            throw new OperationCanceledException();
        }
        return acquired;
    }
    private BatchSendJournalLease? TryAcquireCore(BatchSendOwner owner, string route, string operationId, long executionGeneration, Func<bool> isCurrent)
    {
        // The return value is discarded, so this call counts only for any exception it raises on
        // an unacceptable id, and it runs before the id is used as a file name.
        ManualTransferE2eProtocol.Id(operationId);
        if (!isCurrent()) throw new OperationCanceledException();
        var directory = Path.Combine(_root, owner.Namespace(route));
        ProtectDirectory(directory);
        var path = Path.Combine(directory, operationId + ".json");
        var lockPath = path + ".lock";
        FileStream lease;
        // `FileShare.None` makes the lock file's handle exclusive, and a second opener gets an
        // `IOException`. The lock file itself is never deleted here, so it stays on disk after the
        // lease is released.
        try { lease = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
        try
        {
            ProtectFile(lockPath);
            return new BatchSendJournalLease(this, path, lease, owner, route, executionGeneration, isCurrent);
        }
        catch { lease.Dispose(); throw; }
    }
    internal BatchSendOperationSnapshot? Load(string path)
    {
        if (!File.Exists(path)) return null;
        return Read(path);
    }
    private static BatchSendOperationSnapshot Read(string path)
    {
        // Rejects files over 8 MiB (8 × 1024 × 1024 bytes) and symbolic links before reading. A
        // path that vanished after the existence check throws `FileNotFoundException`.
        if (new FileInfo(path).Length > 8_388_608 || new FileInfo(path).LinkTarget is not null) throw new InvalidDataException("Unsafe journal.");
        // A JSON literal `null` deserialises to `null` and is reported as an empty journal.
        var snapshot = JsonSerializer.Deserialize<BatchSendOperationSnapshot>(File.ReadAllBytes(path), ManualTransferE2eProtocol.Json) ?? throw new InvalidDataException("Empty journal.");
        snapshot.Validate();
        return snapshot;
    }
    internal BatchSendOperationSnapshot Write(BatchSendJournalLease lease, BatchSendOperationSnapshot row) => Write(lease, row, null);
    /// <summary>
    /// With a transform, `row` is checked first. A `null` from the transform writes nothing and
    /// returns `row` unchanged; otherwise the transformed value is checked again and written.
    /// Without a transform, `row` is written directly.
    /// </summary>
    internal BatchSendOperationSnapshot Write(BatchSendJournalLease lease, BatchSendOperationSnapshot row, Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot?>? transform)
    {
        BatchSendOperationSnapshot? written = null;
        if (!TryMutate(lease.Generation, () =>
        {
            if (transform is not null) CheckWrite(lease, row);
            var value = transform is null ? row : transform(row);
            written = value is null ? row : WriteCore(lease, value);
            return true;
        }))
        {
            throw new OperationCanceledException();
        }
        // The action always assigns `written` before returning `true`, so it is non-null here.
        return written!;
    }
    /// <summary>
    /// Optimistic concurrency: `row` must carry the revision now on disk, or 0 when no journal
    /// exists. For example, with stored revision 3 the row must say 3 and is written as 4. A stale
    /// writer fails with `InvalidDataException`.
    /// </summary>
    private void CheckWrite(BatchSendJournalLease lease, BatchSendOperationSnapshot row)
    {
        lease.Check();
        row.Validate();
        var old = Load(lease.Path);
        if (row.Owner != lease.Owner || row.RouteKind != lease.Route || row.JournalRevision != (old?.JournalRevision ?? 0L))
            throw new InvalidDataException("Batch journal ownership or revision conflict.");
        if (old is not null) RequireImmutable(old, row);
    }
    private BatchSendOperationSnapshot WriteCore(BatchSendJournalLease lease, BatchSendOperationSnapshot row)
    {
        CheckWrite(lease, row);
        // Both counters use checked arithmetic, so overflow throws instead of wrapping. The lease
        // id and generation are stamped into every write.
        var snapshot = row with { JournalRevision = checked(row.JournalRevision + 1), LeaseOwner = lease.Id, LeaseRevision = checked(row.LeaseRevision + 1), ExecutionGeneration = lease.Generation };
        // A random suffix keeps concurrent temporary files in the same directory apart, so the
        // final move stays within one directory.
        var temporary = lease.Path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(snapshot, ManualTransferE2eProtocol.Json);
            // `CreateNew` refuses an existing file, and write-through together with `Flush(true)`
            // pushes the bytes to disk before the move.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                ProtectFile(temporary);
                stream.Write(bytes);
                stream.Flush(true);
            }
            // The lease is re-checked just before the replace, so a lease that was cancelled or
            // disposed leaves the old journal in place.
            lease.Check();
            _durableMove(temporary, lease.Path);
            ProtectFile(lease.Path);
            lease.Check();
            return snapshot;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Fixed fields must stay equal. Nullable bindings may go from `null` to a value but never
    /// change after that. `CreateIntentRecorded` may become true but never revert. Items are
    /// compared by position with equal counts. JSON bodies and envelopes are compared by raw text,
    /// so even whitespace changes count as a change.
    /// </summary>
    private static void RequireImmutable(BatchSendOperationSnapshot old, BatchSendOperationSnapshot next)
    {
        if (old.CreateIntentRecorded && !next.CreateIntentRecorded || old.OperationId != next.OperationId || old.ClientBatchId != next.ClientBatchId ||
            old.Destination != next.Destination || old.CryptoVersion != next.CryptoVersion || old.CreatedAtUtc != next.CreatedAtUtc ||
            old.CreatedSessionGeneration != next.CreatedSessionGeneration || old.DraftRevision != next.DraftRevision ||
            (old.SenderRootHash is not null && (old.SenderRootHash != next.SenderRootHash || old.SenderRootEpoch != next.SenderRootEpoch)) ||
            (old.RecipientRootHash is not null && (old.RecipientRootHash != next.RecipientRootHash || old.RecipientRootEpoch != next.RecipientRootEpoch || old.RecipientDeviceRevision != next.RecipientDeviceRevision)) ||
            old.CreateBody is { } oldBody && (next.CreateBody is not { } nextBody || oldBody.GetRawText() != nextBody.GetRawText()) ||
            old.Items.Count != next.Items.Count || old.NoteReference != next.NoteReference || old.NotePresence != next.NotePresence ||
            (old.SelectionIdentity is not null && old.SelectionIdentity != next.SelectionIdentity) ||
            (old.ManifestIdentity is not null && old.ManifestIdentity != next.ManifestIdentity) ||
            (old.Fingerprint is not null && old.Fingerprint != next.Fingerprint)) throw new InvalidDataException("Batch immutable binding changed.");
        for (var i = 0; i < old.Items.Count; i++)
        {
            var oldItem = old.Items[i]; var nextItem = next.Items[i];
            if (oldItem.Index != nextItem.Index || oldItem.ClientTransferId != nextItem.ClientTransferId || oldItem.LogicalFileName != nextItem.LogicalFileName ||
                oldItem.LogicalLength != nextItem.LogicalLength || oldItem.SourcePath != nextItem.SourcePath || oldItem.SourceIdentity != nextItem.SourceIdentity ||
                oldItem.SourceStamp != nextItem.SourceStamp || oldItem.LogicalHash is not null && oldItem.LogicalHash != nextItem.LogicalHash ||
                oldItem.EnvelopeDigest is not null && oldItem.EnvelopeDigest != nextItem.EnvelopeDigest || oldItem.PreparedPayloadRef is not null && oldItem.PreparedPayloadRef != nextItem.PreparedPayloadRef ||
                oldItem.Envelope is { } oldEnvelope && (nextItem.Envelope is not { } nextEnvelope || oldEnvelope.GetRawText() != nextEnvelope.GetRawText()) ||
                oldItem.WireHash is not null && oldItem.WireHash != nextItem.WireHash ||
                oldItem.WireLength is not null && oldItem.WireLength != nextItem.WireLength) throw new InvalidDataException("Batch item immutable binding changed.");
        }
    }
    /// <summary>
    /// The link check runs after the directory is ensured, so a linked directory is rejected even
    /// when it already existed.
    /// </summary>
    internal static void ProtectDirectory(string path)
    {
        NativeReceiveDurability.EnsureDirectoryDurably(path);
        if (new DirectoryInfo(path).LinkTarget is not null) throw new IOException("Linked private directory.");
        // On Unix, access is set to owner read, write and execute only (0700).
        if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); return; }
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User ?? throw new IOException("No user identity.");
        var security = new System.Security.AccessControl.DirectorySecurity();
        // Inherited rules are cut off and not copied, so only the current user's full-control rule
        // remains, and it is inherited by the directory's files and subdirectories.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(user);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(user, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        new DirectoryInfo(path).SetAccessControl(security);
    }
    internal static void ProtectFile(string path)
    {
        // On Unix, access is set to owner read and write only (0600). On Windows, the file gets a
        // protected ACL with full control for the current user alone.
        if (!OperatingSystem.IsWindows()) { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); return; }
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User ?? throw new IOException("No user identity.");
        var security = new System.Security.AccessControl.FileSecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(user);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(user, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }
}
/// <summary>
/// Owns the exclusive lock-file handle for one journal path and binds writes to its owner, route
/// and execution generation. Disposing it releases the lock.
/// </summary>
internal sealed class BatchSendJournalLease : IDisposable
{
    private readonly BatchSendJournalStore _store; private readonly FileStream _lease; private readonly Func<bool> _current; private bool _disposed;
    /// <summary>
    /// A fresh random id per lease, which `WriteCore` stores as `LeaseOwner`.
    /// </summary>
    internal string Id { get; } = Guid.NewGuid().ToString("N");
    internal BatchSendJournalLease(BatchSendJournalStore store, string path, FileStream lease, BatchSendOwner owner, string route, long generation, Func<bool> current)
    { _store = store; Path = path; _lease = lease; Owner = owner; Route = route; Generation = generation; _current = current; }
    internal string Path { get; }
    internal BatchSendOwner Owner { get; }
    internal string Route { get; }
    internal long Generation { get; }
    /// <summary>
    /// Throws `ObjectDisposedException` after disposal, and `OperationCanceledException` once
    /// `current` reports false or the lock handle has closed.
    /// </summary>
    internal void Check() { ObjectDisposedException.ThrowIf(_disposed, this); if (!_current() || _lease.SafeFileHandle.IsClosed) throw new OperationCanceledException(); }
    internal BatchSendOperationSnapshot? Load() { Check(); return _store.Load(Path); }
    internal BatchSendOperationSnapshot Save(BatchSendOperationSnapshot row) => _store.Write(this, row);
    internal BatchSendOperationSnapshot Save(BatchSendOperationSnapshot row, Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot?> transform) => _store.Write(this, row, transform);
    /// <summary>
    /// Idempotent: only the first call closes the lock handle.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; _lease.Dispose(); }
}
