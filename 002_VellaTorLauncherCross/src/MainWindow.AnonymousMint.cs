using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Anonymous account minting with recovery from a device id the relay already knows: when the
    /// user chose a new account, an "existing device" answer is retried once under a fresh device id.
    /// </summary>
    private static class AnonymousMintRecovery
    {
        internal static async Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value, bool NewIdentity)> MintAsync(
            Func<EmailVerifyDeviceInfo, Task<(EmailAuthOutcome outcome, EmailVerifyOutcome? value)>> mint,
            EmailVerifyDeviceInfo device,
            bool newAccountChosen,
            Func<string> newDeviceId,
            bool deviceIdKnownRefused)
        {
            // A device id the relay already refused is not offered again.
            if (!deviceIdKnownRefused)
            {
                var (outcome, value) = await mint(device);
                if (outcome != EmailAuthOutcome.ExistingDevice || !newAccountChosen)
                    return (outcome, value, false);
            }
            else if (!newAccountChosen)
            {
                return (EmailAuthOutcome.ExistingDevice, null, false);
            }

            var fresh = device with { DeviceId = newDeviceId() };
            var (freshOutcome, freshValue) = await mint(fresh);
            return (freshOutcome, freshValue, freshOutcome == EmailAuthOutcome.Ok);
        }

        /// <summary>
        /// A caller that chose a new account but joined another caller's mint re-mints when that
        /// mint failed on an existing device.
        /// </summary>
        internal static async Task<EmailVerifyOutcome> AfterJoinedMintAsync(
            Task<EmailVerifyOutcome> joined,
            Func<bool> joinedHitExistingDevice,
            Func<Task<EmailVerifyOutcome>> remint)
        {
            var result = await joined;
            return result is null && joinedHitExistingDevice() ? await remint() : result!;
        }
    }
}
