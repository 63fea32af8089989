using System.Globalization;

namespace VellaTor.Core.Tunnels;

/// <summary>
/// The relay's byte tunnels between two devices of one account. The initiator opens a WebSocket on
/// <see cref="OpenPath"/> with <c>?target=</c>; the target device's agent long-polls
/// <see cref="NextPath"/> for tunnels offered to it and accepts one on its accept path. The relay
/// then carries binary messages both ways unchanged.
/// </summary>
public static class RelayTunnel
{
    public const string OpenPath = "/remote/tunnel";
    public const string NextPath = "/remote/tunnels/next";

    public static string OpenQuery(string targetDeviceId) => "target=" + Uri.EscapeDataString(targetDeviceId);

    public static string NextQuery(int waitSeconds) =>
        "waitSeconds=" + Math.Clamp(waitSeconds, 0, 60).ToString(CultureInfo.InvariantCulture);

    public static string AcceptPath(string tunnelId) => "/remote/tunnels/" + Uri.EscapeDataString(tunnelId) + "/accept";
}
