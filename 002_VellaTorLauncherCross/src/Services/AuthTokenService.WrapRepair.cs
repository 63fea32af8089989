namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    /// <summary>
    /// The account metadata a folder-wrap repair relies on is current: this process holds custody,
    /// the stored account session reads with an owner, and the permanent owner anchor names that owner.
    /// </summary>
    internal bool HasCurrentFolderWrapRepairAccountMetadata()
    {
        var (session, unreadable) = ReadCustodyBoundAccountContext();
        if (unreadable || string.IsNullOrWhiteSpace(session?.OwnerUserId)) return false;
        return string.Equals(ReadAccountOwnerAnchor(), session.OwnerUserId, StringComparison.Ordinal);
    }
}
