/*
 * Captures a local clipboard snapshot that is kept only if nothing changed while it was read, and
 * runs the account-key side of end-to-end clipboard sync. Capture reads the clipboard revision,
 * the write coordinator's revision and any isolated Windows text before reading. It checks all
 * three again afterwards and discards the snapshot on any difference. Rotation lets one caller in
 * at a time and first publishes this device's public key. It then mints a candidate key under
 * custody, asks the server to rotate, and on a committed outcome opens and acknowledges this
 * device's pending grants. Rollback asks the server to turn E2E off and keeps local key material.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Input;
using SkiaSharp;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services
{
    public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
    {
        /// <summary>
        /// Ties a snapshot to the revisions seen at capture time and, for borrowed data only, to
        /// the exact transfer object it was read from.
        /// </summary>
        private readonly struct ClipboardCaptureWitness
        {
            private readonly Avalonia.Input.IAsyncDataTransfer? _transfer;

            public ClipboardCaptureWitness(ClipboardRevision revision, long windowsWriterGeneration, Avalonia.Input.IAsyncDataTransfer? transfer, string? isolatedText)
            {
                Revision = revision;
                WindowsWriterGeneration = windowsWriterGeneration;
                _transfer = transfer;
                IsolatedText = isolatedText;
            }

            /// <summary>
            /// Compares by reference, so a different transfer object with identical content does
            /// not match, and a null transfer never matches.
            /// </summary>
            public bool Owns(Avalonia.Input.IAsyncDataTransfer? transfer) =>
                transfer is not null && ReferenceEquals(_transfer, transfer);

            /// <summary>
            /// True only when the capture read borrowed data, because the witness stores the
            /// transfer only in that case.
            /// </summary>
            public bool HasOwnedPayload => _transfer is not null;
            public ClipboardRevision Revision { get; }
            public long WindowsWriterGeneration { get; }
            public string? IsolatedText { get; }
        }
        /// <summary>
        /// Immutable capture result; the capture path refines it with `with` expressions (origin,
        /// hash, witness) instead of mutating it.
        /// </summary>
        private sealed record LocalClipboardSnapshot(
            string? Text,
            string? ImagePngBase64,
            string? Hash,
            ClipboardHyperlinkData? Hyperlink,
            ClipboardFileData? Files,
            ClipboardFormatsData? Formats,
            ClipboardOrigin Origin,
            ClipboardCaptureWitness Witness,
            bool HasPlainImagePayload = false)
        {
            /// <summary>
            /// Every payload is null, origin is Unknown and HasPlainImagePayload keeps its false
            /// default; only the witness is carried.
            /// </summary>
            public static LocalClipboardSnapshot Empty(ClipboardCaptureWitness witness) => new(
                null,
                null,
                null,
                null,
                null,
                null,
                ClipboardOrigin.Unknown,
                witness);
        }

        /// <summary>
        /// Returns null whenever the capture cannot be trusted, including concurrent writes,
        /// unreadable formats, failed image reads or revision drift; plainOnly is only forwarded to
        /// the text bundle capture.
        /// </summary>
        private async Task<LocalClipboardSnapshot?> GetLastClipboardTextCoreAsync(Avalonia.Input.Platform.IClipboard clipboard, bool plainOnly)
        {
            await RequireCurrentClipboardOperationAsync();
            // An odd coordinator revision abandons the capture at once. The even value seen here
            // must still match at the end, so seeing 4 here and 6 afterwards also discards the
            // result.
            var witnessedRevision = ClipboardWriteCoordinator.Revision;
            if ((witnessedRevision & 1) != 0)
            {
                return null;
            }
            // This revision is the baseline for the final consistency check and for the
            // non-syncable hash. If it cannot be read, there is nothing to compare against, so the
            // capture is dropped.
            var revision = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
            if (revision is null)
            {
                LogOriginSuppression("capture", "witness_unavailable");
                return null;
            }

            // Taken before the clipboard is read so the same text can be compared again once
            // reading is finished.
            var isolatedWindowsText = IsolatedClipboardBackend.IsEnabled
                ? IsolatedClipboardBackend.TryGetText()
                : null;
            ClipboardReadScope? captureScope = null;
            try
            {
                // The scope is disposed in the finally block, so every early return below still
                // releases it.
                captureScope = await ClipboardReadScope.OpenAsync(clipboard);
                var data = captureScope.Data;
                // Borrowed means data exists but the scope does not own it. This choice controls
                // image durability, transfer disposal, Windows readback and whether the witness
                // keeps the transfer.
                var borrowedData = data is not null && !captureScope.OwnsData;
                await RequireCurrentClipboardOperationAsync();
                LocalClipboardSnapshot localSnapshot;
                // With no readable data, any formats still reported mean content this path cannot
                // capture, so it returns null. Only a clipboard with no formats at all falls back
                // to isolated text.
                if (data == null)
                {
                    var formats = await GuardClipboardOperationAsync(
                        () => ClipboardReadScope.ReadFormatsAsync(clipboard));
                    if (formats.Count != 0)
                    {
                        return null;
                    }

                    localSnapshot = CreatePlainFallbackLocalSnapshot(isolatedWindowsText, null, false);
                }
                else
                {
                    var origin = await GuardClipboardOperationAsync(() => ReadCapturedOriginAsync(data));
                    var selected = SelectSnapshotItem(data);
                    using var imageSource = new AvaloniaClipboardImageSource(clipboard);
                    // Image material counts as durable unless the data is borrowed and not an
                    // owned image. The selected transfer is disposed on close only for owned data
                    // that is not an owned image.
                    using var captureImageSource = new CapturedItemImageSource(
                        selected,
                        imageSource,
                        // Borrowed source transfers in an owned collection are durable snapshot material.
                        !borrowedData || ClipboardImageDataTransfer.IsOwnedImage(data),
                        ownsSelectedTransfer: true,
                        disposeSelectedTransferOnClose: !borrowedData && !ClipboardImageDataTransfer.IsOwnedImage(data),
                        awaitedRevision: revision);
                    var imageRead = await GuardClipboardOperationAsync(() =>
                        TryReadClipboardImageAsPngBase64Async(
                            clipboard,
                            captureImageSource));
                    // A failed read aborts the whole capture. A successful read with an empty
                    // value just means there is no image, which is passed on as the hasImage flag
                    // below.
                    if (!imageRead.Succeeded)
                    {
                        return null;
                    }
                    // Windows readback is required only for owned data with at most one item;
                    // borrowed or multi-item data skips it.
                    using var ownedClipboardBundle = await GuardClipboardOperationAsync(() =>
                        TryCaptureTextBundleAsync(
                            clipboard,
                            selected,
                            !string.IsNullOrEmpty(imageRead.Value),
                            plainOnly,
                            requireWindowsReadback: !borrowedData &&
                                data.Items.Count <= 1));
                    // The third argument is true for any origin other than Registered. The origin
                    // read above then replaces whatever origin CreateLocalSnapshot set.
                    localSnapshot = CreateLocalSnapshot(
                        ownedClipboardBundle,
                        imageRead.Value,
                        origin != ClipboardOrigin.Registered) with
                    {
                        Origin = origin,
                    };
                    // With neither text nor image, a hash is built from the revision version and
                    // the non-marker format identifiers. For example, version 7 with formats A and
                    // B hashes "non-syncable:7:A\nB". If only ownership markers remain, the hash
                    // from CreateLocalSnapshot stays.
                    if (ownedClipboardBundle is null && string.IsNullOrEmpty(imageRead.Value))
                    {
                        var formatData = selected.Formats
                            .Select(format => format.Identifier)
                            .Where(format => !ClipboardImageDataTransfer.IsOwnershipMarkerFormat(format))
                            .ToArray();
                        if (formatData.Length > 0)
                        {
                            localSnapshot = localSnapshot with
                            {
                                Hash = LauncherHelpers.ComputeHash(
                                    $"non-syncable:{revision.Value.Version}:{string.Join('\n', formatData)}"),
                            };
                        }
                    }
                    // Suppression is only logged here; the snapshot is still returned with its
                    // non-registered origin.
                    if (origin != ClipboardOrigin.Registered)
                    {
                        LogOriginSuppression(
                            "capture",
                            origin == ClipboardOrigin.Unknown ? "origin_unknown" : "app_written");
                    }
                }

                // Any change in the clipboard revision, the coordinator revision or the isolated
                // text during the read discards the snapshot.
                var currentRevision = await GuardClipboardOperationAsync(ReadClipboardRevisionAsync);
                if (currentRevision != revision ||
                    ClipboardWriteCoordinator.Revision != witnessedRevision ||
                    (IsolatedClipboardBackend.IsEnabled && IsolatedClipboardBackend.TryGetText() != isolatedWindowsText))
                {
                    return null;
                }
                // The witness holds the transfer only for borrowed data, which makes Owns and
                // HasOwnedPayload meaningful for that case alone.
                return localSnapshot with
                {
                    Witness = new ClipboardCaptureWitness(
                        revision.Value,
                        witnessedRevision,
                        borrowedData ? data : null,
                        isolatedWindowsText),
                };
            }
            finally
            {
                captureScope?.Dispose();
            }
        }
        /// <summary>
        /// KeyVersion defaults to 0 when the server omits it; rollback treats 0 as failure.
        /// </summary>
        private sealed record ClipboardE2ePolicyDto(
            [property: JsonPropertyName("clipboardE2eEnabled")] bool ClipboardE2eEnabled,
            [property: JsonPropertyName("keyVersion")] int KeyVersion = 0);
        private sealed record PendingGrantsDto(
            [property: JsonPropertyName("keyVersion")] int KeyVersion,
            [property: JsonPropertyName("grants")] List<PendingGrantEntryDto> Grants);
        private sealed record PendingGrantEntryDto(
            [property: JsonPropertyName("deviceId")] string? DeviceId,
            [property: JsonPropertyName("publicKey")] string PublicKey);

        /// <summary>
        /// Returns false without work on a Wi-Fi shared configuration or while another rotation
        /// runs. The 0→1 CompareExchange admits one caller, and the finally resets the flag even if
        /// the core throws.
        /// </summary>
        public async Task<bool> RotateAccountKeyAsync()
        {
            if (IsWiFiSharedConfiguration()) return false;
            if (Interlocked.CompareExchange(ref _rotationActive, 1, 0) != 0) return false;
            try { return await RotateAccountKeyCoreAsync(); }
            finally { Volatile.Write(ref _rotationActive, 0); }
        }

        private async Task<bool> RotateAccountKeyCoreAsync()
        {
            var serverUrl = ServerConfig.Url;
            if (string.IsNullOrWhiteSpace(serverUrl) || !IsAuthenticated) return false;

            // Publishing swallows its own failures, so rotation continues even if the key upload
            // did not happen.
            await EnsureDeviceE2eKeyPublishedAsync(_sharedClient, serverUrl);

            // Scope the rotate response cancellation to this call. _policySignalCts is shared with
            // FetchPolicyThrottledAsync, which cancels-and-disposes it on every force-fetch.
            using var rotateCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // These locals are filled or read by the lambdas below. candidateVersion and
            // staleVersion keep int.MinValue here, so the version comparison admits any returned
            // KeyVersion and custody confirmation decides.
            AccountKey? mintedCandidate = null;
            const int UnknownVersion = int.MinValue;
            var candidateVersion = UnknownVersion;
            var staleVersion = UnknownVersion;
            var rotateRefused = false;
            ClipboardE2ePolicyDto? policy = null;

            // Four delegates: prepare custody and record the minted key, post the rotate request,
            // decide acceptance, and a final step that returns false. Only an enabled policy whose
            // version custody confirms is accepted.
            var outcome = await GuardClipboardOperationAsync(() => ExecutePolicyMutationWithCustodyAsync(
                () => TryPrepareFreshAccountKeyCustody(
                    AccountId,
                    candidateVersion,
                    staleVersion,
                    minted => mintedCandidate = minted),
                async () =>
                {
                    // Posts an empty JSON object, bounded by the 15-second token created for this
                    // call.
                    using var response = await _sharedClient.PostAsJsonAsync(
                        serverUrl + "/me/clipboard-e2e/rotate",
                        new { },
                        rotateCts.Token).ConfigureAwait(false);
                    // Only an HTTP refusal sets rotateRefused; exceptions and an undecodable body
                    // leave it false, so the minted key is kept.
                    if (!response.IsSuccessStatusCode) { rotateRefused = true; return false; }

                    policy = await response.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(rotateCts.Token).ConfigureAwait(false);
                    return policy is not null;
                },
                () => policy is not null &&
                      policy.ClipboardE2eEnabled &&
                      policy.KeyVersion >= candidateVersion &&
                      TryConfirmAccountKeyCustody(AccountId, policy.KeyVersion),
                () => Task.FromResult(false)));

            // Only forget the freshly minted key after the server has positively
            // rejected issuance. Network/decode/envelope failures keep it durable.
            if (rotateRefused) CancelFreshAccountKeyCustody(AccountId, staleVersion, mintedCandidate);
            // Grants are fetched only after a committed mutation. FulfillPendingGrantsAsync can
            // throw, and that exception propagates out of rotation.
            if (outcome != ClipboardPolicyMutationOutcome.Committed) return false;

            await FulfillPendingGrantsAsync(_sharedClient, serverUrl);
            return true;
        }

        // Publish this install's identity key before the server mints grants for it. The Windows
        // launcher used to only read back the policy, so after a fresh install the account key was
        // provisioned here (via /me/token) while the launcher device public key was never
        // uploaded — every OPEN then failed as recipient_unknown and rotation refused with "No devices
        // to wrap". Mirrors VellaTor.Launcher.Mac.Clipboard.ClipboardSyncCoordinator.EnsureDeviceKeyPublishedAsync.
        private async Task EnsureDeviceE2eKeyPublishedAsync(HttpClient client, string serverUrl)
        {
            // Without a device token or device id, the method returns silently and nothing is
            // published.
            var session = await ResolveClipboardAccountSessionAsync(serverUrl);
            if (session?.DeviceToken is not { Length: > 0 } deviceToken) return;

            var deviceId = ResolveSessionDeviceId(session);
            if (string.IsNullOrWhiteSpace(deviceId)) return;

            try
            {
                // Loads the stored identity or creates one. An identity bound to another device
                // id, or one whose material does not validate, stops the publish without error.
                var keyPair = DeviceIdentity.Load() ?? DeviceIdentity.EnsureCreated(deviceId);
                if (keyPair.PublicKey.DeviceId != deviceId || !keyPair.TryValidateMaterial()) return;
                keyPair.LogIdentity("publish", deviceId);
                var publicKey = keyPair.PublicKey.ToBase64();
                var auth = await GuardClipboardOperationAsync(
                    () => PrepareClipboardAccountRequestAsync(session, serverUrl));
                var endpoint = $"{serverUrl}/devices/{Uri.EscapeDataString(deviceId)}/e2e-public-key";
                var request = ClipboardRequest(
                    auth.Session,
                    HttpMethod.Put,
                    endpoint,
                    new { publicKey },
                    deviceBound: true);
                // When the retry tracker declines, the request is never sent.
                if (!_clipboardAccountRetry.TryMarkAccepted(
                        request, auth.OperationToken, publicKey))
                {
                    return; // A newer generation or an equivalent accepted publish won.
                }
                // Device id and bearer token are added after the tracker has recorded the request.
                request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {deviceToken}");
                // The response status is not inspected; the session is confirmed once any response
                // arrives.
                using var response = await client.SendAsync(request);
                ClipboardSessionMaintenance.ConfirmAcceptedSession(auth.Session);
            }
            catch (Exception ex)
            {
                // Every exception is attributed and swallowed, so a failed publish never fails
                // rotation.
                GlobalExceptionHandler.AttributeBestEffortFault(ex, "clipboard_device_key_publish");
            }
        }

        // Same-install pickup: fetch THIS device's unopened account-key grants and open them with the
        // local identity key. An unfulfillable client grant is an explicit repair condition;
        // incomplete or malformed server data escapes so its retry resets the caller.
        private async Task FulfillPendingGrantsAsync(HttpClient client, string serverUrl)
        {
            // Same token and device-id guard as publishing; a missing value returns quietly.
            var session = await ResolveClipboardAccountSessionAsync(serverUrl);
            if (session?.DeviceToken is not { Length: > 0 } deviceToken) return;

            var deviceId = ResolveSessionDeviceId(session);
            if (string.IsNullOrWhiteSpace(deviceId)) return;

            try
            {
                // One 15-second token covers both the GET and reading its body.
                using var getCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var resp = await GuardClipboardOperationAsync(
                    () => client.GetAsync(serverUrl + "/me/account-key/pending-grants", getCts.Token));
                // An HTTP error is logged and returned without throwing, unlike exceptions, which
                // are rethrown below.
                if (!resp.IsSuccessStatusCode)
                {
                    LogClipboardFault(
                        "clipboard_open",
                        $"grants endpoint HTTP {(int)resp.StatusCode}",
                        FaultKind.RemoteService);
                    return;
                }

                var grants = await GuardClipboardOperationAsync(
                    () => resp.Content.ReadFromJsonAsync<PendingGrantsDto>(getCts.Token));
                if (grants is null || grants.Grants.Count == 0) return;
                var envelopes = TryOpenAccountKeyGrants(grants);
                // Grants that could not be opened are counted as the difference; 3 grants with 2
                // opened gives 1.
                var unfulfillableGrants = grants.Grants.Count - envelopes.Count;

                ClipboardTransportDiagnostics("open_grants_fetched", $"total={grants.Grants.Count} fulfillable={envelopes.Count} unfulfillable={unfulfillableGrants} keyVersion={grants.KeyVersion}");
                // When nothing could be opened, the only effect is a classified telemetry report;
                // nothing is acknowledged.
                if (envelopes.Count == 0)
                {
                    if (unfulfillableGrants > 0)
                    {
                        // The next launcher foreground cycle can repair the server
                        // state after rotation; do not present that as user data loss.
                        FaultTelemetry.ReportClassified(
                            new InvalidOperationException(
                                "clipboard_key_envelope_missing:" +
                                $"total={grants.Grants.Count}:keyVersion={grants.KeyVersion}"),
                            "clipboard_key_envelope_missing",
                            FaultKind.DataContract);
                    }
                    return;
                }

                // Only the opened envelopes are sent, under the fetched key version; unopened
                // grants are not acknowledged.
                using var putCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var ackResp = await GuardClipboardOperationAsync(
                    () => client.PutAsJsonAsync(
                        serverUrl + "/me/account-key-envelopes",
                        new { keyVersion = grants.KeyVersion, envelopes },
                        putCts.Token));
                // A refused acknowledgement is logged and not thrown.
                if (!ackResp.IsSuccessStatusCode)
                {
                    LogClipboardFault(
                        "clipboard_unsealing",
                        $"grant acknowledgement HTTP {(int)ackResp.StatusCode}",
                        FaultKind.RemoteService);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Every exception is attributed, logged and rethrown wrapped with its type name,
                // so callers such as rotation see the failure.
                GlobalExceptionHandler.AttributeBestEffortFault(ex, "clipboard_unsealing");
                LogClipboardFault(
                    "clipboard_open",
                    ex.Message);
                throw new InvalidOperationException($"clipboard_grant_processing_failed:{ex.GetType().Name}", ex);
            }
        }

        /// <summary>
        /// Returns true only when the server confirms E2E is off with a positive key version and
        /// local custody of that version is confirmed.
        /// </summary>
        private async Task<bool> RollBackClipboardEnableAsync(HttpClient client, string serverUrl, CancellationToken ct)
        {
            ClipboardDiagnostics("rollback_policy_post_begin");
            try
            {
                var auth = await GuardClipboardOperationAsync(
                    () => PrepareClipboardAccountRequestAsync(serverUrl));
                using var request = ClipboardRequest(
                    auth.Session,
                    HttpMethod.Post,
                    serverUrl + "/me/clipboard-e2e",
                    new { clipboardE2eEnabled = false },
                    deviceBound: true);
                // When the retry tracker declines the operation, the request is not sent and the
                // result is false.
                if (!_clipboardAccountRetry.TryBeginOperation(request, auth.OperationToken))
                {
                    return false;
                }
                using var response = await client.SendAsync(request, ct);
                // The session is confirmed as soon as a response arrives, before its status is
                // checked.
                ClipboardSessionMaintenance.ConfirmAcceptedSession(auth.Session);
                if (!response.IsSuccessStatusCode)
                {
                    ClipboardDiagnostics($"rollback_policy_post_refused http={(int)response.StatusCode}");
                    return false;
                }

                var policy = await response.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(ct);
                if (policy is null)
                {
                    ClipboardDiagnostics("rollback_policy_post_invalid");
                    return false;
                }

                var succeeded = !policy.ClipboardE2eEnabled &&
                                policy.KeyVersion > 0 &&
                                TryConfirmAccountKeyCustody(AccountId, policy.KeyVersion);
                // Rollback is fail-closed: if the server returns to plaintext after an
                // envelope hand-off attempt, local key material stays. It is still needed
                // to open the old envelopes; it must not be treated as permission to send
                // new clipboard plaintext while the server says E2E is off.
                ClipboardDiagnostics($"rollback_policy_post_end ok={succeeded}");
                return succeeded;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // Only HTTP, cancellation and invalid-operation exceptions are turned into false;
                // any other exception propagates to the caller.
                GlobalExceptionHandler.AttributeBestEffortFault(ex, "clipboard_e2e_policy");
                ClipboardDiagnostics($"rollback_policy_post_exception type={ex.GetType().Name}");
                return false;
            }
        }
    }
}
