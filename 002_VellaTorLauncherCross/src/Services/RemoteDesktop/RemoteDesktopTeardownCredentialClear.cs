/*
 * Decides the teardown outcome for the outgoing sender credential in a fixed order: no account,
 * unknown account, blank device, structurally unavailable store, then clear. A clear counts as
 * Cleared only when Clear returns true and a follow-up read reports Missing; otherwise it is
 * Unverified.
 */
namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Clears the outgoing account's stored RemoteDesktop credential during teardown and reports
/// whether the clear could be verified.
/// </summary>
internal static class RemoteDesktopTeardownCredentialClear
{
    public static RemoteDesktopTeardownClearResult Run(
        IRemoteDesktopCredentialStore credentials, OutgoingAccountScope outgoing, string? backendId,
        Func<bool> isStructurallyUnavailable)
    {
        if (!outgoing.HasAccount)
        {
            return outgoing.AccountUnknown
                ? RemoteDesktopTeardownClearResult.AccountScopeUnknown
                : RemoteDesktopTeardownClearResult.NoAccountScope;
        }

        if (!outgoing.IsComplete)
            return RemoteDesktopTeardownClearResult.DeviceScopeBlank;

        // isStructurallyUnavailable is called only when protection is Unavailable.
        if (credentials.Protection == RemoteDesktopCredentialProtection.Unavailable
            && isStructurallyUnavailable())
        {
            return RemoteDesktopTeardownClearResult.NoProtectedStore;
        }

        var scope = RemoteDesktopCredentialScope.For(
            outgoing.AccountId!, outgoing.DeviceId!,
            backendId ?? "standard_vnc.loopback");
        bool cleared = credentials.Clear(scope);
        // The verifying read runs only if Clear returned true.
        bool readsMissing = cleared && credentials.ReadCredential(scope).Status == RemoteDesktopCredentialReadStatus.Missing;
        return cleared && readsMissing
            ? RemoteDesktopTeardownClearResult.Cleared
            : RemoteDesktopTeardownClearResult.Unverified;
    }
}
