/*
 * Declares send status codes: the fan-out precheck, a fan-out send's state, a send lookup's
 * result, and why a share link owner copy was missed.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum SendFanOutPrecheck
{
    Ok = 0,
    DailyAllowanceShort,
    StorageShort,
}

internal enum SendFanOutState
{
    Sent = 0,
    SentLater,
    WaitingForAccept,
    Failed,
    Cancelled,
    NotSent,
    Accepted,
    Delivered,
    Received,

    // Names other callers use for the same values.
    QueuedWhileOffline = SentLater,
    /// <summary>
    /// Zero like Sent, so the two compare equal.
    /// </summary>
    Success = Sent,
}

public enum SendLookupStatus
{
    Found = 0,
    AbsentWithinHorizon,
    Conflict,
    Unauthorized,
    OutcomeUnknown,
}

internal enum ShareLinkOwnerCopyMiss
{
    KeyUnavailable = 0,
    Unreadable,
    NotTried,
}
