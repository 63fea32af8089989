namespace VellaTor.Launcher.Cross.Services;

/// <summary>The platform's secure store: the Secret Service on Linux, the profile's owner-only files elsewhere.</summary>
internal static class SecureTokenStore
{
    public static ISecureTokenStore Create() =>
        OperatingSystem.IsLinux()
            ? new LinuxSecretServiceTokenStore()
            : new FileSecureTokenStore(null);
}
