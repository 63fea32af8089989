using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

internal sealed partial record RelayHeadLookupResult
{
    /// <summary>The relay head that already holds this content, when it does.</summary>
    public ServerFileRecord? HoldingHead => State == RelayHeadLookupState.Holds ? Head : null;

    /// <summary>Nothing could be decided now; the upload waits for a later cycle.</summary>
    public bool MustDefer => State == RelayHeadLookupState.Unverifiable;
}

/// <summary>Whether a matching relay head really holds its payload (and the head it was checked on).</summary>
internal sealed record RelayHeadConfirmation(RelayHeadConfirmationState State, ServerFileRecord? Head);

/// <summary>
/// Conflict recovery of queued uploads: whose scope (relay, folder, account) an attempt belongs to,
/// how a relay conflict is read, and the restage base a queued operation declares once the relay
/// head turned out to match its content without holding the payload. The per-queue memory is
/// dropped whenever the queue drops the entries it refers to.
/// </summary>
internal static class UploadOperationConflictRecovery
{
    private sealed class QueueMemory
    {
        /// <summary>(relay, operation id) → head version the restaged upload declares as its base.</summary>
        public readonly ConcurrentDictionary<(string Server, string OperationId), int> RestageBases = new();
    }

    private static readonly ConditionalWeakTable<DurableUploadQueueStore, QueueMemory> Memory = new();

    private sealed record AccountRead(string? Path, DateTime Stamp, string? UserId);
    private static AccountRead? _lastAccountRead;

    /// <summary>
    /// The account the agent is signed in as, read from its auth session file (read again only when
    /// the file changed, since scope checks run before and after every request).
    /// </summary>
    private static string? CurrentAccountId()
    {
        var path = global::Program.ResolveAuthSessionPath(Environment.GetCommandLineArgs());
        var stamp = path is not null && File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default;
        if (Volatile.Read(ref _lastAccountRead) is { } last && last.Path == path && last.Stamp == stamp) return last.UserId;
        var userId = global::Program.TryGetUserId(global::Program.TryReadAuthSession(path), out var read) ? read : null;
        Volatile.Write(ref _lastAccountRead, new AccountRead(path, stamp, userId));
        return userId;
    }

    private static string NormalizeServer(string serverUrl) => serverUrl.Trim().TrimEnd('/').ToLowerInvariant();

    internal static UploadConflictRecoveryScope CaptureScope(string serverUrl, string folderId)
        => new(serverUrl ?? "", folderId ?? "", CurrentAccountId());

    /// <summary>True while the scope is complete and the agent still runs as that account, relay and folder.</summary>
    internal static bool IsCurrentScope(UploadConflictRecoveryScope? scope)
        => scope is { IsComplete: true }
           && string.Equals(CaptureScope(scope.ServerUrl, scope.FolderId).StorageKey, scope.StorageKey, StringComparison.Ordinal);

    /// <summary>A keyed folder may publish the same content under another identity form (keyed or plain hash).</summary>
    internal static bool OperationConflictMayBeOtherForm => KeyedContentIdentity.HasKeyForHistoryRecovery;

    /// <summary>The relay refused the operation id because it already names other content.</summary>
    internal static bool IsOperationConflict(HttpStatusCode statusCode, string? body)
        => statusCode == HttpStatusCode.Conflict && global::Program.TryGetRelayErrorKind(body ?? "") == "operation_conflict";

