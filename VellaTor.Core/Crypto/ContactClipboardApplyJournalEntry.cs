namespace VellaTor.Core.Crypto;

/// <summary>Where this device's apply of one received contact-clipboard offer stands.</summary>
public enum ContactClipboardApplyState
{
    InFlight,
    Applied,
    Removed,
}

/// <summary>
/// This device's journal row for applying one contact-clipboard offer. It holds no clipboard
/// content: the revision counts the journal's own writes, and the claim token names the apply
/// attempt that holds the row (absent once no local attempt owns it).
/// </summary>
public sealed record ContactClipboardApplyJournalEntry(
    ContactClipboardApplyState State,
    long Revision,
    string? ClaimToken);
