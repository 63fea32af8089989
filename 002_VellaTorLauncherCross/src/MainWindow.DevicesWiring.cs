using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

// The Devices page raises its requests as events; the window's handlers answer them.
public partial class MainWindow
{
    private void WireDevicesView(DevicesView view)
    {
        view.AddDeviceRequested += AddDeviceRequestedFromDevicesView;
        view.JoinRequested += JoinRequestedFromDevicesView;
        view.RenameRequested += RenameRequestedFromDevicesView;
        view.RevokeRequested += RevokeRequestedFromDevicesView;
        view.RemoteConnectRequested += RemoteConnectRequestedFromDevicesView;
        view.RemoteDisconnectRequested += RemoteDisconnectRequestedFromDevicesView;
        view.RemoteCopySshCommandRequested += RemoteCopySshCommandRequestedFromDevicesView;
        view.KeyRecoveryRequested += OnRecoverOwnAccountKeysRequested;
    }
}
