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
    private static readonly HttpClient SharedTransport = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly object _gate = new();
    private DateTimeOffset? _retryNotBefore;

    /// <summary>The shared transport, refused (as a cancellation) before and after each request once <paramref name="isCurrent"/> says the owner's lifecycle ended.</summary>
    public ManualTransferControl(Func<bool> isCurrent) : this(Guarded(isCurrent)) { }

    /// <summary>The shared transport, current while <paramref name="generation"/> still reads what it read when the control was made.</summary>
    public ManualTransferControl(Func<long> generation) : this(Pinned(generation)) { }

    private static Func<Func<HttpRequestMessage>, CancellationToken, Task<HttpResponseMessage>> Pinned(Func<long> generation)
    {
        var pinned = generation();
        return Guarded(() => generation() == pinned);
    }

    private static Func<Func<HttpRequestMessage>, CancellationToken, Task<HttpResponseMessage>> Guarded(Func<bool> isCurrent) =>
        async (request, ct) =>
        {
            if (!isCurrent()) throw new OperationCanceledException("The transfer's owner is no longer current.");
            var response = await SharedTransport.SendAsync(request(), HttpCompletionOption.ResponseHeadersRead, ct);
            if (isCurrent()) return response;
            response.Dispose();
            throw new OperationCanceledException("The transfer's owner is no longer current.");
        };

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
