/*
 * Registers this device for an independent clipboard session, recovers that session after 401
 * responses, and moves clipboard images and remote events over HTTP. Registration reads the API
 * token and settings, posts to /devices/register, then persists the returned access and refresh
 * tokens. Refresh and 401 recovery prefer a token already rotated on disk, then an account
 * refresh, and only then a new registration. Image reads convert clipboard formats to PNG base64,
 * with a cooldown that applies only to the same failing format set. Remote events are read as
 * Range slices with per-chunk timeouts, and applied or skipped acks are sent only while the
 * caller's automatic-run generation is still current.
 */
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using VellaTor.Core.NetworkFallback;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Returns true only after the server issued both tokens, their expiry times parsed, and the
    /// session was persisted. Every refusal or failure path returns false instead of throwing.
    /// </summary>
    async Task<bool> RegisterClipboardSessionAsync(string serverUrl)
    {
        var apiToken = await ClipboardStorageAsync(() => ApiToken);
        // _rejectedApiToken holds the last token that got 401/403 from registration, so it is
        // passed in together with the current token.
        if (!ShouldAttemptRegistration(apiToken, _rejectedApiToken))
        {
            // The flag is set and never cleared here, so the idle notice is logged at most once
            // per service instance however often this method runs.
            if (!_signInNoticeLogged)
            {
                _signInNoticeLogged = true;
                _log(ClipboardIdleNotice(
                    await ClipboardStorageAsync(_auth.HasLiveAccountSession),
                    _settings.Raw?.Folders is { Count: > 0 }));
            }
            return false;
        }
        string userId = ConfiguredUserId;
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }
        // Gates on the backoff set after refused session persists and on the permanent give-up
        // flag. Until the backoff time passes, no network call is made.
        if (ClipboardUtcNow < _sessionPersistRetryUtc || _sessionPersistGaveUp)
        {
            return false;
        }
        if (await ClipboardStorageAsync(() => _auth.AccountSessionWritesSuperseded))
        {
            NoteRegistrationHeldBySupersededStore();
            return false;
        }
        try
        {
            // The client is created per call and disposed with the response, so the API token
            // header is added to a fresh header set each time.
            using var client = EmailAuthClient.CreateStrictRelayClient(_registerTransportForQa);
            client.Timeout = TimeSpan.FromSeconds(8);
            client.DefaultRequestHeaders.Add("X-Api-Token", apiToken);
            using var response = await GuardClipboardOperationAsync(
                () => client.PostAsJsonAsync(serverUrl + "/devices/register", new
            {
                deviceId    = SettingsDeviceId,
                userId      = userId,
                deviceName  = string.IsNullOrWhiteSpace(_settings.Raw?.DeviceName) ? Environment.MachineName : _settings.Raw.DeviceName,
                platform    = Helpers.LauncherHelpers.GetPlatformToken(),
                appVersion  = "clipboard-session",
                clipboardOptIn = true,
            }));
            if (!response.IsSuccessStatusCode)
            {
                await NotifyStatusHintAsync(response.StatusCode);
                // 401 and 403 both count as a rejected token. Other failure codes are only logged
                // and may be retried on a later call with the same token.
                bool unauthorized = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
                if (unauthorized)
                {
                    // Stored before any dead-end signal so that later calls give this same token
                    // to ShouldAttemptRegistration.
                    _rejectedApiToken = apiToken;
                    if (ShouldSignalAuthDeadEnd(
                            await ClipboardStorageAsync(_auth.HasLiveAccountSession), ResolveClipboardFolder() != null, deviceRevoked: false))
                        SignalAuthDeadEnd();
                    return false;
                }
                _log($"Clipboard session registration failed: HTTP {(int)response.StatusCode}");
                DiagLog.Fail("CLIPBOARD", "register session", $"http={(int)response.StatusCode} {response.StatusCode}");
                return false;
            }

            var body = await GuardClipboardOperationAsync(() => response.Content.ReadFromJsonAsync<ClipboardRegistrationResponse>());
            if (body is null
                || string.IsNullOrWhiteSpace(body.AccessToken)
                || string.IsNullOrWhiteSpace(body.RefreshToken))
            {
                DiagLog.Fail("CLIPBOARD", "register session", "server returned no access/refresh token");
                return false;
            }

            DateTimeOffset accessExpiry;
            DateTimeOffset refreshExpiry;
            // Both expiries must parse. If either fails, nothing is persisted, so a half-filled
            // session is never written.
            if (!DateTimeOffset.TryParse(body.AccessTokenExpiresAtUtc, out accessExpiry)
                || !DateTimeOffset.TryParse(body.RefreshTokenExpiresAtUtc, out refreshExpiry))
            {
                DiagLog.Fail("CLIPBOARD", "register session", "server returned unparseable token expiry");
                return false;
            }

            // When the server omits DeviceId, the locally configured id is saved with the session.
            // PersistClipboardAccountSession can throw the refused or superseded exceptions caught
            // below.
            await ClipboardStorageAsync(() => PersistClipboardAccountSession(
                body.AccessToken,
                accessExpiry,
                body.RefreshToken,
                refreshExpiry,
                serverUrl,
                string.IsNullOrWhiteSpace(body.DeviceId) ? SettingsDeviceId : body.DeviceId,
                body.UserId));
            // Runs only after a successful persist, so all refusal counters and the retry time
            // start again from zero.
            _consecutiveSessionPersistRefusals = 0;
            _sessionPersistRetryUtc = DateTime.MinValue;
            _consecutivePermanentSessionPersistRefusals = 0;

            _log("Clipboard: registered independent session.");
            DiagLog.Ok("CLIPBOARD", "register session");
            NoteAuthSuccess();
            return true;
        }
        catch (ClipboardSessionPersistRefusedException refused)
        {
            // Each catch awaits this before doing any reporting.
            await RequireCurrentClipboardOperationAsync();
            ReportClipboardSessionPersistRefused(refused.Refusal, true);
            return false;
        }
        catch (ClipboardSessionPersistSupersededException)
        {
            await RequireCurrentClipboardOperationAsync();
            DiagLog.Warn("CLIPBOARD", "clipboard session not saved: the session store is paused or held by another Pelverel process");
            return false;
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            // Transient network errors skip the plain log line but still reach the payload-free
            // diagnostic log, the hint, and the connectivity pause below.
            if (!TransientNetworkError.Is(ex))
            {
                _log("Clipboard session registration error: " + FormatExceptionForLog(ex));
            }
            LogClipboardExceptionWithoutPayload("register session", ex);
            NotifyExceptionHint(ex, OperationRegisterClipboardSession);
            PauseAfterConnectivityFailure();
            return false;
        }
    }

    /// <summary>
    /// Tries an account-session refresh first. If it yields no access token, it falls back to a
    /// full registration, so a true result means either path produced a usable session.
    /// </summary>
    async Task<bool> TryRefreshTokenAsync(string serverUrl)
    {
        try
        {
            var refreshed = await CurrentClipboardOperation.RunBackgroundAsync(() => _auth.TryRefreshAccountSessionAsync(serverUrl));
            if (!string.IsNullOrWhiteSpace(refreshed?.AccessToken))
            {
                _log("Clipboard: access token refreshed.");
                return true;
            }
            return await GuardClipboardOperationAsync(() => RegisterClipboardSessionAsync(serverUrl));
        }
        catch (Exception ex)
        {
            await RequireCurrentClipboardOperationAsync();
            if (!TransientNetworkError.Is(ex))
            {
                _log("Clipboard token refresh error: " + FormatExceptionForLog(ex));
            }
            NotifyExceptionHint(ex, OperationRefreshClipboardSession);
            PauseAfterConnectivityFailure();
            return false;
        }
    }

    /// <summary>
    /// The outer guard wraps the whole refresh-or-register sequence, and each step inside is
    /// guarded again on its own.
    /// </summary>
    async Task<bool> TryRefreshClipboardAccountTokenAsync(string serverUrl)
        => await GuardClipboardOperationAsync(() => TryRefreshTokenAsync(serverUrl));

    /// <summary>
    /// The counter rises on every call and is not reset in this method. Recovery runs each time,
    /// but true is returned only for the first 401 since the counter was last cleared. For example,
    /// a second 401 returns false even if a refresh succeeds.
    /// </summary>
    async Task<bool> RecoverFromUnauthorizedAsync(string serverUrl, string deadToken)
    {
        int unauthorized = ++_unauthorizedSinceAuthSuccess;
        bool recovered = await GuardClipboardOperationAsync(() =>
            TryAdoptDiskRotatedTokenOrRefreshAsync(serverUrl, deadToken));
        return unauthorized <= 1 && recovered;
    }

    async Task<bool> TryAdoptDiskRotatedTokenOrRefreshAsync(string serverUrl, string deadToken)
    {
        // If the saved access token differs from the one that just got 401, another process has
        // already rotated it. It is adopted and true is returned without any refresh call.
        var saved = await GuardClipboardOperationAsync(() => ResolveClipboardAccountSessionAsync(serverUrl));
        if (!string.IsNullOrWhiteSpace(saved?.AccessToken) &&
            !string.Equals(saved.AccessToken, deadToken, StringComparison.Ordinal))
        {
            DiagLog.Ok("CLIPBOARD",
                "401 but disk token rotated by peer — adopting new token, skipping refresh");
            return true;
        }
        return await GuardClipboardOperationAsync(() => TryRefreshClipboardAccountTokenAsync(serverUrl));
    }

    /// <summary>
    /// Returns (true, null) when no image format is offered, (true, payload) on success, and
    /// (false, null) on failure or during cooldown.
    /// </summary>
    async Task<ClipboardSnapshotValueRead> TryReadClipboardImageAsPngBase64Async(
        IClipboard clipboard,
        IClipboardImageSource? capturedSource = null)
    {
        // A source is created and disposed here only when the caller supplied none. A captured
        // source belongs to the caller and is not disposed.
        using var ownedSource = capturedSource is null ? new AvaloniaClipboardImageSource(clipboard) : null;
        IClipboardImageSource source = capturedSource ?? ownedSource!;
        var offered = (await source.GetDataFormatsAsync()).ToArray();
        var imageFormats = offered.Where(ClipboardImageTransfer.IsLikelyImageFormat).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (imageFormats.Length == 0)
        {
            _lastFailedImageSignature = string.Empty;
            return new(true, null);
        }
        // The signature is the distinct image formats joined in case-insensitive order. For
        // example, offered "PNG", "image/png" and "png" give "image/png|PNG", so the same capture
        // is recognised whatever the offer order.
        var signature = string.Join("|", imageFormats.OrderBy(static f => f, StringComparer.OrdinalIgnoreCase));
        bool sameAsLastFailure = string.Equals(signature, _lastFailedImageSignature, StringComparison.Ordinal);
        // Cooldown only repeats the SAME unreadable image. A new capture
        // (sameAsLastFailure=false) always gets a read attempt.
        if (sameAsLastFailure && DateTime.UtcNow < _imageConversionRetryAtUtc)
        {
            return new(false, null);
        }
        var transfer = new ClipboardImageTransfer(source, new ClipboardImageConverter(_log));
        string? payload = await transfer.ReadPngBase64Async();
        if (!string.IsNullOrWhiteSpace(payload))
        {
            _lastFailedImageSignature = string.Empty;
            return new(true, payload);
        }
        // The retry time is pushed forward on every failure, repeated or new, but the log below is
        // written only when the signature changes.
        _imageConversionRetryAtUtc = DateTime.UtcNow.Add(ImageConversionRetryWindow);

        // Report one failure per distinct failure.
        if (!sameAsLastFailure)
        {
            _lastFailedImageSignature = signature;
            if (transfer.LastFailure == ClipboardImageReadFailure.TooLarge)
            {
                _log("Clipboard: image exceeds the 8388608 byte limit and was not read.");
            }
            else
            {
                string details = await DescribeImageFormatsAsync(source, imageFormats);
                _log(transfer.LastFailure == ClipboardImageReadFailure.NoReadableBytes
                    ? $"Clipboard: {imageFormats.Length} image format(s) offered but every one returned no data, " +
                      $"so the image could not be read ({details})."
                    : "Clipboard: image data read but conversion to PNG failed (" + details + ").");
            }
        }
        return new(false, null);
    }

    /// <summary>
    /// Reads each format again to build a diagnostic list. A format gives its byte count when bytes
    /// can be extracted, otherwise the returned value's type name or "null", for example "image/png
    /// 2048B, PNG null".
    /// </summary>
    static async Task<string> DescribeImageFormatsAsync(
        IClipboardImageSource source,
        IReadOnlyList<string> imageFormats)
    {
        var parts = new List<string>(imageFormats.Count);
        foreach (var format in imageFormats)
        {
            var value = await source.GetDataAsync(format);
            var bytes = ClipboardImageTransfer.ExtractBytes(value);
            parts.Add(bytes is { Length: > 0 }
                ? $"{format} {bytes.Length}B"
                : format + " " + (value is null ? "null" : value.GetType().Name));
        }
        return string.Join(", ", parts);
    }

    static bool TryDecodeImagePayload(string payloadBase64, out Bitmap? bitmap, out byte[] bytes)
    {
        try
        {
            // Preflight the encoded length before materialising the byte array.
            if (payloadBase64.Length / 4L * 3L > 536870914L)
            {
                throw new ArgumentException("Clipboard image payload exceeds the native limit.");
            }
            var decoded = Convert.FromBase64String(payloadBase64);
            if (decoded.Length > 536870912)
                throw new ArgumentException("Clipboard image payload exceeds the native limit.");
            return TryDecodeImageBytes(decoded, out bitmap, out bytes);
        }
        catch
        {
            bitmap = null;
            bytes = [];
            return false;
        }
    }

    static bool TryDecodeImageBytes(byte[] pngBytes, out Bitmap? bitmap, out byte[] bytes)
    {
        try
        {
            bytes = pngBytes;
            // A PNG refused by ClipboardReceivedPng never reaches the bitmap decoder.
            if (ClipboardReceivedPng.Refuse(pngBytes))
            {
                bitmap = null;
                bytes = [];
                return false;
            }
            using var stream = new MemoryStream(bytes);
            bitmap = new Bitmap(stream);
            // The stream is disposed when the method returns, so the Bitmap is constructed while
            // it is still open.
            return bytes.Length > 0;
        }
        catch
        {
            bitmap = null;
            bytes = [];
            return false;
        }
    }

    /// <summary>
    /// Re-reads the clipboard up to ImageApplyVerificationAttempts times with a delay between
    /// attempts but not after the last one. A new source on each attempt means each read sees the
    /// clipboard's current state.
    /// </summary>
    async Task<bool> VerifyAppliedClipboardImageAsync(IClipboard clipboard, byte[] expectedPngBytes)
    {
        for (int attempt = 0; attempt < ImageApplyVerificationAttempts; attempt++)
        {
            using var source = new AvaloniaClipboardImageSource(clipboard);
            var converter = new ClipboardImageConverter(_log);
            if (await ClipboardImageVerifier.MatchesAsync(source, converter, expectedPngBytes))
                return true;
            if (attempt < ImageApplyVerificationAttempts - 1)
                await Task.Delay(ImageApplyVerificationDelay);
        }
        return false;
    }

    /// <summary>
    /// Returns true only for a 2xx ack while the generation is still current. Any other outcome
    /// returns false so the event is retried, and exceptions are reported here without being
    /// rethrown.
    /// </summary>
    async Task<bool> TryNotifyAppliedAsync(HttpClient client, string serverUrl, long eventId, string contentType, long generation, string? appliedFormat = null, bool historyOperation = false)
    {
        try
        {
            using var appliedCts = new CancellationTokenSource(ShortRequestTimeout);
            await RequireCurrentClipboardOperationAsync();
            Task<HttpResponseMessage?> request;
            // The generation check, memory check and start of the POST all happen under one hold
            // of _automaticConsentGate. Only the await of the response happens outside the lock.
            lock (_automaticConsentGate)
            {
                // Stop this barrier at the last automatic gate; host/local
                // persistence keeps its own request-local cancellation lifetime.
                if (!IsAutomaticRunCurrent(generation))
                    return false;
                CurrentClipboardOperation.CheckMemory();
                request = client.PostAsJsonAsync(serverUrl + "/clipboard/applied", new
                {
                    id = eventId,
                    platformToken = _platformToken,
                    deviceId = DeviceId,
                    contentType,
                    appliedFormat,
                }, appliedCts.Token);
            }
            using var response = await request!;
            // The generation is checked again after the response, so an ack that completes for a
            // run that is no longer current returns false without logging.
            if (!IsAutomaticRunCurrent(generation))
                return false;
            await RequireCurrentClipboardOperationAsync();
            if (IsSuccessfulAppliedAck(response.StatusCode))
                return true;
            _log($"Clipboard applied-ack rejected: HTTP {(int)response.StatusCode}; event will be retried.");
            await NotifyStatusHintAsync(response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            // A stale generation returns false silently, so telemetry and logs cover only the
            // current run's failures.
            if (!IsAutomaticRunCurrent(generation))
                return false;
            // The event was applied locally; only the ack failed. Report it
            // without marking the sync itself as broken.
            Core.Diagnostics.Telemetry.CaptureNotice(
                "clipboard applied-ack POST failed", "launcher",
                new[] { "clipboard-applied-ack-failed" });
            LogSyncErrorThrottled("Clipboard applied-ack failed: " + FormatExceptionForLog(ex) + "; event will be retried.");
            NotifyExceptionHint(ex, OperationApplyRemoteClipboard);
            return false;
        }
    }

    /// <summary>
    /// Mirrors TryNotifyAppliedAsync for events that were not applied. It uses the same gate,
    /// generation checks and timeout, but its success test is IsSuccessStatusCode, and a failure
    /// holds the event cursor.
    /// </summary>
    async Task<bool> TryNotifySkippedAsync(HttpClient client, string serverUrl, long eventId, string reason, long generation)
    {
        DiagLog.Step("CLIPBOARD", $"remote event {eventId} not applied: reason={reason}");
        try
        {
            using var skippedCts = new CancellationTokenSource(ShortRequestTimeout);
            await RequireCurrentClipboardOperationAsync();
            Task<HttpResponseMessage?> request;
            lock (_automaticConsentGate)
            {
                if (!IsAutomaticRunCurrent(generation))
                    return false;
                CurrentClipboardOperation.CheckMemory();
                request = client.PostAsJsonAsync(serverUrl + "/clipboard/skipped", new
                {
                    id = eventId,
                    platformToken = _platformToken,
                    deviceId = DeviceId,
                    reason,
                }, skippedCts.Token);
            }
            using var response = await request!;
            if (!IsAutomaticRunCurrent(generation))
                return false;
            await RequireCurrentClipboardOperationAsync();
            if (response.IsSuccessStatusCode)
                return true;
            _log($"Clipboard skipped-ack rejected: HTTP {(int)response.StatusCode}; event cursor held.");
            await NotifyStatusHintAsync(response.StatusCode);
            return false;
        }
        catch (Exception ex)
        {
            if (!IsAutomaticRunCurrent(generation))
                return false;
            Core.Diagnostics.Telemetry.CaptureNotice(
                "clipboard skipped-ack POST failed", "launcher",
                new[] { "clipboard-skipped-ack-failed" });
            LogSyncErrorThrottled("Clipboard skipped-ack failed: " + FormatExceptionForLog(ex) + "; event cursor held.");
            NotifyExceptionHint(ex, OperationApplyRemoteClipboard);
            return false;
        }
    }

    /// <summary>
    /// The bearer token is assigned, and the device and folder headers are replaced rather than
    /// added, because the client is reused and Add would pile up duplicate values. With no resolved
    /// folder, the folder header is removed.
    /// </summary>
    void ApplyClipboardHeaders(HttpClient client, string accessToken)
    {
        BeforeHeadersForQa?.Invoke();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        ReplaceHeader(client, "X-Device-Id", DeviceId);
        ReplaceHeader(client, "X-Folder-Id", ResolveClipboardFolder()?.FolderId ?? string.Empty);
    }

    /// <summary>
    /// Any status from 200 to 299 counts, for example 204 with no body.
    /// </summary>
    internal static bool IsSuccessfulAppliedAck(HttpStatusCode statusCode)
        => (int)statusCode is >= 200 and <= 299;

    static void ReplaceHeader(HttpClient client, string name, string value)
    {
        client.DefaultRequestHeaders.Remove(name);
        if (!string.IsNullOrWhiteSpace(value))
            client.DefaultRequestHeaders.Add(name, value);
    }

    /// <summary>
    /// ResponseHeadersRead makes the call complete once headers arrive, so the probe timeout covers
    /// only the wait for headers.
    /// </summary>
    async Task<HttpResponseMessage?> SendIdProbeBoundedAsync(HttpClient client, string url)
    {
        using var probeCts = new CancellationTokenSource(IdProbeTimeoutForQa);
        try
        {
            return await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, probeCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (probeCts.IsCancellationRequested)
        {
            // GetAsync token-abort is a distinct hard stall: the peer
            // accepted the connection but never returned headers.
            Core.Diagnostics.Telemetry.CaptureNotice(
                "clipboard TSPU id probe timed out waiting for response headers",
                "launcher-clipboard",
                new[] { "clipboard-tspu-id-probe-timeout" });
            throw new IOException("Clipboard id probe timed out.");
        }
    }

    /// <summary>
    /// Redirects are disabled, and pooled connections are recycled after five minutes of life or
    /// two idle. Stalls are bounded by the per-chunk cancellation tokens instead of the client
    /// timeout.
    /// </summary>
    static HttpClient CreateClipboardHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
        };
        var client = Core.ClientVersionInfo.CreateGuardedClient(handler); // nosemgrep: no-raw-httpclient-ctor
        // Whole-response timeout breaks TSPU large-response resets.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }

    /// <summary>
    /// Server returns id-only on the default GET; we issue Range
    /// chunks until total is reached. If the server uses old behaviour for some
    /// reason, the first chunk already contains the full payload.
    /// Returns null when the server reports no content (status 204 or 404
    /// -> "cleared folder" or another device cleared the slot; not an IO
    /// error).
    /// </summary>
    static async Task<ClipboardEventPayload?> ReadLatestClipboardPayloadSlicedAsync(
        HttpClient client,
        string serverUrl,
        HttpResponseMessage idResponse,
        CancellationToken cancellationToken)
    {
        // Constrain the id-JSON read on the same envelope chunk stalls use.
        using var idCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        idCts.CancelAfter(TspuTransportBudget.DefaultChunkTimeout);
        var rawIdPayload = await idResponse.Content.ReadAsByteArrayAsync(idCts.Token).ConfigureAwait(false);
        // An empty body or a non-object JSON root means there is no event, not an error.
        if (rawIdPayload.Length == 0)
            return null;
        long eventId;
        using (var doc = JsonDocument.Parse(rawIdPayload))
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            // Forward-compat: if server ever starts returning full payload
            // on the first GET, parse it directly and skip the chunk dance.
            if (root.TryGetProperty("originDeviceId", out _) ||
                root.TryGetProperty("OriginDeviceId", out _))
            {
                return JsonSerializer.Deserialize<ClipboardEventPayload>(rawIdPayload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            // The id may be "id" or "Id" and must be a positive 64-bit integer, otherwise null is
            // returned.
            if (!(root.TryGetProperty("id", out var idProp) || root.TryGetProperty("Id", out idProp)) ||
                !idProp.TryGetInt64(out eventId) ||
                eventId <= 0)
            {
                return null;
            }
        }

        using var assembled = new MemoryStream();
        long offset = 0;
        long? totalLength = null;
        var eventUrl = $"{serverUrl}/clipboard/{eventId}";
        // On the first pass the total is unknown, so bytes 0–12287 are requested. If Content-Range
        // then reports 30000, the next ranges are 12288–24575 and 24576–29999.
        while (totalLength is null || offset < totalLength)
        {
            long remaining = totalLength is null
                ? 12288
                : Math.Min(12288, totalLength.Value - offset);
            long end = offset + Math.Min(12288, remaining) - 1;
            int attempt = 0;
            // Each chunk gets up to two retries on a transport stall, with delays of 250 ms and
            // then 500 ms. A third stall, or any other error, propagates to the caller.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                chunkCts.CancelAfter(TspuTransportBudget.DefaultChunkTimeout);
                using var req = new HttpRequestMessage(HttpMethod.Get, eventUrl);
                TspuTransportBudget.ConfigureChunkRequest(req, true);
                req.Headers.Range = new RangeHeaderValue(offset, end);
                HttpResponseMessage resp;
                try
                {
                    resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, chunkCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt < 2 && !cancellationToken.IsCancellationRequested && TspuTransportBudget.IsTransportStall(ex, cancellationToken, false))
                {
                    TspuTransportBudget.RecordStreamStall();
                    await Task.Delay(TimeSpan.FromMilliseconds(250 * (attempt + 1)), cancellationToken).ConfigureAwait(false);
                    attempt++;
                    continue;
                }

                using (resp)
                {
                    // 204 or 404 on any slice means the slot was cleared mid-read, so the bytes
                    // gathered so far are dropped.
                    if (resp.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
                        return null;
                    resp.EnsureSuccessStatusCode();
                    // A 200 is accepted only on the first slice. A 200 after offset 0 fails the
                    // PartialContent check below and throws.
                    if (resp.StatusCode == HttpStatusCode.OK && offset == 0)
                    {
                        // Defensive: server ignored Range and returned full payload.
                        var rawFullPayload = await resp.Content.ReadAsByteArrayAsync(chunkCts.Token).ConfigureAwait(false);
                        return rawFullPayload.Length == 0
                            ? null
                            : JsonSerializer.Deserialize<ClipboardEventPayload>(rawFullPayload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    }
                    if (resp.StatusCode != HttpStatusCode.PartialContent)
                        throw new HttpRequestException($"Unexpected status {(int)resp.StatusCode} reading sliced clipboard event.");
                    // The total is taken only from the first 206 response, and a missing or zero
                    // total aborts the read.
                    totalLength ??= resp.Content.Headers.ContentRange?.Length is > 0
                        ? resp.Content.Headers.ContentRange!.Length!.Value
                        : throw new InvalidDataException("Missing total length on sliced clipboard response.");
                    var piece = await resp.Content.ReadAsByteArrayAsync(chunkCts.Token).ConfigureAwait(false);
                    // An empty slice would leave the offset unchanged and loop forever, so it
                    // throws instead.
                    if (piece.Length == 0)
                        throw new IOException("Empty slice received while reading clipboard event.");
                    assembled.Write(piece, 0, piece.Length);
                    // The offset advances by the bytes actually received, so a short slice makes
                    // the next Range start exactly where this one ended.
                    offset += piece.Length;
                    break;
                }
            }
        }

        // Web defaults match property names case-insensitively, the same options used on the
        // full-payload paths above.
        return JsonSerializer.Deserialize<ClipboardEventPayload>(assembled.ToArray(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    /// <summary>
    /// The new client is assigned before the old one is disposed, so the field never refers to a
    /// disposed client. The QA factory replaces the default constructor when it is set.
    /// </summary>
    void ResetClipboardHttpClient()
    {
        var previous = _httpClient;
        _httpClient = _httpClientFactoryForQa?.Invoke() ?? CreateClipboardHttpClient();
        previous.Dispose();
    }
}
