/*
 * Carries the result of a share link upload: the HTTP status, the body, the parsed link if there
 * is one and a set of failure flags. Each factory builds one failure case with no link and a fixed
 * status, and the flag identifies the case because several cases share a status.
 */
using System.Net;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record ShareLinkUploadOutcome(
    HttpStatusCode Status,
    string Body,
    ShareLinkResponse? Link,
    bool NoSession,
    bool InvalidRequest,
    bool InvalidRecipient,
    bool LifecycleEnded = false,
    bool Cancelled = false,
    bool RetryStateUnavailable = false,
    bool PriorAttemptUnconfirmed = false,
    bool LocalRecoverySaved = false,
    bool NoResponse = false)
{
    public static ShareLinkUploadOutcome CreateNoSession() =>
        new(HttpStatusCode.Unauthorized, string.Empty, null, true, false, false);

    public static ShareLinkUploadOutcome CreateInvalidRequest() =>
        new(HttpStatusCode.BadRequest, string.Empty, null, false, true, false);

    /// <summary>
    /// Both CreateInvalidRequest and this factory use 400; which flag is set tells them apart.
    /// </summary>
    public static ShareLinkUploadOutcome CreateInvalidRecipient() =>
        new(HttpStatusCode.BadRequest, string.Empty, null, false, false, true);

    /// <summary>
    /// The body carries a fixed code string, and the status is 503.
    /// </summary>
    public static ShareLinkUploadOutcome CreateRetryStateUnavailable() =>
        new(HttpStatusCode.ServiceUnavailable, "retry_intent_unavailable", null, false, false, false,
            RetryStateUnavailable: true);

    /// <summary>
    /// Also sets RetryStateUnavailable, so code that checks only that flag treats both 503 cases
    /// alike.
    /// </summary>
    public static ShareLinkUploadOutcome CreatePriorAttemptUnconfirmed() =>
        new(HttpStatusCode.ServiceUnavailable, "share_link_prior_attempt_unconfirmed", null, false, false, false,
            RetryStateUnavailable: true, PriorAttemptUnconfirmed: true);

    public static ShareLinkUploadOutcome CreateLifecycleEnded() =>
        new(HttpStatusCode.RequestTimeout, string.Empty, null, false, false, false, LifecycleEnded: true);

    /// <summary>
    /// Uses the same 408 as CreateLifecycleEnded; only the Cancelled flag separates the two.
    /// </summary>
    public static ShareLinkUploadOutcome CreateCancelled() =>
        new(HttpStatusCode.RequestTimeout, string.Empty, null, false, false, false, Cancelled: true);
}
