using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Which account the per-account local stores at the data root belong to, and their moves: parked
/// under <c>account-stores/&lt;user&gt;</c> (or <c>_unattributed</c>) when the account leaves, brought
/// back when it returns, and merged in the background when an Add email link joins two accounts.
/// </summary>
internal static class AccountLocalStoreCustody
{
    internal const string OwnerFileName = "account-stores-owner.txt";
    internal const string PendingSwitchFileName = "account-stores-switch.pending";
    internal const string OwedMergesFileName = "account-stores-owed-merges.json";
    internal const string ParkedDirectoryName = "account-stores";
    internal const string UnattributedName = "_unattributed";
    internal const int MaxMergeAttempts = 5;

    // The account-scoped stores at the data root; everything else there is device-wide.
    internal static readonly string[] StoreNames =
    [
        "sent-files-local.json", "sent-history-local.json", "share-links-local.json",
        "device-roster.json", "received-transfers.json", "received-contact-batches.json",
        "contact-clipboard-history.db", "clipboard-apply-proofs.json", "device-folder-opt-outs.json",
        "attention-v1", "updates.json",
    ];

    internal enum OwedMergeState { Owed, Merged, Exhausted }

    /// <summary>What an identity correction did: stores parked, re-labelled, or left for later.</summary>
    internal sealed record AuthoritativeOwnerOutcome(
        AccountLocalStoreMoveReport? Parked = null,
        bool Relabelled = false,
        bool Superseded = false,
        bool Deferred = false);

    /// <summary>One owed merge after a retry pass; StateChanged is true only on the pass that changed it.</summary>
    internal sealed record OwedMergeOutcome(
        OwedMergeState State,
        bool StateChanged,
        AccountLocalStoreMoveReport? Report,
        DateTimeOffset? NextAttemptUtc,
        string Location,
        bool KeptApart);

    private sealed record OwedMergeRecord(
        string UserId, string Location, int Attempts, DateTimeOffset NextAttemptUtc,
        OwedMergeState State, bool KeptApart);

    /// <summary>A user id usable as a folder name: letters, digits, '-', '_', '.', not reserved.</summary>
    internal static bool IsSafeUserId(string? userId) =>
        !string.IsNullOrWhiteSpace(userId) && userId.Length <= 128
        && userId is not ("." or "..") && !userId.StartsWith('_')
        && userId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');

    /// <summary>The owner the root's stores are labelled with; null when unlabelled.</summary>
    internal static string? ReadCurrentOwner(string root)
    {
        var path = Path.Combine(root, OwnerFileName);
        if (!File.Exists(path)) return null;
        var owner = File.ReadAllText(path).Trim();
        return IsSafeUserId(owner) ? owner : null;
    }

    /// <summary>A switch began and was not completed yet.</summary>
    internal static bool HasPendingSwitch(string root) => File.Exists(Path.Combine(root, PendingSwitchFileName));

    /// <summary>
    /// Who a folder list fetched with <paramref name="accessToken"/> belongs to: the session owner when
    /// the token is the session's own, else a principal derived from the token alone.
    /// </summary>
    internal static string? FolderListPrincipal(string? sessionAccessToken, string? sessionOwnerUserId, string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) return null;
        if (string.Equals(sessionAccessToken, accessToken, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(sessionOwnerUserId))
            return sessionOwnerUserId.Trim();
        return "bearer:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accessToken)), 0, 8);
    }

    /// <summary>Parks the root's stores under their owner (or as unattributed) when the account signs out.</summary>
    internal static AccountLocalStoreMoveReport ParkAtSignOut(string root)
    {
        var report = Park(root, ReadCurrentOwner(root));
        if (report.Complete) DeleteIfExists(Path.Combine(root, OwnerFileName));
        return report;
    }

