using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The launcher's key store: this device's end-to-end key pair, the account keys by version and the
/// folder keys, each in its own owner-only file in the launcher profile. Folder keys sit where the
/// agent reads them (folder-keys/&lt;id&gt;.key).
/// </summary>
internal sealed partial class FolderKeyStore : IDeviceKeyPairStore
{
    private readonly string _root;
    private readonly object _gate = new();
    private long _backendGeneration;

    private FolderKeyStore(string root) => _root = root;

    public static FolderKeyStore Create() => new(LauncherRuntimeOptions.GetAppDataFolder());

    /// <summary>True when the profile directory can hold key files.</summary>
    public bool IsSecureStoreAvailable
    {
        get
        {
            try { Directory.CreateDirectory(_root); return true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>A file store imports no keys through a verified recipient lane; that lane is the Mac own-key custody.</summary>
    public bool HasVerifiedRecipientLane => false;

    public DeviceKeyPair GetOrCreateDeviceKeyPair()
    {
        lock (_gate)
        {
            var path = Path.Combine(_root, "device-e2e-keypair.dat");
            var stored = ReadText(path);
            if (stored.State == SecureStoreState.Found)
            {
                try { return DeviceKeyPair.FromPrivateKeyBase64(stored.Value!); }
                catch (Exception e) when (e is FormatException or CryptographicException)
                { throw new SecureStoreException(SecureStoreState.Corrupt); }
            }
            if (stored.IsFailure) throw new SecureStoreException(stored.State);
            var created = DeviceKeyPair.Generate();
            WriteText(path, created.ExportPrivateKeyBase64());
            Interlocked.Increment(ref _backendGeneration);
            return created;
        }
    }

    /// <summary>The file store holds no key in memory: every read goes to its file, so there is nothing to drop.</summary>
    public void ClearCachedKeys()
    {
    }

    /// <summary>True when this device's key pair is stored and readable; never creates one.</summary>
    public bool HasDeviceKeyPair()
        => ReadText(Path.Combine(_root, "device-e2e-keypair.dat")).State == SecureStoreState.Found;

    /// <summary>The folder's key, minted and stored on first use; an unreadable store throws.</summary>
    public FolderKey GetOrCreateFolderKey(string folderId)
    {
        lock (_gate)
        {
            var existing = ReadFolderKey(folderId);
            if (existing.State == SecureStoreState.Found) return existing.Value!;
            if (existing.IsFailure) throw new SecureStoreException(existing.State);
            var key = FolderKey.FromBytes(RandomNumberGenerator.GetBytes(FolderKey.SizeBytes));
            StoreFolderKey(folderId, key);
            return key;
        }
    }

    /// <summary>
    /// Removes every account key slot and the keys of <paramref name="folderIds"/>; true only when
    /// none of them is left afterwards.
    /// </summary>
    public bool ClearAllAccountContentKeys(IReadOnlyCollection<string> folderIds)
    {
        lock (_gate)
        {
            try
            {
                var paths = (Directory.Exists(_root)
                        ? Directory.EnumerateFiles(_root, "secret-account-key_*.dat")
                        : [])
                    .Concat(folderIds.Select(FolderRunnerService.GetFolderKeyHandoffPath))
                    .ToArray();
                foreach (var path in paths) File.Delete(path);
                return paths.All(path => !File.Exists(path))
                    && (!Directory.Exists(_root) || !Directory.EnumerateFiles(_root, "secret-account-key_*.dat").Any());
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    public SecureStoreRead<FolderKey> ReadFolderKey(string folderId)
    {
        var read = ReadText(FolderRunnerService.GetFolderKeyHandoffPath(folderId));
        if (read.State != SecureStoreState.Found) return Failed<FolderKey>(read.State);
        return Decode(read.Value!, FolderKey.SizeBytes, out var bytes)
            ? SecureStoreRead<FolderKey>.Found(FolderKey.FromBytes(bytes))
            : SecureStoreRead<FolderKey>.Corrupt();
    }

    /// <summary>Where <paramref name="profile"/> keeps the stored key of a folder (folder-keys/&lt;id&gt;.key).</summary>
    public string WrappedFolderKeyPathForFolder(string folderId, string profile)
        => Path.Combine(profile, "folder-keys", Path.GetFileName(FolderRunnerService.GetFolderKeyHandoffPath(folderId)));

    public void StoreFolderKey(string folderId, FolderKey key)
    {
        lock (_gate) FolderKeyHandoff.WriteToPath(FolderRunnerService.GetFolderKeyHandoffPath(folderId), key);
    }

    /// <summary>
    /// Starts creating a folder for one request: its folder id follows from owner, relay and request
    /// id, and its key is minted and stored before the relay hears of it, so a retry of the same
    /// request reuses both.
    /// </summary>
    public FreshFolderOperation CreateFreshFolderOperation(string owner, string serverUrl, string requestId)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(owner + "\n" + RelayEndpointResolver.ResolveApiBaseUrl(serverUrl) + "\n" + requestId));
        var folderId = "f_" + Convert.ToHexString(digest, 0, 6).ToLowerInvariant();
        lock (_gate)
        {
            var existing = ReadFolderKey(folderId);
            if (existing.State == SecureStoreState.Found) return new FreshFolderOperation(folderId, existing.Value!);
            if (existing.IsFailure) throw new SecureStoreException(existing.State);
            var key = FolderKey.FromBytes(RandomNumberGenerator.GetBytes(FolderKey.SizeBytes));
            StoreFolderKey(folderId, key);
            return new FreshFolderOperation(folderId, key);
        }
    }

    public SecureStoreRead<AccountKey> ReadAccountKey(string accountId, int keyVersion)
    {
        // A reset account's keys stay unusable until their deferred clear has gone through.
        if (File.Exists(DeferredResetClearPath(accountId)) && !TryCompleteDeferredResetClear(accountId))
            return SecureStoreRead<AccountKey>.Unavailable();
        var read = ReadText(AccountKeyPath(accountId, keyVersion));
        if (read.State != SecureStoreState.Found) return Failed<AccountKey>(read.State);
        return Decode(read.Value!, AccountKey.SizeBytes, out var bytes)
            ? SecureStoreRead<AccountKey>.Found(AccountKey.FromBytes(bytes))
            : SecureStoreRead<AccountKey>.Corrupt();
    }

    /// <summary>The stored key, or null when none is stored or the store cannot be read.</summary>
    public AccountKey? TryGetAccountKey(string accountId, int keyVersion)
    {
        var read = ReadAccountKey(accountId, keyVersion);
        return read.State == SecureStoreState.Found ? read.Value : null;
    }

    /// <summary>Fills an empty slot; a slot holding a different key is never overwritten.</summary>
    public void StoreAccountKey(string accountId, int keyVersion, AccountKey key)
    {
        lock (_gate)
        {
            var existing = ReadAccountKey(accountId, keyVersion);
            if (existing.State == SecureStoreState.Found)
            {
                if (CryptographicOperations.FixedTimeEquals(existing.Value!.AsSpan(), key.AsSpan())) return;
                throw SecureStoreException.SlotHoldsDifferentValue();
            }
            if (existing.IsFailure) throw new SecureStoreException(existing.State);
            WriteText(AccountKeyPath(accountId, keyVersion), key.ToBase64());
        }
    }

    public AccountKey GetOrCreateAccountKey(string accountId, int keyVersion)
    {
        lock (_gate)
        {
            var existing = ReadAccountKey(accountId, keyVersion);
            if (existing.State == SecureStoreState.Found) return existing.Value!;
            if (existing.IsFailure) throw new SecureStoreException(existing.State);
            var created = AccountKey.Generate();
            WriteText(AccountKeyPath(accountId, keyVersion), created.ToBase64());
            return created;
        }
    }

    /// <summary>True when any key slot of the account is stored.</summary>
    internal bool HasAccountKeys(string accountId) =>
        Directory.Exists(_root) && Directory.EnumerateFiles(_root, AccountKeyFilePattern(accountId)).Any();

    /// <summary>Removes the slot; true when it is gone afterwards.</summary>
    public bool ClearAccountKey(string accountId, int keyVersion)
    {
        lock (_gate)
        {
            try { File.Delete(AccountKeyPath(accountId, keyVersion)); return true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>Raised once a recorded deferred clear has removed the reset account's keys.</summary>
    public static event Action? UiDeferredClearCompleted;

    /// <summary>Raised with the key slot when a reset account's key could be neither removed nor set aside.</summary>
    public static event Action<string?>? DeferredResetClearStuck;

    /// <summary>
    /// Sets a reset account's keys aside: an on-disk record blocks their reuse until they are
    /// removed, which is tried now and again on every later read. False when nothing could be recorded.
    /// </summary>
    public bool RecordDeferredResetClear(string accountId)
    {
        lock (_gate)
        {
            try
            {
                WriteText(DeferredResetClearPath(accountId), accountId);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (!ClearAccountKeys(accountId))
                    DeferredResetClearStuck?.Invoke(AccountKeyFilePattern(accountId));
                return false;
            }
            TryCompleteDeferredResetClear(accountId);
            return true;
        }
    }

    /// <summary>Drops the record once the account is known to hold no keys here.</summary>
    public void ForgetDeferredResetClear(string accountId)
    {
        lock (_gate)
        {
            try { File.Delete(DeferredResetClearPath(accountId)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private bool TryCompleteDeferredResetClear(string accountId)
    {
        lock (_gate)
        {
            if (!ClearAccountKeys(accountId)) return false;
            try { File.Delete(DeferredResetClearPath(accountId)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
            UiDeferredClearCompleted?.Invoke();
            return true;
        }
    }

    /// <summary>Removes every key version of the account; true when none is left.</summary>
    internal bool ClearAccountKeys(string accountId)
    {
        try
        {
            if (!Directory.Exists(_root)) return true;
            foreach (var path in Directory.EnumerateFiles(_root, AccountKeyFilePattern(accountId)).ToArray())
                File.Delete(path);
            return !Directory.EnumerateFiles(_root, AccountKeyFilePattern(accountId)).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>True while a folder-key envelope taken in through the recipient lane is recorded but not yet stored.</summary>
    public bool IsFolderRecipientPending(string userId, string serverUrl, string deviceId, string folderId)
        => File.Exists(RecipientRecordPath("folder", userId, serverUrl, deviceId, folderId));

    /// <summary>
    /// Recipient lane for a folder key: the envelope is recorded, opened with this device's key pair
    /// and stored; the record goes once the stored key reads back equal. False leaves it pending.
    /// </summary>
    public bool ImportFolderRecipient(string userId, string serverUrl, string deviceId, string folderId, int keyVersion,
        string ephemeralPublicKey, string ciphertext, string nonce, string envelopeFingerprint)
    {
        var record = RecipientRecordPath("folder", userId, serverUrl, deviceId, folderId);
        lock (_gate)
        {
            try
            {
                WriteText(record, envelopeFingerprint);
                using var pair = GetOrCreateDeviceKeyPair();
                var key = FolderKeyEnvelope.Unwrap(new FolderKeyEnvelope.Sealed(ephemeralPublicKey, ciphertext, nonce), pair, folderId, keyVersion, deviceId);
                StoreFolderKey(folderId, key);
                var stored = ReadFolderKey(folderId);
                if (stored.State != SecureStoreState.Found || !CryptographicOperations.FixedTimeEquals(stored.Value!.AsSpan(), key.AsSpan()))
                    return false;
                File.Delete(record);
                return true;
            }
            catch (Exception e) when (e is CryptographicException or SecureStoreException or FormatException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>Where a recipient-lane import of one subject (folder, or account key version) is recorded while pending.</summary>
    private string RecipientRecordPath(string lane, string principal, string serverUrl, string deviceId, string subject)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lane, principal.Trim(), serverUrl.TrimEnd('/'), deviceId, subject)));
        return Path.Combine(_root, "recipient-pending", $"{lane}_{Convert.ToHexString(digest, 0, 16).ToLowerInvariant()}.pending");
    }

    private static string AccountHex(string accountId) => Convert.ToHexString(Encoding.UTF8.GetBytes(accountId)).ToLowerInvariant();

    private static string AccountKeyFilePattern(string accountId) => $"secret-account-key_{AccountHex(accountId)}_v*.dat";

    private string DeferredResetClearPath(string accountId) => Path.Combine(_root, $"deferred-reset-clear_{AccountHex(accountId)}.pending");

    /// <summary>
    /// Changes whenever this store mints a new device key pair, so a public key published for an
    /// earlier generation is known to be stale.
    /// </summary>
    public long SecureStoreBackendGeneration => Interlocked.Read(ref _backendGeneration);

    /// <summary>
    /// Claims the install's legacy (account-less) key files for <paramref name="ownerUserId"/>.
    /// True when there is nothing to claim or they already belong to this owner; false when they
    /// belong to another account or the claim cannot be written.
    /// </summary>
    public bool PinLegacyAccountKeysTo(string ownerUserId)
    {
        lock (_gate)
        {
            if (!HasLegacyAccountKeys()) return true;
            var owner = ReadText(LegacyOwnerPath);
            if (owner.State == SecureStoreState.Found)
                return string.Equals(owner.Value!.Trim(), ownerUserId.Trim(), StringComparison.Ordinal);
            if (owner.IsFailure) return false;
            try { WriteText(LegacyOwnerPath, ownerUserId.Trim()); return true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>
    /// Copies a legacy key of this version into the account's slot, only when the legacy files were
    /// claimed by this account. False when there is none, it is unreadable, or the slot holds another key.
    /// </summary>
    public bool TryAdoptLegacyAccountKey(string accountId, int keyVersion)
    {
        lock (_gate)
        {
            var owner = ReadText(LegacyOwnerPath);
            if (owner.State != SecureStoreState.Found || !string.Equals(owner.Value!.Trim(), accountId, StringComparison.Ordinal))
                return false;
            var legacy = ReadText(LegacyAccountKeyPath(keyVersion));
            if (legacy.State != SecureStoreState.Found || !Decode(legacy.Value!, AccountKey.SizeBytes, out var bytes))
                return false;
            try
            {
                StoreAccountKey(accountId, keyVersion, AccountKey.FromBytes(bytes));
                return true;
            }
            catch (Exception e) when (e is SecureStoreException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private bool HasLegacyAccountKeys()
    {
        try { return Directory.Exists(_root) && Directory.EnumerateFiles(_root, "secret-account-key_v*.dat").Any(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    private string LegacyOwnerPath => Path.Combine(_root, "secret-account-key.owner");

    private string LegacyAccountKeyPath(int keyVersion) => Path.Combine(_root, $"secret-account-key_v{keyVersion}.dat");

    private string AccountKeyPath(string accountId, int keyVersion)
        => Path.Combine(_root, $"secret-account-key_{AccountHex(accountId)}_v{keyVersion}.dat");

    private static SecureStoreRead<T> Failed<T>(SecureStoreState state) where T : class => state switch
    {
        SecureStoreState.NotFound => SecureStoreRead<T>.NotFound(),
        SecureStoreState.Corrupt => SecureStoreRead<T>.Corrupt(),
        _ => SecureStoreRead<T>.Unavailable(),
    };

    private static bool Decode(string text, int size, out byte[] bytes)
    {
        try { bytes = Convert.FromBase64String(text.Trim()); }
        catch (FormatException) { bytes = []; return false; }
        return bytes.Length == size;
    }

    private static SecureStoreRead<string> ReadText(string path)
    {
        try { return SecureStoreRead<string>.Found(File.ReadAllText(path)); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return SecureStoreRead<string>.NotFound(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return SecureStoreRead<string>.Unavailable(); }
    }

    /// <summary>Writes atomically; on Unix the file is readable by its owner only.</summary>
    private static void WriteText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using (var writer = new StreamWriter(temp, Encoding.ASCII, options)) writer.Write(text);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }
}
