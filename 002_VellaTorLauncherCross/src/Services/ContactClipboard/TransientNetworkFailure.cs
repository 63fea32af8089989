using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Classifies network failures the OS reports as transient: a socket the endpoint actively refuses, resets or times out, or
/// a host name that fails to resolve right now. A TLS handshake interrupted this way arrives as <see cref="HttpRequestException"/>
/// wrapping the <see cref="SocketException"/>; a TLS *certificate* rejection wraps an
/// <see cref="AuthenticationException"/> instead and is excluded, because no retry inside a session could ever clear it.
/// A timeout, and an HTTP request failure with no status code, no socket cause and no configuration or TLS inner
/// exception, are transient as well.
/// <para>
/// <b>No HTTP response is treated as transient.</b>
/// </para>
/// </summary>
internal static class TransientNetworkFailure
{
    /// <summary>
    /// HostNotFound, TryAgain and NoData cover name resolution failures that may clear on retry.
    /// </summary>
    private static readonly HashSet<SocketError> TransientSocketErrors =
    [
        SocketError.ConnectionReset, SocketError.ConnectionRefused, SocketError.ConnectionAborted,
        SocketError.HostUnreachable, SocketError.TimedOut, SocketError.NetworkUnreachable,
        SocketError.NetworkDown, SocketError.HostNotFound, SocketError.TryAgain,
        SocketError.NoData, SocketError.Shutdown, SocketError.Interrupted,
        SocketError.NetworkReset, SocketError.NotConnected, SocketError.HostDown,
    ];

    internal static bool TryClassify(Exception ex, out string code)
    {
        // The whole inner chain is searched, so a listed socket error counts at any depth. Example
        // code: "socket-ConnectionRefused".
        for (Exception cause = ex; cause is not null; cause = cause.InnerException)
        {
            if (cause is SocketException socket && TransientSocketErrors.Contains(socket.SocketErrorCode))
            {
                code = "socket-" + socket.SocketErrorCode;
                return true;
            }
        }

        // Only a top-level TimeoutException counts; a nested one does not.
        if (ex is TimeoutException)
        {
            code = "timeout";
            return true;
        }

        // A socket cause reaching here was not in the transient set, so it must not be
        // reclassified as a plain request failure.
        if (ex is HttpRequestException { StatusCode: null } request
            && request.InnerException is not (AuthenticationException or InvalidOperationException
                or UriFormatException or NotSupportedException or ArgumentException)
            && !HasSocketException(request))
        {
            code = "http-request";
            return true;
        }

        // Callers get an empty code, never null, on false.
        code = string.Empty;
        return false;
    }

    private static bool HasSocketException(Exception ex)
    {
        for (Exception cause = ex.InnerException; cause is not null; cause = cause.InnerException)
            if (cause is SocketException) return true;
        return false;
    }
}
