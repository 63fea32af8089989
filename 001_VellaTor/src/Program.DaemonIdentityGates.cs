using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;

/// <summary>
/// The local gates a folder switch passes before the agent may disclose or reconcile a folder's
/// identity: the per-folder identity lock and its dialog arming, the authorizations granted once
/// every refusal is passed, the legacy first-launch disclosure, and the restore of the verified
/// folder phrase kept from before the switch.
/// </summary>
internal partial class Program
{
    private static string HashedName(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16];

    internal static class file_identity_disclosure_gate
    {
        internal const string BusyMessage = "Safety paused: another Pelverel process holds this folder's identity lock (folder_identity=busy).";
        internal const string MigrationHoldMessage = "Safety paused: the previous folder identity is still being migrated (folder_identity=migration_hold).";

        /// <summary>True once the current reconcile may disclose the folder identity.</summary>
        internal static bool ReconcileAuthorized { get; private set; }

        /// <summary>The per-folder identity lock under the agents directory.</summary>
        internal static string LockPath(string? folderId)
            => Path.Combine(CoreProductConstants.AgentsDir.FullPath, "identity-locks", HashedName(folderId ?? "") + ".lock");

        /// <summary>Arms the folder-switch dialog: a marker beside the identity lock that readers
        /// report as an unresolved switch. False when the marker cannot be written.</summary>
        internal static bool TryArm(string? folderId)
        {
            if (string.IsNullOrWhiteSpace(folderId)) return false;
            var marker = LockPath(folderId) + ".armed";
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            return FolderSessionPathSafety.TryWriteAtomicFile(marker, DateTimeOffset.UtcNow.ToString("O"));
        }

        internal static void AuthorizeCurrentReconcile() => ReconcileAuthorized = true;
    }

    internal static class folder_identity_disclosure_gate
    {
        internal static bool ContextSwitchAuthorized { get; private set; }
        internal static bool FailedSwitchExitAuthorized { get; private set; }

        /// <summary>The state database whose identity may be escrowed for a key rotation.</summary>
        internal static string? RotationEscrowDatabasePath { get; private set; }

        internal static void AuthorizeContextSwitch() => ContextSwitchAuthorized = true;

        internal static void AuthorizeFailedSwitchExit() => FailedSwitchExitAuthorized = true;

        internal static void AuthorizeRotationEscrow(string? cacheDatabasePath) => RotationEscrowDatabasePath = cacheDatabasePath;
    }

    internal static class input_gate_disclosure
    {
        /// <summary>
        /// An earlier (Pelverel-named) install left its agent state beside this one: this is a legacy first
        /// launch, and the consequences name the legacy state files the persistent lock keeps
        /// (null when there are none).
        /// </summary>
        internal static bool TryLegacyFirstLaunch(out string? consequences)
        {
            var root = CoreProductConstants.LocalData.AppPaths().RootPath;
            var legacyRoot = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(root)) ?? "", ProductAppDataPaths.LegacyProductFolderName, "agent");
            var files = legacyRoot != root && Directory.Exists(legacyRoot) ? Directory.GetFiles(legacyRoot, "*.json", SearchOption.TopDirectoryOnly) : [];
            consequences = files.Length > 0 ? string.Join(",", files.Select(Path.GetFileName)) : null;
            return consequences is not null;
        }
    }

    internal static class folder_verification_phrase_recovery
    {
        internal enum Disposition
        {
            NothingToRestore,
            Restored,
            LegacySafetyFailed,
        }

        internal sealed record Result(bool SnapshotRestored, bool EvidenceReconcileRequired, Disposition Disposition);

        /// <summary>Clears what a restore left behind; set by the restore that needs it.</summary>
        internal static Action? ResetState;

        private static string StateDirectory(string rootFolder) => Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "state");

        /// <summary>
        /// Puts back the verified folder phrase saved before the switch (phrase.pre-switch beside
        /// the live one). Nothing saved counts as restored. A saved phrase that cannot be read is a
        /// legacy-safety failure; one that cannot be written back is not restored.
        /// </summary>
        internal static Result TryRestoreForFolderSwitch(string rootFolder)
        {
            var live = Path.Combine(StateDirectory(rootFolder), "verification-phrase.json");
            var saved = live + ".pre-switch";
            if (!File.Exists(saved)) return new(true, false, Disposition.NothingToRestore);
            try
            {
                using (JsonDocument.Parse(File.ReadAllText(saved))) { }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                return new(true, false, Disposition.LegacySafetyFailed);
            }
            try
            {
                File.Copy(saved, live, overwrite: true);
                ResetState = () => File.Delete(saved);
                return new(true, true, Disposition.Restored);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new(false, false, Disposition.NothingToRestore);
            }
        }

        /// <summary>Hands the restored evidence back: an intent file the agent reads to resume the
        /// evidence reconcile for this folder and relay.</summary>
        internal static bool TryPublishVerifiedEvidenceResumeIntent(string rootFolder, string? folderId, string serverUrl)
            => FolderSessionPathSafety.TryWriteAtomicFile(
                Path.Combine(StateDirectory(rootFolder), "evidence-resume-intent.json"),
                JsonSerializer.Serialize(new { folderId, serverUrl, publishedAtUtc = DateTimeOffset.UtcNow }));
    }

    /// <summary>The account banner shown once the connection is enrolled (set by the session
    /// binding at startup).</summary>
    internal static string? AccountSessionBanner;

    internal static class config_file_writer
    {
        /// <summary>PRAGMA application_id stamped into the agent's state databases ("VTSD").</summary>
        internal const long StateDatabaseApplicationId = 0x56545344;

        /// <summary>Whether the last persist of state-database configuration failed; the capsec
        /// persistence records its outcome here.</summary>
        internal static bool LastPersistFailureForStateDatabase { get; set; }
    }
}
