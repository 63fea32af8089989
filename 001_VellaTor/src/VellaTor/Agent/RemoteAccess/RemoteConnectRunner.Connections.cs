/*
 * Bridges local TCP clients to a remote device through a relay WebSocket tunnel, and checks
 * whether the current credentials are still accepted. HandleConnectionAsync counts the connection,
 * opens a tunnel to "/remote/tunnel" for the target device and port, and pumps bytes both ways
 * until either side ends. It then reports a closed state, flagged as unexpected when the tunnel
 * failed or the pump faulted. ProbeAuthorizationOnceAsync sends one time-bounded GET with the auth
 * headers applied, and uses ErrorCode to tell a revoked session from an ordinary 401 or 403.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.RemoteAccess;

internal sealed partial class RemoteConnectRunner
{
    /// <summary>
    /// Bridges one accepted loopback connection into its own relay tunnel to the target device and port.
    /// The local socket is closed when the tunnel cannot be opened or either side ends.
    /// </summary>
    private async Task HandleConnectionAsync(long connectionId, Socket client, CancellationToken cancellationToken)
    {
        // Incremented before any work that can fail, so the decrement in finally always pairs with
        // it.
        Interlocked.Increment(ref _activeConnections);
        EmitState("connection_opened", false);
        // Stays false on cancellation and on a clean pump end, so only tunnel-open failures, pump
        // faults and remote refusals report an unexpected close.
        var unexpected = false;
        try
        {
            using (client)
            {
                var (socket, _) = NewOpenSocket();
                using (socket)
                {
                    var tunnelUrl = _context.BuildUrl(
                        "/remote/tunnel",
                        "target=" + Uri.EscapeDataString(_targetDeviceId) + "&port=" + _remotePort);
                    try
                    {
                        await socket.ConnectAsync(tunnelUrl, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is WebSocketException or HttpRequestException)
                    {
                        // The early return still runs finally, so this failure is reported as an
                        // unexpected connection_closed.
                        unexpected = true;
                        Console.WriteLine(
                            $"remote-connect: connection {connectionId} could not open a tunnel (HTTP {(int)socket.HttpStatusCode}): {LogValue.Escape(exception.Message)}");
                        return;
                    }

                    var report = await WebSocketBytePump.PumpAsync(client, socket, cancellationToken).ConfigureAwait(false);
                    // A relay that refused the stream counts as unexpected even though the pump
                    // itself ended without a fault.
                    unexpected = report.Fault is not null || report.RemoteRefused;
                    Console.WriteLine(
                        $"remote-connect: connection {connectionId} closed after {report.Duration.TotalSeconds:0.#}s ({report.BytesToWebSocket} bytes sent, {report.BytesFromWebSocket} received)");
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The listener is stopping; the bridge ends with it.
        }
        finally
        {
            Interlocked.Decrement(ref _activeConnections);
            EmitState("connection_closed", unexpected);
        }
    }

    /// <summary>
    /// One bounded <c>/remote/info</c> readback with the current credentials: the status (null when no answer
    /// came), the device id the probe presented, and whether the relay named the session revoked.
    /// </summary>
    private async Task<(HttpStatusCode? Status, string? DeviceId, bool Revoked)> ProbeAuthorizationOnceAsync(
        HttpClient http, Uri infoUrl, CancellationToken cancellationToken)
    {
        string? deviceId = null;
        using var request = new HttpRequestMessage(HttpMethod.Get, infoUrl);
        try
        {
            _context.ApplyAuthHeaders((name, value) =>
            {
                request.Headers.TryAddWithoutValidation(name, value);
                // Records which device id the probe presented, so the caller can compare it with
                // the refused session.
                if (name == "X-Device-Id") deviceId = value;
            });
        }
        catch (InvalidOperationException)
        {
            // The session must be refused now: no probe can speak for it.
            return (null, null, false);
        }

        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Linked to the caller's token, so the probe stops either on its own timeout or when the
        // caller cancels.
        probeCts.CancelAfter(AuthorizationProbeTimeout);
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, probeCts.Token).ConfigureAwait(false);
            var revoked = false;
            // The body is read only for 401 and 403; an error code such as "device_revoked" sets
            // revoked, because the match ignores case.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                var body = await response.Content.ReadAsStringAsync(probeCts.Token).ConfigureAwait(false);
                revoked = ErrorCode(body) is { } code && code.Contains("revoked", StringComparison.OrdinalIgnoreCase);
            }
            return (response.StatusCode, deviceId, revoked);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, deviceId, false);
        }
        catch (HttpRequestException)
        {
            return (null, deviceId, false);
        }
    }

    private static string? ErrorCode(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // "code" is checked before "error", so a body carrying both string properties returns
            // the "code" value.
            foreach (var name in new[] { "code", "error" })
            {
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String)
                {
                    return value.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }
        // Returned for text that is not JSON, a root that is not an object, or neither property
        // being a string.
        return null;
    }
}
