/*
 * Picks the localized text for a refused relay call from its HTTP status alone: sign in again on
 * 401, try again on timeouts and overload, otherwise transfer failed.
 */
using System.Net;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The user-facing sentence for a relay refusal that carried no known code.</summary>
internal static class HttpFailurePresentation
{
    /// <summary>
    /// Any status not listed here, such as 400 or 404, falls through to the generic failure text.
    /// </summary>
    internal static string Message(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized => Loc.T("Main_SessionExpiredSignInAgain"),
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout => Loc.T("Main_ServerBusyTryAgain"),
        _ => Loc.T("Send_TransferFailed"),
    };
}
