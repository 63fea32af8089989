/*
 * Uploads a file fetched remotely to the relay for one browse request. Seekable bodies that
 * WantsSegments accepts go straight to the segmented protocol and hold the optional segment turn
 * for the whole transfer. Any other body is first tried as a single PUT to the same segments
 * endpoint at offset zero. An unauthorized reply refreshes the token and repeats the whole
 * attempt, while a timeout, a transport failure or a non-terminal status falls back to
 * UploadInSegmentsAsync under a segment turn. The relay deadline bounds every attempt and ends the
 * upload once it has passed.
 */
using System.Net;
using System.Net.Http.Headers;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.RemoteAccess;

internal static partial class BrowseFileUploader
{
    /// <summary>
    /// Sends the stream from its current position. A body that <see cref="WantsSegments"/> travels in resumable
    /// segments after taking the segment turn when one is offered; any other body goes up as one request carrying
    /// the whole file. When that single request fails in a retryable way on a seekable stream, the upload resumes
    /// through the segment protocol from the bytes the relay already holds.
    /// </summary>
    internal static async Task UploadAsync(HttpClient http, string serverUrl, string deviceId, BrowseUploadAuth auth,
        string requestId, string fileName, Stream stream, TimeSpan attemptTimeout, int maxAttempts,
        DateTimeOffset? relayDeadlineUtc, CancellationToken cancellationToken,
        Func<CancellationToken, Task<IDisposable>>? takeSegmentTurn)
    {
        // Sizes count from the current position, not from the file start: a stream at 100 of 1000
        // bytes sends 900 bytes, and every retry or resume starts again from 100.
        var initialPosition = stream.CanSeek ? stream.Position : 0L;
        var totalBytes = stream.Length - initialPosition;
        if (stream.CanSeek && WantsSegments(serverUrl, totalBytes))
        {
            // A turn offered by the caller is held until the segmented upload returns, because the
            // using scope ends with the method.
            using var turn = takeSegmentTurn is null ? null : await takeSegmentTurn(cancellationToken);
            await UploadInSegmentsAsync(http, serverUrl, deviceId, auth, requestId, fileName, stream, initialPosition,
                totalBytes, maxAttempts, relayDeadlineUtc, cancellationToken);
            return;
        }

        var segmentsUrl = $"{serverUrl}/browse/{Uri.EscapeDataString(requestId)}/file/segments";
        for (var unauthorizedRetries = 0; ; unauthorizedRetries++)
        {
            // Remaining is null when the relay set no deadline, so the request can only expire
            // when a deadline is known.
            var remaining = relayDeadlineUtc?.Subtract(DateTimeOffset.UtcNow);
            if (remaining is { } timeLeft && timeLeft <= TimeSpan.Zero)
            {
                throw new BrowseRequestGoneException($"the remote file request expired before its {totalBytes} bytes were sent");
            }

            if (stream.CanSeek)
            {
                stream.Position = initialPosition;
            }

            // The single request targets the segment endpoint with offset zero and the whole
            // length, so a later resume can continue from what the relay already stored.
            using var request = new HttpRequestMessage(HttpMethod.Put,
                $"{segmentsUrl}?offset=0&total={totalBytes}&fileName={Uri.EscapeDataString(fileName)}");
            var token = await auth.CurrentAsync(cancellationToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
            request.Headers.ExpectContinue = false;
            ClientVersionInfo.Stamp(request);
            request.Content = new LeaveOpenStreamContent(stream, totalBytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            var attemptDeadline = InitialAttemptDeadline(serverUrl, totalBytes, attemptTimeout);
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The attempt gets the smaller of the time left and the attempt deadline: with 30
            // seconds left and a five-minute deadline, it is cancelled after 30 seconds.
            attemptCts.CancelAfter(remaining is { } cap && cap < attemptDeadline ? cap : attemptDeadline);
            RearmOnPieceAcknowledged(request, attemptCts, relayDeadlineUtc);

            try
            {
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token);
                var body = await response.Content.ReadAsStringAsync(attemptCts.Token);
                if (response.IsSuccessStatusCode && ParseSegmentState(body) is { Completed: true })
                {
                    return;
                }

                // A refresh is tried only while fewer than maxAttempts unauthorized replies have
                // been seen. The loop then rebuilds the request with the new token and rewinds the
                // stream.
                if (response.StatusCode == HttpStatusCode.Unauthorized && unauthorizedRetries < maxAttempts &&
                    await auth.RefreshAfterUnauthorizedAsync(token, cancellationToken))
                {
                    continue;
                }

                // Statuses that ThrowIfTerminal lets through are treated as interrupted uploads
                // and resumed below.
                ThrowIfTerminal(response.StatusCode, body);
                Console.WriteLine($"[browse] Upload of {totalBytes} bytes got HTTP {(int)response.StatusCode}; resuming in segments.");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && stream.CanSeek)
            {
                // Only the attempt's own timeout lands here; cancelling the caller's token
                // propagates.
                Console.WriteLine($"[browse] Upload of {totalBytes} bytes timed out; resuming in segments.");
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null && stream.CanSeek)
            {
                Console.WriteLine($"[browse] Upload of {totalBytes} bytes failed: {LogValue.Escape(ex.Message)}; resuming in segments.");
            }

            // A non-seekable stream gets here only after a non-terminal error reply, because both
            // catch filters let its exceptions propagate.
            if (!stream.CanSeek)
            {
                throw new IOException("Remote browse upload failed and its stream cannot be sent again.");
            }

            using var resumeTurn = takeSegmentTurn is null ? null : await takeSegmentTurn(cancellationToken);
            await UploadInSegmentsAsync(http, serverUrl, deviceId, auth, requestId, fileName, stream, initialPosition,
                totalBytes, maxAttempts, relayDeadlineUtc, cancellationToken);
            return;
        }
    }
}
