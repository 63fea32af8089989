using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core;
using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// This device as a managed Remote Desktop target: it publishes its capability, waits for session
/// offers from the account's other devices, checks each offer's initiator key against the relay,
/// signs in to the local desktop server with the stored password and carries the session. The
/// viewer on the other side is offered no further authentication: the session keys are the proof.
/// </summary>
internal sealed class RemoteDesktopTargetService : IAsyncDisposable
{
    private static readonly TimeSpan OfferWait = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly RemoteDesktopBackendConfigurationService _setup;
    private readonly Func<string?> _deviceId;
    private readonly Func<string?> _accountId;
    private readonly Func<DeviceKeyPair> _keyPair;
    private readonly Func<string, CancellationToken, Task<string?>> _initiatorPublicKey;
    private readonly Action<string> _log;
    private readonly RemoteDesktopRelayClient _relay;
    private readonly object _gate = new();
    private CancellationTokenSource? _running;
    private Task? _loop;
    private int _sessionActive;
    private string? _lastBackendFailure;

    public RemoteDesktopTargetService(
        RemoteDesktopBackendConfigurationService setup,
        Func<string> serverUrl,
        Func<string, string?> accessToken,
        Func<string?> deviceId,
        Func<string?> accountId,
        Func<DeviceKeyPair> keyPair,
        Func<string, CancellationToken, Task<string?>> initiatorPublicKey,
        Action<string> log)
    {
        _setup = setup;
        _deviceId = deviceId;
        _accountId = accountId;
        _keyPair = keyPair;
        _initiatorPublicKey = initiatorPublicKey;
        _log = log;
        var http = ClientVersionInfo.CreateStrictPooledRelayClient();
        http.Timeout = OfferWait + TimeSpan.FromSeconds(20);
        _relay = new RemoteDesktopRelayClient(http, serverUrl, accessToken, deviceId);
    }

