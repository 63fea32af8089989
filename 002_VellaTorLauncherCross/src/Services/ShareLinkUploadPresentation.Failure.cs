using System.Net;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What a failed share-link upload says to the user, and whether Retry is offered.</summary>
internal static partial class ShareLinkUploadPresentation
{
    internal static string Failure(HttpStatusCode status, string? body, bool noResponse)
    {
        if (noResponse) return Loc.T("Main_ShareLinkUploadNoResponse");
        var code = ReadCode(body);
        if (IsStorageFull(status, code)) return Loc.T("Send_RefusedRelayStorage");
        return status switch
        {
            HttpStatusCode.Unauthorized => Loc.T("Main_SessionExpiredCreateLink"),
            HttpStatusCode.RequestEntityTooLarge => Loc.T("Main_ShareLinkUploadTooLarge"),
            _ when IsTransient(status) => Loc.T("Main_ServerBusyTryAgain"),
            _ => Loc.TF("Send_RefusedWithCause", code ?? "HTTP " + ((int)status).ToString()),
        };
    }

    /// <summary>Retry helps only when nothing answered or the relay was busy or failing.</summary>
    internal static bool AllowsRetry(HttpStatusCode status, string? body, bool noResponse)
        => noResponse || (IsTransient(status) && !IsStorageFull(status, ReadCode(body)));

    /// <summary>The upload pill's own failure text; null keeps the pill's generic text.</summary>
    internal static string? PillFailure(HttpStatusCode status, string? body, bool noResponse)
        => !noResponse && (IsStorageFull(status, ReadCode(body)) || status == HttpStatusCode.RequestEntityTooLarge)
            ? Failure(status, body, noResponse)
            : null;

    /// <summary>Logs the failure; refusals other than expected ones also raise a notice. The body is never logged.</summary>
    internal static void RecordFailure(HttpStatusCode status, string? body, bool noResponse)
    {
        var code = ReadCode(body);
        var detail = noResponse ? "no-response" : $"status={(int)status} code={code ?? "none"}";
        DiagLog.Fail("SHARELINK", "POST", detail);
        if (noResponse || IsTransient(status) || status == HttpStatusCode.Unauthorized || IsStorageFull(status, code))
            return;
        Telemetry.CaptureNotice(
            $"Share-link upload refused ({detail})", "sharelink", "sharelink-upload-refused-" + (int)status);
    }

    private static bool IsTransient(HttpStatusCode status)
        => status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
           || ((int)status >= 500 && status != HttpStatusCode.InsufficientStorage);

    private static bool IsStorageFull(HttpStatusCode status, string? code)
        => status == HttpStatusCode.InsufficientStorage || code is "relay_quota_exceeded" or "storage_quota_exceeded";

    private static string? ReadCode(string? body) => RelayErrorBody.ReadString(body, "code", "error", "reasonCode");
}
