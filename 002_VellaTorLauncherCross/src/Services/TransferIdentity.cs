using VellaTor.Core.Network;

namespace VellaTor.Launcher.Cross.Services;

public static class TransferIdentity
{
    /// <summary>
    /// The items in order, each zip followed by an alias entry naming that zip under the given peer
    /// ("peer-id/file.zip"); other items pass through alone.
    /// </summary>
    public static QueuedFileTransfer[] WithCurrentZipAlias(IEnumerable<QueuedFileTransfer> items, INetworkDiscovery.RemoteDevice peer)
    {
        var expanded = new List<QueuedFileTransfer>();
        foreach (var item in items)
        {
            expanded.Add(item);
            if (item.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                expanded.Add(item with { AliasIdentity = $"{peer.DeviceId:N}/{System.IO.Path.GetFileName(item.Path)}" });
        }
        return expanded.ToArray();
    }
}
