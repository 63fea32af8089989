using VellaTor.Core.Devices;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Rows the QA visual fixtures show in place of relay data.
public partial class MainWindow
{
    // Five failed receipt polls in a row (one a minute) make one notice; also the fixture link's download cap.
    private const int ProactiveRefreshLeadMinutes = 5;

    /// <summary>A send target of this account: seen now when online, two hours ago otherwise.</summary>
    private DeviceViewModel MakeQaDevice(string deviceId, string name, string platform, bool online)
    {
        var now = DateTimeOffset.UtcNow;
        var device = new AccountDeviceInfo(deviceId, name, platform,
            online ? now : now - TimeSpan.FromHours(2), IsRevoked: false, ClipboardEnabled: true, IsThisDevice: false);
        return DeviceViewModel.FromAccountDevice(device, _deviceId, now, DevicePresencePolicy.OnlineWindow);
    }

    /// <summary>
    /// A Devices page row last seen <paramref name="seenAgo"/> before <paramref name="now"/>; a device
    /// connected through the routing server is shown as a server agent. The Devices page has no
    /// trust-epoch column, so <paramref name="trustEpoch"/> only names the fixture's intent.
    /// </summary>
    private DeviceViewModel MakeQaRosterDevice(string deviceId, string name, string platform, TimeSpan seenAgo,
        bool RoutingServerConnected, int trustEpoch, DateTimeOffset now)
    {
        var device = new AccountDeviceInfo(deviceId, name, platform, now - seenAgo,
            IsRevoked: false, ClipboardEnabled: true, IsThisDevice: false, IsServerAgent: RoutingServerConnected);
        return DeviceViewModel.FromAccountDevice(device, _deviceId, now, DevicePresencePolicy.OnlineWindow);
    }

    /// <summary>A Transfers history row made <paramref name="age"/> before <paramref name="now"/>.</summary>
    private static TransferViewModel MakeQaTransfer(string id, TransferDirection direction, string fileName, long sizeBytes,
        string counterpart, TimeSpan age, string status, TransferContentKind kind, DateTimeOffset now) =>
        new()
        {
            Id = id,
            Direction = direction,
            ContentKind = kind,
            FileName = fileName,
            DeviceName = counterpart,
            SizeBytes = sizeBytes,
            SizeText = LauncherHelpers.FormatSize(sizeBytes),
            CreatedAtUtc = now - age,
            TimeAgo = LauncherHelpers.FormatTimeAgo(now - age),
            Status = status,
        };
}
