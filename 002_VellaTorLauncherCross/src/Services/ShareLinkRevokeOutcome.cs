/*
 * Carries the result of revoking a share link. Each factory builds one failure case: it sets one
 * flag and a matching status, which is 400 for an invalid request, 401 for no session and 408 for
 * an ended lifecycle.
 */
using System.Net;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record ShareLinkRevokeOutcome(
    HttpStatusCode Status,
    bool Ok,
    bool InvalidRequest,
    bool NoSession,
    bool LifecycleEnded)
{
    public static ShareLinkRevokeOutcome CreateInvalidRequest() =>
        new(HttpStatusCode.BadRequest, false, true, false, false);

    public static ShareLinkRevokeOutcome CreateNoSession() =>
        new(HttpStatusCode.Unauthorized, false, false, true, false);

    public static ShareLinkRevokeOutcome CreateLifecycleEnded() =>
        new(HttpStatusCode.RequestTimeout, false, false, false, true);
}
