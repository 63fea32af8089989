using System.Collections;
using System.Net;
using System.Security.Cryptography;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>One history record handed to <see cref="ContactClipboardHistoryStore.Upsert"/> as its record set.</summary>
internal sealed class HistoryRecordEnvelope<T>(T record) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        yield return record;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>An offer the page carried but the reader isolated, by the shape that failed.</summary>
internal sealed record ContactClipboardRejectedOffer(ContactClipboardMalformedShape Shape);

/// <summary>Valid offers of a page and the items isolated beside them.</summary>
internal record ContactClipboardOfferSelection(
    IReadOnlyList<ContactClipboardOfferDto> Offers,
    IReadOnlyList<ContactClipboardRejectedOffer> RejectedItems)
{
    public int RejectedTotal => RejectedItems.Count;
}

/// <summary>Status of one sent row as the coordinator projected it.</summary>
internal sealed record ContactClipboardSentStatusRow(string OfferId, string Status, string? DetailsLocalizationKey);

/// <summary>A sent page with the lifecycle and row status of each offer.</summary>
internal sealed record ContactClipboardSentProjection(
    IReadOnlyList<ContactClipboardOfferDto> Offers,
    IReadOnlyList<ContactClipboardRejectedOffer> RejectedItems,
    IReadOnlyDictionary<string, ContactClipboardLifecycleProjection> Lifecycles,
    IReadOnlyList<ContactClipboardSentStatusRow> Rows)
    : ContactClipboardOfferSelection(Offers, RejectedItems);

/// <summary>The account access and clock one presentation pass runs under.</summary>
internal sealed record ContactClipboardPresentationContext(
    string ContextKey,
    long ActivityEpoch,
    Func<bool> IsCurrent,
    long ObservedAtUnixMs,
    bool UsesDeviceCredential);

/// <summary>The relay call a coordinator miss came from.</summary>
internal enum ContactClipboardOperation
{
    AccountAccess,
    SentList,
    SharedReceive,
    RateLimited,
}

internal sealed record ContactClipboardCallFailure(
    ContactClipboardOperation Operation,
    HttpStatusCode Status,
    string? Code,
    string? Reason = null)
{
    public bool IsCredentialFailure =>
        Status == HttpStatusCode.Unauthorized || Reason == "credential_invalid";
}

internal sealed record ContactClipboardCallResponse(
    ContactClipboardOperation Operation,
    ContactClipboardCallFailure? Failure,
    TimeSpan? RetryAfter = null);

/// <summary>What one sent presentation pass of the coordinator ended with.</summary>
internal abstract record ContactClipboardCoordinatorOutcome
{
    private ContactClipboardCoordinatorOutcome()
    {
    }

    public sealed record Success(ContactClipboardSentProjection Projection, ContactClipboardPresentationContext Context)
        : ContactClipboardCoordinatorOutcome;

    /// <summary>The page was read but history reconciliation was not proven.</summary>
    public sealed record ReconciliationUnavailable(ContactClipboardSentProjection Projection)
        : ContactClipboardCoordinatorOutcome;

    public sealed record Miss(ContactClipboardCallResponse Response) : ContactClipboardCoordinatorOutcome
    {
        public ContactClipboardCallFailure? Failure => Response.Failure;
        public TimeSpan? RetryAfter => Response.RetryAfter;
    }

    /// <summary>The call state itself was unusable (no page, no failure to classify).</summary>
    public sealed record CallState : ContactClipboardCoordinatorOutcome;
}

internal static class ContactClipboardHttpContract
{
    public static ContactClipboardCoordinatorOutcome.Miss Miss(
        ContactClipboardOperation operation,
        HttpStatusCode status,
        string? code,
        string? reason) =>
        new(new ContactClipboardCallResponse(operation, new ContactClipboardCallFailure(operation, status, code, reason)));
}

internal static class ContactClipboardCoordinatorMissHttpBoundary
{
    // No response, timeouts and gateway failures pass on their own; rate limits and account
    // access go through the miss classification instead.
    public static bool IsTransient(ContactClipboardOperation operation, HttpStatusCode status) =>
        operation is not (ContactClipboardOperation.AccountAccess or ContactClipboardOperation.RateLimited)
        && status is 0 or HttpStatusCode.RequestTimeout or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
}

internal static class ContactClipboardCryptoGate
{
    // A window that lost its crypto session or a payload that failed to open are expected gates.
    public static bool IsExpected(Exception ex) =>
        ex is ContactClipboardWindowInactiveException or CryptographicException
        || ex.InnerException is { } inner && IsExpected(inner);
}

internal sealed record ContactClipboardSharedReceipt(string PayloadDigestHex, string SourceKind, string SourceDisplayName);

/// <summary>What receiving one shared offer ended with.</summary>
internal abstract record ContactClipboardSharedReceiveResult
{
    private ContactClipboardSharedReceiveResult()
    {
    }

    public sealed record Received(
        ContactClipboardLifecycleProjection Lifecycle,
        ContactClipboardSharedReceipt Receipt,
        ClipboardBundle Content) : ContactClipboardSharedReceiveResult;

    /// <summary>The sender ended the offer before it was received.</summary>
    public sealed record RemoteEnded(ContactClipboardLifecycleProjection Lifecycle) : ContactClipboardSharedReceiveResult;

    public sealed record NotReceived(string? ErrorCode) : ContactClipboardSharedReceiveResult;

    public sealed record Interrupted : ContactClipboardSharedReceiveResult;
}

/// <summary>A received payload ready for the local clipboard.</summary>
internal sealed record ReceivedClipboardContent(string OfferId, string PayloadDigestHex, ClipboardBundle Bundle);

/// <summary>One clipboard write queued on the paste controller.</summary>
internal sealed record ContactClipboardPasteJob(Func<CancellationToken, Task> Run);
