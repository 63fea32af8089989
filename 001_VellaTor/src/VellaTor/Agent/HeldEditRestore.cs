namespace VellaTor.Agent;

/// <summary>
/// Held local edits: an update of a file that already had content, held back while this device
/// was not authorized to publish. The launcher offers to restore the shared copy over it.
/// </summary>
internal static class HeldEditRestore
{
    /// <summary>An update hold with known held bytes; creates, deletes and renames are not edits.</summary>
    public static bool IsHeldEdit(AuthorizationQuarantineEntry entry)
        => entry.MutationKind is "watcher-update" or "update" or "content"
           && !string.IsNullOrEmpty(entry.ContentHash);

    /// <summary>
    /// Names exactly this hold of this path: a replaced hold (new incarnation) or an updated one
    /// (new revision) yields another fingerprint, so a restore asked for an older listing can be
    /// told apart.
    /// </summary>
    public static string Fingerprint(AuthorizationQuarantineEntry entry)
        => $"{entry.Incarnation}.{entry.Revision}.{entry.ContentHash}";
}
