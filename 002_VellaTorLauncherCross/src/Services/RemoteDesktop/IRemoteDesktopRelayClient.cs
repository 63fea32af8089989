/*
 * Abstracts the relay calls for remote desktop: fetching a target device's info, and running a
 * session from an offer, session keys, a loopback gateway and a callback, with both calls
 * cancellable.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal interface IRemoteDesktopRelayClient
{
    Task<RemoteDesktopTargetInfo> GetTargetInfoAsync(
        string targetDeviceId,
        CancellationToken cancellationToken);

    Task<string> RunSessionAsync(
        RemoteDesktopOffer offer,
        RemoteDesktopSessionKeys keys,
        RemoteDesktopLoopbackGateway gateway,
        Action onBackendAuthenticated,
        CancellationToken cancellationToken);
}
