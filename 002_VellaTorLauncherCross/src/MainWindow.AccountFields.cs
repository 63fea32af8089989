using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

// Sign-in, sign-out and settings-save bookkeeping.
public partial class MainWindow
{
    // A sign-in waits for an account-store switch in 100 ms ticks, at most 30 s.
    private int _storeSwitchMaxWaitTicks = 300;

    // Unavailable received-folder paths already announced (until the user picks a folder again).
    private readonly HashSet<string> _receivedFolderFallbackReported = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The user-log line when a sign-out is refused because the outgoing account's keys could not be secured.</summary>
    private static string LegacyKeyOwnerUnsecuredText => Loc.T("Main_LegacyKeyOwnerUnsecured");

    /// <summary>No newer settings save began and the account did not change since this one captured its tokens.</summary>
    private bool IsSettingsSaveCurrent(long stateRevision, long accountGeneration) =>
        !_isClosing
        && stateRevision == _settingsSaveRevision
        && _accountGeneration.IsCurrent(accountGeneration);

    /// <summary>"See plans" on any upgrade banner opens the plans screen, attributed to the banner's surface.</summary>
    private void OnUpgradeBannerSeePlans(object? sender, string surface) => OpenPlansScreen(surface);
}
