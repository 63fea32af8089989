using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The server ended this account on this device (delete or reset): the pair is marked ended,
    /// so its stored session is neither used nor refreshed again until a new sign-in of the pair.
    /// </summary>
    private void RetireSessionEndedByServerAction(string? userId, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(deviceId)) return;
        AuthTokenService.NoteAccountEndedByServerAction(userId.Trim(), deviceId.Trim());
        DiagLog.Step("ACCOUNT", "session ended by a server action retired");
    }
}
