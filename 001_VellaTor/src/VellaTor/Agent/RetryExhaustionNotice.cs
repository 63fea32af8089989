using System.Globalization;
using System.Net;
using System.Net.Http;
using Sentry;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// The default agent version in Sentry releases already identifies its build,
/// so the structured telemetry deliberately excludes version and URI fields.
/// </summary>
internal readonly record struct RetryExhaustionNotice(string Message, string Category, string Fingerprint);

internal static class RetryExhaustionNoticeBuilder
{
    public static RetryExhaustionNotice Create(Exception terminalException, int retryCount)
    {
        string kind;
        // The stall check comes first. A stall is an IOException wrapping a TimeoutException,
        // possibly deep inside an HttpRequestException, and would otherwise be classed by its
        // outer type.
        if (IsTransportStall(terminalException))
        {
            kind = "transport-stall";
        }
        else if (terminalException is HttpRequestException)
        {
            kind = "http-exception";
        }
        else if (terminalException is TaskCanceledException)
        {
            kind = "timeout";
        }
        else if (terminalException is IOException)
        {
            kind = "io-exception";
        }
        else
        {
            kind = "exception";
        }

        // Only an HttpRequestException that carries a status code reports one; every other failure
        // reports "none".
        string status = terminalException is HttpRequestException httpException &&
                        httpException.StatusCode.HasValue
            ? ((int)httpException.StatusCode.Value).ToString(CultureInfo.InvariantCulture)
            : "none";
        return CreateCore(kind, status, retryCount);
    }

    /// <summary>Whether <paramref name="exception"/> carries the transfer
    /// watchdog's named stall anywhere in its cause chain. Shared with the
    /// stream interruption classifiers, which use the match to route the
    /// stall to a full-read restart instead of Range resume.</summary>
    internal static bool IsTransportStall(Exception? exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is IOException { InnerException: TimeoutException })
            {
                return true;
            }
        }
        return false;
    }

    public static RetryExhaustionNotice CreateForDownload(Exception terminalException, int attempts)
    {
        // For downloads, any OperationCanceledException, including TaskCanceledException, is
        // reported as a transport stall and never as "timeout".
        if (terminalException is not OperationCanceledException && !IsTransportStall(terminalException))
        {
            return Create(terminalException, attempts);
        }

        return CreateCore("transport-stall", "none", attempts);
    }

    public static RetryExhaustionNotice Create(HttpStatusCode status, int retryCount)
    {
        return CreateCore("http-response", ((int)status).ToString(CultureInfo.InvariantCulture), retryCount);
    }

    private static RetryExhaustionNotice CreateCore(string kind, string status, int retryCount)
    {
        // Negative counts are clamped, so -1 becomes "0".
        string attempts = Math.Max(0, retryCount).ToString(CultureInfo.InvariantCulture);
        // Category and fingerprint are constant, so all exhaustion notices group together. The
        // message carries kind, status and attempts and is also the gate key.
        return new RetryExhaustionNotice(
            $"[sync] Retry exhausted after {attempts} attempts; kind={kind}; status={status}",
            "agent-retry-exhausted",
            "agent-retry-exhausted");
    }
}

// Transfer retries are local/session diagnostics, not an unbounded
// telemetry stream. Process-local caps repeated exhaustion storms while
// leaving every actionable status/failure represented.
internal static class RetryExhaustionNoticeGate
{
    internal static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);
    private static readonly object Gate = new();
    /// <summary>
    /// Holds one entry per distinct key for the process lifetime, unless it is reset.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> LastCaptureByKey = new();

    public static bool ShouldCapture(string key) => ShouldCapture(key, DateTimeOffset.UtcNow);

    internal static void ResetForTesting()
    {
        lock (Gate)
        {
            LastCaptureByKey.Clear();
        }
    }

    internal static bool ShouldCapture(string key, DateTimeOffset now)
    {
        lock (Gate)
        {
            if (LastCaptureByKey.TryGetValue(key, out DateTimeOffset lastCapture) &&
                now - lastCapture < Cooldown)
            {
                return false;
            }
            LastCaptureByKey[key] = now;
            return true;
        }
    }
}

/// <summary>Reports a download whose retries ran out: the first notice per
/// message within the cooldown is captured, later ones only leave a
/// breadcrumb.</summary>
internal static class DownloadStallExhaustion
{
    /// <summary>Builds the download's exhaustion notice, with cancellations
    /// and named stalls reported as transport stalls, and records it.</summary>
    public static RetryExhaustionNotice Report(Exception terminalException, int attempts)
    {
        RetryExhaustionNotice notice = RetryExhaustionNoticeBuilder.CreateForDownload(
            terminalException,
            attempts);
        // Because the gate key is the whole message, notices that differ in attempts or status are
        // throttled separately.
        if (RetryExhaustionNoticeGate.ShouldCapture(notice.Message))
        {
            Telemetry.CaptureNotice(notice.Message, notice.Category, notice.Fingerprint);
        }
        else
        {
            Telemetry.AddBreadcrumb(notice.Message, "agent-retry", BreadcrumbLevel.Info);
        }
        return notice;
    }
}
