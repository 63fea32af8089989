using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Second upload route for an item whose single multipart POST stalled: the multipart body is put
/// on the relay first (<c>PUT /manual-transfer-staged-bodies/{id}</c>), then the item request
/// names it by the <c>X-VellaTor-Staged-Body</c> header with an empty body. The id and the
/// boundary derive from the transfer, so every reopening of the body is byte-identical.
/// </summary>
public static class ManualTransferStagedBody
{
    private const int Attempts = 3;
    private static readonly ConcurrentDictionary<string, byte> Stalled = new(StringComparer.Ordinal);

    /// <summary>Outcome of the staged route: the item response, or the last transport failure when every attempt failed.</summary>
    public sealed record Result(HttpResponseMessage? Response, Exception? TransportFailure);

    public static string Boundary(string clientTransferId) => "vt-staged-" + ManualTransferE2eProtocol.Id(clientTransferId);

    /// <summary>Marks a transfer whose single POST stalled; its later sends take the staged route.</summary>
    public static void NoteSinglePostStalled(string clientTransferId) => Stalled[clientTransferId] = 0;

    /// <summary>
    /// Null when this transfer never stalled (the caller sends one POST). Otherwise stages the body
    /// under an id derived from <paramref name="keySeed"/> and sends the item request naming it;
    /// <paramref name="shape"/> gives the item request's headers, which the staging request carries too.
    /// </summary>
    public static async Task<Result?> TrySendAsync(ManualTransferControl control, string baseUrl, string clientTransferId,
        Func<MultipartFormDataContent> openBody, string keySeed, Func<string, Task<HttpResponseMessage>> send,
        Action<long, long>? progress, CancellationToken ct, Func<HttpRequestMessage> shape)
    {
        if (!Stalled.ContainsKey(clientTransferId)) return null;
        var id = ManualTransferE2eProtocol.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(keySeed)));
        Exception? last = null;
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            try
            {
                using var staged = await control.Invoke(() =>
                {
                    var body = openBody();
                    var request = new HttpRequestMessage(HttpMethod.Put, baseUrl.TrimEnd('/') + "/manual-transfer-staged-bodies/" + id) { Content = body };
                    using var template = shape();
                    foreach (var header in template.Headers.Where(h => h.Key.StartsWith("X-VellaTor-Manual", StringComparison.OrdinalIgnoreCase)))
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    progress?.Invoke(0, body.Headers.ContentLength ?? 0);
                    return request;
                }, ct);
                if (!staged.IsSuccessStatusCode) throw new ManualTransferE2eHttpException(staged.StatusCode, "relay_staged_body_refused");
                var total = staged.RequestMessage?.Content?.Headers.ContentLength ?? 0;
                progress?.Invoke(total, total);
                var response = await send(id);
                Stalled.TryRemove(clientTransferId, out _);
                return new Result(response, null);
            }
            catch (HttpRequestException ex) when (!ct.IsCancellationRequested)
            {
                last = ex;
            }
        }
        return new Result(null, last);
    }
}
