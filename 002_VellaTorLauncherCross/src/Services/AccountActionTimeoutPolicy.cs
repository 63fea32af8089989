namespace VellaTor.Launcher.Cross.Services;

/// <summary>How long account actions may wait for the relay.</summary>
internal static class AccountActionTimeoutPolicy
{
    /// <summary>Asking the relay to e-mail a confirmation code.</summary>
    public static readonly TimeSpan OtpRequest = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Completing a delete or reset: long enough for the relay to finish the purge, so a slow
    /// success is not reported as a failure the user would retry.
    /// </summary>
    public static readonly TimeSpan DestructiveCompletion = TimeSpan.FromSeconds(90);
}
