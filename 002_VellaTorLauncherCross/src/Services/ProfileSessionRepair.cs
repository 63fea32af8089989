/*
 * Decides whether a candidate auth session file may stand in for a source session.
 */
using System;

namespace VellaTor.Launcher.Cross.Services;

internal static class ProfileSessionRepair
{
    /// <summary>
    /// Device IDs compare trimmed, refresh tokens exactly; a blank source token always refuses.
    /// </summary>
    public static bool CanReplace(AgentAuthSessionFile? candidate, AgentAuthSessionFile source)
        => candidate is not null &&
           !string.IsNullOrWhiteSpace(source.RefreshToken) &&
           string.Equals(candidate.DeviceId?.Trim(), source.DeviceId?.Trim(), StringComparison.Ordinal) &&
           string.Equals(candidate.RefreshToken, source.RefreshToken, StringComparison.Ordinal);
}
