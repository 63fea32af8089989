/*
 * Turns launcher transfer rows and relay clipboard history into platform-neutral transfer state.
 * FromViewModel maps a row onto an item record, and Filter narrows rows by kind and direction.
 * BuildClipboardRows first fixes a reference time with DeliveryWindowNow. It then deduplicates and
 * orders the history events and derives a status for each from the relay's apply records. Sent
 * clipboard events with no apply go through SentWithoutApply, which uses the same five-minute
 * window to choose between Waiting and Unconfirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The transfers panel is still rendered from launcher row types during the
/// migration, but its interpretation is platform-neutral and cannot depend on
/// Windows, GoldenEye or UI-toolkit types.
/// </summary>
public sealed record TransferActivityItem(
    string Id,
    TransferContentKind ContentKind,
    TransferDirection Direction,
    string Title,
    string Counterpart,
    TransferActivityStatus Status,
    DateTimeOffset CreatedAtUtc,
    long? SizeBytes = null,
    bool IsEncrypted = false,
    bool IsContactDecision = false,
    string? LinkId = null,
    string? LinkUrl = null,
    string? SourcePath = null)
{
    public bool IsClipboard => ContentKind == TransferContentKind.Clipboard;
    public bool IsFile => ContentKind == TransferContentKind.File;
    public bool IsLink => ContentKind == TransferContentKind.Link;
    /// <summary>
    /// True only for contact decisions that are still Waiting; any other status or a non-contact
    /// item gives false.
    /// </summary>
    public bool IsWaitingForYou => IsContactDecision && Status == TransferActivityStatus.Waiting;
    /// <summary>
    /// Copying needs a non-blank URL, while revoking needs only an active link.
    /// </summary>
    public bool CanCopyLink => IsLink && !string.IsNullOrWhiteSpace(LinkUrl) && Status == TransferActivityStatus.Active;
    public bool CanRevokeLink => IsLink && Status == TransferActivityStatus.Active;
}

public static class TransferActivityProjection
{
    /// <summary>
    /// Shared by DeliveryWindowNow and SentWithoutApply. A sent event older than this with no apply
    /// and no explicit window flag becomes Unconfirmed.
    /// </summary>
    internal static readonly TimeSpan AddressedClipboardHistoryWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Several fields change name: DeviceName becomes Counterpart, ClipboardEncrypted becomes
    /// IsEncrypted, IsContactOffer becomes IsContactDecision, and LocalPath becomes SourcePath.
    /// </summary>
    public static TransferActivityItem FromViewModel(TransferViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return new TransferActivityItem(
            row.Id,
            row.ContentKind,
            row.Direction,
            row.Title,
            row.DeviceName,
            row.ActivityStatus,
            row.CreatedAtUtc,
            row.SizeBytes,
            row.ClipboardEncrypted,
            row.IsContactOffer,
            row.LinkId,
            row.LinkUrl,
            row.LocalPath);
    }

    /// <summary>
    /// A null filter matches every value, so passing null for both returns every row in a new list.
    /// </summary>
    public static IReadOnlyList<TransferViewModel> Filter(
        IEnumerable<TransferViewModel> rows,
        TransferContentKind? contentKind,
        TransferDirection? direction)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return rows
            .Where(row => (!contentKind.HasValue || row.ContentKind == contentKind.Value)
                && (!direction.HasValue || row.Direction == direction.Value))
            .ToList();
    }

    /// <summary>
    /// Directed clipboard events are shared relay facts. Recipient rows mean
    /// "received"—never "delivered"—and sender rows mean "sent"—never proof
    /// that notification reached the physical phone.
    /// </summary>
    internal static IReadOnlyList<TransferViewModel> BuildClipboardRows(
        ClipboardRecentResponse response,
        string currentDeviceId,
        Func<string, string> deviceLabel,
        DateTimeOffset now,
        DateTimeOffset? relayNow = null,
        Func<long, TimeSpan>? observedFor = null,
        Func<ClipboardRecentEventDto, string>? openNote = null,
        Func<string, bool>? isManualApplyTarget = null)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(deviceLabel);

        // All age checks for sent rows are measured against this time rather than the raw local
        // clock.
        var windowNow = DeliveryWindowNow(response, relayNow, now);

        // An event with no apply entries has no key here, so the TryGetValue below leaves applies
        // null.
        var appliesByEvent = response.Applies
            .GroupBy(item => item.EventId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // Keeps only history events and collapses duplicate ids to the copy with the newest
        // CreatedAtUtc. The result is ordered newest first.
        return response.Events
            .Where(item => item.SaveToHistory)
            .GroupBy(item => item.Id)
            .Select(group => group.OrderByDescending(item => item.CreatedAtUtc).First())
            .OrderByDescending(item => item.CreatedAtUtc)
            .Select(item =>
            {
                // Origin ids are compared ordinally, so a case difference counts as received.
                var sent = string.Equals(item.OriginDeviceId, currentDeviceId, StringComparison.Ordinal);
                var appliedHere = appliesByEvent.TryGetValue(item.Id, out var applies)
                    && applies.Any(receiver => string.Equals(receiver.ReceiverDeviceId, currentDeviceId, StringComparison.Ordinal));
                // A sent event counts as Applied once any receiver applied it. A received event
                // counts as Applied only if this device applied it, and otherwise stays Received.
                var state = appliedHere || (sent && applies is { Count: > 0 })
                    ? TransferActivityStatus.Applied
                    : sent
                        ? SentWithoutApply(
                            item,
                            item.CreatedAtUtc == default ? windowNow : item.CreatedAtUtc,
                            windowNow,
                            observedFor?.Invoke(item.Id) ?? TimeSpan.Zero,
                            isManualApplyTarget)
                        : TransferActivityStatus.Received;
                // Plain text is shown as HTML when any receiver applied it in the rich format.
                var contentType = item.ContentType == "text/plain"
                    && applies != null
                    && applies.Any(receiver => receiver.AppliedFormat == "rich")
                        ? "text/html"
                        : item.ContentType;
                var contentLabel = ClipboardContentLabel.For(contentType);
                // A missing timestamp shows as the local now for display. The status check above
                // uses windowNow instead, which gives the event an age of zero.
                var createdAtUtc = item.CreatedAtUtc == default ? now : item.CreatedAtUtc;
                // On a sent row the counterpart is only the first recipient; on a received row it
                // is the origin.
                var counterpart = sent
                    ? item.RecipientDeviceIds?.FirstOrDefault()
                    : item.OriginDeviceId;
                var row = new TransferViewModel
                {
                    Id = $"clipboard:{item.Id}",
                    Direction = sent ? TransferDirection.Sent : TransferDirection.Received,
                    ContentKind = TransferContentKind.Clipboard,
                    FileName = contentLabel,
                    DeviceName = string.IsNullOrWhiteSpace(counterpart) ? string.Empty : deviceLabel(counterpart),
                    SizeBytes = item.PayloadBase64Length > 0 ? item.PayloadBase64Length : item.TextLength,
                    SizeText = FormatClipboardSize(item),
                    TimeAgo = LauncherHelpers.FormatTimeAgo(createdAtUtc),
                    CreatedAtUtc = createdAtUtc,
                    Status = state.ToString(),
                    ClipboardEncrypted = item.Encrypted,
                    ClipboardContentType = contentType,
                    ClipboardHistoryEventId = item.Id,
                    AppliedOnManualDevice = sent
                        && state == TransferActivityStatus.Applied
                        && isManualApplyTarget != null
                        && applies is { Count: > 0 }
                        && applies.All(receiver => isManualApplyTarget(receiver.ReceiverDeviceId)),
                    NoteText = item.Note is null ? null : openNote?.Invoke(item),
                    DetailsText = item.Encrypted
                        ? Loc.T("Transfers_Details_EncryptedClipboard")
                        : contentLabel + " · " + FormatClipboardSize(item),
                    DetailsLocalizationKey = item.Encrypted
                        ? "Transfers_Details_EncryptedClipboard"
                        : null
                };
                // Only sent Unconfirmed rows get the extra delivery-unconfirmed status text.
                if (!sent || state != TransferActivityStatus.Unconfirmed)
                    return row;
                return row.WithLocalizedText(sentRow =>
                {
                    sentRow.BatchStatusText = Loc.T("Transfers_Status_DeliveryUnconfirmed");
                });
            })
            .ToList();
    }

    internal static DateTimeOffset DeliveryWindowNow(
        ClipboardRecentResponse response,
        DateTimeOffset? relayNow,
        DateTimeOffset localNow)
    {
        // The latest timestamp is taken across both event creation and apply times. It stays
        // MinValue when the response has neither.
        var latest = DateTimeOffset.MinValue;
        foreach (var item in response.Events)
        {
            if (item.CreatedAtUtc > latest)
                latest = item.CreatedAtUtc;
        }
        foreach (var apply in response.Applies)
        {
            if (apply.AppliedAtUtc > latest)
                latest = apply.AppliedAtUtc;
        }
        // Without a relay time, a snapshot whose newest fact is more than five minutes behind the
        // local clock is judged at that fact's time. For example, latest at T and local at T+10
        // min gives T, while local at T+3 min gives T+3 min.
        var windowNow = relayNow
            ?? (latest != DateTimeOffset.MinValue && localNow - latest > AddressedClipboardHistoryWindow
                ? latest
                : localNow);
        // The result is never earlier than the newest fact, even when the relay time lags behind
        // it.
        return latest > windowNow ? latest : windowNow;
    }

    private static TransferActivityStatus SentWithoutApply(
        ClipboardRecentEventDto item,
        DateTimeOffset createdAtUtc,
        DateTimeOffset now,
        TimeSpan observedFor,
        Func<string, bool>? isManualApplyTarget = null)
    {
        // With no addressed recipients there is no deadline, so the status stays Waiting.
        if (item.RecipientDeviceIds is not { Count: > 0 })
            return TransferActivityStatus.Waiting;
        // When every recipient applies manually, the status stays Waiting unless the relay reports
        // the window explicitly closed.
        if (isManualApplyTarget != null
            && item.RecipientDeviceIds.All(isManualApplyTarget)
            && item.DeliveryWindowOpen != false)
        {
            return TransferActivityStatus.Waiting;
        }
        // An explicit relay flag decides before any local timing.
        if (item.DeliveryWindowOpen is { } windowOpen)
        {
            return windowOpen
                ? TransferActivityStatus.Waiting
                : TransferActivityStatus.Unconfirmed;
        }
        // Either measure past five minutes marks the event Unconfirmed. For example, an event
        // created six minutes before windowNow is Unconfirmed, and one created two minutes before
        // it stays Waiting unless observedFor already exceeds five minutes.
        return now - createdAtUtc > AddressedClipboardHistoryWindow || observedFor > AddressedClipboardHistoryWindow
            ? TransferActivityStatus.Unconfirmed
            : TransferActivityStatus.Waiting;
    }

    private static string FormatClipboardSize(ClipboardRecentEventDto item)
    {
        var bytes = item.PayloadBase64Length > 0 ? item.PayloadBase64Length : item.TextLength;
        // Zero or negative sizes give an empty string, which leaves a trailing separator in
        // DetailsText.
        return bytes > 0 ? LauncherHelpers.FormatSize(bytes) : string.Empty;
    }
}
