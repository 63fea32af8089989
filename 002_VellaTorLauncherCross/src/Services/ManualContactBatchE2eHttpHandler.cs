using System.Net.Http;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Transport of contact batch requests: every request first checks that the contact client's
/// session is still current, and contact batch routes carry the E2E version header.
/// </summary>
internal sealed class ManualContactBatchE2eHttpHandler(ManualContactBatchE2eClient contact, Action<Exception>? diagnostics = null)
    : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        contact.CheckCurrent(ct);
        if (request.RequestUri?.AbsolutePath.StartsWith(ManualContactBatchE2eClient.Prefix, StringComparison.Ordinal) == true
            && !request.Headers.Contains("X-VellaTor-Manual-E2E"))
            request.Headers.Add("X-VellaTor-Manual-E2E", "2");
        try { return await base.SendAsync(request, ct); }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            diagnostics?.Invoke(ex);
            throw;
        }
    }
}
