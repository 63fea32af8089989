/*
 * Result records for contact clipboard receipt observations, recovery attempts and device grants;
 * each one only carries values, and the grant outcome is the only one that derives anything.
 */
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal readonly record struct ContactClipboardReceiptObservation(
    bool Available,
    ContactClipboardApplyJournalEntry? Journal,
    bool Verified,
    bool AdoptedNow);

internal sealed record ContactClipboardRecoveryOutcome(
    bool Succeeded,
    string? ErrorCode,
    DateTimeOffset? RetryNotBeforeUtc = null);

internal sealed record ContactClipboardDeviceGrantOutcome(
    ContactClipboardDeviceGrantStatus Status,
    string? ErrorCode,
    string? SecurityCode = null,
    bool ConfirmationRecorded = false,
    string? Cause = null,
    Guid? JoinRequestId = null)
{
    /// <summary>
    /// Any status other than Failed counts as success, so a caller that needs one particular status
    /// must check Status directly.
    /// </summary>
    public bool Succeeded => Status != ContactClipboardDeviceGrantStatus.Failed;
}
