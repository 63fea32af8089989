using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// The relay side of managed Remote Desktop for both ends: a target's info, the initiator's session
/// socket, and the target's capability, offer poll and accept socket. Every frame on a session
/// socket is sealed with the session keys; its first plaintext byte says what it carries.
/// </summary>
internal sealed class RemoteDesktopRelayClient : IRemoteDesktopRelayClient
{
    internal const byte DataFrame = 1;
    internal const byte BackendAuthenticatedFrame = 2;
    internal const byte CloseFrame = 3;
    private const int ChunkBytes = 32 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly Func<string> _serverUrl;
    private readonly Func<string, string?> _accessToken;
    private readonly Func<string?> _deviceId;

    public RemoteDesktopRelayClient(HttpClient http, Func<string> serverUrl, Func<string, string?> accessToken, Func<string?> deviceId)
    {
        _http = http;
        _serverUrl = serverUrl;
        _accessToken = accessToken;
        _deviceId = deviceId;
    }

    private sealed record TargetInfoDto(RemoteDesktopCapability? Capability, string? TargetPublicKey, string? InitiatorPublicKey);

    internal sealed record OfferEnvelope(string SessionId, RemoteDesktopOffer Offer);

    /// <summary>The target's capability and keys; null when the relay does not know the device.</summary>
    public async Task<RemoteDesktopTargetInfo> GetTargetInfoAsync(string targetDeviceId, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get, "/remote/desktop/targets/" + Uri.EscapeDataString(targetDeviceId), out _);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return null!;
        response.EnsureSuccessStatusCode();
        var dto = await JsonSerializer.DeserializeAsync<TargetInfoDto>(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), Json, cancellationToken).ConfigureAwait(false);
        return dto is null
            ? null!
            : new RemoteDesktopTargetInfo(dto.Capability!, dto.TargetPublicKey ?? string.Empty, dto.InitiatorPublicKey);
    }

    /// <summary>
    /// Opens the session, sends the offer and carries the viewer's bytes until either end closes;
    /// returns the close reason ("disconnected" for an orderly end).
    /// </summary>
    public async Task<string> RunSessionAsync(
        RemoteDesktopOffer offer,
        RemoteDesktopSessionKeys keys,
        RemoteDesktopLoopbackGateway gateway,
        Action onBackendAuthenticated,
        CancellationToken cancellationToken)
    {
        using var socket = await ConnectAsync("/remote/desktop/sessions?target=" + Uri.EscapeDataString(offer.TargetDeviceId), cancellationToken).ConfigureAwait(false);
        await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(offer, Json), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
        var channel = new SealedChannel(socket, keys);
        Stream? viewer = null;
        Task? viewerPump = null;
        using var pumpStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            while (true)
            {
                var (kind, payload, closeReason) = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                if (closeReason is not null) return closeReason;
                if (kind == BackendAuthenticatedFrame)
                {
                    onBackendAuthenticated();
                    continue;
                }
                if (kind == CloseFrame) return Encoding.UTF8.GetString(payload);
                if (kind != DataFrame) continue;
                if (viewer is null)
                {
                    viewer = await gateway.ViewerStream.WaitAsync(cancellationToken).ConfigureAwait(false);
                    viewerPump = channel.PumpFromAsync(viewer, pumpStop.Token);
                }
                await viewer.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            pumpStop.Cancel();
            if (viewerPump is not null)
                try { await viewerPump.ConfigureAwait(false); } catch (Exception) { }
            await channel.CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Publishes this device's capability and the public key sessions to it are bound to.</summary>
    public async Task PublishCapabilityAsync(RemoteDesktopCapability capability, string publicKey, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Put, "/remote/desktop/capability", out _);
        request.Content = JsonContent(new { capability, publicKey });
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The next session offered to this device, or null when none came within the wait.</summary>
    public async Task<OfferEnvelope?> WaitForOfferAsync(TimeSpan wait, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Get, "/remote/desktop/offers/next?waitSeconds=" + (int)wait.TotalSeconds, out _);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        return await JsonSerializer.DeserializeAsync<OfferEnvelope>(
            await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), Json, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The target's end of an offered session.</summary>
    public Task<ClientWebSocket> AcceptSessionAsync(string sessionId, CancellationToken cancellationToken) =>
        ConnectAsync("/remote/desktop/sessions/" + Uri.EscapeDataString(sessionId) + "/accept", cancellationToken);

    private HttpRequestMessage Request(HttpMethod method, string path, out string apiBase)
    {
        apiBase = RelayEndpointResolver.ResolveApiBaseUrl(_serverUrl());
        if (apiBase.Length == 0) throw new HttpRequestException("No relay is configured.");
        var request = new HttpRequestMessage(method, apiBase + path);
        var token = _accessToken(apiBase);
        if (!string.IsNullOrWhiteSpace(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (_deviceId() is { Length: > 0 } deviceId) request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        return request;
    }

    private async Task<ClientWebSocket> ConnectAsync(string path, CancellationToken cancellationToken)
    {
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(_serverUrl());
        if (apiBase.Length == 0) throw new HttpRequestException("No relay is configured.");
        var uri = new UriBuilder(apiBase + path);
        uri.Scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        var socket = new ClientWebSocket();
        if (_accessToken(apiBase) is { Length: > 0 } token) socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        try
        {
            await socket.ConnectAsync(uri.Uri, cancellationToken).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static StringContent JsonContent<T>(T value) =>
        new(JsonSerializer.Serialize(value, Json), Encoding.UTF8, "application/json");

    /// <summary>A session socket whose messages are sealed frames: one kind byte, then the payload.</summary>
    internal sealed class SealedChannel(WebSocket socket, RemoteDesktopSessionKeys keys)
    {
        private readonly SemaphoreSlim _send = new(1, 1);

        public async Task SendAsync(byte kind, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
        {
            var plain = new byte[payload.Length + 1];
            plain[0] = kind;
            payload.CopyTo(plain.AsMemory(1));
            await _send.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await socket.SendAsync(keys.Seal(plain), WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _send.Release();
            }
        }

        /// <summary>The next frame, or the close reason once the peer or relay closed.</summary>
        public async Task<(byte Kind, byte[] Payload, string? CloseReason)> ReceiveAsync(CancellationToken cancellationToken)
        {
            using var message = new MemoryStream();
            var buffer = new byte[ChunkBytes + 64];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                    return (0, [], string.IsNullOrWhiteSpace(socket.CloseStatusDescription) ? "disconnected" : socket.CloseStatusDescription);
                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage) break;
            }
            var plain = keys.Open(message.ToArray());
            return plain.Length == 0 ? (0, [], null) : (plain[0], plain[1..], null);
        }

        /// <summary>Seals everything read from <paramref name="source"/>; its end sends a close frame.</summary>
        public async Task PumpFromAsync(Stream source, CancellationToken cancellationToken)
        {
            var buffer = new byte[ChunkBytes];
            while (true)
            {
                var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                await SendAsync(DataFrame, buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            await SendAsync(CloseFrame, Encoding.UTF8.GetBytes("disconnected"), cancellationToken).ConfigureAwait(false);
        }

        public async Task CloseAsync()
        {
            if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
            await _send.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "disconnected", CancellationToken.None).ConfigureAwait(false);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _send.Release();
            }
        }
    }
}
