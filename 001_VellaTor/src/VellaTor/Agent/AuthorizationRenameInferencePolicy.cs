/*
 * Accepts a destination only if it is non-blank and isQuarantined returns false.
 */
namespace VellaTor.Agent;

internal static class AuthorizationRenameInferencePolicy
{
    public static bool CanUseDestination(string relativePath, Func<string, bool> isQuarantined)
        => !string.IsNullOrWhiteSpace(relativePath) && !isQuarantined(relativePath);
}
