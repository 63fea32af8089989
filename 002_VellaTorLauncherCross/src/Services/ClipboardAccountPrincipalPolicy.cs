namespace VellaTor.Launcher.Cross.Services;

internal enum ClipboardAccountPrincipalDecision
{
    /// <summary>The session's owner is the account the relay confirmed.</summary>
    Allow,
    /// <summary>The session names no owner but the relay's account is the configured one: stamp it on the session.</summary>
    AllowAndPersistOwner,
    /// <summary>The session or the configured user belongs to another account than the relay's.</summary>
    DenyOwnerMismatch,
    /// <summary>The relay has not confirmed an account id yet.</summary>
    DenyUnverified,
}

/// <summary>Whether clipboard traffic may run for the relay's account under this session and settings.</summary>
internal static class ClipboardAccountPrincipalPolicy
{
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
