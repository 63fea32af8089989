using System.Net.WebSockets;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Presence channel to the relay over an open WebSocket. Its hints carry this install's identity
/// (bound relay, revoked relay hosts and their revision), so the relay stops routing revoked links.
/// </summary>
internal sealed class RelayPresenceClient(ClientWebSocket socket, LauncherAppState identity) : IDisposable
{
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private LauncherAppState _identity = identity;

    public void ReplaceIdentity(LauncherAppState state) => Volatile.Write(ref _identity, state);

    /// <summary>Sends the current identity; false while the socket is not open or the send fails.</summary>
    public async Task<bool> SendPresenceHintAsync()
    {
        if (socket.State != WebSocketState.Open) return false;
        var identity = Volatile.Read(ref _identity);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "presence-hint",
            relay = identity.P2pRelayUrl,
            revocationRevision = identity.RevocationRevision,
            revokedRelayHostnames = identity.RevokedRelayHostnames,
        });
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (WebSocketException)
        {
            return false;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public void Dispose() => socket.Dispose();
}
