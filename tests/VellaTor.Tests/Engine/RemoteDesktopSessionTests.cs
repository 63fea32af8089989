using System.Text;
using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using Xunit;

namespace VellaTor.Tests.Engine;

public class RemoteDesktopSessionTests
{
    /// <summary>
    /// Only the state and protocol version vary; the other fields are fixed, so only those two can
    /// drive the reason code.
    /// </summary>
    private static RemoteDesktopCapability Capability(string state, int protocolVersion = 1) =>
        new(state, null, protocolVersion, 1, true, null);

    [Fact]
    public void UnavailableReason_FollowsTheTargetsPublishedCapability()
    {
        Assert.Equal("ok", RemoteDesktopSessionService.UnavailableReason(Capability("ready")));
        // Protocol version 2 is refused even though the state is ready.
        Assert.Equal("protocol_version_mismatch", RemoteDesktopSessionService.UnavailableReason(Capability("ready", protocolVersion: 2)));
        Assert.Equal("backend_credential_rejected", RemoteDesktopSessionService.UnavailableReason(Capability("backend_authentication_failed")));
    }

    [Fact]
    public async Task Open_MintsAnOfferWhoseFramesOnlyTheTargetDeviceCanOpen()
    {
        using var target = DeviceKeyPair.Generate();
        var initiatorKey = DeviceKeyPair.Generate().ExportPrivateKeyBase64();
        var relay = new TargetRelay(target);
        using var service = new RemoteDesktopSessionService(
            relay, new NoViewer(), () => DeviceKeyPair.FromPrivateKeyBase64(initiatorKey), () => "account-1", () => "device-a");

        var status = await service.OpenAsync("device-b", RemoteDesktopViewerKind.TigerVnc, CancellationToken.None);

        // Here the relay returns ok and the fake viewer reports viewer_missing, and the status
        // comes back Idle with reason ok.
        Assert.Equal((RemoteDesktopSessionState.Idle, "ok"), (status.State, status.ReasonCode));
        Assert.Equal("hello", relay.OpenedByTarget);
        Assert.Equal(("account-1", "device-a", "device-b"), (relay.Offer!.AccountId, relay.Offer.InitiatorDeviceId, relay.Offer.TargetDeviceId));
    }

    private sealed class TargetRelay(DeviceKeyPair target) : IRemoteDesktopRelayClient
    {
        public RemoteDesktopOffer? Offer { get; private set; }
        public string? OpenedByTarget { get; private set; }

        public Task<RemoteDesktopTargetInfo> GetTargetInfoAsync(string targetDeviceId, CancellationToken cancellationToken) =>
            Task.FromResult(new RemoteDesktopTargetInfo(Capability("ready"), target.ExportPublicKeyBase64(), null));

        public Task<string> RunSessionAsync(RemoteDesktopOffer offer, RemoteDesktopSessionKeys keys,
            RemoteDesktopLoopbackGateway gateway, Action onBackendAuthenticated, CancellationToken cancellationToken)
        {
            Offer = offer;
            // Accepts the offer as device-b with the target key pair, using the offer's own issue
            // time as the current time.
            using var targetKeys = RemoteDesktopSessionNegotiation.Accept(offer, target, "device-b", offer.IssuedAtUtc);
            // Seals a greeting with the initiator's keys and opens it with the target's, recording
            // the text for the test to compare.
            OpenedByTarget = Encoding.UTF8.GetString(targetKeys.Open(keys.Seal("hello"u8)));
            return Task.FromResult("ok");
        }
    }

    private sealed class NoViewer : IRemoteDesktopViewerLauncher
    {
        public Task<(bool Launched, string DetailKey)> LaunchAsync(RemoteDesktopViewerKind viewerKind,
            RemoteDesktopLoopbackGateway gateway, CancellationToken cancellationToken) =>
            Task.FromResult((false, "viewer_missing"));
    }
}
