namespace VellaTor.Core.FolderLifecycle;

/// <summary>The folder's lifecycle (removal, switch, shutdown) cancelled the work in progress; the agent stops quietly.</summary>
public sealed class FolderLifecycleCancellationException(string message) : OperationCanceledException(message);

/// <summary>Folder identity or partition continuity changed under a fenced step, so its evidence may no longer be used.</summary>
public sealed class FolderLifecycleFencingException(string message) : InvalidOperationException(message);

/// <summary>
/// The folder's server partition (the relay-side identity the local state was built against)
/// refused activation. <see cref="PublicReason"/> is a stable code safe to show; the message is not.
/// </summary>
public sealed class FolderServerPartitionException(string publicReason, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public string PublicReason { get; } = publicReason;

    /// <summary>The status line shown for a refusal: the stable reason code only, never internal detail.</summary>
    public static string PublicizedRefusalMessage(FolderServerPartitionException exception) =>
        $"This folder's server partition could not be confirmed, so sync stays stopped to protect local files (partition={exception.PublicReason}).";
}
