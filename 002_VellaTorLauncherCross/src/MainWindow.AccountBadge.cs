using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

// The settings account badge and the setup phase it is shown under.
public partial class MainWindow
{
    private SetupPhase SetupPhase => IsFirstRunSetupActive ? SetupPhase.FirstRun : SetupPhase.Ready;

    private bool SetupBusy => SetupPhase != SetupPhase.Ready;

    /// <summary>Repaints the account status only when what it shows has changed since the last paint.</summary>
    private void RefreshAccountBadge()
    {
        if (_settingsView is null) return;
        var state = new AccountUiState(IsAccountIdentityUsable, IsEmailBound, _accountEmail, _accountDeviceCount);
        if (state == _lastAccountBadgeState) return;
        _lastAccountBadgeState = state;
        RefreshAccountStatus();
    }
}
