using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Whether a first-run anonymous account is still the one this window adopts.
public partial class MainWindow
{
    /// <summary>
    /// True once another sign-in owns the window: the signed-in (or stored) account is not the
    /// one the first-run mint created, so the mint was never adopted.
    /// </summary>
    private bool IsFirstRunMintOrphaned(EmailVerifyOutcome mint)
    {
        if (!IsSignedIn) return false;
        var adoptedOwner = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
        return !string.Equals(adoptedOwner, mint.UserId, StringComparison.Ordinal);
    }
}
