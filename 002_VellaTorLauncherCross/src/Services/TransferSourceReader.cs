/*
 * Turns one source HTTP response into a refresh state and an optional parsed payload. A 401 or 403
 * maps to Unauthenticated and other failure statuses to Failed. An empty body means Succeeded with
 * no payload, and any other body is buffered up to the cap before JSON parsing.
 */
using System.Net;
using System.Text.Json;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads one transfer source response. An empty body is a healthy empty source (null payload);
/// a body over the cap or not valid JSON of the expected shape is a fault, never an empty list.
/// </summary>
internal static class TransferSourceReader
{
    /// <summary>
    /// 16 MiB, checked against the declared length and again while streaming, since the header may
    /// be absent.
    /// </summary>
    internal const long MaxPayloadBytes = 16 * 1024 * 1024;

    internal sealed record Result<T>(TransferSourceRefreshState State, T? Payload) where T : class;

    internal static async Task<Result<T>> ReadAsync<T>(
        HttpResponseMessage response, JsonSerializerOptions options, CancellationToken ct = default) where T : class
    {
        if (!response.IsSuccessStatusCode)
        {
            return new(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? TransferSourceRefreshState.Unauthenticated
                : TransferSourceRefreshState.Failed, null);
        }
        // An unknown length (null) falls through to the streamed read.
        if (response.StatusCode == HttpStatusCode.NoContent
            || response.Content.Headers.ContentLength == 0)
            return new(TransferSourceRefreshState.Succeeded, null);
        if (response.Content.Headers.ContentLength > MaxPayloadBytes)
            return new(TransferSourceRefreshState.Failed, null);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                // Checked before writing, so a body of exactly 16,777,216 bytes passes and one
                // byte more fails even without a Content-Length.
                if (buffer.Length + read > MaxPayloadBytes) return new(TransferSourceRefreshState.Failed, null);
                buffer.Write(chunk, 0, read);
            }
            // Covers an empty body that carried no length header.
            if (buffer.Length == 0) return new(TransferSourceRefreshState.Succeeded, null);
            // A literal JSON null also yields Succeeded with a null payload.
            var payload = JsonSerializer.Deserialize<T>(buffer.ToArray(), options);
            return new(TransferSourceRefreshState.Succeeded, payload);
        }
        catch (Exception ex) when (ex is JsonException or IOException or HttpRequestException or NotSupportedException)
        {
            // Read and parse faults become Failed; cancellation is not caught here and propagates.
            return new(TransferSourceRefreshState.Failed, null);
        }
    }
}
