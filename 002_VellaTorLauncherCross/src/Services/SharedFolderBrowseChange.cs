using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Applies a change to the shared-folder browsing setting: persist it first,
/// then apply it, and when browsing went off, state that to the relay.
/// </summary>
internal static class SharedFolderBrowseChange
{
    /// <summary>
    /// False when persisting failed, in which case nothing is applied. A
    /// failure while stating "off" to the relay is reported but does not undo
    /// the change.
    /// </summary>
    internal static async Task<bool> ApplyAsync(
        bool allowed,
        Func<bool, Task<bool>> persist,
        Action<bool> apply,
        Func<Task>? announceOff = null)
    {
        // Persisting comes first. If it fails, the method returns before applying, so the live
        // state never runs ahead of the stored setting.
        if (!await persist(allowed))
        {
            return false;
        }

        apply(allowed);

        // Only a switch to off is announced. Any exception from the announcement is logged and
        // swallowed, so the change still reports success.
        if (!allowed && announceOff != null)
        {
            try
            {
                await announceOff();
            }
            catch (Exception ex)
            {
                Telemetry.CaptureError("Shared-folder browsing off: stating it to the relay threw.", ex);
            }
        }

        return true;
    }
}
