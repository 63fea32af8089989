using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>
/// Retried relay requests. Each attempt builds its request anew through the send delegate. A
/// transport failure, a timeout that is not the caller's cancellation, and a retryable status
/// (408, 425, 429, 5xx, a server_busy 503) are tried again with exponential backoff until
/// retryCount retries are spent; the last response is returned as it is.
/// </summary>
internal partial class Program
{
    private static readonly JsonSerializerOptions RelayJson = new() { PropertyNameCaseInsensitive = true };

    internal static async Task<HttpResponseMessage> SendWithRetryAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        bool retryConflict = false,
        bool retryNotFound = false)
    {
        for (var attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            HttpResponseMessage response;
            try
            {
                response = await send(cancellationToken);
                await ThrowIfServerBusyAsync(response, cancellationToken);
            }
            catch (Exception ex) when (attempt <= retryCount
                && !cancellationToken.IsCancellationRequested
                && ex is HttpRequestException or IOException or TaskCanceledException)
            {
                await Task.Delay(ComputeRetryDelay(retryBaseDelay, attempt), cancellationToken);
                continue;
            }

            var retryable = IsRetryableStatus(response.StatusCode)
                || (retryConflict && response.StatusCode == HttpStatusCode.Conflict)
                || (retryNotFound && response.StatusCode == HttpStatusCode.NotFound);
            if (!retryable || attempt > retryCount)
            {
                return response;
            }

            response.Dispose();
            await Task.Delay(ComputeRetryDelay(retryBaseDelay, attempt), cancellationToken);
        }
    }

    internal static Task<HttpResponseMessage> ExecuteWithRetryAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send, int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken)
        => SendWithRetryAsync(send, retryCount, retryBaseDelay, cancellationToken);

    internal static Task<HttpResponseMessage> RunWithRetryAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send, int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken)
        => SendWithRetryAsync(send, retryCount, retryBaseDelay, cancellationToken);

    /// <summary>A download request: the same retry rules, with the relay's busy answer validated
    /// before a response is handed out.</summary>
    internal static Task<HttpResponseMessage> ValidateAndSendDownloadRequestAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        bool retryConflict,
        bool retryNotFound)
        => SendWithRetryAsync(send, retryCount, retryBaseDelay, cancellationToken, retryConflict, retryNotFound);

    /// <summary>The relay's JSON answer, or null (logged with its context) when the body is not
    /// readable JSON of that shape.</summary>
    internal static async Task<T?> ReadJsonResponseAsync<T>(HttpContent content, string context, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            return await content.ReadFromJsonAsync<T>(RelayJson, cancellationToken);
        }
        catch (JsonException ex)
        {
            Console.WriteLine($"[sync] {context} returned an unreadable response: {ex.Message}");
            return null;
        }
    }
}
