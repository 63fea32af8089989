using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>
/// What the versions window knows of its folder. Role, paused, running and the signed-in user are
/// read through delegates, so the window sees current values rather than those of when it opened.
/// </summary>
public sealed class FolderVersionsContext(
    string localPath,
    string displayName,
    string folderId,
    string? userId,
    string roleHandoffPath,
    Func<FolderRole> readRole,
    Func<bool> isPaused,
    Func<bool> isAgentRunning,
    Func<string, CancellationToken, Task<int>> runAgentProcessAsync,
    Func<string?> currentUserId)
{
    public string LocalPath { get; } = localPath;
    public string DisplayName { get; } = displayName;
    public string FolderId { get; } = folderId;
    /// <summary>The user the window was opened for; a different <see cref="CurrentUserId"/> means the account changed.</summary>
    public string? UserId { get; } = userId;
    public string RoleHandoffPath { get; } = roleHandoffPath;
    public Func<FolderRole> ReadRole { get; } = readRole;
    public Func<bool> IsPaused { get; } = isPaused;
    public Func<bool> IsAgentRunning { get; } = isAgentRunning;
    /// <summary>Runs the agent with the given arguments and returns its exit code.</summary>
    public Func<string, CancellationToken, Task<int>> RunAgentProcessAsync { get; } = runAgentProcessAsync;
    public Func<string?> CurrentUserId { get; } = currentUserId;
}
