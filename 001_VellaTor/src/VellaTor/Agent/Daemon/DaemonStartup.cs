using System.Security.Cryptography;
using System.Text;
using VellaTor.Core;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

internal enum AgentState
{
    Initializing,
}

/// <summary>The running daemon as seen from its own host: the cancellation that stops it and its announced state.</summary>
internal sealed class AgentHandle(CancellationTokenSource cancellationTokenSource)
{
    private int _state = -1;

    public CancellationTokenSource CancellationTokenSource { get; } = cancellationTokenSource;

    public AgentState? State => _state < 0 ? null : (AgentState)Volatile.Read(ref _state);

    /// <summary>Records the state and announces it on stdout once per change (the launcher reads these lines).</summary>
    public void SetState(AgentState state)
    {
        if (Interlocked.Exchange(ref _state, (int)state) != (int)state)
            Console.WriteLine("[agent][STATE] " + state.ToString().ToLowerInvariant());
    }
}

/// <summary>The state channel of one agent: its per-agent directories and checkpoints are keyed by <see cref="Id"/>.</summary>
internal sealed record AgentStateChannel(string Id);

internal static class AgentStateChannelSelector
{
    /// <summary>
    /// The launcher-given instance id when there is one; otherwise a stable id derived from the
    /// folder argument, so relaunches of the same folder share one channel.
    /// </summary>
    public static AgentStateChannel Create(string? agentInstanceId, string[] args)
    {
        if (!string.IsNullOrWhiteSpace(agentInstanceId)) return new AgentStateChannel(agentInstanceId.Trim());
        var folder = args.SkipWhile(a => !string.Equals(a, "--folder", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault() ?? "";
        var key = folder.Length == 0 ? "" : Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (!OperatingSystem.IsLinux()) key = key.ToUpperInvariant();
        return new AgentStateChannel("folder-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16]);
    }
}

/// <summary>
/// Where one folder's sync lives: the sync root and its state directory, the folder's service
/// <c>state</c> directory (<c>&lt;folder&gt;/.pelverel/state</c>) that the export, the delta
/// signature lookup and the launcher read, kept per folder across restarts.
/// </summary>
internal sealed class SyncProfile
{
    public SyncProfile(string folderPath, string serverUrl, AgentStateChannel agentChannel)
    {
        SyncRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        ServerUrl = serverUrl;
        Profile = agentChannel.Id;
        DefaultCachePath = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(SyncRoot), "state");
    }

    public string SyncRoot { get; }

    public string ServerUrl { get; }

    /// <summary>The profile name scans and status reports use: the channel id.</summary>
    public string Profile { get; }

    public string DefaultCachePath { get; }
}

internal enum DaemonState
{
    Success,
}

/// <summary>Outcome of a restage cleanup journal pass, ordered from best to worst.</summary>
internal enum ConsumeRestageCleanupJournalResult
{
    Complete,
    Retryable,
    NeedsAttention,
}

internal static class ConsumeRestageCleanupJournalResultExtensions
{
    public static ConsumeRestageCleanupJournalResult Worst(this ConsumeRestageCleanupJournalResult first, ConsumeRestageCleanupJournalResult second)
        => first >= second ? first : second;
}

/// <summary>
/// Startup maintenance runs at most once at a time per process, and never again once a step
/// marked that it must wait (a deferred promotion, a restage that must settle first): later
/// attempts leave it to the next start.
/// </summary>
internal sealed class StartupMaintenanceScheduler
{
    public static StartupMaintenanceScheduler Instance { get; } = new();

    private readonly object _gate = new();
    private bool _running;

    public bool WaitRequired { get; private set; }

    public void MarkWaitRequired()
    {
        lock (_gate) WaitRequired = true;
    }

    public bool TryBeginRun()
    {
        lock (_gate)
        {
            if (_running || WaitRequired) return false;
            _running = true;
            return true;
        }
    }

    public void CompleteRun()
    {
        lock (_gate) _running = false;
    }
}

/// <summary>Whether the folder was found available locally, and whether the check itself ran.</summary>
internal sealed record FolderLocalAvailabilityResult(bool CheckSucceeded, bool Available)
{
    public static FolderLocalAvailabilityResult Succeeded(bool available) => new(true, available);
}

/// <summary>Local data of an earlier version could not be carried over.</summary>
internal sealed class LocalDataMigrationException(string message, Exception? inner = null) : Exception(message, inner);

internal static class LocalDataMigrationUserMessage
{
    public const string Message = "Local data from an earlier version could not be migrated; sync stays stopped and the folder data is unchanged (local_data=migration_failed).";
}

/// <summary>Names of the runtime diagnostics cache files under the state log directory.</summary>
internal static class RuntimeDiagnosticsCacheOutput
{
    public static string AgentComponent(string? agentInstanceId)
    {
        var id = string.Concat((agentInstanceId ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
        return id.Length == 0 ? "agent" : "agent-" + id;
    }

    public static string FilePath(string diagnosticsCacheDirectory, string component)
        => Path.Combine(diagnosticsCacheDirectory, component + ".diagnostics.log");
}

/// <summary>The volume a folder sits on, captured at start so a remount onto another drive can be told apart.</summary>
internal sealed record FolderDriveIdentity(string VolumeRoot, string? DriveFormat, long? TotalBytes)
{
    public static FolderDriveIdentity? Capture(string rootFolder)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(rootFolder));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = DriveInfo.GetDrives()
                .Where(d => Path.GetFullPath(rootFolder).StartsWith(d.Name, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                .MaxBy(d => d.Name.Length);
            return drive is { IsReady: true }
                ? new FolderDriveIdentity(drive.Name, drive.DriveFormat, drive.TotalSize)
                : new FolderDriveIdentity(root, null, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
