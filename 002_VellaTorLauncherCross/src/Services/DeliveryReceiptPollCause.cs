using System.Net;
using System.Net.Http;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Short, content-free cause codes for failed delivery-receipt polls.</summary>
internal static class DeliveryReceiptPollCause
{
    internal static string Describe(Exception exception) => exception switch
    {
        ManualTransferE2eHttpException http => "http_" + ((int)http.Status).ToString(),
        TaskCanceledException or TimeoutException => "timeout",
        HttpRequestException { StatusCode: { } status } => "http_" + ((int)status).ToString(),
        HttpRequestException => "network",
        IOException => "io",
        _ => exception.GetType().Name,
    };

    /// <summary>Relay or network outages: counted, but not reported as a stuck receipt poll.</summary>
    internal static bool IsKnownOutage(string? cause)
        => cause is "network" or "timeout" or "http_429" or "http_502" or "http_503" or "http_504";
}
