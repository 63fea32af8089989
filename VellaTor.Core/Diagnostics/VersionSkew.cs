namespace VellaTor.Core.Diagnostics;

/// <summary>How far this client's version stands from the relay's.</summary>
/// <param name="Client">This build (major.minor.patch).</param>
/// <param name="Server">The relay's reported version.</param>
/// <param name="Direction">"client-behind" or "client-ahead".</param>
/// <param name="MajorGap">Whether the major versions differ.</param>
public sealed record VersionSkewResult(Version Client, Version Server, string Direction, bool MajorGap)
{
    public string Fingerprint => $"version-skew-{Direction}-{(MajorGap ? "major" : "minor")}";
}

public static class VersionSkew
{
    /// <summary>The skew between client and relay, or null when they share major and minor version.</summary>
    public static VersionSkewResult? Evaluate(Version client, Version server)
    {
        if (client.Major == server.Major && client.Minor == server.Minor) return null;
        var behind = client.Major < server.Major || (client.Major == server.Major && client.Minor < server.Minor);
        return new VersionSkewResult(client, server, behind ? "client-behind" : "client-ahead", client.Major != server.Major);
    }
}

/// <summary>
/// Reports a client/relay version skew at most once per distinct skew and process, so repeated
/// checks on the update timer do not repeat the notice.
/// </summary>
public sealed class VersionSkewTelemetryGate
{
    private readonly Action<string, string, string[]> _capture;
    private readonly Action<string> _log;
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    /// <param name="capture">Notice sink (message, category, fingerprint); null reports through <see cref="Telemetry"/>.</param>
    /// <param name="log">Local log line sink; null writes nothing locally.</param>
    public VersionSkewTelemetryGate(Action<string, string, string[]>? capture, Action<string>? log)
    {
        _capture = capture ?? Telemetry.CaptureNotice;
        _log = log ?? (_ => { });
    }

    /// <summary>Runs a skew check; a new skew is logged and captured once, no skew or no answer does nothing.</summary>
    public async Task CheckAsync(Func<Task<VersionSkewResult?>> check)
    {
        var skew = await check().ConfigureAwait(false);
        if (skew is null) return;
        var key = $"{skew.Client}|{skew.Server}";
        lock (_reported)
            if (!_reported.Add(key)) return;
        var message = $"Client {skew.Client.ToString(Math.Min(3, Fields(skew.Client)))} and relay {skew.Server.ToString(Math.Min(3, Fields(skew.Server)))} differ ({skew.Direction}).";
        _log(message);
        _capture(message, "version-skew", [skew.Fingerprint]);
    }

    private static int Fields(Version version) => version.Build < 0 ? 2 : version.Revision < 0 ? 3 : 4;
}
