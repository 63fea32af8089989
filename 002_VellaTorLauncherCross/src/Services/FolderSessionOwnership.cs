namespace VellaTor.Launcher.Cross.Services;

/// <summary>What writing this account's session into a folder does to the folder's recorded owner.</summary>
public enum FolderSessionAction
{
    /// <summary>The folder already belongs to this account.</summary>
    Write,
    /// <summary>The folder has no recorded owner (written before ownership existed): this account claims it.</summary>
    ClaimLegacy,
    /// <summary>Another account is recorded, but the relay confirms this account's membership: the folder moves over.</summary>
    RehomeVerifiedMembership,
    /// <summary>Another account's folder without proof of membership: no session is written; the folder must be rejoined.</summary>
    RejoinRequired,
}

/// <summary>Whose session a folder may hold.</summary>
public static class FolderSessionOwnership
{
    public static FolderSessionAction Decide(string? existingOwner, string? verifiedUserId, bool hasVerifiedMembership)
    {
        var owner = existingOwner?.Trim();
        if (string.IsNullOrEmpty(owner)) return FolderSessionAction.ClaimLegacy;
        if (string.Equals(owner, verifiedUserId?.Trim(), StringComparison.Ordinal)) return FolderSessionAction.Write;
        return hasVerifiedMembership ? FolderSessionAction.RehomeVerifiedMembership : FolderSessionAction.RejoinRequired;
    }
}
