using System.Net;

namespace VellaTor.Core.Network;

/// <summary>Finds this product's devices on the local network.</summary>
public interface INetworkDiscovery
{
    /// <summary>A device heard on the local network, at the address its last announcement came from.</summary>
    public sealed record RemoteDevice(Guid DeviceId, string Name, IPEndPoint EndPoint, DateTimeOffset LastSeenUtc);

    /// <summary>Devices heard within the discovery's freshness window.</summary>
    IReadOnlyList<RemoteDevice> Devices { get; }
}
