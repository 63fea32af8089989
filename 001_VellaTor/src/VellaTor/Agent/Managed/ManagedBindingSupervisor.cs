namespace VellaTor.Agent;

/// <summary>The folder bindings of a managed home (its bindings.json).</summary>
internal static class ManagedBindingSupervisor
{
    /// <summary>One bound folder: the account it belongs to, the relay origin it syncs with and
    /// the folder's resolved absolute path.</summary>
    internal sealed record ManagedBinding(string? UserId, string? ServerUrl, string? ResolvedPath);
}
