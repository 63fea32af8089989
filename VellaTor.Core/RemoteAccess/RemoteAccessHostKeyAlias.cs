using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// The SSH <c>HostKeyAlias</c> for a remote-connect target: stable per target device and
/// independent of the local port, so known_hosts pins the device rather than 127.0.0.1:port.
/// </summary>
public static class RemoteAccessHostKeyAlias
{
    public static string Build(string targetDeviceId)
    {
        var id = (targetDeviceId ?? string.Empty).Trim().ToLowerInvariant();
        // Ids that are not plain [a-z0-9-] (so could break the ssh command line) are hashed instead.
        if (id.Length is > 0 and <= 64 && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-'))
            return "remote-device-" + id;
        return "remote-device-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32];
    }
}
