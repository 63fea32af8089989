using System.Collections.Concurrent;
using System.Net.Http;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Reports own-device key import notices and errors at most once per scope and failure class, until that scope succeeds.
/// Session changes and transient transport failures are not reported.
/// </summary>
internal static class OwnDeviceKeyImportTelemetry
{
    /// <summary>
    /// Process-wide default; used whenever no scoped override is set in the current async flow.
    /// </summary>
    private static readonly Scope Process = new(
        (message, category, fingerprint) => Telemetry.CaptureNotice(message, category, fingerprint),
        (message, ex, fingerprint) => Telemetry.CaptureErrorWithoutExceptionMessage(message, ex, fingerprint));

    /// <summary>
    /// AsyncLocal keeps an override limited to the flow that set it and the tasks that flow starts.
    /// </summary>
    private static readonly AsyncLocal<Scope> Override = new();

    private static Scope Current => Override.Value ?? Process;

    public static void Notice(string scope, string failureClass, string message)
    {
        Scope route = Current;
        // Notices use "|n:" and errors "|e:", so a notice never suppresses an error of the same
        // class.
        if (!route.Reported.TryAdd(scope + "|n:" + failureClass, 0)) return;
        route.Notice(message, "contact-clipboard", ["own-device-key-import", failureClass]);
    }

    public static void Error(string scope, string failureClass, string message, Exception ex)
    {
        // Skipped failures return before the dedup check, so they never take up a report slot.
        if (ex is ManualTransferE2eException { Code: "manual_e2e_session_changed" }
            || IsTransientTransport(ex))
            return;
        Scope route = Current;
        // The exception type is part of the key, so a different exception type in the same class
        // is reported once more.
        if (!route.Reported.TryAdd(scope + "|e:" + failureClass + ":" + ex.GetType().Name, 0)) return;
        route.Error(message, ex, ["own-device-key-import", failureClass]);
    }

    /// <summary>
    /// True for cancellation, timeouts, socket errors, an HTTP request failure without a status code (unless TLS
    /// authentication failed) and an I/O failure caused by a socket. Any HTTP response status is not transient.
    /// </summary>
    internal static bool IsTransientTransport(Exception ex) => ex switch
    {
        OperationCanceledException or TimeoutException or SocketException => true,
        HttpRequestException { StatusCode: null } http =>
            http.InnerException is not AuthenticationException,
        IOException io => io.InnerException is SocketException,
        _ => false,
    };

    public static void Succeeded(string scope)
    {
        Scope route = Current;
        // The trailing "|" stops scope "a" from clearing keys of scope "ab". ConcurrentDictionary
        // allows removal during this enumeration.
        foreach (string key in route.Reported.Keys)
            if (key.StartsWith(scope + "|", StringComparison.Ordinal))
                route.Reported.TryRemove(key, out _);
    }

    internal static void UseScopedSinks(Action<string, string, string[]> notice, Action<string, Exception, string[]> error) =>
        Override.Value = new Scope(notice, error);
    private sealed class Scope(Action<string, string, string[]> notice, Action<string, Exception, string[]> error)
    {
        public readonly ConcurrentDictionary<string, byte> Reported = new(StringComparer.Ordinal);
        public readonly Action<string, string, string[]> Notice = notice;
        public readonly Action<string, Exception, string[]> Error = error;
    }
}
