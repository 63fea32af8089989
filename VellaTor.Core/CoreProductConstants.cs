using VellaTor.Core.Paths;

namespace VellaTor.Core;

/// <summary>A product directory as an absolute path.</summary>
public sealed record ProductDirectory(string FullPath);

/// <summary>A set of local-data paths below one root.</summary>
public sealed record LocalDataPaths(string RootPath);

/// <summary>
/// Names shared by the agent and the launcher that starts it: command-line flags, environment
/// variables, owner-session signal kinds and local-data file names.
/// </summary>
public static partial class CoreProductConstants
{
    // Agent command-line flags (the launcher passes them when it starts a folder agent).
    public const string FlagAgentStopPath = "--stop-path";
    public const string FlagAgentStopPathOwnerId = "--stop-path-owner-id";
    public const string FlagNoCleanupOnStop = "--no-cleanup-on-stop";
    public const string FlagAggressiveTmpCleanup = "--aggressive-tmp-cleanup";
    public const string FlagAgentAutoBackup = "--auto-backup";
    public const string FlagLargeFolderConstrainedClient = "--large-folder-constrained-client";
    public const string FlagOwnerSessionSignals = "--owner-session-signals";
    public const string FlagRemoteAccessShutdownTimeoutSeconds = "--remote-access-shutdown-timeout-seconds";

    /// <summary>"1" turns agent auto backup on, like <see cref="FlagAgentAutoBackup"/>.</summary>
    public const string EnvAgentAutoBackup = "VELLATOR_AGENT_AUTO_BACKUP";

    // Owner-session signal kinds.
    public const string CancelSyncGeneration = "cancel-sync-generation";
    public const string DisableRemoteAccess = "disable-remote-access";
    public const string RemoteAccessGranted = "remote-access-granted";

    public const string RelayUploadPauseStateFileName = "relay-upload-pause.json";
    public const int RuntimeDiagnosticsMaxSegmentBytes = 1024 * 1024;

    /// <summary>Folder-root directories of earlier builds, reset when a folder identity is re-activated (the trash is kept).</summary>
    public static readonly IReadOnlyList<string> PreservedStateDirs = [".fp-trash", ".fp-staging"];

    /// <summary>Folder-root state databases of earlier builds, reset with the directories above.</summary>
    public static readonly IReadOnlyList<string> PreservableLocalStateFiles = [".pelverel-state.db", ".vellator-state.db"];

    /// <summary>Directory of per-agent state (signal cursors, claims).</summary>
    public static ProductDirectory AgentsDir => new(Path.Combine(LocalData.AppPaths().RootPath, "agents"));

    /// <summary>Claims (creates) the private directory of one agent channel.</summary>
    public static LocalDataPaths AgentPathsClaim(string agentId)
    {
        var name = string.Concat(agentId.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
        if (name.Length == 0) throw new ArgumentException("Agent id is empty.", nameof(agentId));
        var root = Path.Combine(AgentsDir.FullPath, name);
        Directory.CreateDirectory(root);
        return new LocalDataPaths(root);
    }

    /// <summary>The machine-local data of the agent (outside any synced folder).</summary>
    public static class LocalData
    {
        public const string LocalStateDatabaseFileName = "local-state.db";
        public const string ConfigurationFileName = "agent-config.json";

        /// <summary>
        /// Root of local data: VELLATOR_APPDATA_DIR when set, else the user's local application data.
        /// Throws <see cref="InvalidOperationException"/> when neither is available.
        /// </summary>
        public static LocalDataPaths AppPaths()
        {
            var root = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
            if (string.IsNullOrWhiteSpace(root))
                root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
                throw new InvalidOperationException("Local data root is not configured.");
            return new LocalDataPaths(ProductAppDataPaths.ResolveProductDataPath(root, "agent"));
        }

        public static string StateRoot => Path.Combine(AppPaths().RootPath, "state");

        /// <summary>State of a folder that other local processes may open (kept in its service directory).</summary>
        public static string PublicOpenStateRoot(string rootFolder) =>
            Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "state", "open");
    }
}
