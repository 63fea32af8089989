/*
 * Finds peer devices on the local network by sending and hearing UDP broadcasts on one shared
 * port. The constructor binds the socket and starts a background receive loop that parses each
 * datagram and records the sender under its device ID, with the address and time it was heard.
 * Devices filters that record to the last 30 seconds, so a device that stops announcing drops out
 * of the list. Dispose cancels the loop and closes the socket, which also ends a receive still
 * waiting.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace VellaTor.Core.Network;

/// <summary>
/// LAN discovery by UDP broadcast: each device announces "VTLAN1|deviceId|name" on the port and
/// lists the devices it hears. Its own announcements are ignored.
/// </summary>
public sealed class LocalNetwork : INetworkDiscovery, IDisposable
{
    /// <summary>How this machine is attached to the local network.</summary>
    public enum LinkState
    {
        NoLink,
        Ethernet,
        Wireless,
        Other,
    }

    private const string Magic = "VTLAN1";
    private static readonly TimeSpan Fresh = TimeSpan.FromSeconds(30);
    private readonly ConcurrentDictionary<Guid, INetworkDiscovery.RemoteDevice> _seen = new();
    private readonly Guid _deviceId;
    private readonly string _name;
    private readonly int _port;
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _stop = new();

    public LocalNetwork(Guid deviceId, string name, int port)
    {
        _deviceId = deviceId;
        // '|' separates the announcement fields, so it is replaced by a space before the name goes
        // into one.
        _name = name.Replace('|', ' ');
        _port = port;
        _udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        // ReuseAddress is set before Bind so more than one socket on this machine can bind the
        // same discovery port.
        _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        // The loop's task is discarded, not awaited; it ends only through _stop or the socket's
        // disposal.
        _ = ListenAsync(_stop.Token);
    }

    public IReadOnlyList<INetworkDiscovery.RemoteDevice> Devices
    {
        get
        {
            // If a device was last heard 31 seconds ago, it falls before the cutoff and is left
            // out, though its entry stays in _seen.
            var cutoff = DateTimeOffset.UtcNow - Fresh;
            return _seen.Values.Where(d => d.LastSeenUtc >= cutoff).OrderBy(d => d.Name, StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>Sends one announcement to the broadcast address.</summary>
    public async Task AnnounceAsync(CancellationToken cancellationToken = default)
    {
        var payload = Encoding.UTF8.GetBytes($"{Magic}|{_deviceId:D}|{_name}");
        await _udp.SendAsync(payload, new IPEndPoint(IPAddress.Broadcast, _port), cancellationToken);
    }

    /// <summary>Reads an announcement; null when it is not one or it is this device's own.</summary>
    public static (Guid DeviceId, string Name)? ParseAnnouncement(ReadOnlySpan<byte> payload, Guid self)
    {
        var parts = Encoding.UTF8.GetString(payload).Split('|', 3);
        // Split with a count of 3 keeps any further '|' inside the name; wrong magic, an
        // unparsable ID, this device's own ID and the empty GUID are all rejected.
        if (parts.Length != 3 || parts[0] != Magic || !Guid.TryParse(parts[1], out var id) || id == self || id == Guid.Empty)
            return null;
        return (id, parts[2].Trim());
    }

    /// <summary>The kind of the first operational, non-loopback interface with an IPv4 address.</summary>
    public static LinkState CurrentLinkState()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces are checked in the order the system returns them, and the first one that
            // passes decides the result.
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            if (!nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                continue;
            return nic.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => LinkState.Wireless,
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
                    or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit => LinkState.Ethernet,
                _ => LinkState.Other,
            };
        }
        return LinkState.NoLink;
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await _udp.ReceiveAsync(cancellationToken); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (ParseAnnouncement(received.Buffer, _deviceId) is { } hit)
                _seen[hit.DeviceId] = new INetworkDiscovery.RemoteDevice(hit.DeviceId, hit.Name, received.RemoteEndPoint, DateTimeOffset.UtcNow);
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
        _stop.Dispose();
    }
}
