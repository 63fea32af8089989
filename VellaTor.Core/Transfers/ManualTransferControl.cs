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

    /// <summary>
    /// A control bound to a display generation: requests go through the authenticated executor the
    /// caller opened last (one attempt, its 401 refresh included) and are refused once
    /// <paramref name="generation"/> moves on from its value here.
    /// </summary>
    public ManualTransferControl(Func<long> generation) : this(SendWhileGeneration(generation, generation()))
    {
    }

    private static Func<Func<HttpRequestMessage>, CancellationToken, Task<HttpResponseMessage>> SendWhileGeneration(Func<long> generation, long captured)
        => async (request, ct) =>
        {
            if (generation() != captured) throw new OperationCanceledException("The transfer generation moved on.");
            var executor = AuthenticatedRequestExecutor.Latest ?? throw new InvalidOperationException("No authenticated transport is open.");
            var result = await executor.SendAsync(request, SingleAttempt, _ => false, ct).ConfigureAwait(false);
            return result.Response ?? throw new HttpRequestException("The relay did not answer.", result.Exception);
        };

    private static readonly RetryPolicy SingleAttempt = new(1, 0, 0, 1, 0);

    /// <summary>The shared transport, refused (as a cancellation) before and after each request once <paramref name="isCurrent"/> says the owner's lifecycle ended.</summary>
    public ManualTransferControl(Func<bool> isCurrent) : this(Guarded(isCurrent)) { }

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
