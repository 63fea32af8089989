/*
 * Wraps an HTTP handler so that a request fails with a TimeoutException only when it stalls, not
 * when it is merely long. Each request gets one linked cancellation source armed for the deadline
 * before the send. When body guarding is on, that source is re-armed and handed to a wrapping
 * stream, which re-arms it after every completed read and disposes it along with the body.
 * Cancellation the caller asked for still surfaces as a cancellation, not a timeout.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A transfer may run as long as it keeps moving: the request fails only when no response (and,
/// when guarded, no response-body bytes) arrive for the whole deadline. HttpClient's own overall
/// timeout is switched off.
/// </summary>
internal sealed class TransferProgressDeadlineHandler : DelegatingHandler
{
    private readonly TimeSpan _deadline;
    private readonly bool _guardResponseBody;

    private TransferProgressDeadlineHandler(HttpMessageHandler inner, TimeSpan deadline, bool guardResponseBody)
        : base(inner)
    {
        _deadline = deadline;
        _guardResponseBody = guardResponseBody;
    }

    internal static HttpClient CreateGuardedClient(HttpMessageHandler inner, TimeSpan deadline, bool guardResponseBody = false)
    {
        // A delegating handler without its own transport gets one that never follows redirects (bearer calls).
        if (inner is DelegatingHandler { InnerHandler: null } delegating) delegating.InnerHandler = new SocketsHttpHandler { AllowAutoRedirect = false };
        // The client-wide timeout would cap the total duration, so it is disabled and the
        // per-request deadline is the only limit.
        return new(new TransferProgressDeadlineHandler(inner, deadline, guardResponseBody)) { Timeout = Timeout.InfiniteTimeSpan };
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Linked to the caller's token so either the caller or the deadline can cancel the send.
        var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stall.CancelAfter(_deadline);
        try
        {
            var response = await base.SendAsync(request, stall.Token).ConfigureAwait(false);
            if (!_guardResponseBody)
            {
                // Without guarding, the deadline covers only the wait for response headers;
                // reading the body afterwards has no stall limit.
                stall.Dispose();
                return response;
            }
            // Body reads restart the deadline; the source is disposed with the body stream.
            stall.CancelAfter(_deadline);
            var body = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
            // The replacement content starts with no headers, so the original content headers such
            // as Content-Type and Content-Length are copied over.
            var guarded = new StreamContent(new ProgressDeadlineStream(body, stall, _deadline));
            foreach (var header in response.Content.Headers)
                guarded.Headers.TryAddWithoutValidation(header.Key, header.Value);
            response.Content = guarded;
            return response;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller did not ask for means the stall source fired, so only
            // that one becomes a timeout.
            stall.Dispose();
            throw new TimeoutException($"No transfer progress for {_deadline.TotalSeconds:0} s.");
        }
        catch
        {
            stall.Dispose();
            throw;
        }
    }

    private sealed class ProgressDeadlineStream(Stream inner, CancellationTokenSource stall, TimeSpan deadline) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Synchronous reads block on the async path so both share the same deadline handling.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(stall.Token, cancellationToken);
            try
            {
                var read = await inner.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
                // Each completed read, including the zero-byte end of stream, pushes the deadline
                // out again; with a 30 s deadline, reads every 20 s never time out, while 30 s
                // with no bytes does.
                stall.CancelAfter(deadline);
                return read;
            }
            catch (OperationCanceledException) when (stall.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"No transfer progress for {deadline.TotalSeconds:0} s.");
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The stream owns the stall source from here, so disposing the body also ends the
                // deadline timer.
                inner.Dispose();
                stall.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
