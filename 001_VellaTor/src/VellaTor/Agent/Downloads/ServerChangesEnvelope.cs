namespace VellaTor.Agent;

/// <summary>
/// One page of the relay's change feed (GET /changes): the changed records in cursor order, the
/// cursor after the page, whether more pages follow, and whether the relay reset the feed so the
/// device must re-list the folder.
/// </summary>
internal sealed class ServerChangesEnvelope
{
    public List<ServerFileRecord> Changes { get; init; } = [];
    public long Cursor { get; init; }
    public bool HasMore { get; init; }
    public bool IsReset { get; init; }
}
