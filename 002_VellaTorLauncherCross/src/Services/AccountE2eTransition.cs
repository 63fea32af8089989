using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What may happen to a folder's account-bound state during an account encryption transition.</summary>
internal enum AccountProfileMutationDecision
{
    Apply,
    Defer,
    Refuse,
}

/// <summary>A folder's stored owner next to the account now signed in.</summary>
internal sealed record FolderAccountBinding(string? StoredOwnerUserId, string CurrentOwnerUserId)
{
    public static FolderAccountBinding FromRaw(string? storedOwnerUserId, string currentOwnerUserId)
        => new(string.IsNullOrWhiteSpace(storedOwnerUserId) ? null : storedOwnerUserId.Trim(), currentOwnerUserId.Trim());

    /// <summary>No owner was ever stored for the folder.</summary>
    public bool IsUnbound => StoredOwnerUserId is null;

    public bool IsOtherAccount => StoredOwnerUserId is not null
        && !string.Equals(StoredOwnerUserId, CurrentOwnerUserId, StringComparison.OrdinalIgnoreCase);
}

/// <summary>How the launcher's security model decides account-bound folder changes.</summary>
internal static class LauncherAccountProfileSemantics
{
    /// <summary>The settings value of the account encryption model.</summary>
    public const string AccountE2eModel = "account-e2e";

    /// <summary>
    /// A folder's root key goes up only for the account's own (or never bound) folders once the
    /// settings carry the account encryption model; another account's folder is refused, anything
    /// else waits for the transition.
    /// </summary>
    public static AccountProfileMutationDecision DecideFolderRootUpload(FolderAccountBinding binding, string? securityModel)
    {
        if (binding.IsOtherAccount) return AccountProfileMutationDecision.Refuse;
        return string.Equals(securityModel, AccountE2eModel, StringComparison.OrdinalIgnoreCase)
            ? AccountProfileMutationDecision.Apply
            : AccountProfileMutationDecision.Defer;
    }
}

/// <summary>
/// Runs account-state changes of one profile one at a time while the account encryption
/// transition is pending, against the profile's transition record.
/// </summary>
internal static class AccountE2eTransitionSafety
{
    private static readonly Dictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The profile's transition state, handed to one change at a time.</summary>
    internal sealed class Prepared(string profile)
    {
        public TransitionStore Store { get; } = new(profile);
    }

    public static async Task<T> RunMacAccountAsync<T>(string profile, Func<Prepared, T> change)
    {
        SemaphoreSlim gate;
        lock (Gates)
        {
            if (!Gates.TryGetValue(profile, out gate!)) Gates[profile] = gate = new SemaphoreSlim(1, 1);
        }
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() => change(new Prepared(profile))).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Folders whose state is reset for an owner once the transition completes (account-e2e-pending-resets.json).</summary>
    internal sealed class TransitionStore(string profile)
    {
        private string PendingResetsPath => Path.Combine(profile, "account-e2e-pending-resets.json");

        public void RecordPendingStateResetForOwner(string folderId, string owner)
        {
            var entries = File.Exists(PendingResetsPath)
                ? JsonSerializer.Deserialize<List<PendingReset>>(File.ReadAllText(PendingResetsPath)) ?? new()
                : new List<PendingReset>();
            if (entries.Any(entry => string.Equals(entry.FolderId, folderId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(entry.OwnerUserId, owner, StringComparison.OrdinalIgnoreCase)))
                return;
            entries.Add(new PendingReset(folderId, owner));
            Directory.CreateDirectory(profile);
            var temp = PendingResetsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(entries));
            File.Move(temp, PendingResetsPath, overwrite: true);
        }
    }

    internal sealed record PendingReset(string FolderId, string OwnerUserId);
}
