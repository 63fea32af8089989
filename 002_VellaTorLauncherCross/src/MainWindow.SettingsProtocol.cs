using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The verified settings-save protocol and the value rules its saves apply.
public partial class MainWindow
{
    private SettingsSaveProtocol? _settingsSaveProtocolInstance;

    private SettingsSaveProtocol _settingsSaveProtocol => _settingsSaveProtocolInstance ??= new SettingsSaveProtocol(this);

    /// <summary>The account epoch a save is bound to: it moves on with every account teardown or switch.</summary>
    private long _accountTeardownEpoch => _accountGeneration.Capture();

    /// <summary>Verified saves run one at a time, so no save commits under another's read-back.</summary>
    private sealed class SettingsSaveProtocol(MainWindow window)
    {
        private static readonly AsyncLocal<object?> HeldBy = new();
        private readonly SemaphoreSlim _gate = new(1, 1);
        private object? _owner;

        public async Task<bool> SaveVerifiedAsync(Func<Task<bool>> save)
        {
            // A save awaited inside the running one (its pending-removal flush) runs within it
            // instead of waiting for a gate it already holds.
            if (HeldBy.Value is { } holder && ReferenceEquals(holder, Volatile.Read(ref _owner))) return await save();
            await _gate.WaitAsync();
            var owner = new object();
            Volatile.Write(ref _owner, owner);
            HeldBy.Value = owner;
            try
            {
                return await save();
            }
            finally
            {
                Volatile.Write(ref _owner, null);
                _gate.Release();
            }
        }

        /// <summary>Queues a save from inside a running one; it waits for that one to finish.</summary>
        private static async Task<bool> QueueBehindAsync(Func<Task<bool>> enqueue)
        {
            HeldBy.Value = null;
            return await enqueue();
        }

        /// <summary>
        /// Flushes the pending folder removals. Inside a running save (<paramref name="saveSettings"/>
        /// false) their verified save is queued behind it instead of awaited.
        /// </summary>
        public Task<bool> PersistPendingFolderRemovalsAsync(bool saveSettings)
        {
            if (saveSettings) return window.PersistPendingFolderRemovalsAsync();
            return window._folderRemovalPersistence.TryFlushAsync(folderIds =>
            {
                foreach (var folderId in folderIds) window.RemoveFolder(folderId);
                window.RefreshFolderViewModels();
                _ = QueueBehindAsync(() => window._receivedFolderSaveCoordinator.EnqueueVerifiedSave(window.SaveSettingsVerifiedAsync));
                return Task.FromResult(true);
            });
        }
    }

    /// <summary>Settings the user commits on their own verified save, at once, outside the queued saves.</summary>
    private static class ImmediateSettingChange
    {
        /// <summary>A queued record keeps the immediate settings committed since it was captured.</summary>
        public static LauncherSettings PreserveCommitted(LauncherSettings record, LauncherSettings? committed) =>
            committed is null
                ? record
                : record with
                {
                    StartAtLoginEnabled = committed.StartAtLoginEnabled,
                    ErrorReportingEnabled = committed.ErrorReportingEnabled,
                    AllowSharedFolderBrowse = committed.AllowSharedFolderBrowse,
                    PendingFolderIdRemovals = committed.PendingFolderIdRemovals,
                };
    }

    /// <summary>A received folder read from settings and the form a save writes it in.</summary>
    private sealed record ParsedReceivedFolderMigration(string? SettingsPath)
    {
        public static ParsedReceivedFolderMigration FromPath(string? path)
        {
            var trimmed = path?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) return new ParsedReceivedFolderMigration((string?)null);
            // Only a fully qualified path is regenerated; anything else is kept as written.
            var full = Path.IsPathFullyQualified(trimmed)
                ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed))
                : trimmed;
            return new ParsedReceivedFolderMigration(NormalizeReceivedFolderForSave(full));
        }

        /// <summary>The path is already written in its settings form.</summary>
        public bool Matches(string? path) => string.Equals(path, SettingsPath, StringComparison.Ordinal);

        public string? ToSettingsPath() => SettingsPath;

        /// <summary>A path that already matches stays as the user wrote it.</summary>
        public string? ConvergeTo(string? path) => Matches(path) ? path : SettingsPath;
    }

    /// <summary>Comparisons of folder roots as the platform's file system compares them.</summary>
    private static class RestingProjectRootGuard
    {
        public static bool PathsEqual(string? left, string? right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return string.Equals(Normalize(left), Normalize(right), comparison);
        }

        private static string Normalize(string path) =>
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
    }

    /// <summary>What the account card in Settings says for the identity this window holds.</summary>
    private static class AccountIdentityPresenter
    {
        public static AccountIdentityStatus Describe(bool identityUsable, bool emailBound, string? email, int deviceCount)
        {
            if (!identityUsable)
                return new AccountIdentityStatus(Loc.T("AccountStatus_SignedOutTitle"),
                    Loc.T("AccountStatus_SignedOutDetail"), ShowSignIn: true, ShowAddEmail: false, AccountStatusTone.Warning);
            var devices = Loc.TPF("AccountStatus_Devices", Math.Max(deviceCount, 1), Math.Max(deviceCount, 1));
            return emailBound && !string.IsNullOrWhiteSpace(email)
                ? new AccountIdentityStatus(email.Trim(), devices, ShowSignIn: false, ShowAddEmail: false, AccountStatusTone.Ok)
                : new AccountIdentityStatus(Loc.T("AccountStatus_NoEmailTitle"),
                    Loc.TF("AccountStatus_NoEmailDetail", devices), ShowSignIn: false, ShowAddEmail: true, AccountStatusTone.Warning);
        }
    }
}
