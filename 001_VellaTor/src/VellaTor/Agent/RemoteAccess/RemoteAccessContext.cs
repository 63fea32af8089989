/*
 * Decides whether the agent may open remote-access connections, and builds the WebSocket and HTTP
 * addresses and auth headers it uses. A factory turns the API URL into a ws or wss base. It then
 * runs a resolver delegate that reads a token and device id from an explicit session file, then
 * from the global one, and accepts a session only when its recorded server URL names the same
 * relay endpoint. The resolver is kept and rerun on every header request or DeviceId read. Later
 * changes to the session files therefore take effect, and a mismatch found at that point throws
 * instead of sending credentials.
 */
using System.Net.WebSockets;
using System.Text.Json;
using VellaTor.Core.NetworkFallback;

namespace VellaTor.Agent.RemoteAccess;

internal sealed partial class RemoteAccessContext
{
    /// <summary>
    /// Token resolved at creation; headers use it when a later resolution yields no token.
    /// </summary>
    private readonly string _bootstrapToken;
    /// <summary>
    /// Device id from VELLATOR_DEVICE_ID or the state device-id file, or, when neither exists, the
    /// id resolved at creation; read once and not refreshed.
    /// </summary>
    private readonly string? _fallbackDeviceId;
    /// <summary>
    /// Rerun on each ResolveAuth call, so it sees the current environment and file contents rather
    /// than a snapshot.
    /// </summary>
    private readonly Func<AuthResolution> _resolveAuth;

    private RemoteAccessContext(Uri webSocketBase, string? fallbackDeviceId, string bootstrapToken, Func<AuthResolution> resolveAuth)
    {
        WebSocketBase = webSocketBase;
        _fallbackDeviceId = fallbackDeviceId;
        _bootstrapToken = bootstrapToken;
        _resolveAuth = resolveAuth;
    }

    public Uri WebSocketBase { get; }

    /// <summary>
    /// Goes through ResolveAuth, so reading it can throw InvalidOperationException if the session
    /// now points at another relay.
    /// </summary>
    public string? DeviceId => ResolveAuth().DeviceId ?? _fallbackDeviceId;

    public static RemoteAccessContext? Create(string apiBaseUrl)
    {
        // Read once here and captured by the resolver below; only the session files and the token
        // variable are reread on each resolution.
        var fallbackDeviceId = ResolveEnvOrDiskDeviceId();
        return CreateCore(apiBaseUrl, fallbackDeviceId, () =>
        {
            var explicitSessionFile = Environment.GetEnvironmentVariable("VELLATOR_SESSION_FILE")?.Trim();
            var globalSession = Path.Combine(GlobalStateRoot(), "auth-session.json");
            var envToken = Environment.GetEnvironmentVariable("VELLATOR_TOKEN")?.Trim();
            return ResolveAuthFrom(explicitSessionFile, globalSession, envToken, fallbackDeviceId, apiBaseUrl);
        });
    }

    internal static string? SessionFileForRenewal(string expectedServerUrl)
    {
        var explicitSessionFile = Environment.GetEnvironmentVariable("VELLATOR_SESSION_FILE")?.Trim();
        var globalSession = Path.Combine(GlobalStateRoot(), "auth-session.json");
        return SessionFileForRenewalFrom(explicitSessionFile, globalSession, expectedServerUrl);
    }

    /// <summary>
    /// Follows the same search as ResolveAuthFrom: the explicit file first, then the global one.
    /// Returns a path only for the first file that has a token and a matching server URL. A server
    /// URL naming another relay ends the search with null even if the next file would match, and a
    /// token without a server URL also gives null. A file with neither a token nor a server URL is
    /// skipped.
    /// </summary>
    internal static string? SessionFileForRenewalFrom(string? explicitSessionFile, string? globalSessionFile, string expectedServerUrl)
    {
        foreach (var sessionFile in new[] { explicitSessionFile, globalSessionFile })
        {
            var session = ReadSession(sessionFile);
            if (!string.IsNullOrWhiteSpace(session.ServerUrl) && !IsSameRelayEndpoint(session.ServerUrl, expectedServerUrl))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(session.Token))
            {
                return !string.IsNullOrWhiteSpace(session.ServerUrl) ? sessionFile : null;
            }
        }

