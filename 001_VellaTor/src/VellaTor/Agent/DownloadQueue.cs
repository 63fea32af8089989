/*
 * Outcome enums for rename announcements, old-name removal, late renames, restage runs,
 * change-wait failures and disk-space levels.
 */
namespace VellaTor.Agent;
internal enum SharedRenameAnnouncementOutcome
{
    Announced,
    AlreadyAnnounced,
    SourceMissing,
    NotAnnounced,
}
internal enum OldNameRemovalResult
{
    Published,
    Announced,
    WaitingForNewName,
    NotPublished,
}
internal enum LateRenameResult
{
    NotApplicable,
    Applied,
    AlreadyApplied,
    Deferred,
    Kept,
}
internal enum RestageRunOutcome { ProbeRequired, DurableEnqueue }
internal enum ChangeWaitFailureKind
{
    None,
    Http,
    Timeout,
    Transport,
    InvalidPayload,
    Unexpected,
}
/// <summary>
/// Unknown is the zero value, so a default DiskSpaceLevel reads as Unknown.
/// </summary>
internal enum DiskSpaceLevel { Unknown, Normal, Warning, Critical }
