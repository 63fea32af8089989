/*
 * Defines the request and outcome types for sending a prepared clipboard bundle to chosen devices.
 * The command record carries the bundle, key material, origin and target device IDs. The result
 * record can only be built through its Failure and Success factories. Failure logs its reason
 * before returning. Optional flags such as offline queueing or a dropped comment are set with init
 * accessors after construction.
 */
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A request to send an already-built <see cref="ClipboardBundle"/> to a
/// specific device, optionally fanned out to additional target devices.
/// </summary>
internal sealed record TargetedClipboardSendCommand(
    ClipboardBundle Bundle,
    string TargetDeviceId,
    IReadOnlySet<string> EligibleDeviceIds,
    string OriginPlatform,
    string OriginDeviceId,
    AccountKey AccountKey,
    int KeyVersion,
    string AccountId,
    string ClientEventId,
    string? TargetPlatform = null,
    string? RelayOrigin = null,
    string? NoteText = null,
    IReadOnlyList<string>? AdditionalTargetDeviceIds = null)
{
    /// <summary>
    /// Puts TargetDeviceId first, then appends the extra targets and removes duplicates by
    /// case-sensitive ordinal comparison. For example, target "A" with extras ["B","A","b"] gives
    /// ["A","B","b"]. A null or empty extra list gives just ["A"]. A new array is built on each
    /// read.
    /// </summary>
    public IReadOnlyList<string> RecipientDeviceIds =>
        AdditionalTargetDeviceIds is { Count: > 0 } additionalTargets
            ? new[] { TargetDeviceId }.Concat(additionalTargets).Distinct(StringComparer.Ordinal).ToArray()
            : new[] { TargetDeviceId };
}

internal sealed record TargetedClipboardPublishResult
{
    /// <summary>
    /// Private, so every result comes from Failure or Success.
    /// </summary>
    private TargetedClipboardPublishResult(
        bool succeeded,
        long? eventId,
        string? failureReason,
        bool wasPlainTextFallback = false,
        bool wasFormatUnconfirmed = false)
    {
        Succeeded = succeeded;
        EventId = eventId;
        FailureReason = failureReason;
        WasPlainTextFallback = wasPlainTextFallback;
        WasFormatUnconfirmed = wasFormatUnconfirmed;
    }

    public bool Succeeded { get; }

    public long? EventId { get; }

    public string? FailureReason { get; }

    public bool WasPlainTextFallback       { get; }
    public bool WasFormatUnconfirmed       { get; }

    public bool QueuedWhileOffline { get; init; }

    public bool DeliveredForManualCopy { get; init; }

    public bool CommentNotShown { get; init; }

    public bool CommentDroppedByRelay { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> CommentNotShownDeviceIds { get; init; }
        = Array.Empty<string>();

    /// <summary>The target lacked what the send needed for it (its note recipient); a later retry may reach it.</summary>
    public bool RetryableMissingRecipient { get; init; }

    public static TargetedClipboardPublishResult Failure(string reason, bool expected = false, bool retryableMissingRecipient = false)
    {
        // Expected failures are logged only as warnings. Unexpected ones go to Notice with a
        // category tag and the reason repeated.
        if (expected)
        {
            DiagLog.Warn("SEND", reason);
        }
        else
        {
            DiagLog.Notice("SEND", reason, "clipboard-targeted-send", reason);
        }

        // A failure never carries an EventId.
        return new TargetedClipboardPublishResult(
            succeeded: false,
            eventId: null,
            failureReason: reason,
            wasPlainTextFallback: false,
            wasFormatUnconfirmed: false) { RetryableMissingRecipient = retryableMissingRecipient };
    }

    /// <summary>
    /// Leaves FailureReason null and every init flag false.
    /// </summary>
    public static TargetedClipboardPublishResult Success(
        long eventId,
        bool wasPlainTextFallback = false,
        bool wasFormatUnconfirmed = false) =>
        new(true, eventId, null, wasPlainTextFallback, wasFormatUnconfirmed);
}
