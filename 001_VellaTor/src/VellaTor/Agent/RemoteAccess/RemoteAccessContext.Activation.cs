namespace VellaTor.Agent.RemoteAccess;

internal sealed partial class RemoteAccessContext
{
    /// <summary>The remote access context of this process for the relay the launcher set
    /// (VELLATOR_SERVER_URL); null without a relay or without usable credentials.</summary>
    internal static RemoteAccessContext? Activate()
    {
        var serverUrl = Environment.GetEnvironmentVariable(global::Program.ServerUrlEnvVar)?.Trim();
        return string.IsNullOrEmpty(serverUrl) ? null : Create(serverUrl);
    }

    /// <summary>The bearer token the context currently resolves; null when refused or absent.</summary>
    public string? RemoteToken => _resolveAuth() is { MustRefuse: false } resolution ? resolution.Token : null;

    /// <summary>The context's own storage (carriers, ledgers) under the global state root, per relay and device.</summary>
    public string StoragePath => Path.Combine(GlobalStateRoot(), "remote-access",
        Uri.EscapeDataString(WebSocketBase.Authority) + "-" + Uri.EscapeDataString(_fallbackDeviceId ?? "device"));

    /// <summary>Scopes the protocol sessions of one device on one relay.</summary>
    public string? ProtocolSessionScopeId => _fallbackDeviceId is null ? null : _fallbackDeviceId + "@" + WebSocketBase.Authority;

    /// <summary>Disposing it ends the session this context carries.</summary>
    public IDisposable Terminal => RemoteAccessContextHolder.For(this).Terminal;

    /// <summary>The owner's proof still stands: the context is not closed, its session has not
    /// expired, and its credentials still resolve to a token.</summary>
    public bool IsWriteAuthorized
    {
        get
        {
            var holder = RemoteAccessContextHolder.For(this);
            return !holder.Closed && !(holder.ExpiresAtUtc <= DateTimeOffset.UtcNow) && RemoteToken is { Length: > 0 };
        }
    }
}
