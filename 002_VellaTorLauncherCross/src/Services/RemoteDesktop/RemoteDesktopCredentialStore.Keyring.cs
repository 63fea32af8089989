namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// The Remote Desktop backend password of one scope, kept only in a protected store: the Secret
/// Service on Linux. This build has no other protected store, so elsewhere nothing is stored.
/// </summary>
internal sealed class RemoteDesktopCredentialStore : IRemoteDesktopCredentialStore
{
    private readonly ILinuxSecretServiceApi? _keyring;

    internal RemoteDesktopCredentialStore(ILinuxSecretServiceApi? keyring, RemoteDesktopCredentialProtection protection)
    {
        _keyring = keyring;
        Protection = protection;
    }

    /// <summary>The platform's store; Unavailable when the keyring does not answer.</summary>
    public static RemoteDesktopCredentialStore Create()
    {
        if (IsStructurallyUnavailable()) return new RemoteDesktopCredentialStore(null, RemoteDesktopCredentialProtection.Unavailable);
        var keyring = new NativeLinuxSecretServiceApi();
        var probe = keyring.Read(Attributes("remote-desktop/availability-probe"));
        return new RemoteDesktopCredentialStore(keyring, probe.State == SecureStoreState.Unavailable
            ? RemoteDesktopCredentialProtection.Unavailable
            : RemoteDesktopCredentialProtection.LinuxSecretService);
    }

    /// <summary>This platform has no protected store this build can use at all.</summary>
    public static bool IsStructurallyUnavailable() => !OperatingSystem.IsLinux();

    public RemoteDesktopCredentialProtection Protection { get; }

    public bool IsProtected => Protection != RemoteDesktopCredentialProtection.Unavailable && _keyring is not null;

    public RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope) => ReadCredential(scope.Value);

    public RemoteDesktopCredentialRead ReadCredential(string scopeKey)
    {
        if (!IsProtected) return new RemoteDesktopCredentialRead(RemoteDesktopCredentialReadStatus.Unavailable);
        var read = _keyring!.Read(Attributes(scopeKey));
        return read.State switch
        {
            SecureStoreState.Found => new RemoteDesktopCredentialRead(RemoteDesktopCredentialReadStatus.Found, read.Value),
            SecureStoreState.NotFound => new RemoteDesktopCredentialRead(RemoteDesktopCredentialReadStatus.Missing),
            SecureStoreState.Corrupt => new RemoteDesktopCredentialRead(RemoteDesktopCredentialReadStatus.Corrupt),
            _ => new RemoteDesktopCredentialRead(RemoteDesktopCredentialReadStatus.Unavailable),
        };
    }

    public bool Clear(RemoteDesktopCredentialScope scope)
    {
        // With no protected store nothing of the scope can be stored, so nothing is left.
        if (!IsProtected) return Protection == RemoteDesktopCredentialProtection.Unavailable && IsStructurallyUnavailable();
        _keyring!.Clear(Attributes(scope.Value));
        return _keyring.Read(Attributes(scope.Value)).State == SecureStoreState.NotFound;
    }

    /// <summary>Stores the scope's password; true once it reads back.</summary>
    public bool WriteCredential(string scopeKey, string secret)
    {
        if (!IsProtected || string.IsNullOrEmpty(secret)) return false;
        if (!_keyring!.Write(Attributes(scopeKey), "VellaTor remote desktop", secret, storeIfNotExists: false)) return false;
        var read = _keyring.Read(Attributes(scopeKey));
        return read.State == SecureStoreState.Found && read.Value == secret;
    }

    private static Dictionary<string, string> Attributes(string scopeKey) => new()
    {
        ["application"] = "VellaTor",
        ["account"] = scopeKey,
    };
}
