internal enum ServiceRootLockCheck
{
    Held,
    MovedAway,
}
/// <summary>
/// PlainOnly is the zero value, so unset evidence reads as PlainOnly.
/// </summary>
internal enum UploadIdentityEvidence
{
    PlainOnly,
    MayHaveKeyedDispatch,
    Unknown,
    ScopeMismatch,
    Unavailable,
    NoDispatch,
    Dispatched,
    /// <summary>Keyed evidence captured in a snapshot of the queue rather than read from the history row.</summary>
    KeyedSnapshot,
    // Names the batch drain reads the history by: no usable row, an open intent, a keyed row.
    Missing = Unknown,
    Ambiguous = Unavailable,
    KeyedRow = MayHaveKeyedDispatch,
}
