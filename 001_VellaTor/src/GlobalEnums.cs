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
}
