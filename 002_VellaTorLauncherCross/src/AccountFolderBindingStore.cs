namespace VellaTor.Launcher.Cross;

/// <summary>
/// The folders parked for accounts that signed out on this device: one binding per account and
/// folder id, the latest winning.
/// </summary>
internal static class AccountFolderBindingStore
{
    /// <summary>Drops bindings without an owner, folder id or local path, and repeats of an account's folder.</summary>
    internal static List<AccountFolderBinding> Normalize(IEnumerable<AccountFolderBinding?>? bindings)
    {
        var kept = new List<AccountFolderBinding>();
        foreach (var binding in bindings ?? [])
        {
            if (binding?.Folder is null
                || string.IsNullOrWhiteSpace(binding.OwnerUserId)
                || string.IsNullOrWhiteSpace(binding.Folder.FolderId)
                || string.IsNullOrWhiteSpace(binding.Folder.LocalPath))
                continue;
            var owner = binding.OwnerUserId.Trim();
            kept.RemoveAll(existing => SameSlot(existing, owner, binding.Folder.FolderId));
            kept.Add(binding with { OwnerUserId = owner });
        }
        return kept;
    }

    /// <summary>Parks every folder for the account that is leaving.</summary>
    internal static List<AccountFolderBinding> Remember(
        IEnumerable<AccountFolderBinding>? bindings, string userId, string? accountEmail, IEnumerable<FolderEntry> folders)
        => Park(bindings, userId, accountEmail, folders);

    /// <summary>Parks the folders for their owner; with no known owner nothing is parked.</summary>
    internal static List<AccountFolderBinding> Park(
        IEnumerable<AccountFolderBinding>? bindings, string? ownerUserId, string? accountEmail, IEnumerable<FolderEntry> folders)
    {
        var all = (bindings ?? []).ToList();
        if (!string.IsNullOrWhiteSpace(ownerUserId))
            all.AddRange(folders.Select(folder => new AccountFolderBinding(ownerUserId.Trim(), accountEmail, folder)));
        return Normalize(all);
    }

    /// <summary>The folders parked for the account, in parking order; none without an account.</summary>
    internal static List<FolderEntry> RestoreForAccount(IEnumerable<AccountFolderBinding>? bindings, string? userId)
        => string.IsNullOrWhiteSpace(userId)
            ? []
            : Normalize(bindings)
                .Where(binding => string.Equals(binding.OwnerUserId, userId.Trim(), StringComparison.Ordinal))
                .Select(binding => binding.Folder)
                .ToList();

    private static bool SameSlot(AccountFolderBinding binding, string owner, string folderId)
        => string.Equals(binding.OwnerUserId, owner, StringComparison.Ordinal)
           && string.Equals(binding.Folder.FolderId, folderId, StringComparison.Ordinal);
}
