namespace VellaTor.Launcher.Cross.State;

/// <summary>Where the window's own setup stands.</summary>
public enum SetupPhase
{
    Ready,
    FirstRun,
}

/// <summary>How each setup phase shapes the settings page.</summary>
public static class PhaseUi
{
    // First-run setup has its own onboarding; every other phase keeps the account page.
    public static bool ShowsSettingsAccountPage(SetupPhase phase) => phase != SetupPhase.FirstRun;
}
