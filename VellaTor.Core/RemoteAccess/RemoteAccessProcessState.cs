using System.Text.Json;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// The remote-connect process's state line on stdout, read by the launcher:
/// <c>REMOTE_ACCESS_STATE {"event":"listener_ready","activeConnections":0,"unexpected":false}</c>.
/// </summary>
public sealed record RemoteAccessProcessState(string Event, int ActiveConnections, bool Unexpected)
{
    public const string Prefix = "REMOTE_ACCESS_STATE ";

    public string Format() => Prefix + JsonSerializer.Serialize(
        new Wire(Event, ActiveConnections, Unexpected), JsonSerializerOptions.Web);

    private sealed record Wire(string Event, int ActiveConnections, bool Unexpected);
}
