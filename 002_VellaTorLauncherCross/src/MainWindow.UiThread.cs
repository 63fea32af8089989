using Avalonia.Threading;

namespace VellaTor.Launcher.Cross;

// Running a result on the UI thread while the window is open; clearing a presented relay outage.
public partial class MainWindow
{
    // Runs inline on the UI thread, else posts it; false when the window is already closing.
    private bool RunOnUiThread(Action apply)
    {
        if (_isClosing) return false;
        if (Dispatcher.UIThread.CheckAccess()) apply();
        else Dispatcher.UIThread.Post(() => { if (!_isClosing) apply(); });
        return true;
    }

    // A healthy relay signal ends the outage episode: the unreachable probe start is dropped and
    // the next outage may capture its offline notice again.
    private void ClearRelayUnreachablePresented()
    {
        _relayUnreachableProbeStartedUtc = null;
        _relayOfflineNoticeSent = false;
    }
}
