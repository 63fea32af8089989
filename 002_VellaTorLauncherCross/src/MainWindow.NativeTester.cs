using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Currentness checks for the native tester proofs.
public partial class MainWindow
{
    /// <summary>The window is open, not signed out on purpose, and the account generation still holds.</summary>
    private bool IsLiveAndCurrent(long generation) =>
        !_isClosing && !_signedOutDeliberately && _accountGeneration.IsCurrent(generation);

    /// <summary>
    /// The session read before an await may still be used: same generation, same relay text,
    /// same stored token and device, and the transfer context unchanged.
    /// </summary>
    private bool CanUseNativeTesterAccountSession(
        long generation, string rawEndpoint, AgentAuthSessionFile session, TransferOperationContext context)
    {
        if (!IsLiveAndCurrent(generation)) return false;
        if (!string.Equals((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), rawEndpoint, StringComparison.Ordinal))
            return false;
        var current = _auth.ReadAccountSession();
        return current is not null &&
               string.Equals(current.AccessToken, session.AccessToken, StringComparison.Ordinal) &&
               string.Equals(current.DeviceId, session.DeviceId, StringComparison.Ordinal) &&
               current.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow &&
               IsCurrentTransferContext(context);
    }
}
