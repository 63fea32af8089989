using System.Net;
using System.Net.Http.Headers;

namespace VellaTor.Agent;

/// <summary>One file's bytes in a batch upload: a way to open them afresh, and their length.</summary>
internal sealed record BatchUploadPayloadPart(Func<Stream> OpenStream, long Length);

/// <summary>
/// The batch upload payload: every part's bytes back to back, in manifest order. Each send opens
/// the parts again, so a retried or redirected request replays the same bytes; a part that yields
/// a different length than declared fails the send.
/// </summary>
internal sealed class ReplayableBatchPayloadContent : HttpContent
{
    private readonly IReadOnlyList<BatchUploadPayloadPart> _parts;

    public ReplayableBatchPayloadContent(IReadOnlyList<BatchUploadPayloadPart> parts)
    {
        _parts = parts;
        Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => SerializeToStreamAsync(stream, context, CancellationToken.None);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        foreach (var part in _parts)
        {
            await using var source = part.OpenStream();
            var copied = await CopyCountingAsync(source, stream, cancellationToken);
            if (copied != part.Length)
                throw new IOException($"Batch payload part length changed: declared={part.Length} actual={copied}");
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _parts.Sum(part => part.Length);
        return true;
    }

    private static async Task<long> CopyCountingAsync(Stream source, Stream target, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;
        }
        return total;
    }
}
