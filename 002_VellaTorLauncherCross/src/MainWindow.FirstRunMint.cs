using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>A first-run anonymous account held back while a sign-in runs, and the device id it was minted for.</summary>
    private readonly record struct HeldFirstRunMint(EmailVerifyOutcome Outcome, string DeviceId)
    {
        public EmailVerifyOutcome Mint => Outcome;

        public EmailVerifyOutcome Item1 => Outcome;

        public string? OwnerUserId => Outcome.UserId;

        public static implicit operator HeldFirstRunMint((EmailVerifyOutcome Outcome, string DeviceId) held)
            => new(held.Outcome, held.DeviceId);
    }
}
