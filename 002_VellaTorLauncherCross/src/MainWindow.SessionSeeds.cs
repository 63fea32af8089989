using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Off the UI thread after sign-in: writes the account session into the captured folders so
    /// their agents start signed in. False when there is nothing to seed or seeding failed.
    /// </summary>
    private bool TryHydrateSeeds(SessionSeedInputs? inputs, string deviceId)
    {
        if (inputs is null) return false;
        try
        {
            var session = _auth.ReadAccountSession();
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken)) return false;
            if (string.IsNullOrWhiteSpace(session.DeviceId)) session = session with { DeviceId = deviceId };
            return SeedFoldersWithSession(session, inputs);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("AUTH", "folder session seed after sign-in failed: " + ex.GetType().Name);
            return false;
        }
    }
}
