namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// The window's one <see cref="ContactSecurityStore"/>, opened on first use over the profile's
/// contact-security directory and dropped when the account's key material is purged.
/// </summary>
internal sealed class ContactSecurityStoreSlot
{
    private readonly object _gate = new();
    private ContactSecurityStore? _current;

    public ContactSecurityStore? Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>
    /// The open store, or a new one; refused (InvalidOperationException) unless <paramref name="admit"/>
    /// holds, and ContactSecurityStorageUnavailableException when the directory cannot be kept private.
    /// </summary>
    public ContactSecurityStore GetOrCreate(Func<bool> admit)
    {
        lock (_gate)
        {
            if (!admit())
                throw new InvalidOperationException("Contact security store request was cancelled or retired.");
            if (_current is not null)
                return _current;
            var root = LauncherRuntimeOptions.TryGetContactSecurityRoot();
            if (root is null)
                throw new ContactSecurityStorageUnavailableException("root_unresolved");
            var directory = Path.Combine(root, "key-sets");
            if (!OwnerOnlyFileContactSecretStore.TryPrepareDirectory(root)
                || !OwnerOnlyFileContactSecretStore.TryPrepareDirectory(directory))
                throw new ContactSecurityStorageUnavailableException("directory_not_private");
            return _current = new ContactSecurityStore(new OwnerOnlyFileContactSecretStore(directory));
        }
    }

    /// <summary>Drops the open store, then runs <paramref name="purge"/> (off the caller's thread) and returns its report.</summary>
    public Task<AccountKeyMaterialTeardownReport> ResetAndPurgeAsync(Func<AccountKeyMaterialTeardownReport> purge)
    {
        lock (_gate) _current = null;
        return Task.Run(purge);
    }
}
