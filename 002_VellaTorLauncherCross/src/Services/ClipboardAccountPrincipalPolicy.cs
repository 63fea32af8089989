using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Whether clipboard traffic may run for the relay's account under this session and settings.</summary>
internal static class ClipboardAccountPrincipalPolicy
{
    /// <summary>
    /// Allow: the session's owner is the relay's account. AllowAndPersistOwner: the session names
    /// no owner and the settings name no other account, so the relay's id is stamped on it.
    /// DenyUnverified: the relay has not confirmed an account id. DenyOwnerMismatch: any other case.
    /// </summary>
    internal static ClipboardAccountPrincipalDecision Decide(string? serverUserId, string? sessionOwnerUserId, string? configuredUserId)
    {
        var server = serverUserId?.Trim();
        if (string.IsNullOrEmpty(server))
            return ClipboardAccountPrincipalDecision.DenyUnverified;
        var owner = sessionOwnerUserId?.Trim();
        var configured = configuredUserId?.Trim();
        if (string.IsNullOrEmpty(owner))
        {
            // An unowned session is adopted only when the settings don't name another account.
            return string.IsNullOrEmpty(configured) || string.Equals(configured, server, StringComparison.Ordinal)
                ? ClipboardAccountPrincipalDecision.AllowAndPersistOwner
                : ClipboardAccountPrincipalDecision.DenyOwnerMismatch;
        }
        return string.Equals(owner, server, StringComparison.Ordinal)
            ? ClipboardAccountPrincipalDecision.Allow
            : ClipboardAccountPrincipalDecision.DenyOwnerMismatch;
    }
}
