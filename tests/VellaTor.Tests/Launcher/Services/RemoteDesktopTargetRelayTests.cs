using Microsoft.Extensions.DependencyInjection;
using RelayServer;
using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using Xunit;
using static VellaTor.Tests.EndToEnd.TwoAgentSyncTests;

namespace VellaTor.Tests.Launcher.Services;

public sealed class RemoteDesktopTargetRelayTests
{
    private sealed class NoViewer : IRemoteDesktopViewerLauncher
    {
        public Task<(bool Launched, string DetailKey)> LaunchAsync(
            RemoteDesktopViewerKind viewerKind, RemoteDesktopLoopbackGateway gateway, CancellationToken cancellationToken) =>
            Task.FromResult((false, "viewer_missing"));
    }

    [Fact]
    public async Task Opening_a_target_whose_remote_desktop_is_off_fails_as_disabled()
    {
        var work = Directory.CreateTempSubdirectory("rdesk-target").FullName;
        var app = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Path.Combine(work, "relay")]);
        await app.StartAsync();
        await using var _ = app;
        var url = app.Urls.First();
        var state = app.Services.GetRequiredService<RelayState>();
        var laptop = await SignInAsync(url, state, "laptop");
        var desktop = await SignInAsync(url, state, "desktop");
        var setup = new RemoteDesktopBackendConfigurationService(
            RemoteDesktopCredentialStore.Create(), () => RemoteDesktopBackendConfiguration.Default, _ => { });
        await using var target = new RemoteDesktopTargetService(setup, () => url, _ => desktop.AccessToken,
            () => desktop.DeviceId, () => desktop.UserId, DeviceKeyPair.Generate, (_, _) => Task.FromResult<string?>(null), _ => { });
        target.Start();
        var relay = new RemoteDesktopRelayClient(new HttpClient(), () => url, _ => laptop.AccessToken, () => laptop.DeviceId);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while ((await relay.GetTargetInfoAsync(desktop.DeviceId, CancellationToken.None))?.Capability is null)
        {
            Assert.True(DateTime.UtcNow < deadline, "the target never published its capability");
            await Task.Delay(100);
        }
        using var session = new RemoteDesktopSessionService(relay, new NoViewer(), DeviceKeyPair.Generate,
            () => laptop.UserId, () => laptop.DeviceId);

        var status = await session.OpenAsync(desktop.DeviceId, RemoteDesktopViewerKind.TigerVnc, CancellationToken.None);

        Assert.Equal(RemoteDesktopSessionState.Failed, status.State);
        Assert.Equal("disabled", status.ReasonCode);
    }
}
