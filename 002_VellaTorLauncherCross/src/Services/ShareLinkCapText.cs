using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Localized cap suffix for relay share-card bindings.</summary>
internal static class ShareLinkCapText
{
    /// <summary>
    /// The localized download-cap ratio suffix (<c>" / 5 (Downloads)"</c>) for the
    /// share-link surfaces, or <c>""</c> when no cap applies.
    /// </summary>
    public static string Suffix(int? maxDownloads) =>
        maxDownloads is { } maxDl ? $" / {maxDl} ({Loc.T("Main_ShareLinkCapUnit")})" : "";
}
