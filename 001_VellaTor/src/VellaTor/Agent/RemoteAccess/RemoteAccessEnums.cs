/*
 * Remote-access outcomes: a folder's E2e verdict, how taking a legacy lock ended, and the result
 * of renewing a session.
 */
namespace VellaTor.Agent.RemoteAccess;
internal enum FolderE2eVerdict
{
    NotE2e,
    E2e,
    Unknown,
}
internal enum LegacyLockOutcome
{
    Acquired,
    HeldByOlderListener,
    IgnoredLink,
    IgnoredWorldWritable,
    IgnoredForeignOwner,
    IgnoredNotWritable,
    IgnoredUnavailable,
}
internal enum RemoteSessionRenewal
{
    Unchanged,
    Renewed,
    Transient,
    Refused,
    Revoked,
    Unrenewable,
}
