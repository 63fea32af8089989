using System.Globalization;
using System.Net.Http.Headers;

namespace VellaTor.Core.Chunks;

/// <summary>
/// The relay request that stores one chunk of a resumable upload session:
/// <c>PUT {server}/upload-sessions/{sessionId}/chunks/{index}</c> with the chunk's raw bytes. The relay
/// answers with the session (its uploaded chunk indexes), or 409 once the session is no longer open.
/// </summary>
public static class UploadChunkRequest
{
    public static HttpRequestMessage Build(string serverUrl, string sessionId, int chunkIndex, HttpContent content)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(chunkIndex);
        if (string.IsNullOrWhiteSpace(sessionId))
            throw new ArgumentException("An upload session id is required.", nameof(sessionId));
        var uri = new Uri(
            serverUrl.TrimEnd('/') + "/upload-sessions/" + Uri.EscapeDataString(sessionId) + "/chunks/" +
            chunkIndex.ToString(CultureInfo.InvariantCulture), UriKind.Absolute);
        content.Headers.ContentType ??= new MediaTypeHeaderValue("application/octet-stream");
        return new HttpRequestMessage(HttpMethod.Put, uri) { Content = content };
    }
}
