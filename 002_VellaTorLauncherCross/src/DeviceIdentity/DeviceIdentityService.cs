using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.DeviceIdentity;

/// <summary>Where this device's E2E identity is kept.</summary>
internal static class DeviceIdentityService
{
    private const string IdentityName = "device-e2e-keypair";

    /// <summary>
    /// Copies a device identity that only the plain file store holds (the legacy place) into the
    /// platform's protected store. Nothing happens when the file store holds none, the protected
    /// store already has one, or the protected store is unavailable: the file copy stays as it is.
    /// </summary>
    public static Task MigrateLegacyStateToProtectedStoreIfPresentAsync() => Task.Run(() =>
    {
        var legacyPath = Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), IdentityName + ".dat");
        string legacy;
        try
        {
            if (!File.Exists(legacyPath)) return;
            legacy = File.ReadAllText(legacyPath).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        if (legacy.Length == 0) return;
        var store = SecureTokenStore.Create();
        if (store.ReadSecretState(IdentityName).State != SecureStoreState.NotFound) return;
        store.WriteSecret(IdentityName, legacy);
    });
}
