using VellaTor.Core.Auth;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Rules shared by the share-link forms (Send view, share-link overlay, mail draft).</summary>
internal sealed partial class ShareLinkCoordinator
{
    /// <summary>
    /// The optional recipient address of a link: blank is accepted as "none" (null); otherwise it
    /// must be one plain address, returned trimmed and lower-cased.
    /// </summary>
    public static bool TryNormalizeOptionalEmail(string? email, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(email)) return true;
        if (!EmailAuthValidation.IsValidEmail(email)) return false;
        normalized = EmailAuthValidation.NormalizeEmail(email);
        return true;
    }
}