    /// <summary>Starts serving; a second call while it serves does nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_loop is { IsCompleted: false }) return;
            _running = new CancellationTokenSource();
            _loop = RunAsync(_running.Token);
        }
    }

    /// <summary>
    /// Stops serving. When the setup itself is off, the relay is told at once; otherwise the target
    /// simply goes quiet and reads as offline once its capability is stale.
    /// </summary>
    public async Task StopAsync()
    {
        Task? loop;
        lock (_gate)
        {
            _running?.Cancel();
            loop = _loop;
            _loop = null;
        }
        if (loop is not null) await loop.ConfigureAwait(false);
        if (_setup.Current.Enabled) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var keyPair = _keyPair();
            await _relay.PublishCapabilityAsync(CurrentCapability(), keyPair.ExportPublicKeyBase64(), timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException or SecureStoreException)
        {
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                string publicKey;
                using (var keyPair = _keyPair()) publicKey = keyPair.ExportPublicKeyBase64();
                await _relay.PublishCapabilityAsync(CurrentCapability(), publicKey, cancellationToken).ConfigureAwait(false);
                var offered = await _relay.WaitForOfferAsync(OfferWait, cancellationToken).ConfigureAwait(false);
                if (offered is not null) _ = ServeAsync(offered, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException
                or SecureStoreException or System.Text.Json.JsonException)
            {
                _log("[remote-desktop] target relay poll failed: " + ex.GetType().Name);
                try { await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>What this device can serve now, from its setup, its stored password and the last backend sign-in.</summary>
    private RemoteDesktopCapability CurrentCapability()
    {
        var setup = _setup.Current;
        if (!setup.Enabled) return Capability("disabled", setup.LastReasonCode ?? "disabled");
        if (CredentialScope() is not { } scope) return Capability("setup_required", "credential_missing");
        var stored = _setup.Credentials.ReadCredential(scope);
        if (stored.Status == RemoteDesktopCredentialReadStatus.Unavailable)
            return Capability("setup_required", "protected_store_unavailable");
        if (stored.Status != RemoteDesktopCredentialReadStatus.Found) return Capability("setup_required", "credential_missing");
        return Volatile.Read(ref _lastBackendFailure) switch
        {
            "backend_unreachable" => Capability("backend_unreachable", "backend_unreachable"),
            "backend_credential_rejected" => Capability("backend_authentication_failed", "backend_credential_rejected"),
            "backend_unsupported_auth" => Capability("backend_unsupported", "backend_unsupported_auth"),
            _ => Capability("ready", "ok"),
        };
    }

    private RemoteDesktopCapability Capability(string state, string reasonCode) =>
        new(state, reasonCode, RemoteDesktopProtocol.CurrentVersion, RemoteDesktopProtocol.ViewerGatewayVersion,
            ManagedAuthorization: true, _setup.Current.BackendId);

    private RemoteDesktopCredentialScope? CredentialScope()
    {
        var account = _accountId();
        var device = _deviceId();
        return string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(device)
            ? null
            : RemoteDesktopCredentialScope.For(account, device, _setup.Current.BackendId);
    }

    private async Task ServeAsync(RemoteDesktopRelayClient.OfferEnvelope offered, CancellationToken cancellationToken)
    {
        try
        {
            using var socket = await _relay.AcceptSessionAsync(offered.SessionId, cancellationToken).ConfigureAwait(false);
            if (Interlocked.Exchange(ref _sessionActive, 1) == 1)
            {
                await CloseAsync(socket, "session_in_use").ConfigureAwait(false);
                return;
            }
            try
            {
                await CarryAsync(socket, offered.Offer, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Volatile.Write(ref _sessionActive, 0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException
            or OperationCanceledException or SocketException or CryptographicException or SecureStoreException)
        {
            _log("[remote-desktop] session ended: " + ex.GetType().Name);
        }
    }

    private async Task CarryAsync(ClientWebSocket socket, RemoteDesktopOffer offer, CancellationToken cancellationToken)
    {
        var deviceId = _deviceId();
        if (!_setup.Current.Enabled || string.IsNullOrWhiteSpace(deviceId)
            || !string.Equals(offer.AccountId, _accountId(), StringComparison.Ordinal))
        {
            await CloseAsync(socket, "disabled").ConfigureAwait(false);
            return;
        }
        // The relay may only point at a key; the offer must carry the initiator's published one.
        var initiatorKey = await _initiatorPublicKey(offer.InitiatorDeviceId, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(initiatorKey)
            || !string.Equals(initiatorKey, offer.InitiatorPublicKeyBase64, StringComparison.Ordinal))
        {
            await CloseAsync(socket, "key_fingerprint_mismatch").ConfigureAwait(false);
            return;
        }
        RemoteDesktopSessionKeys keys;
        using (var keyPair = _keyPair())
            keys = RemoteDesktopSessionNegotiation.Accept(offer, keyPair, deviceId, DateTimeOffset.UtcNow);
        using (keys)
        {
            var channel = new RemoteDesktopRelayClient.SealedChannel(socket, keys);
            var stored = CredentialScope() is { } scope ? _setup.Credentials.ReadCredential(scope) : null;
            if (stored is not { Status: RemoteDesktopCredentialReadStatus.Found, Secret: { } password })
            {
                await channel.SendAsync(RemoteDesktopRelayClient.CloseFrame, Encoding.UTF8.GetBytes("target_credential_missing"), cancellationToken).ConfigureAwait(false);
                await channel.CloseAsync().ConfigureAwait(false);
                return;
            }
            var (reason, backend) = await RemoteDesktopBackendConfigurationService
                .ConnectAuthenticatedAsync(_setup.Current.BackendPort, password, cancellationToken).ConfigureAwait(false);
            Volatile.Write(ref _lastBackendFailure, reason == "ok" ? null : reason);
            if (backend is null)
            {
                await channel.SendAsync(RemoteDesktopRelayClient.CloseFrame, Encoding.UTF8.GetBytes(reason), cancellationToken).ConfigureAwait(false);
                await channel.CloseAsync().ConfigureAwait(false);
                return;
            }
            using (backend)
            {
                await channel.SendAsync(RemoteDesktopRelayClient.BackendAuthenticatedFrame, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
                var viewer = new ChannelReader(channel);
                await GreetViewerAsync(channel, viewer, cancellationToken).ConfigureAwait(false);
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var stream = backend.GetStream();
                var toViewer = channel.PumpFromAsync(stream, stop.Token);
                await viewer.CopyToAsync(stream, stop.Token).ConfigureAwait(false);
                stop.Cancel();
                try { await toViewer.ConfigureAwait(false); } catch (Exception) { }
                await channel.CloseAsync().ConfigureAwait(false);
            }
        }
    }

    // The viewer's side of the RFB handshake: this target is the server it sees, offering no further
    // security (type 1); the backend behind it is already signed in.
    private static async Task GreetViewerAsync(RemoteDesktopRelayClient.SealedChannel channel, ChannelReader viewer, CancellationToken cancellationToken)
    {
        await channel.SendAsync(RemoteDesktopRelayClient.DataFrame, Encoding.ASCII.GetBytes("RFB 003.008\n"), cancellationToken).ConfigureAwait(false);
        var version = Encoding.ASCII.GetString(await viewer.ReadExactAsync(12, cancellationToken).ConfigureAwait(false));
        var minor = version.StartsWith("RFB 003.", StringComparison.Ordinal) && int.TryParse(version.AsSpan(8, 3), out var m) ? m : 3;
        if (minor < 7)
        {
            await channel.SendAsync(RemoteDesktopRelayClient.DataFrame, new byte[] { 0, 0, 0, 1 }, cancellationToken).ConfigureAwait(false);
            return;
        }
        await channel.SendAsync(RemoteDesktopRelayClient.DataFrame, new byte[] { 1, 1 }, cancellationToken).ConfigureAwait(false);
        var chosen = await viewer.ReadExactAsync(1, cancellationToken).ConfigureAwait(false);
        if (chosen[0] != 1) throw new IOException("The viewer chose a security type this target does not offer.");
        if (minor >= 8)
            await channel.SendAsync(RemoteDesktopRelayClient.DataFrame, new byte[] { 0, 0, 0, 0 }, cancellationToken).ConfigureAwait(false);
    }

    private static async Task CloseAsync(WebSocket socket, string reason)
    {
        try
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None).ConfigureAwait(false);
        }
        catch (WebSocketException)
        {
        }
    }

    /// <summary>The viewer's bytes as they arrive in data frames; a close frame or a closed socket ends them.</summary>
    private sealed class ChannelReader(RemoteDesktopRelayClient.SealedChannel channel)
    {
        private byte[] _pending = [];
        private bool _ended;

        private async Task<bool> FillAsync(CancellationToken cancellationToken)
        {
            while (!_ended && _pending.Length == 0)
            {
                var (kind, payload, closeReason) = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                if (closeReason is not null || kind == RemoteDesktopRelayClient.CloseFrame) _ended = true;
                else if (kind == RemoteDesktopRelayClient.DataFrame) _pending = payload;
            }
            return _pending.Length > 0;
        }

        public async Task<byte[]> ReadExactAsync(int count, CancellationToken cancellationToken)
        {
            var result = new byte[count];
            var filled = 0;
            while (filled < count)
            {
                if (!await FillAsync(cancellationToken).ConfigureAwait(false)) throw new EndOfStreamException();
                var take = Math.Min(count - filled, _pending.Length);
                _pending.AsSpan(0, take).CopyTo(result.AsSpan(filled));
                _pending = _pending[take..];
                filled += take;
            }
            return result;
        }

        public async Task CopyToAsync(Stream destination, CancellationToken cancellationToken)
        {
            while (await FillAsync(cancellationToken).ConfigureAwait(false))
            {
                await destination.WriteAsync(_pending, cancellationToken).ConfigureAwait(false);
                _pending = [];
            }
        }
    }
}
