/*
 * Uploads a file requested through a remote browse to the relay over HTTP. Each attempt gets a
 * timeout sized from the body length, and the segmented path sends the stream as fixed-size PUT
 * slices whose offsets come from the relay's own byte count. The public UploadAsync overloads wrap
 * a fixed token in a BrowseUploadAuth and turn a seekable stream's remaining length into an
 * attempt budget before delegating. UploadInSegmentsAsync reads the relay's segment state first,
 * then loops over slices, and after every failed attempt it asks the relay again instead of
 * trusting its own offset. The deadline only ever moves later, and HTTP 429 waits do not spend the
 * failure budget.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// Sends a remotely browsed file through the relay's authenticated browse endpoint. Large bodies, and bodies above a
/// small threshold while the TSPU transport budget is active, travel in segments with a resumable protocol.
/// </summary>
internal static partial class BrowseFileUploader
{
    /// <summary>
    /// Floor upload rate of 128 KiB/s used by EstimateAttemptTimeout. At this rate a 4 MiB segment
    /// takes 4194304 / 131072 = 32 s of wire time, so its budget is 32 s plus the 30 s handshake
    /// allowance, 62 s in all.
    /// </summary>
    private const long FloorBytesPerSecond = 131072L;

    /// <summary>
    /// Wraps the transport in a <see cref="ClientVersionGuardHandler"/>.
    /// </summary>
    internal static HttpMessageHandler CreateHandler(HttpMessageHandler transport) =>
        new ClientVersionGuardHandler(transport);

    /// <summary>
    /// How long one attempt under an active TSPU transport budget may go without an acknowledged request piece.
    /// <see cref="RearmOnPieceAcknowledged"/> rearms the deadline after every acknowledged piece.
    /// </summary>
    internal static TimeSpan PieceIdleTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The first deadline for one attempt: at least <see cref="PieceIdleTimeout"/> while the TSPU transport budget
    /// is active for the server, otherwise the budget plus a write-stall allowance for bodies above 12 KiB.
    /// </summary>
    internal static System.TimeSpan InitialAttemptDeadline(string serverUrl, long bodyBytes, System.TimeSpan budget) =>
        !System.Uri.TryCreate(serverUrl, System.UriKind.Absolute, out var postTarget)
            ? budget
            : TspuTransportBudget.IsActiveFor(postTarget)
                ? (budget > PieceIdleTimeout ? budget : PieceIdleTimeout)
                : bodyBytes <= 12288L
                    ? budget
                    : budget + TspuTransportBudget.ComputeProbeWriteStallTimeout(bodyBytes);

    /// <summary>
    /// Re-arms the attempt's cancellation to another <see cref="PieceIdleTimeout"/> each time a request piece is
    /// acknowledged, never past the relay's deadline when one is set.
    /// </summary>
    internal static void RearmOnPieceAcknowledged(HttpRequestMessage request, CancellationTokenSource attemptCts,
        DateTimeOffset? relayDeadlineUtc)
    {
        // The callback is only stored on the request here. It runs when code reading
        // TspuTransportBudget.PieceAcknowledgedOption invokes it, so the first deadline set by the
        // caller stays in force until the first acknowledged piece.
        request.Options.Set(TspuTransportBudget.PieceAcknowledgedOption, () =>
        {
            var idle = PieceIdleTimeout;
            // Clamps the rearm to the relay's deadline. With a 60 s idle timeout and a relay
            // deadline 20 s away, the attempt is rearmed to 20 s.
            if (relayDeadlineUtc is { } relayDeadline
                && relayDeadline - DateTimeOffset.UtcNow is var remaining
                && remaining < idle)
            {
                idle = remaining;
            }

            try
            {
                // If the relay deadline has already passed, remaining is zero or negative.
                // CancelAfter is then skipped, which leaves the earlier timer in place rather than
                // passing an invalid or immediate delay.
                if (idle > TimeSpan.Zero)
                {
                    attemptCts.CancelAfter(idle);
                }
            }
            catch (ObjectDisposedException)
            {
                // The attempt already completed and disposed its source: nothing left to bound.
            }
        });
    }
    /// <summary>Size of one segment in the resumable protocol.</summary>
    internal static int SegmentBytes { get; set; } = 4 * 1024 * 1024;
    /// <summary>
    /// Fixed part of every attempt budget. It is the whole budget when the payload size is zero or
    /// unknown.
    /// </summary>
    private static readonly TimeSpan HandshakeAllowance = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Bounds each GET of segment state on its own, independent of the segment attempt's timeout.
    /// </summary>
    internal static TimeSpan SegmentStateTimeout { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Pause after a successful token refresh and after each failed segment attempt, before the
    /// next PUT.
    /// </summary>
    internal static TimeSpan SegmentRetryDelay { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Interval between state polls while the relay reports that it is still completing the upload.
    /// </summary>
    internal static TimeSpan CompletionPollInterval { get; set; } = TimeSpan.FromSeconds(3);
    // Wait after an HTTP 429 from the relay when it supplies no Retry-After.
    internal static TimeSpan DefaultBackpressureDelay { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound on a 429 wait, however long Retry-After asks for.
    /// </summary>
    private static readonly TimeSpan MaxBackpressureDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Convenience overload for a single fixed bearer token, with no segment-turn gate.
    /// </summary>
    public static Task UploadAsync(HttpClient http, string serverUrl, string deviceId, string accessToken,
        string requestId, string fileName, Stream stream, DateTimeOffset? relayDeadlineUtc,
        CancellationToken cancellationToken)
    {
        // The token is wrapped in BrowseUploadAuth.Fixed, so later 401 handling goes through the
        // same auth object as the refreshable path.
        return UploadAsync(http, serverUrl, deviceId, BrowseUploadAuth.Fixed(accessToken), requestId, fileName,
            stream, relayDeadlineUtc, cancellationToken, takeSegmentTurn: null);
    }

    public static Task UploadAsync(HttpClient http, string serverUrl, string deviceId, BrowseUploadAuth auth,
        string requestId, string fileName, Stream stream, DateTimeOffset? relayDeadlineUtc,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<IDisposable>>? takeSegmentTurn = null)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // A non-seekable stream counts as 0 bytes, so its attempt budget is only the 30 s
        // handshake allowance.
        var payloadBytes = stream.CanSeek ? stream.Length - stream.Position : 0L;
        // Three attempts is the default retry budget for these public entry points.
        return UploadAsync(http, serverUrl, deviceId, auth, requestId, fileName, stream,
            EstimateAttemptTimeout(payloadBytes), maxAttempts: 3, relayDeadlineUtc, cancellationToken,
            takeSegmentTurn);
    }

    /// <summary>
    /// Wall-clock budget for a single attempt: the body's wire time at the floor rate plus a fixed allowance for
    /// the handshake.
    /// </summary>
    internal static TimeSpan EstimateAttemptTimeout(long payloadBytes) =>
        payloadBytes > 0
            ? HandshakeAllowance + TimeSpan.FromSeconds(payloadBytes / (double)FloorBytesPerSecond)
            : HandshakeAllowance;

    /// <summary>
    /// Lets a caller choose the per-attempt timeout and the attempt count directly, using a fixed
    /// token.
    /// </summary>
    internal static Task UploadAsync(HttpClient http, string serverUrl, string deviceId,
        string accessToken, string requestId, string fileName, Stream stream, TimeSpan attemptTimeout,
        int maxAttempts, DateTimeOffset? relayDeadlineUtc, CancellationToken cancellationToken)
    {
        return UploadAsync(http, serverUrl, deviceId, BrowseUploadAuth.Fixed(accessToken), requestId, fileName,
            stream, attemptTimeout, maxAttempts, relayDeadlineUtc, cancellationToken, takeSegmentTurn: null);
    }

    /// <summary>
    /// Bodies above 12 KiB take the segmented path when they exceed 20 MiB or when the TSPU transport budget is
    /// active for the server.
    /// </summary>
    internal static bool WantsSegments(string serverUrl, long payloadBytes) =>
        payloadBytes > 12288L &&
        (payloadBytes > 20 * 1024 * 1024 ||
            (System.Uri.TryCreate(serverUrl, System.UriKind.Absolute, out var postTarget) &&
                TspuTransportBudget.IsActiveFor(postTarget)));

    /// <summary>
    /// Uploads the stream in <see cref="SegmentBytes"/> pieces, resuming from the byte count the relay reports after
    /// every failure.
    /// </summary>
    private static async Task UploadInSegmentsAsync(HttpClient http, string serverUrl, string deviceId,
        BrowseUploadAuth auth, string requestId, string fileName, Stream stream, long initialPosition, long totalBytes, int maxAttempts,
        DateTimeOffset? relayDeadlineUtc, CancellationToken cancellationToken)
    {
        // requestId is escaped because it forms a path segment. The same URL serves both the PUT
        // of slices and the GET of state.
        var segmentsUrl = $"{serverUrl}/browse/{Uri.EscapeDataString(requestId)}/file/segments";
        // Starts as the relay's deadline and is only ever extended through Later, never shortened.
        var deadline = relayDeadlineUtc;
        // Offset is relative to initialPosition. The absolute stream position of a slice is
        // initialPosition + offset.
        var offset = 0L;
        // Counts attempts in a row that did not advance the relay's byte count. It is reset
        // whenever the count grows or the relay reports it is completing.
        var failures = 0;
        // Makes the backpressure telemetry notice fire at most once per upload.
        var backpressureReported = false;
        // Caps token refreshes after HTTP 401 at maxAttempts. It is reset on progress.
        var unauthorizedRetries = 0;

        // Adopt the relay's watermark immediately: a resumed file continues from the bytes it already holds.
        var resumed = await ReadSegmentStateAsync(http, segmentsUrl, deviceId, auth, deadline, cancellationToken);
        // The relay already holds the whole file, so nothing is sent.
        if (resumed is { Completed: true })
        {
            return;
        }

        // Null means no usable state: the read timed out, failed at the transport level, returned
        // an unparsable or non-terminal error body, or the deadline had passed. Upload then starts
        // at offset 0.
        if (resumed is not null)
        {
            offset = resumed.ReceivedBytes;
            deadline = Later(deadline, resumed.ExpiresAtUtc);
        }

        Exception? lastFailure = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Null when there is no deadline at all. In that case only the attempt timeout bounds
            // each try.
            var remaining = deadline?.Subtract(DateTimeOffset.UtcNow);
            if (remaining is { } timeLeft && timeLeft <= TimeSpan.Zero)
            {
                throw new BrowseRequestGoneException($"the remote file request expired with {offset} of {totalBytes} bytes uploaded");
            }

            // Bytes still to send, capped at one segment. With 10 MiB total, 4 MiB segments and
            // offset 8 MiB, this slice is 2 MiB. The cast is in range because the result is at
            // most SegmentBytes.
            var length = (int)Math.Min(SegmentBytes, totalBytes - offset);

            // Offset and total travel in the query so the relay can place the slice; the file name
            // is escaped.
            using var request = new HttpRequestMessage(HttpMethod.Put, $"{segmentsUrl}?offset={offset}&total={totalBytes}&fileName={Uri.EscapeDataString(fileName)}");
            // Pins the request to HTTP/1.1, allowing a downgrade but never an upgrade.
            request.Version = System.Net.HttpVersion.Version11;
            request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
            // The token is read per segment so a refresh takes effect. It is kept so
            // RefreshAfterUnauthorizedAsync can compare it with the token that was actually sent.
            var segmentToken = await auth.CurrentAsync(cancellationToken);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", segmentToken);
            request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
            // The body is sent at once, without waiting for a 100 Continue.
            request.Headers.ExpectContinue = false;
            ClientVersionInfo.Stamp(request);
            // SliceContent seeks to its start on every serialization, so the body always begins at
            // the right byte of the shared stream.
            request.Content = new SliceContent(stream, initialPosition + offset, length);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            request.Content.Headers.ContentLength = length;

            // The attempt never outlives the relay's deadline.
            var attemptDeadline = InitialAttemptDeadline(serverUrl, length, EstimateAttemptTimeout(length));
            // Smaller of the remaining relay time and the attempt deadline. For a 4 MiB slice with
            // the budget inactive, the deadline is 62 s plus a write-stall allowance; if the relay
            // has only 40 s left, 40 s is used.
            var effectiveTimeout = remaining is { } cap && cap < attemptDeadline ? cap : attemptDeadline;

            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The first timer is set before the rearm callback is registered, so acknowledged
            // pieces can only replace this value later.
            attemptCts.CancelAfter(effectiveTimeout);
            RearmOnPieceAcknowledged(request, attemptCts, deadline);

            try
            {
                // Headers-only completion, then the body read under the same token, so reading the
                // body is bounded too.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token);
                var body = await response.Content.ReadAsStringAsync(attemptCts.Token);

                // A 2xx whose body does not parse falls to the last branch. There ThrowIfTerminal
                // treats any status below 500 other than 408, 409 and 429 as terminal, so the
                // upload ends.
                if (response.IsSuccessStatusCode &&
                    ParseSegmentState(body) is { } result)
                {
                    if (result.Completed)
                    {
                        return;
                    }

                    // Every successful reply can extend the deadline with the relay's expiry.
                    deadline = Later(deadline, result.ExpiresAtUtc);
                    if (result.ReceivedBytes > offset)
                    {
                        // Progress moves straight to the next slice with no delay, and both retry
                        // counters reset.
                        offset = result.ReceivedBytes;
                        failures = 0;
                        unauthorizedRetries = 0;
                        continue;
                    }

                    // Success without progress is not a state the relay should produce; treat it as a retryable fault.
                    lastFailure = new IOException($"the relay accepted a segment but still holds {result.ReceivedBytes} bytes");
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && ++unauthorizedRetries <= maxAttempts &&
                    await auth.RefreshAfterUnauthorizedAsync(segmentToken, cancellationToken))
                {
                    // Retries the same offset with the refreshed token without counting a failure.
                    // When refresh fails or the cap is passed, the 401 reaches the final branch
                    // and ThrowIfTerminal throws.
                    await Task.Delay(SegmentRetryDelay, cancellationToken);
                    continue;
                }
                else if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // Backpressure is not a failed request and does not consume the resume budget.
                    var delay = BackpressureDelay(response.Headers.RetryAfter);
                    // A wait never runs past the relay's deadline.
                    if (remaining is { } backpressureLeft && delay > backpressureLeft)
                    {
                        delay = backpressureLeft;
                    }

                    Console.WriteLine($"[browse] Relay is busy at {offset}/{totalBytes}; retrying in {delay.TotalSeconds:0.#}s.");
                    if (!backpressureReported)
                    {
                        backpressureReported = true;
                        Telemetry.CaptureNotice("browse segmented upload waited on relay backpressure (HTTP 429)", "agent-browse", "browse-segment-backpressure");
                    }
                    // The delay is zero when Retry-After gave a date already in the past.
                    if (delay > TimeSpan.Zero)
                    {
                        await Task.Delay(delay, cancellationToken);
                    }

                    // Skips the failure count and the state read: the same slice is simply sent
                    // again.
                    continue;
                }
                else
                {
                    // Throws for terminal responses; otherwise the response is kept as a retryable
                    // failure.
                    ThrowIfTerminal(response.StatusCode, body);
                    lastFailure = new HttpRequestException($"Browse segment upload failed: HTTP {(int)response.StatusCode}: {body}", inner: null, statusCode: response.StatusCode);
                }
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the attempt's own timeout lands here. Cancellation by the caller is
                // filtered out and propagates.
                lastFailure = ex;
                Console.WriteLine($"[browse] Segment at {offset}/{totalBytes} timed out after {effectiveTimeout.TotalSeconds:0}s; resuming.");
                Telemetry.CaptureNotice("browse segment attempt made no progress before its deadline", "agent-browse", "browse-segment-attempt-timeout");
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null)
            {
                // A null status means no HTTP response arrived. Exceptions that carry a status,
                // such as those from ThrowIfTerminal, are not caught.
                lastFailure = ex;
                Console.WriteLine($"[browse] Segment at {offset}/{totalBytes} failed: {LogValue.Escape(ex.Message)}; resuming.");
            }

            failures++;

            // Ask the relay -- it may already hold the bytes, for example when its response was lost -- rather than guessing.
            while (await ReadSegmentStateAsync(http, segmentsUrl, deviceId, auth, deadline, cancellationToken) is { } state)
            {
                // The lost reply may have been the final one; the relay then reports completion.
                if (state.Completed)
                {
                    return;
                }

                deadline = Later(deadline, state.ExpiresAtUtc);
                // Only real progress on the relay clears the failure count.
                if (state.ReceivedBytes > offset)
                {
                    failures = 0;
                }

                // Offset follows the relay even if it went lower, so the next slice resends
                // exactly what the relay lacks.
                offset = state.ReceivedBytes;

                // While the relay is still completing the upload, poll without spending the failure budget.
                if (!state.Completing || deadline is { } pollDeadline && pollDeadline <= DateTimeOffset.UtcNow)
                {
                    // Leaves polling when the relay is not completing or the deadline has passed;
                    // a null state also ends the loop.
                    break;
                }

                // Completing counts as progress, so a long finalization cannot exhaust the failure
                // budget.
                failures = 0;
                await Task.Delay(CompletionPollInterval, cancellationToken);
            }

            // With maxAttempts 3, three attempts in a row without the relay's byte count growing
            // end the upload.
            if (failures >= maxAttempts)
            {
                Telemetry.CaptureNotice($"browse segmented upload gave up after {failures} attempts without progress", "agent-browse", "browse-segments-gave-up");
                throw new TimeoutException($"Remote browse upload made no progress in {failures} segment attempts ({offset} of {totalBytes} bytes on the relay).", lastFailure);
            }

            // Pause before resending from the offset the relay reported.
            await Task.Delay(SegmentRetryDelay, cancellationToken);
        }
    }

    private static TimeSpan BackpressureDelay(RetryConditionHeaderValue? retryAfter)
    {
        // A Retry-After delta wins; otherwise a date becomes date minus now; with no header, the 5
        // s default is used.
        var delay = retryAfter?.Delta ?? ((retryAfter?.Date is { } date) ? date - DateTimeOffset.UtcNow : DefaultBackpressureDelay);
        if (delay < TimeSpan.Zero)
        {
            delay = TimeSpan.Zero;
        }

        // Clamped to the 0..60 s range. For example, Retry-After: 120 waits 60 s, and a past date
        // waits 0 s.
        return delay > MaxBackpressureDelay ? MaxBackpressureDelay : delay;
    }

    /// <summary>
    /// A null candidate keeps current, and a null current adopts the candidate, so a known deadline
    /// is never replaced by null or by an earlier time.
    /// </summary>
    private static DateTimeOffset? Later(DateTimeOffset? current, DateTimeOffset? candidate) =>
        candidate is { } value && (current is null || value > current) ? value : current;

    /// <summary>
    /// Throws when the response should end the upload and returns normally for 408, 409, 429 and
    /// 5xx statuses whose body has no terminal marker.
    /// </summary>
    private static void ThrowIfTerminal(HttpStatusCode status, string body)
    {
        // A 404 counts as "gone" only when the body carries the marker; any other 404 falls to the
        // next rule and still throws.
        if (status == HttpStatusCode.NotFound && body.Contains("browse_request_not_found", StringComparison.Ordinal))
        {
            throw new BrowseRequestGoneException("the relay no longer holds this request");
        }

        // Statuses below 500 are terminal, including 2xx and 401, unless they are 408, 409 or 429.
        // The two body markers end the upload even on a 5xx.
        if ((status is not (HttpStatusCode.RequestTimeout or HttpStatusCode.Conflict or HttpStatusCode.TooManyRequests) && (int)status < 500) ||
            body.Contains("browse_request_finished", StringComparison.Ordinal) ||
            body.Contains("browse_payload_reservation_conflict", StringComparison.Ordinal))
        {
            throw new HttpRequestException($"Browse segment upload failed: HTTP {(int)status}: {body}", null, status);
        }
    }

    private static async Task<SegmentState?> ReadSegmentStateAsync(HttpClient http, string segmentsUrl, string deviceId,
        BrowseUploadAuth auth, DateTimeOffset? deadline, CancellationToken cancellationToken)
    {
        // Sends nothing once the deadline has passed. Callers read null as "no state".
        if (deadline is { } pollDeadline && pollDeadline <= DateTimeOffset.UtcNow)
        {
            return null;
        }

        var token = await auth.CurrentAsync(cancellationToken);
        var state = await ReadSegmentStateOnceAsync(http, segmentsUrl, deviceId, token, cancellationToken);
        // One refresh and one re-read at most; a second 401 is not refreshed again.
        if (state.Unauthorized && await auth.RefreshAfterUnauthorizedAsync(token, cancellationToken))
        {
            state = await ReadSegmentStateOnceAsync(http, segmentsUrl, deviceId,
                await auth.CurrentAsync(cancellationToken), cancellationToken);
        }

        if (state.Unauthorized)
        {
            // A 401 that persists goes through ThrowIfTerminal, which always throws for 401.
            ThrowIfTerminal(HttpStatusCode.Unauthorized, state.RawBody ?? string.Empty);
        }
        return state.State;
    }

    /// <summary>
    /// Returns the raw body so a persistent 401 can still be checked for terminal markers.
    /// </summary>
    private static async Task<(SegmentState? State, bool Unauthorized, string? RawBody)> ReadSegmentStateOnceAsync(HttpClient http,
        string segmentsUrl, string deviceId, string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, segmentsUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        ClientVersionInfo.Stamp(request);

        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Bounds this read on its own, linked to the caller's token.
        readCts.CancelAfter(SegmentStateTimeout);

        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, readCts.Token);
            var body = await response.Content.ReadAsStringAsync(readCts.Token);

            if (response.IsSuccessStatusCode)
            {
                // A 2xx with an unparsable body yields a null State, which ends the resume loop.
                return (ParseSegmentState(body), false, body);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return (null, true, body);
            }

            // Non-terminal errors return a null state instead of throwing.
            ThrowIfTerminal(response.StatusCode, body);
            return (null, false, body);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timed-out state read gives no state; cancellation by the caller propagates.
            return (null, false, null);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            Console.WriteLine("[browse] Segment state read failed: " + LogValue.Escape(ex.Message));
            return (null, false, null);
        }
    }

    /// <summary>
    /// Returns null unless the root is an object with an integer receivedBytes. Missing flags read
    /// as false, and an expiry is kept only when it is a parsable string.
    /// </summary>
    private static SegmentState? ParseSegmentState(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("receivedBytes", out var receivedElement) ||
                !receivedElement.TryGetInt64(out var receivedBytes))
            {
                return null;
            }

            return new SegmentState(
                receivedBytes,
                Flag(root, "completed"),
                Flag(root, "completing"),
                root.TryGetProperty("expiresAtUtc", out var expires) && expires.ValueKind == JsonValueKind.String && expires.TryGetDateTimeOffset(out var when)
                    ? when
                    : null);
        }
        catch (JsonException)
        {
            return null;
        }

        // Only the JSON literal true sets a flag; strings or numbers read as false.
        static bool Flag(JsonElement root, string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Snapshot of what the relay reports: bytes held, whether the file is done or still being
    /// finished, and when the request expires.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1201", Justification = "File-local resume state record.")]
    private sealed record SegmentState(
        long ReceivedBytes,
        bool Completed,
        bool Completing,
        DateTimeOffset? ExpiresAtUtc);

    /// <summary>
    /// Sends one byte range of the shared stream without copying it.
    /// </summary>
    private sealed class SliceContent : HttpContent
    {
        private readonly Stream source;
        private readonly long start;
        private readonly int length;

        public SliceContent(Stream source, long start, int length)
        {
            this.source = source;
            this.start = start;
            this.length = length;
        }

        protected override Task SerializeToStreamAsync(Stream target, TransportContext? context) =>
            SerializeToStreamAsync(target, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context, CancellationToken cancellationToken)
        {
            // Setting Position needs a seekable source and moves the shared stream for whoever
            // uses it next.
            source.Position = start;
            // Buffer of at most 81920 bytes and at least 1. A 4 MiB slice uses 81920 bytes; a
            // 1000-byte slice uses 1000.
            var buffer = new byte[Math.Min(81920, Math.Max(1, length))];
            var remaining = length;
            while (remaining > 0)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)), cancellationToken);
                // The stream ended before the declared length, which would break the
                // Content-Length already sent.
                if (read == 0)
                {
                    throw new IOException("The file became shorter while it was uploading.");
                }

                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);

                remaining -= read;
            }
        }

        /// <summary>
        /// The length is always known, so the request carries a Content-Length rather than chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long computedLength)
        {
            computedLength = length;
            return true;
        }
    }

    /// <summary>
    /// Copies the stream from its current position to the end. It does not override Dispose, so the
    /// source stream is left open.
    /// </summary>
    private sealed class LeaveOpenStreamContent : HttpContent
    {
        private readonly Stream source;
        private readonly long length;

        public LeaveOpenStreamContent(Stream source, long length)
        {
            this.source = source;
            this.length = length;
        }

        protected override Task SerializeToStreamAsync(Stream target, TransportContext? context) =>
            source.CopyToAsync(target);

        protected override Task SerializeToStreamAsync(Stream target, TransportContext? context, CancellationToken cancellationToken) =>
            source.CopyToAsync(target, cancellationToken);

        /// <summary>
        /// Reports the length given by the caller; it is not checked against the bytes actually
        /// copied.
        /// </summary>
        protected override bool TryComputeLength(out long computedLength)
        {
            computedLength = length;
            return true;
        }
    }
}
