using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Sends a manual-transfer request through the caller's transport (retry, auth and lifecycle
/// checks live in the delegate). A 429 answer's Retry-After is kept as the transport resolution:
/// later requests wait it out until a client clears it after a non-429 answer.
/// </summary>
public sealed class ManualTransferControl(Func<Func<HttpRequestMessage>, CancellationToken, Task<HttpResponseMessage>> send)
{
    private readonly object _gate = new();
    private DateTimeOffset? _retryNotBefore;

    public async Task<HttpResponseMessage> Invoke(Func<HttpRequestMessage> request, CancellationToken ct)
    {
        DateTimeOffset? notBefore;
        lock (_gate) notBefore = _retryNotBefore;
        var wait = notBefore - DateTimeOffset.UtcNow;
        if (wait > TimeSpan.Zero) await Task.Delay(wait.Value, ct);
        var response = await send(request, ct);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var retryAfter = response.Headers.RetryAfter;
            var until = retryAfter?.Date ?? DateTimeOffset.UtcNow + (retryAfter?.Delta ?? TimeSpan.Zero);
            lock (_gate) _retryNotBefore = until;
        }
        return response;
    }

    public void ClearTransportResolution()
    {
        lock (_gate) _retryNotBefore = null;
    }
}
