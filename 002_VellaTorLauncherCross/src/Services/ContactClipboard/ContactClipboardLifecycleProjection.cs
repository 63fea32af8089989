namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// How one contact clipboard offer is presented: its phase, the status and text key stored with its
/// history row, whether it can still be accepted or only acknowledged, and the relay deadline
/// (Unix ms) after which a live phase no longer holds.
/// </summary>
internal sealed record ContactClipboardLifecycleProjection(
    ContactClipboardPresentationPhase Phase,
    string Status,
    string TextKey,
    bool CanAccept,
    bool AckOnly,
    long? DeadlineUnixMs = null)
{
    public bool IsHistory => Phase == ContactClipboardPresentationPhase.History;
}
