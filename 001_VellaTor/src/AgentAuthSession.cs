/// <summary>
/// The agent's sign-in session: the token pair, the device it was issued to, the owning user and
/// the relay that issued it. Read from and written to the auth-session JSON the launcher shares.
/// The account fields are present only when the issuing response carried them.
/// </summary>
internal sealed record AgentAuthSession(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    string DeviceId,
    string? OwnerUserId,
    string? ServerUrl)
{
    public string? UserId { get; init; }
    public string? UserEmail { get; init; }
    public string? MaskedUserEmail { get; init; }
}