        return null;
    }

    /// <summary>Test seam: build a context from explicit file/env inputs without touching real engine home.</summary>
    internal static RemoteAccessContext? CreateFromSources(
        string apiBaseUrl,
        string? explicitSessionFile,
        string? globalSessionFile,
        string? envToken,
        string? fallbackDeviceId)
        => CreateCore(apiBaseUrl, fallbackDeviceId, () =>
            ResolveAuthFrom(explicitSessionFile, globalSessionFile, envToken, fallbackDeviceId, apiBaseUrl));

    /// <summary>
    /// Returns null after a console message for an invalid URL, a refused session, or a missing
    /// token or device id; nothing is thrown.
    /// </summary>
    private static RemoteAccessContext? CreateCore(string apiBaseUrl, string? fallbackDeviceId, Func<AuthResolution> resolveAuth)
    {
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiBase))
        {
            Console.WriteLine("[remote] Invalid server URL: " + apiBaseUrl);
            return null;
        }

        // https maps to wss; every other scheme, including http, maps to ws. Host, port and path
        // are kept.
        var wsScheme = string.Equals(apiBase.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
        var wsBase = new UriBuilder(apiBase) { Scheme = wsScheme }.Uri;

        var resolution = resolveAuth();
        if (resolution.MustRefuse)
        {
            Console.WriteLine("[remote] Auth session has no verified matching relay origin; refusing remote access.");
            return null;
        }
        if (string.IsNullOrWhiteSpace(resolution.Token))
        {
            Console.WriteLine("[remote] No bearer token available (set VELLATOR_TOKEN or sign in).");
            return null;
        }
        if (string.IsNullOrWhiteSpace(resolution.DeviceId))
        {
            Console.WriteLine("[remote] No device id available (set VELLATOR_DEVICE_ID).");
            return null;
        }
        // The env or disk id wins over the session's, and the session id was checked above, so the
        // stored fallback is never null here.
        var fallback = fallbackDeviceId ?? resolution.DeviceId;

        return new RemoteAccessContext(wsBase, fallback, resolution.Token, resolveAuth);
    }

    /// <summary>
    /// Replaces the base path with path; the query is set only when non-empty, so an empty query
    /// leaves any query from the base in place.
    /// </summary>
    public Uri BuildUrl(string path, string? query = null)
    {
        var builder = new UriBuilder(WebSocketBase) { Path = path };
        if (!string.IsNullOrEmpty(query)) builder.Query = query;
        return builder.Uri;
    }

    /// <summary>
    /// Reverses the scheme mapping from CreateCore: wss becomes https, anything else becomes http.
    /// </summary>
    public Uri BuildHttpUrl(string path, string? query = null)
    {
        var httpScheme = string.Equals(WebSocketBase.Scheme, "wss", StringComparison.OrdinalIgnoreCase)
            ? Uri.UriSchemeHttps
            : Uri.UriSchemeHttp;
        var builder = new UriBuilder(WebSocketBase) { Scheme = httpScheme, Path = path };
        if (!string.IsNullOrEmpty(query)) builder.Query = query;
        return builder.Uri;
    }

    public string ApplyAuth(ClientWebSocket socket)
    {
        var usedToken = ApplyAuthHeaders(socket.Options.SetRequestHeader);
        // Sends WebSocket keep-alive frames every 15 seconds.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        return usedToken;
    }

    /// <summary>
    /// Resolves auth afresh on each call. The current session token is used if present, else the
    /// bootstrap token; the device id falls back to the stored fallback in the same way. Returns
    /// the token actually placed in the Authorization header.
    /// </summary>
    internal string ApplyAuthHeaders(Action<string, string> setRequestHeader)
    {
        ArgumentNullException.ThrowIfNull(setRequestHeader);
        var resolution = ResolveAuth();
        var token = resolution.Token ?? _bootstrapToken;
        setRequestHeader("Authorization", "Bearer " + token);
        setRequestHeader("X-Device-Id", resolution.DeviceId ?? _fallbackDeviceId!);
        return token;
    }

    private AuthResolution ResolveAuth()
    {
        var resolution = _resolveAuth();
        // CreateCore returns null on refusal, but a refusal after creation throws here, so no
        // header gets written.
        if (resolution.MustRefuse)
        {
            throw new InvalidOperationException("Auth session has no verified matching relay origin; refusing to send remote access credentials.");
        }

        return resolution;
    }

    /// <summary>
    /// Example: the explicit file is absent, and the global file has a token and a server URL equal
    /// to expectedServerUrl apart from a trailing slash. The first pass reads nothing; the second
    /// matches and returns that token with the file's device id, or with fallbackDeviceId if the
    /// file has none.
    /// </summary>
    internal static AuthResolution ResolveAuthFrom(
        string? explicitSessionFile,
        string? globalSessionFile,
        string? envToken,
        string? fallbackDeviceId,
        string expectedServerUrl)
    {
        foreach (var sessionFile in new[] { explicitSessionFile, globalSessionFile })
        {
            var session = ReadSession(sessionFile);
            // A mismatched server URL refuses at once, even when a later file would match.
            if (!string.IsNullOrWhiteSpace(session.ServerUrl) && !IsSameRelayEndpoint(session.ServerUrl, expectedServerUrl))
            {
                return new AuthResolution(null, null, IsIssuerMismatch: true, IsIssuerUnverified: false);
            }

            if (!string.IsNullOrWhiteSpace(session.Token))
            {
                // A token with no recorded server URL cannot be tied to this relay, so it is
                // flagged unverified rather than used.
                if (string.IsNullOrWhiteSpace(session.ServerUrl))
                {
                    return new AuthResolution(null, null, IsIssuerMismatch: false, IsIssuerUnverified: true);
                }
                return new AuthResolution(session.Token, !string.IsNullOrWhiteSpace(session.DeviceId) ? session.DeviceId : fallbackDeviceId, IsIssuerMismatch: false, IsIssuerUnverified: false);
            }
        }

        // A token from VELLATOR_TOKEN alone carries no relay origin, so it also yields a refusing,
        // unverified result and is never returned as the token.
        var env = string.IsNullOrWhiteSpace(envToken) ? null : envToken;
        if (!string.IsNullOrWhiteSpace(env))
        {
            return new AuthResolution(null, null, IsIssuerMismatch: false, IsIssuerUnverified: true);
        }
        // No credentials at all is not a refusal; the token is just null, which CreateCore reports
        // as missing.
        return new AuthResolution(null, fallbackDeviceId, IsIssuerMismatch: false, IsIssuerUnverified: false);
    }

    /// <summary>
    /// Accepts PascalCase or camelCase keys. A missing path, an unreadable file, bad JSON or a
    /// non-object root (TryGetProperty throws on that) all give three nulls, the same as no file.
    /// </summary>
    internal static (string? Token, string? DeviceId, string? ServerUrl) ReadSession(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return (null, null, null);
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            var rawIssuer = ReadStringProp(root, "ServerUrl", "serverUrl");
            var token = ReadStringProp(root, "AccessToken", "accessToken");
            // Legacy issuer adoption applies only when a token is present; the adopted value then
            // goes through the normal relay comparison.
            var issuer = !string.IsNullOrWhiteSpace(token) && LegacySessionIssuer.NeedsAdoption(rawIssuer)
                ? LegacySessionIssuer.AdoptedIssuer
                : rawIssuer;
            return (token, ReadStringProp(root, "DeviceId", "deviceId"), issuer);
        }
        catch
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Both URLs must be absolute and free of user info, with the same scheme, port and path once
    /// trailing slashes are ignored. Uri reports a scheme's default port, so under https an
    /// explicit 443 equals an implicit one.
    /// </summary>
    private static bool IsSameRelayEndpoint(string first, string second)
    {
        if (!Uri.TryCreate(first.Trim(), UriKind.Absolute, out var firstUri)
            || !Uri.TryCreate(second.Trim(), UriKind.Absolute, out var secondUri)
            || !string.IsNullOrEmpty(firstUri.UserInfo)
            || !string.IsNullOrEmpty(secondUri.UserInfo)
            || !string.Equals(firstUri.Scheme, secondUri.Scheme, StringComparison.OrdinalIgnoreCase)
            || firstUri.Port != secondUri.Port
            || !string.Equals(firstUri.AbsolutePath.TrimEnd('/'), secondUri.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal))
        {
            return false;
        }

        // Hosts match when they are equal in IDN form, or when both are official relay peers and
        // neither is a sync fallback endpoint.
        return string.Equals(firstUri.IdnHost, secondUri.IdnHost, StringComparison.OrdinalIgnoreCase)
            || (RelayFallbackEndpoints.IsOfficialRelayPeerUri(firstUri)
                && RelayFallbackEndpoints.IsOfficialRelayPeerUri(secondUri)
                && !RelayFallbackEndpoints.IsSyncFallbackUri(firstUri)
                && !RelayFallbackEndpoints.IsSyncFallbackUri(secondUri));
    }

    internal readonly record struct AuthResolution(string? Token, string? DeviceId, bool IsIssuerMismatch, bool IsIssuerUnverified)
    {
        /// <summary>
        /// Either flag makes CreateCore return null and makes ResolveAuth throw.
        /// </summary>
        public bool MustRefuse => IsIssuerMismatch || IsIssuerUnverified;
    }

    private static string? ReadStringProp(JsonElement root, string pascalCase, string camelCase)
    {
        if (!(root.TryGetProperty(pascalCase, out var el) || root.TryGetProperty(camelCase, out el)))
        {
            return null;
        }

        // Non-string values, such as numbers or JSON null, read as absent, as do blank strings.
        if (el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var value = el.GetString();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// The environment variable wins over the state file; read errors are swallowed so the caller
    /// reports a missing device id.
    /// </summary>
    private static string? ResolveEnvOrDiskDeviceId()
    {
        var env = Environment.GetEnvironmentVariable("VELLATOR_DEVICE_ID")?.Trim();
        if (!string.IsNullOrWhiteSpace(env)) return env;

        try
        {
            var path = Path.Combine(GlobalStateRoot(), "device-id");
            if (File.Exists(path))
            {
                var disk = File.ReadAllText(path).Trim();
                if (!string.IsNullOrWhiteSpace(disk)) return disk;
            }
        }
        catch
        {
            // ignore — caller surfaces a clean "no device id" error.
        }

        return null;
    }

    /// <summary>
    /// State directory under the resolved home, shared by the global session file and the device-id
    /// file.
    /// </summary>
    private static string GlobalStateRoot() =>
        Path.Combine(VellaTor.Core.Paths.ProductAppDataPaths.ResolveHomeDirectory(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), "state");
}
