using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>Shared meaningful-email rule for contact and access rows.</summary>
internal static class ContactEmailLine
{
    /// <summary>
    /// Returns the trimmed email, or empty when it is blank or equals the display name ignoring
    /// case, since repeating the name adds nothing.
    /// </summary>
    public static string Inline(string? email, string? displayName = null)
    {
        var trimmed = (email ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        if (string.Equals(trimmed, (displayName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return trimmed;
    }

    public static bool HasInline(string? email, string? displayName = null)
        => Inline(email, displayName).Length > 0;

    /// <summary>
    /// Selected-pane line: inline email, or the calm "no email" empty state for
    /// a contact without one.
    /// </summary>
    public static string For(string? email, string? displayName = null)
    {
        // A blank email gets the "no email" text. An email that only repeats the display name
        // gives empty, not the fallback.
        if (!string.IsNullOrWhiteSpace(email))
        {
            return Inline(email, displayName);
        }

        return Loc.T("Contacts_NoEmail");
    }

    /// <summary>
    /// Goes through For, so an emailless contact still counts as having a line.
    /// </summary>
    public static bool Has(string? email, string? displayName = null)
        => For(email, displayName).Length > 0;
}
