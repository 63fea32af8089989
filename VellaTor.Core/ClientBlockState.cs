namespace VellaTor.Core;

/// <summary>What the block wall shows: the relay's minimum version, where to get it, its message.</summary>
public sealed record ClientBlockSnapshot(string? MinVersion, string? DownloadUrl, string Message, bool FromRelayResponse, Uri? Relay);

/// <summary>
/// Process-wide record that a relay refuses this build as too old. A block belongs to the relay that
/// raised it and counts only while that relay is the active one.
/// </summary>
public sealed class ClientBlockState
{
    public static ClientBlockState Instance { get; } = new();

    private readonly object _gate = new();
    private ClientBlockSnapshot? _block;
    private string? _activeRelayAuthority;

    public event EventHandler? BlockedChanged;

    public bool IsBlocked => GetBlockSnapshot() is not null;

    internal Uri? BlockedRelay
    {
        get { lock (_gate) return _block?.Relay; }
    }

    public ClientBlockSnapshot? GetBlockSnapshot()
    {
        lock (_gate)
            return _block is { Relay: { } relay } && _activeRelayAuthority is not null
                   && !string.Equals(relay.GetLeftPart(UriPartial.Authority), _activeRelayAuthority, StringComparison.OrdinalIgnoreCase)
                ? null
                : _block;
    }

    /// <summary>Names the relay in use; a block raised by another relay stops counting.</summary>
    public void SetActiveRelay(string baseUrl) =>
        Change(() => _activeRelayAuthority = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            ? uri.GetLeftPart(UriPartial.Authority)
            : null);

    public void MarkBlocked(string? minVersion, string? downloadUrl, string message, bool fromRelayResponse, Uri? relay) =>
        Change(() => _block = new ClientBlockSnapshot(minVersion, downloadUrl, message, fromRelayResponse, relay));

    public void Clear() => Change(() => _block = null);

    private void Change(Action update)
    {
        bool before, after;
        lock (_gate)
        {
            before = GetBlockSnapshot() is not null;
            update();
            after = GetBlockSnapshot() is not null;
        }
        if (before != after) BlockedChanged?.Invoke(this, EventArgs.Empty);
    }
}
