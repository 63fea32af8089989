namespace VellaTor.Core.RemoteAccess;

/// <summary>The persisted managed Remote Desktop setup of this installation (<c>remote-desktop.json</c>).</summary>
public sealed record RemoteDesktopBackendConfiguration
{
    public static readonly RemoteDesktopBackendConfiguration Default = new();

    public bool Enabled { get; init; }
    public bool CredentialStored { get; init; }
    public string? LastReasonCode { get; init; }

    /// <summary>The loopback port of the local desktop server (VNC / Screen Sharing).</summary>
    public int BackendPort { get; init; } = 5900;

    /// <summary>The backend profile the stored credential is scoped to.</summary>
    public string BackendId { get; init; } = "standard_vnc.loopback";
}