    /// <summary>A version conflict whose body names the relay head's content as this very hash.</summary>
    internal static bool VersionConflictHeadHolds(string body, string contentHash)
    {
        var head = global::Program.TryGetRelayString(body, "headContentHash");
        return !string.IsNullOrWhiteSpace(head)
               && (string.Equals(head, contentHash, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(KeyedContentIdentity.FromRelay(head), contentHash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The live head at <paramref name="relativePath"/> matched against the content: Holds with the
    /// head when its content (or logical) hash is this hash, NoMatch otherwise, Unverifiable when the
    /// heads could not be read.
    /// </summary>
    internal static RelayHeadLookupResult LookupRelayHead(List<ServerFileRecord>? heads, string relativePath, string contentHash)
    {
        if (heads is null) return new(RelayHeadLookupState.Unverifiable, null);
        var head = heads.LastOrDefault(record => !record.IsDeleted
            && string.Equals(record.RelativePath, relativePath, StringComparison.Ordinal));
        var holds = head is not null
            && (string.Equals(head.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase)
                || string.Equals(head.LogicalContentHash, contentHash, StringComparison.OrdinalIgnoreCase));
        return holds ? new(RelayHeadLookupState.Holds, head) : new(RelayHeadLookupState.NoMatch, null);
    }

    /// <summary>
    /// The drain emptied the queue against this scope's relay: no pending entry is left to declare a
    /// restage base noted against it, so those are dropped.
    /// </summary>
    internal static void NoteRelayHeadsRead(UploadConflictRecoveryScope scope)
    {
        var server = NormalizeServer(scope.ServerUrl);
        foreach (var (_, memory) in Memory)
            foreach (var key in memory.RestageBases.Keys.Where(key => key.Server == server).ToArray())
                memory.RestageBases.TryRemove(key, out _);
    }

    /// <summary>Remembers the head version a restaged upload of this entry declares as its base.</summary>
    internal static void NoteRestageBase(DurableUploadQueueStore queue, string serverUrl, DurableUploadQueueEntry entry, int headVersion)
        => Memory.GetOrCreateValue(queue).RestageBases[(NormalizeServer(serverUrl), entry.OperationId)] = headVersion;

    internal static bool HasRestageBaseVersion(HttpClient? httpClient, string serverUrl, DurableUploadQueueStore queue, DurableUploadQueueEntry entry)
        => Memory.TryGetValue(queue, out var memory)
           && memory.RestageBases.ContainsKey((NormalizeServer(serverUrl), entry.OperationId));

    /// <summary>
    /// The base version the upload declares (invariant digits), or null when it declares none. A
    /// restage base is dropped when the entry's conflict-recovery path no longer is the entry's own.
    /// </summary>
    internal static string? ResolveRestageBaseVersion(HttpClient httpClient, string serverUrl, DurableUploadQueueStore queue,
        DurableUploadQueueEntry entry, string? conflictRecoveryRelativePath)
    {
        if (!Memory.TryGetValue(queue, out var memory)) return null;
        var key = (NormalizeServer(serverUrl), entry.OperationId);
        if (conflictRecoveryRelativePath is not null
            && !string.Equals(conflictRecoveryRelativePath, entry.RelativePath, StringComparison.Ordinal))
        {
            memory.RestageBases.TryRemove(key, out _);
            return null;
        }
        return memory.RestageBases.TryGetValue(key, out var version) ? version.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Gives the entry a fresh operation id so the relay does not answer with the old operation's
    /// conflict; the restage base moves to the new id.
    /// </summary>
    internal static void TryRemint(DurableUploadQueueStore queue, DurableUploadQueueEntry entry, HttpClient httpClient, string serverUrl)
    {
        var fresh = queue.RemintOperationId(entry.OperationId, entry.RelativePath, entry.ContentHash);
        if (fresh is null || !Memory.TryGetValue(queue, out var memory)) return;
        var server = NormalizeServer(serverUrl);
        if (memory.RestageBases.TryRemove((server, entry.OperationId), out var version))
            memory.RestageBases[(server, fresh)] = version;
        Console.WriteLine($"[sync][RECOVER] Upload operation reminted path={LogValue.Escape(entry.RelativePath)} operation={entry.OperationId} fresh={fresh}");
    }

    /// <summary>Drops what is remembered for an operation the queue retired.</summary>
    internal static void ForgetRetiredEntry(DurableUploadQueueStore queue, string operationId, string relativePath, string contentHash)
    {
        if (!Memory.TryGetValue(queue, out var memory)) return;
        foreach (var key in memory.RestageBases.Keys.Where(key => key.OperationId == operationId).ToArray())
            memory.RestageBases.TryRemove(key, out _);
    }

    internal static void ForgetQueue(DurableUploadQueueStore queue) => Memory.Remove(queue);

    /// <summary>The relay head could not be read authoritatively; the caller defers instead of guessing.</summary>
    internal static Exception HeadUnreadable(string stage, UploadConflictRecoveryScope scope)
        => new UploadIdentityHistoryUnavailableException(
            $"Relay head unreadable during {stage} conflict recovery (scope complete={scope.IsComplete}); the upload is deferred.");
}
