using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Settings and key material left behind when an account is deleted or reset on this device.
public partial class MainWindow
{
    private static class AccountTeardownSettings
    {
        /// <summary>
        /// Parks the folders of the account that went away under its id (no e-mail: the account is
        /// gone); records of other accounts stay, and an older record of the same folder is replaced.
        /// </summary>
        public static List<AccountFolderBinding> ParkDeletedAccountFolders(
            List<AccountFolderBinding> bindings, string? userId, IReadOnlyList<FolderEntry> folders)
        {
            var parked = bindings.ToList();
            if (string.IsNullOrWhiteSpace(userId)) return parked;
            foreach (var folder in folders)
            {
                parked.RemoveAll(b => string.Equals(b.OwnerUserId, userId, StringComparison.Ordinal)
                    && string.Equals(b.Folder.FolderId, folder.FolderId, StringComparison.Ordinal));
                parked.Add(new AccountFolderBinding(userId, null, folder));
            }
            return parked;
        }

        /// <summary>
        /// The signed-out settings after a teardown: same relay, device and preferences, no token,
        /// account, folders or account caches, and no stopped folders of the outgoing account.
        /// </summary>
        public static LauncherSettings Create(
            LauncherSettings current, string serverUrl, string deviceId, string? deviceName, string? outgoingAccountId) =>
            current with
            {
                ServerUrl = serverUrl,
                Token = string.Empty,
                DeviceId = deviceId,
                UserId = null,
                Folders = new List<FolderEntry>(),
                DeviceName = deviceName,
                EmailSkipped = false,
                AccountEmail = null,
                RemoteAccessEnabled = false,
                SignedOutDeliberately = true,
                ServerBindings = null,
                ClipboardDevices = null,
                ClipboardSelfDeviceId = null,
                ClipboardSelfServerStampMs = 0L,
                FolderRestingStates = null,
                RemoteDesktopPreferences = null,
                ClipboardSelfDisablePending = false,
                StoppedFolderBindings = current.StoppedFolderBindings?
                    .Where(b => string.IsNullOrWhiteSpace(outgoingAccountId)
                        || !string.Equals(b.UserId, outgoingAccountId, StringComparison.Ordinal))
                    .ToList(),
                ClipboardPendingOffUserId = null,
                ClipboardPendingOffStampMs = 0L,
                FolderId = null,
                FolderPath = null,
            };
    }

    /// <summary>Saves the clean state with its received-files folder; true when the stored settings hold it.</summary>
    private async Task<bool> SaveSettingsForReceivedFoldersAsync(LauncherSettings cleanState)
    {
        if (!await _settingsService.TrySaveRawAsync(cleanState)) return false;
        return _settingsService.Raw is { } saved
            && saved.UserId is null
            && string.Equals(saved.ReceivedFolder, cleanState.ReceivedFolder, StringComparison.Ordinal);
    }

    /// <summary>The fallback save: the clean state with the received-files folder cleared.</summary>
    private async Task<bool> SaveClearedReceivedFolderSettingsAsync(LauncherSettings cleanState)
    {
        var cleared = cleanState with { ReceivedFolder = null };
        return await _settingsService.TrySaveRawAsync(cleared)
            && _settingsService.Raw is { UserId: null, ReceivedFolder: null };
    }

    /// <summary>
    /// Removes exactly the outgoing account's content key slots. NoSecret when the account had
    /// none (or is unknown); Unverified when a slot could not be removed.
    /// </summary>
    private ContentKeyClear WipeContentKeyScoped(string? accountId, LauncherSettings? settings)
    {
        var account = string.IsNullOrWhiteSpace(accountId) ? settings?.UserId?.Trim() : accountId.Trim();
        if (string.IsNullOrWhiteSpace(account)) return ContentKeyClear.NoSecret;
        try
        {
            var store = _folderKeyStore ??= FolderKeyStore.Create();
            if (!store.HasAccountKeys(account)) return ContentKeyClear.NoSecret;
            return store.ClearAccountKeys(account) ? ContentKeyClear.Cleared : ContentKeyClear.Unverified;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecureStoreException)
        {
            return ContentKeyClear.Unverified;
        }
    }
}
