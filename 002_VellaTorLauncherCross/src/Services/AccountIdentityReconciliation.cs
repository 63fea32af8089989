namespace VellaTor.Launcher.Cross.Services;

/// <summary>Adopting the account identity the relay reports over the locally remembered one.</summary>
internal static class AccountIdentityReconciliation
{
    /// <summary>The identity to keep and whether it differs from what was stored.</summary>
    internal sealed record Decision(string UserId, string? AccountEmail, bool Changed);

    /// <summary>
    /// Null when the relay did not include identity fields or named no user: nothing is reconciled.
    /// A blank server e-mail keeps the local one.
    /// </summary>
    internal static Decision? Decide(
        string? localUserId,
        string? localAccountEmail,
        string? serverUserId,
        string? serverAccountEmail,
        bool accountIdentityIncluded)
    {
        if (!accountIdentityIncluded || string.IsNullOrWhiteSpace(serverUserId)) return null;
        var userId = serverUserId.Trim();
        var email = string.IsNullOrWhiteSpace(serverAccountEmail) ? localAccountEmail : serverAccountEmail.Trim();
        var changed = !string.Equals(localUserId?.Trim(), userId, StringComparison.Ordinal)
                      || !string.Equals(localAccountEmail?.Trim(), email, StringComparison.OrdinalIgnoreCase);
        return new Decision(userId, email, changed);
    }
}
