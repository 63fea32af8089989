namespace VellaTor.Core.Tunnels;

/// <summary>
/// The relay's byte tunnel between two devices of one account: the initiator opens a WebSocket on
/// <see cref="OpenPath"/> with <see cref="OpenQuery"/>, and the relay carries binary messages to
/// and from the target device's agent unchanged.
/// </summary>
public static class RelayTunnel
{
    public const string OpenPath = "/remote/tunnel";

    public static string OpenQuery(string targetDeviceId) => "target=" + Uri.EscapeDataString(targetDeviceId);
}
