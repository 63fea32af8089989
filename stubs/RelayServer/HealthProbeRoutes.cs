// Stand-in for the remote relay server, which is not part of this product: the agent's relay
// throughput probes. A health GET naming X-VellaTor-Probe-Bytes gets that many body bytes (the
// download direction); POST /health/ready reads a piece-mode upload body and refuses it when it
// runs past its declared total (the upload direction), so nothing is stored.
namespace RelayServer;

public static class HealthProbeRoutes
{
    const int MaxProbeBytes = 1024 * 1024;

    /// <summary>The requested probe body, or null when the GET asks for none.</summary>
    public static IResult? ProbeBody(HttpContext ctx) =>
        int.TryParse(ctx.Request.Headers["X-VellaTor-Probe-Bytes"].FirstOrDefault(), out var bytes) && bytes > 0
            ? Results.Bytes(new byte[Math.Min(bytes, MaxProbeBytes)], "application/octet-stream")
            : null;

    public static void MapHealthProbes(this WebApplication app)
    {
        app.MapPost("/health/ready", async (HttpContext ctx) =>
        {
            var headers = ctx.Request.Headers;
            if (!long.TryParse(headers["X-Tspu-Chunk-Offset"].FirstOrDefault(), out var offset) || offset < 0
                || !long.TryParse(headers["X-Tspu-Total-Length"].FirstOrDefault(), out var total) || total < 0
                || string.IsNullOrWhiteSpace(headers["X-Tspu-Upload-Id"].FirstOrDefault()))
                return Auth.Error(400, "invalid_tspu_chunk_headers");
            var buffer = new byte[16 * 1024];
            long received = 0;
            int read;
            while ((read = await ctx.Request.Body.ReadAsync(buffer, ctx.RequestAborted)) > 0) received += read;
            return offset + received > total
                ? Auth.Error(400, "invalid_tspu_chunk_bounds", $"Chunk ends at {offset + received}, past the declared {total} bytes.")
                : Results.Ok(new { status = "ok", receivedBytes = received });
        });
    }
}
