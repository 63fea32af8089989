using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Upload body that reports how many of its <c>length</c> bytes went out.</summary>
internal sealed class ProgressStreamContent(Stream source, long length, Action<long> sent) : HttpContent
{
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read));
            total += read;
            sent(total);
        }
    }

    protected override bool TryComputeLength(out long computed)
    {
        computed = length;
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) source.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>A relay 429 for batch backpressure (too many active/pending batches): retry after <see cref="RetryAfter"/>.</summary>
internal sealed class BatchPressureHttpException(HttpStatusCode status, string code, TimeSpan? retryAfter, JsonElement body)
    : ManualTransferE2eHttpException(status, "relay_" + code, code, null, null, null, null)
{
    public TimeSpan? RetryAfter { get; } = retryAfter;
    public JsonElement Body { get; } = body.Clone();
}
