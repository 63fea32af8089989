using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Overlays names recorded on the relay onto this device's configured folders. Kept free of
/// configuration and I/O: the overlay rule is not UI policy, and a test can pin it without
/// booting the host.
/// </summary>
internal static class FolderDisplayNameReconciler
{
    /// <summary>
    /// Updates each configured folder whose relay-recorded name, once trimmed, differs from the
    /// configured one; blank relay names are skipped. Mutates <paramref name="configuredFolders"/>;
    /// the caller saves once when the count is above zero. Folders absent from the listing are
    /// left alone — the listing can omit a folder, so absence is not evidence the name is stale.
    /// </summary>
    public static int Apply(IList<FolderEntry> configuredFolders, IEnumerable<FolderListItem> serverFolders)
    {
        var applied = 0;
        foreach (var serverFolder in serverFolders)
        {
            // Ids and names are trimmed before use. A blank id or a blank name skips the row.
            var folderId = (serverFolder.FolderId ?? string.Empty).Trim();
            var serverName = (serverFolder.DisplayName ?? string.Empty).Trim();
            if (folderId.Length == 0 || serverName.Length == 0)
                continue;
            for (var index = 0; index < configuredFolders.Count; index++)
            {
                var current = configuredFolders[index];
                // The configured id is compared trimmed but never rewritten.
                if (!string.Equals(current.FolderId.Trim(), folderId, StringComparison.Ordinal))
                    continue;
                // This comparison is untrimmed, so a configured name with surrounding spaces is
                // replaced by the trimmed relay name and counted.
                if (string.Equals(current.DisplayName, serverName, StringComparison.Ordinal))
                    break;
                configuredFolders[index] = current with { DisplayName = serverName };
                applied++;
                break;
            }
        }
        return applied;
    }
}
