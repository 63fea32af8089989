using System.Net.Http;
using System.Net.Sockets;

namespace VellaTor.Core.Quota;

/// <summary>Tells an expected offline failure of a quota refresh from a fault worth reporting.</summary>
public static class QuotaRefreshHealth
{
    public static bool IsExpectedOffline(Exception error) => error switch
    {
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError } => true,
        HttpRequestException { InnerException: SocketException } => true,
        SocketException socket => socket.SocketErrorCode is SocketError.NetworkUnreachable or SocketError.NetworkDown
            or SocketError.HostUnreachable or SocketError.HostNotFound or SocketError.ConnectionRefused or SocketError.TryAgain,
        // A request timeout surfaces as a cancellation that nobody asked for.
        TaskCanceledException { InnerException: TimeoutException } => true,
        _ => false,
    };
}
