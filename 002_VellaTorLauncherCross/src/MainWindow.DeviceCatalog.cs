using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// This account's devices as the pages and the window's own checks read them.
public partial class MainWindow
{
    private WindowDeviceCatalog? _deviceCatalogInstance;

    /// <summary>The add-device (account link) invite last minted, in the form shown to the user.</summary>
    private (string ShareUrl, DateTimeOffset ExpiresAtUtc)? _lastAccountLinkInvite;

    private WindowDeviceCatalog _deviceCatalog =>
        _deviceCatalogInstance ??= new WindowDeviceCatalog(_devices, () => _deviceId, RefreshDevicesAsync);

    /// <summary>The window's device roster with this machine's own device id and the on-disk roster cache.</summary>
    private sealed class WindowDeviceCatalog : IDeviceCatalog
    {
        private readonly Func<string?> _localDeviceId;
        private readonly Func<Task> _refresh;

        public WindowDeviceCatalog(ObservableCollection<DeviceViewModel> devices, Func<string?> localDeviceId, Func<Task> refresh)
        {
            Devices = new ReadOnlyObservableCollection<DeviceViewModel>(devices);
            _localDeviceId = localDeviceId;
            _refresh = refresh;
        }

        public ReadOnlyObservableCollection<DeviceViewModel> Devices { get; }

        /// <summary>This device's id (empty before the identity is known).</summary>
        public string LocalDeviceId => _localDeviceId() ?? string.Empty;

        public Task RefreshAsync() => _refresh();

        /// <summary>The per-folder device rosters kept on disk for offline display.</summary>
        public DeviceRosterCache RosterCache { get; } = new();

        /// <summary>Re-reads the on-disk rosters (after the account's local stores moved).</summary>
        public void ReloadRosterCache() => RosterCache.Reload();
    }
}
