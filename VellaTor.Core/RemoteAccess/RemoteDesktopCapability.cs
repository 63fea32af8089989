using System.Text.Json.Serialization;

namespace VellaTor.Core.RemoteAccess;

/// <summary>A target device's managed Remote Desktop state as it publishes it to the relay.</summary>
public enum RemoteDesktopState
{
    Unknown,
    Ready,
    Disabled,
    SetupRequired,
    Failed,
    BackendUnreachable,
    BackendAuthenticationFailed,
    BackendUnsupported,
}

/// <summary>The managed Remote Desktop wire versions this build speaks.</summary>
public static class RemoteDesktopProtocol
{
    public const int CurrentVersion = 1;
    public const int ViewerGatewayVersion = 1;

    public static bool IsProtocolVersionSupported(int version) => version == CurrentVersion;
}

/// <summary>
/// What a target device reports about its managed Remote Desktop: its state string and reason
/// code, the protocol and viewer-gateway versions, whether sessions are authorized through the
/// account (managed) and which backend profile serves them.
/// </summary>
public sealed record RemoteDesktopCapability(
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("reasonCode")] string? ReasonCode,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("viewerGatewayVersion")] int ViewerGatewayVersion,
    [property: JsonPropertyName("managedAuthorization")] bool ManagedAuthorization,
    [property: JsonPropertyName("backendProfileId")] string? BackendProfileId)
{
    [JsonIgnore]
    public RemoteDesktopState ParsedState => State?.Trim().ToLowerInvariant() switch
    {
        "ready" => RemoteDesktopState.Ready,
        "disabled" => RemoteDesktopState.Disabled,
        "setup_required" => RemoteDesktopState.SetupRequired,
        "failed" => RemoteDesktopState.Failed,
        "backend_unreachable" => RemoteDesktopState.BackendUnreachable,
        "backend_authentication_failed" => RemoteDesktopState.BackendAuthenticationFailed,
        "backend_unsupported" => RemoteDesktopState.BackendUnsupported,
        _ => RemoteDesktopState.Unknown,
    };

    /// <summary>Ready to be opened by this build: ready, managed, and on versions it speaks.</summary>
    [JsonIgnore]
    public bool IsReady =>
        ParsedState == RemoteDesktopState.Ready && ManagedAuthorization
        && RemoteDesktopProtocol.IsProtocolVersionSupported(ProtocolVersion)
        && ViewerGatewayVersion == RemoteDesktopProtocol.ViewerGatewayVersion;
}