    /// <summary>
    /// Once <paramref name="pauseAgents"/> confirms the Agents stopped, parks the outgoing account's
    /// stores and brings back the incoming one's. Null when the Agents did not stop or the session
    /// moved on. The switch stays pending until <see cref="CompleteSwitch"/>.
    /// </summary>
    internal static async Task<IReadOnlyList<(string Step, AccountLocalStoreMoveReport Report)>?> SwitchAfterExitAsync(
        string root, string incomingUserId, Func<Task<bool>> pauseAgents, Func<bool> shouldContinue,
        string? linkedFromUserId)
    {
        if (!IsSafeUserId(incomingUserId)) throw new IOException("The incoming account id cannot name a local store.");
        if (!await pauseAgents() || !shouldContinue()) return null;
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, PendingSwitchFileName), incomingUserId);
        var steps = new List<(string, AccountLocalStoreMoveReport)>();
        var owner = ReadCurrentOwner(root);
        if (string.Equals(owner, incomingUserId, StringComparison.Ordinal)) return steps;
        if (linkedFromUserId is not null && (owner is null || string.Equals(owner, linkedFromUserId, StringComparison.Ordinal)))
        {
            // Add email: the outgoing account became the incoming one, so its stores stay and the
            // incoming account's parked stores merge in; what collides is owed.
            var merge = Restore(root, incomingUserId);
            steps.Add(("merge", merge));
            if (merge.Kept is { Count: > 0 })
            {
                steps.Add(("merge-owed", merge));
                AddOwedMerge(root, incomingUserId, merge.Location!);
            }
            return steps;
        }
        steps.Add((owner is null ? "park-unattributed" : "park", Park(root, owner)));
        steps.Add(("restore", Restore(root, incomingUserId)));
        return steps;
    }

    /// <summary>Labels the root's stores with the incoming account and ends the pending switch.</summary>
    internal static void CompleteSwitch(string root, string incomingUserId)
    {
        if (!IsSafeUserId(incomingUserId)) throw new IOException("The incoming account id cannot name a local store.");
        WriteOwner(root, incomingUserId);
        DeleteIfExists(Path.Combine(root, PendingSwitchFileName));
    }

    /// <summary>
    /// At startup, before any Agent runs: adopts the restored account's stores, parking those of a
    /// different labelled owner and bringing back the account's own.
    /// </summary>
    internal static IReadOnlyList<(string Step, AccountLocalStoreMoveReport Report)> AdoptOwnerAtStartup(
        string root, string? userId, string? sessionOwnerUserId)
    {
        var steps = new List<(string Step, AccountLocalStoreMoveReport Report)>();
        userId = userId?.Trim();
        if (!IsSafeUserId(userId)) return steps;
        if (HasPendingSwitch(root))
        {
            // A switch to this account was cut short: its stores were parked and (partly) brought
            // back already, so only the rest comes back before the switch completes.
            if (!string.Equals(File.ReadAllText(Path.Combine(root, PendingSwitchFileName)).Trim(), userId, StringComparison.Ordinal))
                return steps;
            steps.Add(("restore", Restore(root, userId!)));
        }
        else
        {
            var owner = ReadCurrentOwner(root);
            if (owner is not null && !string.Equals(owner, userId, StringComparison.Ordinal))
            {
                // The marker names another account than the one restored: its stores are parked as
                // its own when the session agrees, else as unattributed.
                var staleMarker = !string.Equals(owner, sessionOwnerUserId?.Trim(), StringComparison.Ordinal);
                var parked = Park(root, staleMarker ? null : owner);
                steps.Add((staleMarker ? "park-unattributed-stale-owner" : "park", parked));
                if (!parked.Complete) return steps;
                steps.Add(("restore", Restore(root, userId!)));
            }
        }
        if (steps.All(step => step.Report.Complete)) CompleteSwitch(root, userId!);
        return steps;
    }

    /// <summary>
    /// After the relay names the account (<paramref name="userId"/>): an unlabelled root or one
    /// labelled for the session's earlier owner is re-labelled; a root labelled for another account
    /// is parked as unattributed once <paramref name="beforeSwitch"/> has stopped the Agents.
    /// </summary>
    internal static async Task<AuthoritativeOwnerOutcome> AdoptAuthoritativeOwnerAsync(
        string root, string? userId, string? sessionOwnerBefore, Func<Task<bool>> beforeSwitch,
        Func<bool> shouldContinue, Action scheduleOwedMerges)
    {
        userId = userId?.Trim();
        if (!IsSafeUserId(userId)) return new AuthoritativeOwnerOutcome(Deferred: HasPendingSwitch(root));
        // A switch in progress finishes first; the switch itself completes it.
        if (HasPendingSwitch(root)) return new AuthoritativeOwnerOutcome(Deferred: true);
        var owner = ReadCurrentOwner(root);
        if (string.Equals(owner, userId, StringComparison.Ordinal)) return new AuthoritativeOwnerOutcome();
        if (owner is null || string.Equals(owner, sessionOwnerBefore?.Trim(), StringComparison.Ordinal))
        {
            WriteOwner(root, userId!);
            return new AuthoritativeOwnerOutcome(Relabelled: owner is not null);
        }
        if (!await beforeSwitch()) return new AuthoritativeOwnerOutcome(Deferred: true);
        if (!shouldContinue()) return new AuthoritativeOwnerOutcome(Superseded: true);
        var parked = Park(root, null);
        if (parked.Complete)
        {
            Restore(root, userId!);
            CompleteSwitch(root, userId!);
            scheduleOwedMerges();
        }
        return new AuthoritativeOwnerOutcome(Parked: parked);
    }

    /// <summary>Retries the owed merges that are due for the root's owner; returns every owed merge's state.</summary>
    internal static IReadOnlyList<OwedMergeOutcome> RetryOwedMerges(string root, DateTimeOffset now)
    {
        var records = ReadOwedMerges(root);
        if (records.Count == 0) return [];
        var owner = ReadCurrentOwner(root);
        var outcomes = new List<OwedMergeOutcome>();
        var kept = new List<OwedMergeRecord>();
        foreach (var record in records)
        {
            if (record.State != OwedMergeState.Owed || record.NextAttemptUtc > now
                || !string.Equals(owner, record.UserId, StringComparison.Ordinal))
            {
                kept.Add(record);
                outcomes.Add(new(record.State, false, null, record.NextAttemptUtc, record.Location, record.KeptApart));
                continue;
            }
            var report = MoveAll(record.Location, root, keepCollisions: true);
            var keptApart = report.Kept is { Count: > 0 };
            var attempts = record.Attempts + 1;
            var state = report.Complete && !keptApart ? OwedMergeState.Merged
                : attempts >= MaxMergeAttempts ? OwedMergeState.Exhausted : OwedMergeState.Owed;
            var next = now + TimeSpan.FromMinutes(Math.Pow(2, attempts));
            if (state == OwedMergeState.Merged) TryDeleteEmptyDirectory(record.Location);
            else kept.Add(record with { Attempts = attempts, NextAttemptUtc = next, State = state, KeptApart = keptApart });
            outcomes.Add(new(state, state != OwedMergeState.Owed, report,
                state == OwedMergeState.Owed ? next : null, record.Location, keptApart));
        }
        WriteOwedMerges(root, kept);
        return outcomes;
    }

    private static AccountLocalStoreMoveReport Park(string root, string? owner)
    {
        var bucket = owner is not null && IsSafeUserId(owner)
            ? Path.Combine(root, ParkedDirectoryName, owner)
            : Path.Combine(root, ParkedDirectoryName, UnattributedName,
                DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'"));
        return MoveAll(root, bucket, keepCollisions: false);
    }

    private static AccountLocalStoreMoveReport Restore(string root, string userId)
    {
        var bucket = Path.Combine(root, ParkedDirectoryName, userId);
        if (!Directory.Exists(bucket)) return new AccountLocalStoreMoveReport([], [], Location: bucket);
        var report = MoveAll(bucket, root, keepCollisions: true);
        if (report.Kept is not { Count: > 0 }) TryDeleteEmptyDirectory(bucket);
        return report;
    }

    // Moves each store from one folder to the other. A store already at the destination is either
    // left where it is (kept, when merging) or the older copy there is set aside beside it.
    private static AccountLocalStoreMoveReport MoveAll(string from, string to, bool keepCollisions)
    {
        var moved = new List<string>();
        var failed = new List<string>();
        var kept = new List<string>();
        foreach (var name in StoreNames)
        {
            var source = Path.Combine(from, name);
            if (!File.Exists(source) && !Directory.Exists(source)) continue;
            var target = Path.Combine(to, name);
            try
            {
                Directory.CreateDirectory(to);
                if (File.Exists(target) || Directory.Exists(target))
                {
                    if (keepCollisions)
                    {
                        kept.Add(name);
                        continue;
                    }
                    MovePath(target, target + ".replaced-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                }
                MovePath(source, target);
                moved.Add(name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(name);
            }
        }
        return new AccountLocalStoreMoveReport(moved, failed, kept.Count > 0 ? kept : null,
            keepCollisions ? from : to);
    }

    private static void MovePath(string source, string target)
    {
        if (Directory.Exists(source)) Directory.Move(source, target);
        else File.Move(source, target);
    }

    private static void WriteOwner(string root, string userId)
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, OwnerFileName);
        File.WriteAllText(path + ".tmp", userId);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static void AddOwedMerge(string root, string userId, string location)
    {
        var records = ReadOwedMerges(root);
        if (records.Any(r => r.Location == location && r.State == OwedMergeState.Owed)) return;
        records.Add(new OwedMergeRecord(userId, location, 0, DateTimeOffset.UtcNow, OwedMergeState.Owed, false));
        WriteOwedMerges(root, records);
    }

    private static List<OwedMergeRecord> ReadOwedMerges(string root)
    {
        var path = Path.Combine(root, OwedMergesFileName);
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<OwedMergeRecord>>(File.ReadAllText(path)) ?? [];
    }

    private static void WriteOwedMerges(string root, List<OwedMergeRecord> records)
    {
        var path = Path.Combine(root, OwedMergesFileName);
        if (records.Count == 0)
        {
            DeleteIfExists(path);
            return;
        }
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(records));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
