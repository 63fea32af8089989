namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What the link send panel persists: the relay its identity is bound to, relay hosts whose links
/// were revoked (bumping the revision), the outbox and the send message.
/// </summary>
internal sealed class LauncherAppState
{
    public string P2pRelayUrl { get; set; } = "";
    public HashSet<string> RevokedRelayHostnames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int RevocationRevision { get; set; }
    // Minted once per install; state updates keep it as stored.
    public string InstallationProof { get; set; } = "";
    public List<OutboxItem> Outbox { get; set; } = [];
    public bool SendMessageEnabled { get; set; }
    public string SendMessage { get; set; } = "";
    public string SendTargetAlias { get; set; } = "";
}

/// <summary>One outgoing upload to a relay code: Queued, Uploading, Sent, Failed or Cancelled.</summary>
internal sealed class OutboxItem
{
    public string RelayCode { get; set; } = "";
    public string? TransferId { get; set; }
    public string? BatchId { get; set; }
    public string FileName { get; set; } = "";
    public string Status { get; set; } = "Queued";
    public string RelayUrl { get; set; } = "";
    // Sent through the relay the identity is bound to (the state's P2P relay).
    public bool IsP2pCarrier { get; set; }
}
