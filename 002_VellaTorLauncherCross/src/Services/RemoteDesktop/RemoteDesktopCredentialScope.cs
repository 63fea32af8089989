namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// The key a stored Remote Desktop backend credential lives under: one account, one device, one
/// backend profile, so another account on the same computer never reads it.
/// </summary>
internal sealed record RemoteDesktopCredentialScope
{
    public const string DefaultBackendProfileId = "standard_vnc.loopback";

    private RemoteDesktopCredentialScope(string value) => Value = value;

    public string Value { get; }

    public static RemoteDesktopCredentialScope For(string accountId, string deviceId, string backendProfileId = DefaultBackendProfileId)
    {
        static string Part(string value, string name) => string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("A credential scope needs every part.", name)
            : Uri.EscapeDataString(value.Trim());
        return new RemoteDesktopCredentialScope(
            $"remote-desktop/v1/{Part(accountId, nameof(accountId))}/{Part(deviceId, nameof(deviceId))}/{Part(backendProfileId, nameof(backendProfileId))}");
    }
}
