using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Tells passing transport conditions (timeouts, cancellations, socket errors, HTTP failures without
/// a status code) from real faults; anywhere in the exception chain. A TLS authentication failure
/// and any HTTP status answer are not transient.
/// </summary>
public static class TransientNetworkClassifier
{
    public static bool IsTransportFailure(Exception? exception)
    {
        for (var ex = exception; ex is not null; ex = ex.InnerException)
        {
            switch (ex)
            {
                case AuthenticationException:
                    return false;
                case OperationCanceledException or TimeoutException or SocketException:
                    return true;
                case HttpRequestException { StatusCode: null } http when http.InnerException is not AuthenticationException:
                    return true;
                case IOException io when io.InnerException is SocketException:
                    return true;
            }
        }
        return false;
    }
}
