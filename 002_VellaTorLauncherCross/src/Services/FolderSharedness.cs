namespace VellaTor.Launcher.Cross.Services;

/// <summary>Whether a folder counts as shared: someone besides its owner takes part in it.</summary>
internal static class FolderSharedness
{
    /// <summary>
    /// From the contact projection: a folder another account owns is shared with this one; an
    /// owned folder is shared once an active person besides the owner (the owner is one of the
    /// active people) takes part.
    /// </summary>
    public static bool FromProjection(bool isOwner, int activePeopleCount) => !isOwner || activePeopleCount > 1;

    /// <summary>From the relay's member roster, which lists the owner among the active members.</summary>
    public static bool FromActiveMemberRoster(int activeMemberCount) => activeMemberCount > 1;
}
