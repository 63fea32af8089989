using System.Collections.Concurrent;

namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Coarse product events (feature used, plan chosen) with bucketed counts and sizes, never paths,
/// names or addresses. They travel with the health telemetry as breadcrumbs, so they leave the device
/// only with a reported event and only while the user allows reporting.
/// </summary>
public static class ProductAnalytics
{
    private static volatile bool _enabled = true;
    private static string? _deviceId, _userId, _plan, _serverHost;
    private static readonly ConcurrentDictionary<string, DateTimeOffset> Captured = new(StringComparer.Ordinal);

    public static void SetEnabled(bool enabled) => _enabled = enabled;

    public static void Configure(string? deviceId, string? userId, string? plan)
    {
        _deviceId = deviceId;
        _userId = userId;
        _plan = plan;
        SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("plan", plan ?? "unknown");
            scope.User = new SentryUser { Id = userId ?? deviceId };
        });
    }

    /// <summary>Forgets the signed-in account (sign-out, reset, deletion); the device stays.</summary>
    public static void ClearAccountContext()
    {
        _userId = null;
        _plan = null;
        SentrySdk.ConfigureScope(scope => scope.User = new SentryUser { Id = _deviceId });
    }

    public static void ConfigureServerHost(string? serverUrl) =>
        _serverHost = Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) ? uri.Host : null;

    /// <summary>"internal" for test runs and loopback relays, so they never count as real use; else "user".</summary>
    public static string CurrentTrafficType =>
        Environment.GetEnvironmentVariable("VELLATOR_TEST_MODE") is { Length: > 0 }
        || Environment.GetEnvironmentVariable("VELLATOR_QA_CONTROL_PORT") is { Length: > 0 }
        || _serverHost is "localhost" or "127.0.0.1" or "::1" or "[::1]"
            ? "internal"
            : "user";

    public static void Capture(string eventName, IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (!_enabled || Telemetry.IsOperatorDisabled()) return;
        var parts = properties is null ? string.Empty
            : " " + string.Join(" ", properties.Select(p => p.Key + "=" + Format(p.Value)));
        Telemetry.AddBreadcrumb($"{eventName} t={CurrentTrafficType}{parts}", "analytics");
    }

    /// <summary>Captures an event once per key (or once per window when one is given).</summary>
    public static void CaptureDeduplicated(string eventName, string key, IReadOnlyDictionary<string, object?>? properties, TimeSpan? window = null)
    {
        var now = DateTimeOffset.UtcNow;
        var slot = eventName + "|" + key;
        if (Captured.TryGetValue(slot, out var last) && (window is null || now - last < window)) return;
        Captured[slot] = now;
        Capture(eventName, properties);
    }

    /// <summary>Captures an event that ends the session's account context and waits briefly for delivery.</summary>
    public static Task CaptureAndFlushAsync(string eventName)
    {
        Capture(eventName);
        return Task.Run(() => Telemetry.Flush(2000));
    }

    public static string CountBucket(int count) => count switch
    {
        <= 0 => "0",
        1 => "1",
        <= 5 => "2-5",
        <= 20 => "6-20",
        <= 100 => "21-100",
        _ => "100+",
    };

    public static string SizeBucket(long bytes) => bytes switch
    {
        < 1L << 20 => "<1MB",
        < 10L << 20 => "1-10MB",
        < 100L << 20 => "10-100MB",
        < 1L << 30 => "100MB-1GB",
        _ => "1GB+",
    };

    private static string Format(object? value) => value switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        string[] items => string.Join(",", items),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };
}
