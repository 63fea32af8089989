using VellaTor.Core.Localization;
using VellaTor.Core.Trash;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>The texts of a version row, resolved in the current language at each call.</summary>
internal static class FolderVersionsText
{
    /// <summary>"Version 7", or "Current file · version 7" for the live file; without a number, a plain title.</summary>
    public static string VersionTitle(bool current, long? version)
        => version is > 0 and var v
            ? Loc.TF(current ? "FolderVersions_CurrentVersionTitleFmt" : "FolderVersions_VersionTitleFmt", v)
            : Loc.T(current ? "FolderVersions_CurrentTitle" : "FolderVersions_EarlierVersionTitle");

    /// <summary>Local date and time, then how long ago.</summary>
    public static string When(DateTimeOffset utc)
        => Loc.TF("FolderVersions_WhenFmt", LauncherHelpers.FormatLocalDateTime(utc), LauncherHelpers.FormatTimeAgo(utc));

    /// <summary>When the live version was made; empty when the manifest does not say.</summary>
    public static string CurrentTimes(DateTimeOffset? versionCreatedUtc)
        => versionCreatedUtc is { } created ? Loc.TF("FolderVersions_SavedFmt", When(created)) : string.Empty;

    /// <summary>When a kept version was made, else when it was moved into history.</summary>
    public static string SavedTimes(LocalTrashItem item)
        => Loc.TF("FolderVersions_SavedFmt", When(item.VersionCreatedAtUtc ?? item.CapturedAtUtc));

    public static string Reason(LocalTrashItem item) => Loc.T("FolderVersions_Reason_" + item.Reason);

    /// <summary>
    /// "By Ann", or "By Ann, via Bob" when someone else's device wrote it. "self" is always "You";
    /// an unnamed author of another scope gets that scope's wording; an unknown, unnamed author
    /// gives an empty line.
    /// </summary>
    public static string Author(string? authorScope, string? authorLabel, string? actorScope, string? actorLabel)
    {
        var author = Name(authorScope, authorLabel);
        var actor = Name(actorScope, actorLabel);
        if (author is null)
            return actor is null ? string.Empty : Loc.TF("FolderVersions_AuthorFmt", actor);
        return actor is null || string.Equals(actor, author, StringComparison.Ordinal)
            ? Loc.TF("FolderVersions_AuthorFmt", author)
            : Loc.TF("FolderVersions_AuthorViaFmt", author, actor);
    }

    /// <summary>The size, with the change from the preceding version when there is one.</summary>
    public static string Size(long? sizeBytes, long? previousSizeBytes)
    {
        if (sizeBytes is not { } size)
            return string.Empty;
        var text = LauncherHelpers.FormatSize(size);
        if (previousSizeBytes is not { } previous || previous == size)
            return text;
        var delta = size - previous;
        return Loc.TF("FolderVersions_SizeDeltaFmt", text, (delta > 0 ? "+" : "−") + LauncherHelpers.FormatSize(Math.Abs(delta)));
    }

    private static string? Name(string? scope, string? label)
        => TrashAuthorScopes.NormalizeAuthor(scope) switch
        {
            TrashAuthorScopes.Self => Loc.T("FolderVersions_Author_Self"),
            _ when !string.IsNullOrWhiteSpace(label) => label.Trim(),
            TrashAuthorScopes.Account => Loc.T("FolderVersions_Author_OtherDevice"),
            TrashAuthorScopes.Contact => Loc.T("FolderVersions_Author_Contact"),
            _ => null,
        };
}
