namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Ties device key publications (folder-key acks, enabled flags) to the account generation, the
/// principal and the device they were made for. Keys built through <see cref="Scope"/> differ
/// across accounts, devices and sign-ins, so a mark made for one never counts for another.
/// </summary>
public sealed record DeviceE2ePublicationBinding(long Generation, string? PrincipalId, string? DeviceId)
{
    public static DeviceE2ePublicationBinding Create(long generation, string? principalId, string? deviceId)
        => new(generation, Blank(principalId), Blank(deviceId));

    public string Scope(string key) => $"{Generation}\u001F{PrincipalId}\u001F{DeviceId}\u001F{key}";

    public string EnabledStateKey(string folderId) => Scope("e2e-enabled:" + folderId);

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Whose keys a device publication speaks for: the verified user, else the account session's
/// owner, else the agent session's owner (blank values count as none).
/// </summary>
public static class DeviceE2ePublicationPrincipalPolicy
{
    public static string? Resolve(string? accountOwnerUserId, string? agentOwnerUserId, string? verifiedUserId)
        => new[] { verifiedUserId, accountOwnerUserId, agentOwnerUserId }
            .Select(id => id?.Trim())
            .FirstOrDefault(id => !string.IsNullOrEmpty(id));
}
