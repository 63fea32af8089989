namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A file waiting in the backup send queue for one peer. <see cref="AliasIdentity"/> is set on the
/// extra entry that names a zip under the peer it is sent to.
/// </summary>
public sealed record QueuedFileTransfer(string Path, string PeerId, string? AliasIdentity = null);

/// <summary>The outcome of a send, kept by the peer it went to.</summary>
public interface ITransferResult
{
    string PeerId { get; }
}
