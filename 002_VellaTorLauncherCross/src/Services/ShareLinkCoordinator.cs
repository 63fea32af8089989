using VellaTor.Core.Auth;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Share-link rules shared by the send view, the main window and the mail draft.</summary>
internal static class ShareLinkCoordinator
{
    /// <summary>
    /// An optional recipient address: blank is accepted as "none" (null); otherwise it must be a
    /// valid address and comes back normalized.
    /// </summary>
    internal static bool TryNormalizeOptionalEmail(string? value, out string? email)
    {
        email = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        var normalized = EmailAuthValidation.NormalizeEmail(value);
        if (!EmailAuthValidation.IsValidEmail(normalized)) return false;
        email = normalized;
        return true;
    }
}
