namespace VellaTor.Launcher.Cross;

// The end of a connect-server session: the dialog that showed the enroll command is gone.
public partial class MainWindow
{
    /// <summary>A server enrolled while the dialog was open shows up at once: the device list is read again.</summary>
    private void CloseServerSessionManage()
    {
        if (_isClosing) return;
        _ = RefreshDevicesAsync();
    }
}
