namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// The exact account/device pair that owns local RemoteDesktop sender credential material.
/// <see cref="AccountUnknown"/> is an authentication-unavailability witness: a persisted session that
/// cannot be decrypted/loaded is not proof that credentials are absent.
/// </summary>
internal readonly record struct OutgoingAccountScope(string? AccountId, string? DeviceId,
    bool AccountUnknown = false)
{
    public bool HasAccount => !string.IsNullOrWhiteSpace(AccountId);
    public bool IsComplete => HasAccount && !string.IsNullOrWhiteSpace(DeviceId);

    public static OutgoingAccountScope Capture(string? verifiedUserId, string? sessionOwnerUserId,
        string? deviceId, bool sessionUnreadable = false, bool sessionPresent = false)
    {
        // A verified user id takes precedence over the session owner. Values are trimmed, and
        // whitespace-only values count as absent.
        string? account = FirstNonBlank(verifiedUserId, sessionOwnerUserId);
        // Unknown is set only when no account resolved but a session exists or could not be read.
        // Any resolved account clears it.
        bool unknown = account is null && (sessionUnreadable || sessionPresent);
        return new OutgoingAccountScope(account, FirstNonBlank(deviceId), unknown);
    }

    /// <summary>
    /// Prefer the first value that carries information. An unauthenticated broker can report
    /// unknown while a second structured signal still owns the account scope.
    /// </summary>
    public OutgoingAccountScope OrElse(OutgoingAccountScope later)
    {
        string? account = FirstNonBlank(AccountId, later.AccountId);
        return new OutgoingAccountScope(
            account,
            FirstNonBlank(DeviceId, later.DeviceId),
            AccountUnknown: account is null && (AccountUnknown || later.AccountUnknown));
    }

    /// <summary>
    /// Example: ("  ", " u1 ") returns "u1". If every value is null or blank, the result is null.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
    {
        foreach (string? value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return null;
    }
}
