using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VellaTor.Core;

/// <summary>
/// This build's version, commit and platform, sent to the relay with every request so it can refuse
/// clients below its minimum, plus the factories for HTTP clients that carry it.
/// </summary>
public static class ClientVersionInfo
{
    public const string HeaderName = "X-Client-Version";

    private static readonly string Informational =
        (Assembly.GetEntryAssembly() ?? typeof(ClientVersionInfo).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    /// <summary>Semantic version without build metadata, e.g. "1.4.2".</summary>
    public static string Version { get; } = Informational.Split('+')[0];

    /// <summary>Commit the build came from (the informational version's build metadata), or "unknown".</summary>
    public static string GitSha { get; } = Informational.Contains('+') ? Informational[(Informational.IndexOf('+') + 1)..] : "unknown";

    /// <summary>Runtime identifier of this install, e.g. "win-x64", "osx-arm64", "linux-x64".</summary>
    public static string Platform { get; } =
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-"
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public static string HeaderValue { get; } = $"{Version} ({Platform})";

    public static void Stamp(HttpClient client)
    {
        client.DefaultRequestHeaders.Remove(HeaderName);
        client.DefaultRequestHeaders.TryAddWithoutValidation(HeaderName, HeaderValue);
    }

    public static void Stamp(HttpRequestMessage request)
    {
        request.Headers.Remove(HeaderName);
        request.Headers.TryAddWithoutValidation(HeaderName, HeaderValue);
    }

    /// <summary>A client whose responses feed <see cref="ClientBlockState"/> (a 426 raises the block wall).</summary>
    public static HttpClient CreateGuardedClient(HttpMessageHandler? innerHandler = null)
    {
        // A caller's delegating handler without its own inner handler gets the default transport.
        if (innerHandler is DelegatingHandler { InnerHandler: null } delegating) delegating.InnerHandler = new SocketsHttpHandler();
        var client = new HttpClient(new ClientVersionGuardHandler(innerHandler ?? new SocketsHttpHandler()));
        Stamp(client);
        return client;
    }

    // One connection pool per kind for the relay's API calls; clients built on them share it.
    private static readonly SocketsHttpHandler PooledHandler = new() { PooledConnectionLifetime = TimeSpan.FromMinutes(5) };
    private static readonly SocketsHttpHandler StrictPooledHandler = new() { PooledConnectionLifetime = TimeSpan.FromMinutes(5), AllowAutoRedirect = false };

    public static HttpClient CreatePooledRelayClient() => Pooled(PooledHandler);

    /// <summary>Pooled and without redirects, so a bearer token never follows a 3xx to another host.</summary>
    public static HttpClient CreateStrictPooledRelayClient() => Pooled(StrictPooledHandler);

    /// <summary>
    /// For long transfers: no redirects, no overall timeout (a transfer may take hours), and pooled
    /// connections dropped after <paramref name="idleTimeout"/> without traffic.
    /// </summary>
    public static HttpClient CreateStrictPooledRelayTransferClient(TimeSpan idleTimeout)
    {
        var client = new HttpClient(new ClientVersionGuardHandler(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionIdleTimeout = idleTimeout,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })) { Timeout = Timeout.InfiniteTimeSpan };
        Stamp(client);
        return client;
    }

    private static HttpClient Pooled(HttpMessageHandler shared)
    {
        // The guard is not disposed with the client, so the shared pool outlives every client built on it.
        var client = new HttpClient(new ClientVersionGuardHandler(shared), disposeHandler: false);
        Stamp(client);
        return client;
    }
}
