namespace VellaTor.Core.RemoteAccess;

/// <summary>The persisted managed Remote Desktop setup of this installation (<c>remote-desktop.json</c>).</summary>
public sealed record RemoteDesktopBackendConfiguration
{
    public static readonly RemoteDesktopBackendConfiguration Default = new();

    public bool Enabled { get; init; }
    public bool CredentialStored { get; init; }
    public string? LastReasonCode { get; init; }
}
