using System.Net;
using VellaTor.Core.Diagnostics;

using VellaTor.Core.Sync;

namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// Puts a write deadline on request bodies: a body that stops moving for longer than its size
/// allows (see <see cref="TspuTransportBudget.ComputeProbeWriteStallTimeout"/>) fails as a stall
/// instead of hanging. Bodies are wrapped in <see cref="BoundedContent"/>; failover code unwraps
/// them to rebuild a request.
/// </summary>
public sealed class AgentHttpDeadlineHandler : DelegatingHandler
{
    public AgentHttpDeadlineHandler(HttpMessageHandler innerHandler) : base(innerHandler) { }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Content is { } content and not BoundedContent)
            request.Content = new BoundedContent(content);
        return base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// The caller's content under a deadline wrapper; <paramref name="hasBoundedReplayLength"/> tells
    /// whether it was wrapped (its length is then bounded by the deadline, not known up front).
    /// </summary>
    public static HttpContent? UnwrapBoundedContent(HttpContent? content, out bool hasBoundedReplayLength)
    {
        hasBoundedReplayLength = content is BoundedContent;
        return content is BoundedContent bounded ? bounded.Inner : content;
    }

    /// <summary>
    /// A body stalled on the official primary relay: open the mirror failover window (when the
    /// mirror is available) so the next credential-bearing calls start there.
    /// </summary>
    public static void TripFallbackOnBodyStall(Uri? uri, RelayFallbackState state, TimeProvider time, string reason)
    {
        if (!RelayFallbackEndpoints.IsPrimaryOfficialRelayUri(uri) || !state.IsMirrorAvailable(time)) return;
        if (!state.Activate(time, RelayFallbackState.DefaultFallbackDuration)) return;
        Console.WriteLine($"[sync] Relay body stalled ({LogValue.Escape(reason)}); using the official mirror for {RelayFallbackState.DefaultFallbackDuration.TotalMinutes:0} min.");
        Telemetry.CaptureNotice("Relay body stall switched sync to the official mirror: " + reason, "relay-failover", "relay-failover:body-stall");
    }

    /// <summary>Request content whose writes fail when they stall past the deadline for its size.</summary>
    public sealed class BoundedContent : HttpContent
    {
        internal HttpContent Inner { get; }

        internal BoundedContent(HttpContent inner)
        {
            Inner = inner;
            foreach (var header in inner.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            var deadline = TspuTransportBudget.ComputeProbeWriteStallTimeout(Inner.Headers.ContentLength ?? 0);
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            stall.CancelAfter(deadline);
            try
            {
                await Inner.CopyToAsync(stream, context, stall.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new IOException($"Request body write stalled past {deadline.TotalSeconds:0} s.");
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = Inner.Headers.ContentLength ?? 0;
            return Inner.Headers.ContentLength is not null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
