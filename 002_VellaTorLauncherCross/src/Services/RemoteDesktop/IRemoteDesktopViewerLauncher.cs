/*
 * Abstracts starting a local remote desktop viewer against a loopback gateway and reports whether
 * it launched, with a detail key.
 */
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal interface IRemoteDesktopViewerLauncher
{
    Task<(bool Launched, string DetailKey)> LaunchAsync(
        RemoteDesktopViewerKind viewerKind,
        RemoteDesktopLoopbackGateway gateway,
        CancellationToken cancellationToken);
}
