/*
 * Sets DisplayLabel on each folder row so that rows sharing a display name, compared
 * case-insensitively, can be told apart. A row whose name is unique keeps it. In a larger group,
 * each row gets the shortest trailing path suffix that no other row in the group shares. Rows with
 * no local path get a "not on this device" label, and the remaining rows get a numbered name. The
 * used set starts with every display name and gains each label as it is assigned, so numbered
 * labels skip any string already taken.
 */
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.ViewModels;

/// Keeps identical shared-folder basenames distinguishable without changing the domain name.
internal static class FolderRowIdentityPresentation
{
    internal static void Apply(IEnumerable<FolderViewModel> folders)
    {
        // The rows are enumerated several times, so the input is materialised once unless it is
        // already a collection.
        var rows = folders as IReadOnlyCollection<FolderViewModel> ?? folders.ToArray();
        var used = new HashSet<string>(rows.Select(folder => folder.DisplayName), StringComparer.OrdinalIgnoreCase);

        foreach (var duplicateGroup in rows.GroupBy(folder => folder.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            var group = duplicateGroup.ToArray();
            var parentLabeled = new List<FolderViewModel>();
            var unknown = new List<FolderViewModel>();
            foreach (var folder in group)
            {
                // A trailing separator must not yield an empty path tail.
                var segments = Segments(folder.LocalPath);
                var basename = segments.LastOrDefault() ?? string.Empty;
                if (group.Length == 1)
                {
                    // A unique name that equals "-" plus the path's last segment gets that segment
                    // appended. For example, "-docs" at ".../docs" becomes "-docs · docs".
                    folder.DisplayLabel = folder.DisplayName == "-" + basename && basename.Length > 0
                        ? folder.DisplayName + " · " + basename
                        : folder.DisplayName;
                    continue;
                }

                if (segments.Length == 0)
                {
                    unknown.Add(folder);
                    continue;
                }

                string? parentLabel = null;
                // Suffixes are tried from the shortest upward. A suffix equal to the display name
                // is skipped unless it covers the whole path. For example, /a/photos and /b/photos
                // both skip "photos", then get "a/photos" and "b/photos" as labels.
                for (var count = 1; count <= segments.Length; count++)
                {
                    var suffix = string.Join("/", segments.TakeLast(count));
                    if (count < segments.Length &&
                        string.Equals(suffix, folder.DisplayName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!group.Where(other => !ReferenceEquals(other, folder))
                            .Any(other => string.Equals(suffix,
                                string.Join("/", Segments(other.LocalPath).TakeLast(count)), StringComparison.OrdinalIgnoreCase)))
                    {
                        // Keep row chrome bounded. One very long parent name falls back to counter.
                        if (suffix.Length > 30) break;
                        parentLabel = suffix;
                        break;
                    }
                }
                if (parentLabel is null) parentLabeled.Add(folder);
                else folder.DisplayLabel = parentLabel + " · " + folder.DisplayName;
            }

            var notHere = Loc.T("Folders_RowNotOnThisDevice");
            var notHereIndex = 1;
            // Ordering by FolderId with an ordinal comparison makes the numbering the same on
            // every call for the same rows.
            foreach (var folder in unknown.OrderBy(row => row.FolderId, StringComparer.Ordinal))
            {
                var label = notHere + " · " + folder.DisplayName;
                if (unknown.Count > 1)
                    while (!used.Add(label = $"{notHere} · {folder.DisplayName} ({notHereIndex++})")) { }
                else used.Add(label);
                folder.DisplayLabel = label;
            }

            var index = 1;
            foreach (var folder in parentLabeled.OrderBy(row => row.FolderId, StringComparer.Ordinal))
            {
                string label;
                // The counter is shared by the rows of this group, giving "name (1)", "name (2)"
                // and so on, skipping any label already taken.
                do label = $"{folder.DisplayName} ({index++})";
                while (!used.Add(label));
                folder.DisplayLabel = label;
            }
        }
    }

    /// <summary>
    /// Trailing separators are trimmed, both "/" and "\" split the path, and empty parts are
    /// dropped, so an empty path yields no segments.
    /// </summary>
    private static string[] Segments(string path)
        => path.TrimEnd('/', '\\').Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
}
