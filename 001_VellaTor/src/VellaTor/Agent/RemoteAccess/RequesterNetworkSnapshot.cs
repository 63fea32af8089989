using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// The network this runtime answers a remote-access requester from, for pinning a grant: the
/// first routable local address, a fingerprint of the gateways (the network the target sits on),
/// and one of gateways plus addresses (a moved host no longer matches).
/// </summary>
internal sealed record RequesterNetworkSnapshot(string? RemoteAddress, string? CsrfFingerprint, string? TargetFingerprint)
{
    public static RequesterNetworkSnapshot Capture()
    {
        var properties = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetIPProperties()).ToList();
        var addresses = properties.SelectMany(p => p.UnicastAddresses).Select(a => a.Address)
            .Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6 && !System.Net.IPAddress.IsLoopback(a))
            .Select(a => a.ToString()).Order(StringComparer.Ordinal).ToList();
        var gateways = properties.SelectMany(p => p.GatewayAddresses).Select(g => g.Address.ToString()).Order(StringComparer.Ordinal).ToList();
        return new RequesterNetworkSnapshot(addresses.FirstOrDefault(), Fingerprint(gateways.Concat(addresses)), Fingerprint(gateways));
    }

    private static string? Fingerprint(IEnumerable<string> parts)
    {
        var joined = string.Join('\n', parts);
        return joined.Length == 0 ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(joined)))[..32];
    }
}
