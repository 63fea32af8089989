/*
 * Builds and sends the agent's multipart upload requests: a single-file POST to /upload and a
 * batch POST to /upload-batch. SingleUploadEnvelopeBytes and SendSingleAsync both lay out their
 * parts through AddSingleUploadParts, so the measured envelope matches the real request.
 * SendSingleAsync streams the file and can wrap it so a callback sees bytes as they are handed to
 * the transport. Both send methods call a prepared dispatcher if one is given, else a plain
 * dispatcher, else SendAsync directly.
 */
namespace VellaTor.Agent;

using System.Net.Http.Json;

internal static class UploadAttemptTransport
{
    /// <summary>
    /// Measures the request body minus the file bytes by building the same form around an empty
    /// part, which leaves only part headers and boundaries. It throws if the content cannot report
    /// a length.
    /// </summary>
    public static long SingleUploadEnvelopeBytes(string relativePath)
    {
        using var form = new MultipartFormDataContent();
        AddSingleUploadParts(form, new ByteArrayContent([]), relativePath);
        return form.Headers.ContentLength
            ?? throw new InvalidOperationException("The single-upload envelope has no computable length.");
    }

    private static void AddSingleUploadParts(
        MultipartFormDataContent form, HttpContent file, string relativePath)
    {
        // The part's filename is only the last path segment; the full relative path travels in its
        // own UTF-8 text part.
        form.Add(file, "file", Path.GetFileName(relativePath));
        form.Add(new StringContent(relativePath, System.Text.Encoding.UTF8), "relativePath");
    }

    public static async Task<HttpResponseMessage> SendSingleAsync(
        HttpClient httpClient, string serverUrl, string uploadObjectPath, string relativePath,
        string operationId, string? logicalContentHash, int? declaredBaseVersion,
        CancellationToken cancellationToken,
        Func<Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>>? dispatch = null,
        Action<long>? onCumulativeBytesSent = null,
        Func<HttpRequestMessage, Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>>? preparedDispatch = null,
        Func<Stream>? openRead = null,
        TimeProvider? progressTime = null)
    {
        // One explicit stream covers the complete multipart request. ProgressReadStream
        // observes bytes as HttpContent hands them to the transport; the holdback policy
        // turns that local count into the slower value observers may claim as remote receipt.
        using var form = new MultipartFormDataContent();
        await using var source = openRead?.Invoke() ?? File.OpenRead(uploadObjectPath);
        // A non-seekable source reports total length 0, and that 0 is what sizes the holdback and
        // progress total.
        var totalLength = source.CanSeek ? source.Length : 0L;
        // Progress is tracked only when a callback is supplied; otherwise the raw source stream
        // becomes the file part unchanged.
        using var progress = onCumulativeBytesSent is null
            ? null
            : new VellaTor.Core.Sync.InFlightHoldbackProgress(
                totalLength,
                onCumulativeBytesSent,
                VellaTor.Core.Sync.InFlightHoldbackProgress.HoldbackFor(totalLength),
                progressTime);
        Stream body = progress is null ? source : new VellaTor.Core.Sync.ProgressReadStream(source, progress.OnHanded);
        using var file = new StreamContent(body, 65536);
        AddSingleUploadParts(form, file, relativePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/upload");
        request.Content = form;
        // Expect: 100-continue lets the server answer before the file body is transmitted.
        request.Headers.ExpectContinue = true;
        request.Headers.TryAddWithoutValidation("X-Upload-Operation-Id", operationId);
        if (logicalContentHash is not null)
            request.Headers.TryAddWithoutValidation("X-Logical-Content-Hash", logicalContentHash);
        if (declaredBaseVersion is not null)
            request.Headers.TryAddWithoutValidation(
                "X-VellaTor-Base-Version",
                declaredBaseVersion.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        HttpResponseMessage response;
        // A prepared dispatcher takes precedence over a plain one and receives the request itself
        // along with the send delegate.
        if (preparedDispatch is not null)
            response = await preparedDispatch(request, () => httpClient.SendAsync(request, cancellationToken));
        else
            response = await (dispatch is null
                ? httpClient.SendAsync(request, cancellationToken)
                : dispatch(() => httpClient.SendAsync(request, cancellationToken)));
        // Reached only once a response arrives; if sending throws, Complete is skipped and the
        // progress object is just disposed.
        progress?.Complete();
        return response;
    }

    public static async Task<HttpResponseMessage> SendBatchAsync(
        HttpClient httpClient, string serverUrl, string manifest,
        IReadOnlyList<BatchUploadPayloadPart> payloadParts, CancellationToken cancellationToken,
        Func<Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>>? dispatch = null,
        Func<HttpRequestMessage, Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>>? preparedDispatch = null)
    {
        using var form = new MultipartFormDataContent();
        // The JSON manifest part is added before the binary payload part, so it comes first in the
        // body.
        form.Add(new StringContent(manifest, System.Text.Encoding.UTF8, "application/json"), "manifest");
        form.Add(new ReplayableBatchPayloadContent(payloadParts), "payload", "payload.bin");
        using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/upload-batch") { Content = form };
        if (preparedDispatch is not null)
            return await preparedDispatch(request, () => httpClient.SendAsync(request, cancellationToken));
        return await (dispatch is null
            ? httpClient.SendAsync(request, cancellationToken)
            : dispatch(() => httpClient.SendAsync(request, cancellationToken)));
    }
}
