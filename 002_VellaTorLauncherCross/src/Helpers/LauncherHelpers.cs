using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>Formatting, default paths and small decisions shared by the launcher's views.</summary>
public static class LauncherHelpers
{
    private static readonly string[] ByteUnits = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>What to do with the device name the relay reports for this device.</summary>
    public enum SelfNameAction
    {
        /// <summary>The relay already has the local name; nothing to do.</summary>
        None,

        /// <summary>The relay confirmed the pending rename.</summary>
        ClearPending,

        /// <summary>The relay still has the old name: send the pending rename again.</summary>
        RetryRename,

        /// <summary>No local rename is pending: take the relay's name.</summary>
        Adopt,
    }

    /// <summary>The culture of the language the user picked; numbers and dates follow it.</summary>
    public static CultureInfo ActiveFormatCulture()
    {
        try
        {
            return CultureInfo.GetCultureInfo(Loc.Instance.CurrentCode);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.CurrentCulture;
        }
    }

    /// <summary>Localized unit name for a 1024 power: 0 bytes, 1 KB, 2 MB...</summary>
    public static string ByteUnit(int power) => Loc.T("Size_Unit_" + ByteUnits[Math.Clamp(power, 0, ByteUnits.Length - 1)]);

    /// <summary>"1.5 MB": one decimal below 100, none above.</summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return Math.Max(0, bytes).ToString(ActiveFormatCulture()) + " " + ByteUnit(0);
        double value = bytes;
        int power = 0;
        while (value >= 1024 && power < ByteUnits.Length - 1)
        {
            value /= 1024;
            power++;
        }
        return value.ToString(value >= 100 ? "0" : "0.#", ActiveFormatCulture()) + " " + ByteUnit(power);
    }

    public static string FormatBytes(long bytes) => FormatSize(bytes);

    /// <summary>Lower-case hex SHA-256 of the UTF-8 text; clipboard items are keyed by it.</summary>
    public static string ComputeHash(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>"just now", "5 min ago", "3 h ago", "2 days ago"; future times read "just now"; no time reads "never".</summary>
    public static string FormatTimeAgo(DateTimeOffset? when)
    {
        if (when is null) return Loc.T("Time_Never");
        var elapsed = DateTimeOffset.UtcNow - when.Value.ToUniversalTime();
        if (elapsed < TimeSpan.FromMinutes(1)) return Loc.T("Time_JustNow");
        if (elapsed < TimeSpan.FromHours(1)) return Loc.TP("Time_MinutesAgo", (long)elapsed.TotalMinutes);
        if (elapsed < TimeSpan.FromDays(1)) return Loc.TP("Time_HoursAgo", (long)elapsed.TotalHours);
        return Loc.TP("Time_DaysAgo", (long)elapsed.TotalDays);
    }

    /// <summary>Full local date and time in the active culture.</summary>
    public static string FormatLocalDateTime(DateTimeOffset utc)
        => utc.ToLocalTime().ToString("g", ActiveFormatCulture());

    public static string FormatShortDate(DateTime local) => local.ToString("d", ActiveFormatCulture());

    public static string FormatShortDateTime(DateTime local) => local.ToString("g", ActiveFormatCulture());

    /// <summary>Compact remaining time: "2d 3h", "3h 5m", "4m"; negative spans read as zero.</summary>
    public static string FormatDuration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalDays >= 1) return $"{(int)span.TotalDays}d {span.Hours}h";
        if (span.TotalHours >= 1) return $"{(int)span.TotalHours}h {span.Minutes}m";
        return $"{Math.Max(0, (int)Math.Ceiling(span.TotalMinutes))}m";
    }

    /// <summary>Remaining time in words, largest unit only: "2 days", "3 hours", "4 minutes".</summary>
    public static string FormatDurationWords(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalDays >= 1) return Loc.TP("Duration_Days", (long)span.TotalDays);
        if (span.TotalHours >= 1) return Loc.TP("Duration_Hours", (long)span.TotalHours);
        return Loc.TP("Duration_Minutes", Math.Max(1, (long)Math.Ceiling(span.TotalMinutes)));
    }

    /// <summary>"windows", "macos" or "linux": the platform token the relay and agents use.</summary>
    public static string GetPlatformToken()
        => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>The platform name shown to people.</summary>
    public static string GetPlatformName()
        => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";

    /// <summary>
    /// Where new synced folders go: ~/VellaTor, or inside the isolated profile
    /// (<c>VELLATOR_APPDATA_DIR</c>, UI automation) so QA runs never touch the real home folder:
    /// <c>&lt;profile&gt;/Sync/VellaTor</c>, apart from the app data under <c>&lt;profile&gt;/VellaTor</c>.
    /// </summary>
    public static string GetDefaultFolder()
        => LauncherRuntimeOptions.IsIsolatedProfile
            ? Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "Sync", "VellaTor")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VellaTor");

    /// <summary>
    /// Where folders joined from others go: beside the default folder (~ or <c>&lt;profile&gt;/Sync</c>), as the starter
    /// folder moved off a parked folder does, since the default folder is the starter folder's own root.
    /// </summary>
    public static string GetJoinedFoldersRoot()
        => Path.GetDirectoryName(GetDefaultFolder())!;

    /// <summary>Where received files go unless the user picked a folder: ~/Downloads/VellaTor.</summary>
    public static string GetDefaultReceivedFolder()
        => LauncherRuntimeOptions.IsIsolatedProfile
            ? Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "Downloads", "VellaTor")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "VellaTor");

    /// <summary>The folder picker opens at the default folder when it exists, else at home.</summary>
    public static string GetAddFolderPickerStart()
    {
        var folder = GetDefaultFolder();
        return Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>A folder name safe on every platform: invalid characters become '_', trailing dots and blanks go.</summary>
    public static string GetSafeIncomingFolderName(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var chars = displayName.Trim().Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray();
        var name = new string(chars).TrimEnd('.', ' ');
        return name is "." or ".." ? string.Empty : name;
    }

    /// <summary><paramref name="basePath"/>, else "basePath (2)", "basePath (3)"... the first one not taken.</summary>
    public static string GetUniqueFolderPath(string basePath, Func<string, bool> isTaken)
    {
        if (!isTaken(basePath)) return basePath;
        for (int n = 2; ; n++)
        {
            var candidate = $"{basePath} ({n})";
            if (!isTaken(candidate)) return candidate;
        }
    }

    /// <summary>"dir/name.ext", else "dir/name (2).ext"... the first one not taken.</summary>
    public static string GetUniqueFilePath(string directory, string fileName, Func<string, bool> isTaken)
    {
        var safe = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safe)) safe = "file";
        var path = Path.Combine(directory, safe);
        if (!isTaken(path)) return path;
        var stem = Path.GetFileNameWithoutExtension(safe);
        var ext = Path.GetExtension(safe);
        for (int n = 2; ; n++)
        {
            path = Path.Combine(directory, $"{stem} ({n}){ext}");
            if (!isTaken(path)) return path;
        }
    }

    /// <summary>
    /// The device name shown: the saved name, else <c>VELLATOR_DEVICE_NAME</c> in an isolated profile,
    /// else the machine name.
    /// </summary>
    public static string ResolveDefaultDeviceName(string? savedName, string machineName, bool isolatedProfile, string? envOverride)
    {
        if (!string.IsNullOrWhiteSpace(savedName)) return savedName.Trim();
        if (isolatedProfile && !string.IsNullOrWhiteSpace(envOverride)) return envOverride.Trim();
        return machineName;
    }

    /// <summary>Clear a confirmed rename, retry a pending one, or adopt the relay's name.</summary>
    public static SelfNameAction ResolveSelfNameAction(string? serverName, string? localName, string? pendingRename)
    {
        if (!string.IsNullOrWhiteSpace(pendingRename))
            return string.Equals(serverName?.Trim(), pendingRename.Trim(), StringComparison.Ordinal)
                ? SelfNameAction.ClearPending
                : SelfNameAction.RetryRename;
        if (string.IsNullOrWhiteSpace(serverName)) return SelfNameAction.None;
        return string.Equals(serverName.Trim(), localName?.Trim(), StringComparison.Ordinal)
            ? SelfNameAction.None
            : SelfNameAction.Adopt;
    }

    /// <summary>The account session's token when there is one; a legacy per-folder token otherwise.</summary>
    public static string ResolveFolderManagementAccessToken(string? accountToken, string folderToken)
        => !string.IsNullOrWhiteSpace(accountToken) ? accountToken : folderToken;

    /// <summary>Same preference as management: account token first, folder token as fallback.</summary>
    public static string ResolveFolderRemovalAccessToken(string? folderToken, string? accountToken)
        => !string.IsNullOrWhiteSpace(accountToken) ? accountToken : folderToken ?? string.Empty;

    /// <summary>A folder found on the relay and placed locally: marked auto-discovered, root created.</summary>
    public static FolderEntry CreateMaterializedAutoDiscoveredFolderEntry(string localPath, string folderId, string displayName)
        => new(localPath, folderId, displayName, Received: true)
        {
            AutoDiscovered = true,
            RootEstablished = Directory.Exists(localPath),
        };

    /// <summary>
    /// A free folder beside the default folder for a joined folder: its safe name (or "Shared
    /// folder"), with the creating device's name in brackets when known, e.g. "Photos (MacBook)".
    /// </summary>
    public static string GetDefaultIncomingFolder(string? folderDisplayName, string? createdByDeviceName = null)
    {
        var name = GetSafeIncomingFolderName(folderDisplayName);
        if (string.IsNullOrWhiteSpace(name)) name = GetSafeIncomingFolderName(Loc.T("Folders_DefaultSharedName"));
        var device = GetSafeIncomingFolderName(createdByDeviceName);
        if (!string.IsNullOrWhiteSpace(device)) name += " (" + device + ")";
        return GetUniqueFolderPath(Path.Combine(GetJoinedFoldersRoot(), name), path => Directory.Exists(path) || File.Exists(path));
    }

    /// <summary>The message key for a reset or delete refusal the user can act on; null for the rest.</summary>
    public static string? ResolveFolderManagementFailureKey(VellaTor.Launcher.Cross.Services.SubscriptionOutcome outcome, bool isDeletion)
        => outcome switch
        {
            VellaTor.Launcher.Cross.Services.SubscriptionOutcome.Denied => isDeletion ? "Main_FolderDeleteNotOwner" : "Main_FolderResetNotOwner",
            VellaTor.Launcher.Cross.Services.SubscriptionOutcome.Unauthorized => "Main_FolderActionSessionExpired",
            VellaTor.Launcher.Cross.Services.SubscriptionOutcome.ServerUnreachable
                or VellaTor.Launcher.Cross.Services.SubscriptionOutcome.RequestTimedOut => "Main_CannotReachServer",
            VellaTor.Launcher.Cross.Services.SubscriptionOutcome.ServerBusy => "Main_ServerBusyTryAgain",
            _ => null,
        };

    /// <summary>The reset message when no specific one applies.</summary>
    public static string ResolveFolderResetFallbackKey(VellaTor.Launcher.Cross.Services.SubscriptionOutcome outcome)
        => outcome switch
        {
            VellaTor.Launcher.Cross.Services.SubscriptionOutcome.NotFound => "Main_FolderResetNotFound",
            VellaTor.Launcher.Cross.Services.SubscriptionOutcome.Busy
                or VellaTor.Launcher.Cross.Services.SubscriptionOutcome.Conflict => "Main_RemoveFolder_DeleteBusy",
            _ => "Main_FolderResetFailedGeneric",
        };

    /// <summary>A folder whose access already ended here, or that never had a relay id, is removed without a relay unsubscribe.</summary>
    public static bool FolderRemovalSkipsServerUnsubscribe(FolderEntry folder)
        => folder.AccessRemovalReason != FolderAccessRemovalReason.None || string.IsNullOrWhiteSpace(folder.FolderId);

    /// <summary>The folder came to this device from elsewhere (received, or offered by the relay) rather than being added here.</summary>
    public static bool IsArrivedFolder(FolderEntry folder) => folder.Received || folder.AutoDiscovered;

    /// <summary>
    /// The local copy may go once the relay dropped this device (or no longer knows the folder).
    /// An arrived folder already waiting to disappear may also go when the relay denies access.
    /// </summary>
    public static bool UnsubscribeAllowsLocalFolderRemoval(VellaTor.Launcher.Cross.Services.SubscriptionOutcome outcome, bool wasWaitingGone)
        => outcome is VellaTor.Launcher.Cross.Services.SubscriptionOutcome.Ok or VellaTor.Launcher.Cross.Services.SubscriptionOutcome.NotFound
           || (wasWaitingGone && outcome == VellaTor.Launcher.Cross.Services.SubscriptionOutcome.Denied);

    /// <summary>The same policy over the decision's folders.</summary>
    public static VellaTor.Launcher.Cross.Services.FolderActionPolicyResult ResolveFolderActionPolicy(
        VellaTor.Launcher.Cross.Services.ContactSnapshotHealth health,
        DecisionInputs<VellaTor.Launcher.Cross.Models.FolderAccessItem> folders,
        string? folderId, bool hasLiveClaim, FolderSyncDirection requestedDirection, FolderSessionState sessionState)
        => ResolveFolderActionPolicy(health, folders.Items, folderId, hasLiveClaim, requestedDirection, sessionState);

    /// <summary>
    /// What this device may offer for a folder. Nothing without a valid session. Stopping here and
    /// local cleanup need a live folder on this device; cleanup is for folders this device only
    /// receives. Ownership comes from the account's folder list: until it is known (list loading
    /// or unavailable, or the folder missing from it) only the local actions are offered. Owners
    /// manage devices and people and may reset or delete for everyone (with a fresh list);
    /// others manage their devices, manage people when granted, and may leave.
    /// </summary>
    public static VellaTor.Launcher.Cross.Services.FolderActionPolicyResult ResolveFolderActionPolicy(
        VellaTor.Launcher.Cross.Services.ContactSnapshotHealth health,
        IReadOnlyList<VellaTor.Launcher.Cross.Models.FolderAccessItem> folders,
        string? folderId, bool hasLiveClaim, FolderSyncDirection requestedDirection, FolderSessionState sessionState)
    {
        var item = string.IsNullOrWhiteSpace(folderId)
            ? null
            : folders.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.Ordinal));
        if (sessionState != FolderSessionState.Valid)
            return new(VellaTor.Launcher.Cross.Services.FolderManagementAvailability.Unavailable, false, false, false, false, false, false, false);
        var live = hasLiveClaim && requestedDirection != FolderSyncDirection.IntendedOnly;
        var cleanUp = live && requestedDirection == FolderSyncDirection.Receives;
        if (item is null)
        {
            var loading = health is VellaTor.Launcher.Cross.Services.ContactSnapshotHealth.Loading
                or VellaTor.Launcher.Cross.Services.ContactSnapshotHealth.Initial
                or VellaTor.Launcher.Cross.Services.ContactSnapshotHealth.NeverLoaded;
            return new(loading
                    ? VellaTor.Launcher.Cross.Services.FolderManagementAvailability.Checking
                    : VellaTor.Launcher.Cross.Services.FolderManagementAvailability.Unavailable,
                live, cleanUp, false, false, false, false, false);
        }
        var fresh = health == VellaTor.Launcher.Cross.Services.ContactSnapshotHealth.Fresh;
        return item.IsOwner
            ? new(VellaTor.Launcher.Cross.Services.FolderManagementAvailability.Owner,
                live, cleanUp, true, true, false, fresh, fresh)
            : new(VellaTor.Launcher.Cross.Services.FolderManagementAvailability.NonOwner,
                live, cleanUp, true, item.CanGrantAccess, true, false, false);
    }
}
