/*
 * Fetches one clipboard history event from the server by id, opens it if it is encrypted, and then
 * either passes it to a preview callback or writes it to the local clipboard. After writing, it
 * reads the clipboard back to check the result and acknowledges the apply to the server when
 * another device created the event. Only one sync runs at a time, using the shared _syncInProgress
 * flag. Each successful write stores the applied content's hash in both _lastLocalClipboardHash
 * and _lastAppliedRemoteHash.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using A = Avalonia;
using AC = Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using AM = Avalonia.Media;
using Avalonia.Platform;
using SkiaSharp;
using VellaTor.Core.Clipboard;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using AMI = Avalonia.Media.Immutable;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Holds the session token and device id; DeviceId starts as an empty string rather than null.
    /// </summary>
    private sealed class ClipboardClaimPayload
    {
        public string? AccountSessionToken { get; set; }
        public string DeviceId { get; set; } = "";
    }

    /// <summary>
    /// Status defaults to "applied"; VariantApplied and CanMutate are nullable, so they can be left
    /// unset.
    /// </summary>
    private sealed class ClipboardApplyPayload
    {
        public string? AccountSessionToken { get; set; }
        public string DeviceId { get; set; } = "";
        public long EventId { get; set; }
        public string ContentType { get; set; } = "";
        public string Status { get; set; } = "applied";
        public long ClipboardSessionGeneration { get; set; }
        public string? VariantApplied { get; set; }
        public bool? CanMutate { get; set; }
    }

    /// <summary>
    /// A non-null previewReader selects preview mode: no clipboard is resolved, the request is
    /// capped at 30 seconds, the body is streamed, and the method returns once the callback has
    /// seen the payload. Otherwise the event is written to the clipboard, using
    /// completionCancellationToken for the writes when one is supplied.
    /// </summary>
    private async Task<ClipboardHistoryActionResult> ApplyHistoryEventCoreAsync(
        long eventId,
        Action<ClipboardEventPayload>? previewReader,
        CancellationToken cancellationToken,
        CancellationToken? completionCancellationToken)
    {
        // Zero and negative ids are rejected before any network or clipboard work.
        if (eventId <= 0)
            return ClipboardHistoryActionResult.Failure("invalid_event");

        IClipboard? clipboard = previewReader == null ? _clipboardResolver() : null;
        if (previewReader == null && clipboard == null)
            return ClipboardHistoryActionResult.Failure("clipboard_unavailable");

        // Cancels when either the caller's token or the account lifecycle token captured now
        // fires.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _auth.CaptureAccountLifecycleToken());
        // This is built before the parameter is replaced by the linked token below. Clipboard
        // writes therefore follow the original caller token (or completionCancellationToken) plus
        // the lifecycle token, and are not subject to the preview cap.
        using var completionLifetime = CancellationTokenSource.CreateLinkedTokenSource(
            completionCancellationToken ?? cancellationToken,
            _auth.CaptureAccountLifecycleToken());

        if (previewReader != null)
            linkedCts.CancelAfter(TimeSpan.FromSeconds(30));

        cancellationToken = linkedCts.Token;
        cancellationToken.ThrowIfCancellationRequested();
        var serverUrl = ServerUrl;

        // A client from _httpClientFactoryForQa takes precedence when that factory is set; either
        // way the client is disposed on exit.
        using var http = _httpClientFactoryForQa?.Invoke() ?? CreateClipboardHttpClient();
        http.Timeout = TimeSpan.FromSeconds(30);
        // Aborts in-flight requests as soon as the linked token fires, on top of the per-call
        // token.
        using var cancelRegistration = cancellationToken.Register(http.CancelPendingRequests);

        // Claims the flag by swapping 0 to 1, polling every 50 ms. A cancelled wait throws before
        // the try block, so the finally never clears a flag this call did not take.
        while (Interlocked.CompareExchange(ref _syncInProgress, 1, 0) != 0)
            await Task.Delay(50, cancellationToken);

        try
        {
            // Opens an operation scope that is disposed on exit and waits for admission before any
            // server call.
            using var operation = BeginClipboardOperation(false, null, null);
            await CurrentClipboardOperation.AdmitAsync();

            var session = await ResolveClipboardAccountSessionAsync(serverUrl);
            cancellationToken.ThrowIfCancellationRequested();
            if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
                return ClipboardHistoryActionResult.Failure("authentication_required");

            // Called after each await, so results are only acted on while the operation is still
            // current for this session.
            Task EnsureCurrentAsync() => EnsureClipboardOperationCurrentAsync(session, cancellationToken);

            await EnsureCurrentAsync();
            // The resolved device id is stored in the shared _effectiveDeviceId field.
            _effectiveDeviceId = await ClipboardStorageAsync(() => ResolveEffectiveDeviceId(session));
            ApplyClipboardHeaders(http, session.AccessToken);
            await EnsureAccountUserIdAsync(http, serverUrl);
            await EnsureCurrentAsync();

            // Any decision other than Allow, given the server user id, the session owner and the
            // configured user id, ends the call.
            if (ClipboardAccountPrincipalPolicy.Decide(_serverAccountUserId, session.OwnerUserId, ConfiguredUserId) != ClipboardAccountPrincipalDecision.Allow)
                return ClipboardHistoryActionResult.Failure("account_identity_unavailable");

            // Preview reads headers only so that ClipboardHistoryPreview can stream the body;
            // apply mode buffers the whole response.
            using var response = await http.GetAsync(
                $"{serverUrl}/clipboard/{eventId}",
                previewReader == null ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            await EnsureCurrentAsync();
            // For example, a 404 response yields "http_404".
            if (!response.IsSuccessStatusCode)
                return ClipboardHistoryActionResult.Failure($"http_{(int)response.StatusCode}");

            ClipboardEventPayload? payload = previewReader == null
                ? await response.Content.ReadFromJsonAsync<ClipboardEventPayload>(cancellationToken)
                : await ClipboardHistoryPreview.ReadPayloadAsync(response.Content, cancellationToken);
            await EnsureCurrentAsync();
            // A payload for a different id is treated the same as a missing one.
            if (payload == null || payload.Id != eventId)
                return ClipboardHistoryActionResult.Failure("event_unavailable");

            // Captured before payload may be replaced by its opened form, because the rich-bundle
            // branch depends on the original encryption flag.
            var encrypted = payload.Encrypted;
            if (encrypted)
            {
                var encryptedPayload = payload;
                // An out value cannot leave the lambda, so the result and the opened payload come
                // back together as a tuple.
                var (openResult, openedPayload) = await ClipboardStorageAsync(() => (TryOpenEncryptedEvent(encryptedPayload, out var opened), opened));
                if (openResult != EncryptedOpenResult.Opened)
                    return ClipboardHistoryActionResult.Failure("content_locked");
                payload = openedPayload;
            }

            await EnsureCurrentAsync();
            // In preview mode the decrypted payload goes only to the callback; nothing is written.
            if (previewReader != null)
            {
                previewReader(payload);
                await EnsureCurrentAsync();
                return ClipboardHistoryActionResult.Success;
            }

            if (clipboard == null)
                return ClipboardHistoryActionResult.Failure("clipboard_unavailable");

            VellaTor.Core.Clipboard.ClipboardBundle? historyRichBundle = null;
            // The rich path needs an encrypted text event whose decrypted rich bundle decodes and
            // matches the event's plain text.
            if (encrypted
                && !string.IsNullOrWhiteSpace(payload.DecryptedRichBundleBase64)
                && string.Equals(payload.ContentType, ContentTypeText, StringComparison.Ordinal)
                && TryDecodeMatchingRichExtension(payload.DecryptedRichBundleBase64, payload.Text, out historyRichBundle)
                && historyRichBundle != null)
            {
                var historyPlainText = payload.Text;
                using (historyRichBundle)
                {
                    // The clipboard is snapshotted before writing so the plain fallback can judge
                    // later changes; this is skipped for the isolated backend.
                    var previousSnapshot = IsolatedClipboardBackend.IsEnabled
                        ? null
                        : await TryReadLocalClipboardAsync(clipboard);
                    var bundleHash = historyRichBundle.BundleSha256;

                    // The rich bundle counts only if both the write and the read-back verification
                    // succeed. With the isolated backend enabled, this step is skipped and the
                    // plain fallback runs directly.
                    if (!IsolatedClipboardBackend.IsEnabled
                        && await TryApplyRemoteClipboardAsync(OperationApplyRemoteClipboard, () => WriteRichClipboardAsync(clipboard, historyRichBundle!, completionLifetime.Token))
                        && await GuardClipboardOperationAsync(() => VerifyAppliedRichClipboardAsync(clipboard, historyRichBundle!)))
                    {
                        await EnsureCurrentAsync();
                        _lastLocalClipboardHash = bundleHash;
                        _lastAppliedRemoteHash = bundleHash;
                        // Events from this device are not acknowledged. A failed acknowledgement
                        // turns the result into a failure even though the clipboard was already
                        // written.
                        if (!string.Equals(payload.OriginDeviceId, DeviceId, StringComparison.Ordinal)
                            && !await TryNotifyAppliedAsync(http, serverUrl, eventId, payload.ContentType ?? ContentTypeText,
                                Interlocked.Read(ref _clipboardSessionGeneration), "rich", true))
                            return ClipboardHistoryActionResult.Failure("applied_ack_failed");
                        return ClipboardHistoryActionResult.Success;
                    }

                    await EnsureCurrentAsync();
                    bool fallbackAllowed;
                    // With the isolated backend, fallback needs only non-empty text.
                    if (IsolatedClipboardBackend.IsEnabled)
                    {
                        fallbackAllowed = !string.IsNullOrEmpty(historyPlainText);
                    }
                    else
                    {
                        // Otherwise fallback is refused when the clipboard cannot be read, or when
                        // its value is unexpected compared with the earlier snapshot and the
                        // bundle's plain text.
                        var fallbackSnapshot = await TryReadLocalPlainFallbackClipboardAsync(clipboard);
                        fallbackAllowed = fallbackSnapshot != null
                            && !IsUnexpectedPlainFallbackClipboardValue(fallbackSnapshot, previousSnapshot, historyRichBundle.PlainText);
                    }

                    // The fallback text must read back exactly, compared ordinally.
                    if (!fallbackAllowed
                        || !await TryApplyRemoteClipboardAsync(OperationApplyRemoteClipboard, () => SetClipboardTextAsync(clipboard, historyPlainText, completionLifetime.Token))
                        || !string.Equals(await GuardClipboardOperationAsync(() => ReadAppliedTextAsync(clipboard)), historyPlainText, StringComparison.Ordinal))
                        return ClipboardHistoryActionResult.Failure("verification_failed");

                    await EnsureCurrentAsync();
                    // Hashes the plain text rather than the bundle, since plain text is what ended
                    // up on the clipboard; the acknowledgement reports the "plain" variant.
                    var plainHash = LauncherHelpers.ComputeHash(historyPlainText);
                    _lastLocalClipboardHash = plainHash;
                    _lastAppliedRemoteHash = plainHash;
                    if (!string.Equals(payload.OriginDeviceId, DeviceId, StringComparison.Ordinal)
                        && !await TryNotifyAppliedAsync(http, serverUrl, eventId, payload.ContentType ?? ContentTypeText,
                            Interlocked.Read(ref _clipboardSessionGeneration), "plain", true))
                        return ClipboardHistoryActionResult.Failure("applied_ack_failed");
                    return ClipboardHistoryActionResult.PlainTextFallbackSuccess;
                }
            }

            if (string.Equals(payload.ContentType, ContentTypeImagePng, StringComparison.Ordinal))
            {
                // A missing or undecodable image payload fails before anything is published.
                if (string.IsNullOrWhiteSpace(payload.PayloadBase64)
                    || !TryDecodeImagePayload(payload.PayloadBase64, out var bitmap, out var imageBytes))
                    return ClipboardHistoryActionResult.Failure("verification_failed");

                using var image = new ClipboardImagePublication(bitmap, imageBytes, null, 536870912);
                // Verification compares against the decoded image bytes.
                if (!await TryApplyRemoteClipboardAsync(OperationApplyRemoteClipboard, () => PublishClipboardImageAsync(clipboard, image, completionLifetime.Token))
                    || !await VerifyAppliedClipboardImageAsync(clipboard, imageBytes))
                    return ClipboardHistoryActionResult.Failure("verification_failed");

                await EnsureCurrentAsync();
                // The hash is taken over the base64 string, not the raw image bytes.
                _lastLocalClipboardHash = LauncherHelpers.ComputeHash(payload.PayloadBase64);
                _lastAppliedRemoteHash = _lastLocalClipboardHash;
                if (!string.Equals(payload.OriginDeviceId, DeviceId, StringComparison.Ordinal)
                    && !await TryNotifyAppliedAsync(http, serverUrl, eventId, payload.ContentType ?? ContentTypeText,
                        Interlocked.Read(ref _clipboardSessionGeneration), null, true))
                    return ClipboardHistoryActionResult.Failure("applied_ack_failed");
                return ClipboardHistoryActionResult.Success;
            }

            // Every other event type lands here and fails when it carries no non-blank text.
            if (string.IsNullOrWhiteSpace(payload.Text)
                || !await TryApplyRemoteClipboardAsync(OperationApplyRemoteClipboard, () => SetClipboardTextAsync(clipboard, payload.Text, completionLifetime.Token)))
                return ClipboardHistoryActionResult.Failure("content_unavailable");

            // Read back and compared ordinally with the event text.
            var appliedText = await ReadAppliedTextAsync(clipboard);
            await EnsureCurrentAsync();
            if (!string.Equals(appliedText, payload.Text, StringComparison.Ordinal))
                return ClipboardHistoryActionResult.Failure("verification_failed");

            _lastLocalClipboardHash = LauncherHelpers.ComputeHash(payload.Text);
            _lastAppliedRemoteHash = _lastLocalClipboardHash;
            // When rich formatting was expected but only text was written, the "plain" variant is
            // reported and the call returns PlainTextFallbackSuccess.
            if (!string.Equals(payload.OriginDeviceId, DeviceId, StringComparison.Ordinal)
                && !await TryNotifyAppliedAsync(http, serverUrl, eventId, payload.ContentType ?? ContentTypeText,
                    Interlocked.Read(ref _clipboardSessionGeneration), payload.RichFormatExpected ? "plain" : null, true))
                return ClipboardHistoryActionResult.Failure("applied_ack_failed");

            return payload.RichFormatExpected
                ? ClipboardHistoryActionResult.PlainTextFallbackSuccess
                : ClipboardHistoryActionResult.Success;
        }
        finally
        {
            // Releases the sync flag on every exit from the try block, including early returns and
            // exceptions.
            Interlocked.Exchange(ref _syncInProgress, 0);
        }
    }
}
