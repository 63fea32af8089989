using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using RelayServer;
using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using Xunit;
using static VellaTor.Tests.EndToEnd.TwoAgentSyncTests;

namespace VellaTor.Tests.Launcher.Services;

/// <summary>A whole managed Remote Desktop session: relay stand-in, target service, a loopback VNC server with a password, a viewer.</summary>
public sealed class RemoteDesktopSessionRelayTests
{
    private sealed class MemKeyring : ILinuxSecretServiceApi
    {
        readonly Dictionary<string, string> _items = new();
        static string K(IReadOnlyDictionary<string, string> a) => a["account"];
        public SecureStoreRead<string> Read(IReadOnlyDictionary<string, string> a) => _items.TryGetValue(K(a), out var v) ? SecureStoreRead<string>.Found(v) : SecureStoreRead<string>.NotFound();
        public SecureStoreRead<IReadOnlyList<string>> Enumerate() => SecureStoreRead<IReadOnlyList<string>>.Found(_items.Keys.ToList());
        public bool Write(IReadOnlyDictionary<string, string> a, string label, string value, bool s) { _items[K(a)] = value; return true; }
        public bool Clear(IReadOnlyDictionary<string, string> a) { _items.Remove(K(a)); return true; }
    }

    private sealed class RfbViewer : IRemoteDesktopViewerLauncher
    {
        public TaskCompletionSource<byte[]> ServerInit = new();
        public Task<(bool Launched, string DetailKey)> LaunchAsync(RemoteDesktopViewerKind k, RemoteDesktopLoopbackGateway gateway, CancellationToken ct)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using var c = new TcpClient();
                    await c.ConnectAsync(gateway.Endpoint);
                    var s = c.GetStream();
                    var v = new byte[12]; await s.ReadExactlyAsync(v);
                    await s.WriteAsync(Encoding.ASCII.GetBytes("RFB 003.008\n"));
                    var n = new byte[1]; await s.ReadExactlyAsync(n);
                    var types = new byte[n[0]]; await s.ReadExactlyAsync(types);
                    await s.WriteAsync(new byte[] { 1 });
                    var r = new byte[4]; await s.ReadExactlyAsync(r);
                    await s.WriteAsync(new byte[] { 1 });
                    var init = new byte[8]; await s.ReadExactlyAsync(init);
                    ServerInit.TrySetResult(init);
                    await Task.Delay(500);
                }
                catch (Exception ex) { ServerInit.TrySetException(ex); }
            });
            return Task.FromResult((true, "ok"));
        }
    }

    private static async Task FakeVnc(TcpListener l, string password)
    {
        using var c = await l.AcceptTcpClientAsync();
        var s = c.GetStream();
        await s.WriteAsync(Encoding.ASCII.GetBytes("RFB 003.008\n"));
        var v = new byte[12]; await s.ReadExactlyAsync(v);
        await s.WriteAsync(new byte[] { 1, 2 });
        var t = new byte[1]; await s.ReadExactlyAsync(t);
        var ch = RandomNumberGenerator.GetBytes(16);
        await s.WriteAsync(ch);
        var resp = new byte[16]; await s.ReadExactlyAsync(resp);
        var key = new byte[8]; var pb = Encoding.Latin1.GetBytes(password);
        for (int i = 0; i < 8 && i < pb.Length; i++) { byte b = pb[i], rv = 0; for (int bit = 0; bit < 8; bit++) if ((b & (1 << bit)) != 0) rv |= (byte)(0x80 >> bit); key[i] = rv; }
        using var des = DES.Create(); des.Key = key;
        var ok = des.EncryptEcb(ch, PaddingMode.None).AsSpan().SequenceEqual(resp);
        await s.WriteAsync(new byte[] { 0, 0, 0, (byte)(ok ? 0 : 1) });
        if (!ok) return;
        var ci = new byte[1]; await s.ReadExactlyAsync(ci);
        await s.WriteAsync(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        await Task.Delay(2000);
    }

    [Fact]
    public async Task A_viewer_that_answers_the_remote_screen_through_the_relay_brings_the_session_to_connected()
    {
        var work = Directory.CreateTempSubdirectory("rdesk-session").FullName;
        var app = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Path.Combine(work, "relay")]);
        await app.StartAsync();
        await using var relayApp = app;
        var url = app.Urls.First();
        var state = app.Services.GetRequiredService<RelayState>();
        var laptop = await SignInAsync(url, state, "laptop");
        var desktop = await SignInAsync(url, state, "desktop");
        var vnc = new TcpListener(IPAddress.Loopback, 0);
        vnc.Start();
        var backend = FakeVnc(vnc, "secretpw");
        var store = new RemoteDesktopCredentialStore(new MemKeyring(), RemoteDesktopCredentialProtection.LinuxSecretService);
        var config = RemoteDesktopBackendConfiguration.Default with { Enabled = true, CredentialStored = true, BackendPort = ((IPEndPoint)vnc.LocalEndpoint).Port };
        Assert.True(store.WriteCredential(RemoteDesktopCredentialScope.For(desktop.UserId, desktop.DeviceId, config.BackendId).Value, "secretpw"));
        var laptopKey = DeviceKeyPair.Generate().ExportPrivateKeyBase64();
        var desktopKey = DeviceKeyPair.Generate().ExportPrivateKeyBase64();
        var laptopPublic = DeviceKeyPair.FromPrivateKeyBase64(laptopKey).ExportPublicKeyBase64();
        await using var target = new RemoteDesktopTargetService(new RemoteDesktopBackendConfigurationService(store, () => config, _ => { }),
            () => url, _ => desktop.AccessToken, () => desktop.DeviceId, () => desktop.UserId,
            () => DeviceKeyPair.FromPrivateKeyBase64(desktopKey), (_, _) => Task.FromResult<string?>(laptopPublic), _ => { });
        target.Start();
        var relay = new RemoteDesktopRelayClient(new HttpClient(), () => url, _ => laptop.AccessToken, () => laptop.DeviceId);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while ((await relay.GetTargetInfoAsync(desktop.DeviceId, CancellationToken.None))?.Capability is not { IsReady: true })
        {
            Assert.True(DateTime.UtcNow < deadline, "the target never published a ready capability");
            await Task.Delay(100);
        }
        var viewer = new RfbViewer();
        var states = new List<RemoteDesktopSessionState>();
        using var session = new RemoteDesktopSessionService(relay, viewer, () => DeviceKeyPair.FromPrivateKeyBase64(laptopKey),
            () => laptop.UserId, () => laptop.DeviceId);
        session.StatusChanged += status => { lock (states) states.Add(status.State); };

        var open = session.OpenAsync(desktop.DeviceId, RemoteDesktopViewerKind.TigerVnc, CancellationToken.None);
        var serverInit = await viewer.ServerInit.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await Task.Delay(300);
        session.Disconnect();
        await open.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, serverInit);
        lock (states) Assert.Contains(RemoteDesktopSessionState.Connected, states);
    }
}
