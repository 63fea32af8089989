/*
 * Uploads a file as an end-to-end sealed share link and revokes links. UploadAsync checks the
 * inputs, gets an account session, hashes and seals the file into a temp file, and creates the
 * link on the relay with a fingerprint. It then uploads only the chunks the relay does not yet
 * hold, completes the link, and records it locally. The _upload source ties one upload to its
 * cancellation, and _lifetime ends both uploads and revokes. SendAsync turns each HTTP reply into
 * either a parsed body or a failure outcome that UploadAsync returns unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Creates and revokes share links. A file is sealed with the share-link protocol (version 1)
/// under a fresh key that never leaves this device except in the link's "#k=" fragment, then
/// uploaded as a resumable chunked upload (POST /share-links, PUT chunks, POST complete). One upload
/// runs at a time; CancelUpload cancels it, Close ends the coordinator's lifetime.
/// </summary>
internal sealed partial class ShareLinkCoordinator(Func<string, Task<ShareLinkAccountSession?>> accountSession, Func<string?> deviceId)
{
    private const int MaxDownloads = 10;
    private const long RelayChunkBytes = 4 * 1024 * 1024;
    private const string WireFileName = "encrypted-file";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly CancellationTokenSource _lifetime = new();
    private CancellationTokenSource? _upload;

    /// <summary>
    /// The field is cleared before Cancel, so a second call finds null and does nothing; disposal
    /// stays with the using in UploadAsync.
    /// </summary>
    public void CancelUpload() => Interlocked.Exchange(ref _upload, null)?.Cancel();

    public void Close()
    {
        CancelUpload();
        if (!_lifetime.IsCancellationRequested) _lifetime.Cancel();
    }

    public async Task<ShareLinkUploadOutcome> UploadAsync(
        string serverUrl, string filePath, string? recipientEmail, int expiresInHours,
        IProgress<int> progress, string? noteText = null)
    {
        if (_lifetime.IsCancellationRequested) return ShareLinkUploadOutcome.CreateLifecycleEnded();
        if (!TryNormalizeOptionalEmail(recipientEmail, out var recipient)) return ShareLinkUploadOutcome.CreateInvalidRecipient();
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl).TrimEnd('/');
        // Zero or negative hours, or a base that is not an absolute URI, stop here before any
        // session lookup or file work.
        if (expiresInHours <= 0 || !Uri.TryCreate(apiBase, UriKind.Absolute, out _)) return ShareLinkUploadOutcome.CreateInvalidRequest();
        var session = await accountSession(apiBase).ConfigureAwait(false);
        if (session is null) return ShareLinkUploadOutcome.CreateNoSession();

        using var upload = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Installing this upload's source cancels any upload still in flight. Linking it to
        // _lifetime lets Close cancel it as well.
        Interlocked.Exchange(ref _upload, upload)?.Cancel();
        var ct = upload.Token;
        var sealedPath = Path.Combine(Path.GetTempPath(), "vellator-share-" + Guid.NewGuid().ToString("N") + ".bin");
        // The 32-byte head and the 8-byte tail go to EncryptAsync as separate arguments, and the
        // link fragment carries all 40 bytes as hex.
        var secret = RandomNumberGenerator.GetBytes(40);
        try
        {
            // Plain hash first, then the sealed copy; a file that changes in between fails the seal.
            var plainLength = new FileInfo(filePath).Length;
            string plainHash;
            await using (var plain = File.OpenRead(filePath))
                plainHash = Convert.ToHexString(await SHA256.HashDataAsync(plain, ct).ConfigureAwait(false));
            ShareLinkE2eProtocol.Output wire;
            await using (var plain = File.OpenRead(filePath))
            await using (var sealedFile = File.Create(sealedPath))
                wire = await ShareLinkE2eProtocol.EncryptAsync(plain, sealedFile, Path.GetFileName(filePath).Normalize(NormalizationForm.FormC),
                    plainLength, plainHash, secret.AsMemory(0, 32), secret.AsMemory(32), ct).ConfigureAwait(false);

            using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            var operationId = Guid.NewGuid().ToString("N");
            var created = await SendAsync(http, HttpMethod.Post, apiBase + "/share-links", JsonContent.Create(new
            {
                operationId, route = "chunked", originalFileName = WireFileName, sizeBytes = wire.WireSizeBytes,
                contentHash = wire.WireHash, chunkSizeBytes = RelayChunkBytes, encryptionVersion = ShareLinkE2eProtocol.Version,
                fingerprint = Fingerprint(session.OwnerUserId, deviceId() ?? string.Empty, wire, expiresInHours, recipient),
                recipientEmail = recipient, expiresInHours, maxDownloads = MaxDownloads, noteText, hasPrivacySecret = false,
            }), ct).ConfigureAwait(false);
            if (created.Failure is { } createFailure) return createFailure;
            var state = created.Body;
            // The relay's reply decides the chunk count and chunk size; RelayChunkBytes is only
            // the size requested. uploadedChunkIndexes lets a resumed creation skip chunks the
            // relay already holds.
            var id = state.GetProperty("id").GetString()!;
            var total = state.GetProperty("totalChunks").GetInt32();
            var chunkBytes = state.GetProperty("chunkSizeBytes").GetInt64();
            var uploaded = state.GetProperty("uploadedChunkIndexes").EnumerateArray().Select(e => e.GetInt32()).ToHashSet();
            // One buffer serves every chunk; each PUT is awaited before the next read overwrites
            // it.
            var buffer = new byte[chunkBytes];
            await using (var sealedFile = File.OpenRead(sealedPath))
            {
                for (var index = 0; index < total; index++)
                {
                    if (uploaded.Contains(index)) continue;
                    // For example, a 10 MiB wire file with 4 MiB chunks gives 3 chunks. Index 2
                    // starts at 8 MiB and reads min(4, 10 − 8) = 2 MiB. index * chunkBytes is
                    // computed as a long, so large offsets do not overflow.
                    sealedFile.Position = index * chunkBytes;
                    var size = (int)Math.Min(chunkBytes, wire.WireSizeBytes - index * chunkBytes);
                    await sealedFile.ReadExactlyAsync(buffer.AsMemory(0, size), ct).ConfigureAwait(false);
                    var put = await SendAsync(http, HttpMethod.Put, $"{apiBase}/share-links/{Uri.EscapeDataString(id)}/chunks/{index}",
                        new ByteArrayContent(buffer, 0, size), ct).ConfigureAwait(false);
                    if (put.Failure is { } putFailure) return putFailure;
                    uploaded.Add(index);
                    // The count includes chunks the relay already had, so the percentage reflects
                    // total progress. With 4 chunks, 1 already held and 1 sent now, it reports 50.
                    // 100L keeps the product in long.
                    progress.Report((int)(uploaded.Count * 100L / total));
                }
            }
            var done = await SendAsync(http, HttpMethod.Post, $"{apiBase}/share-links/{Uri.EscapeDataString(id)}/complete", null, ct).ConfigureAwait(false);
            if (done.Failure is { } completeFailure) return completeFailure;
            // The fragment is "k=" followed by 80 lowercase hex characters for the 40 secret
            // bytes.
            var link = new ShareLinkResponse(id, done.Body.GetProperty("token").GetString()!, done.Body.GetProperty("expiresAtUtc").GetDateTimeOffset())
            {
                E2eFragment = "k=" + Convert.ToHexString(secret).ToLowerInvariant(),
                OriginalFileName = Path.GetFileName(filePath),
                SizeBytes = plainLength,
                RecipientEmail = recipient,
                CreatedAtUtc = DateTimeOffset.UtcNow,
            };
            var url = PublicShareLinkUrl.Format(apiBase, link.Token, link.E2eFragment);
            var saved = true;
            // A failed local record does not fail the upload; the link exists on the relay, and
            // LocalRecoverySaved reports the loss.
            try { ShareLinkLocalStore.Record(id, new ShareLinkLocalStore.Entry(url, filePath, link.OriginalFileName, plainLength)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { saved = false; }
            return new ShareLinkUploadOutcome(HttpStatusCode.OK, string.Empty, link, false, false, false, LocalRecoverySaved: saved);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // If _lifetime is cancelled, Close caused the stop. Otherwise CancelUpload or a newer
            // upload did.
            return _lifetime.IsCancellationRequested ? ShareLinkUploadOutcome.CreateLifecycleEnded() : ShareLinkUploadOutcome.CreateCancelled();
        }
        catch (HttpRequestException)
        {
            // No HTTP reply at all is reported as ServiceUnavailable with NoResponse set.
            return new ShareLinkUploadOutcome(HttpStatusCode.ServiceUnavailable, string.Empty, null, false, false, false, NoResponse: true);
        }
        finally
        {
            // The byte array is wiped on every exit path, including failures and cancels.
            CryptographicOperations.ZeroMemory(secret);
            // The field is cleared only if it still holds this upload, so a newer upload that
            // replaced it keeps its source.
            Interlocked.CompareExchange(ref _upload, null, upload);
            // The sealed temp copy is removed whatever the outcome; a delete that fails is
            // ignored.
            try { File.Delete(sealedPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Revokes a link under the given bearer: POST /share-links/{id}/revoke.</summary>
    public async Task<ShareLinkRevokeOutcome> RevokeAsync(string serverUrl, string linkId, string? bearer)
    {
        if (_lifetime.IsCancellationRequested) return ShareLinkRevokeOutcome.CreateLifecycleEnded();
        if (string.IsNullOrWhiteSpace(linkId)) return ShareLinkRevokeOutcome.CreateInvalidRequest();
        if (string.IsNullOrWhiteSpace(bearer)) return ShareLinkRevokeOutcome.CreateNoSession();
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl).TrimEnd('/');
        using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, apiBase + "/share-links/" + Uri.EscapeDataString(linkId) + "/revoke");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        try
        {
            // Revoke waits only on _lifetime, so CancelUpload does not stop it, but Close does.
            using var response = await http.SendAsync(request, _lifetime.Token).ConfigureAwait(false);
            // The flags record success, a 400 reply and a 401 reply in that order.
            return new ShareLinkRevokeOutcome(response.StatusCode, response.IsSuccessStatusCode,
                response.StatusCode == HttpStatusCode.BadRequest, response.StatusCode == HttpStatusCode.Unauthorized, false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return ShareLinkRevokeOutcome.CreateLifecycleEnded();
        }
    }

    // The link's receipt: the operation fingerprint under version 1, as the relay stores it.
    private static string Fingerprint(string accountId, string device, ShareLinkE2eProtocol.Output wire, int expiresInHours, string? recipient)
    {
        // The fingerprint covers the sealed wire file (fixed name, wire size, wire hash) and the
        // link options, never the plain name or plain hash.
        var operation = SendOperationFingerprint.ComputeShareLink(new SendOperation.FileToLink(
            new SendFileIdentity("verified-private-snapshot", WireFileName, wire.WireSizeBytes, wire.WireHash),
            new SendDestination.ShareLink(new SendShareLinkOptions(expiresInHours, MaxDownloads, recipient)), null),
            accountId, device, SendShareLinkLookupRoute.Chunked);
        // A version line is prefixed before hashing, so the same operation yields a different
        // digest under another protocol version.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("share-link-e2e-version\n1\n" + operation)));
    }

    private static async Task<(JsonElement Body, ShareLinkUploadOutcome? Failure)> SendAsync(
        HttpClient http, HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return (JsonDocument.Parse(text).RootElement.Clone(), null);
        var code = TryCode(text);
        // A 401 sets the outcome's first flag. A 400 with a known code maps to its specific
        // outcome. Anything else carries the status and the relay's code, or the raw body when
        // there is no code.
        return (default, response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new ShareLinkUploadOutcome(response.StatusCode, text, null, true, false, false),
            HttpStatusCode.BadRequest when code == "invalid_recipient" => ShareLinkUploadOutcome.CreateInvalidRecipient(),
            HttpStatusCode.BadRequest when code == "invalid_share_link_request" => ShareLinkUploadOutcome.CreateInvalidRequest(),
            _ => new ShareLinkUploadOutcome(response.StatusCode, code ?? text, null, false, false, false),
        });
    }

    /// <summary>
    /// Yields the "code" property of a JSON object body. A body that is not JSON, or not an object,
    /// or lacks the property gives null.
    /// </summary>
    private static string? TryCode(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
