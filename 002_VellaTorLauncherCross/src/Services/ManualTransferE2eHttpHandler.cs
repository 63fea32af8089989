using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Sends own-device encrypted transfer calls for one client: each request first checks the
/// client's session is still current (and the caller's <c>check</c>, when given), and the manual
/// batch paths carry the encrypted-transfer header. Transport failures are reported, then rethrown.
/// </summary>
internal sealed class ManualTransferE2eHttpHandler(
    ManualTransferE2eClient e2e,
    Action<Exception>? diagnostics = null,
    Action<CancellationToken>? check = null)
    : DelegatingHandler
{
    private const string BatchPrefix = "/manual-transfer-batches";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        check?.Invoke(ct);
        e2e.CheckCurrent(ct);
        if (request.RequestUri?.AbsolutePath.StartsWith(BatchPrefix, StringComparison.Ordinal) == true
            && !request.Headers.Contains("X-VellaTor-Manual-E2E"))
            request.Headers.Add("X-VellaTor-Manual-E2E", "1");
        try { return await base.SendAsync(request, ct); }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            diagnostics?.Invoke(ex);
            throw;
        }
    }
}
