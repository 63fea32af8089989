/*
 * Reads the outgoing clipboard snapshot, trying the rich reader first and using the plain reader
 * when the rich one returns null or throws anything but cancellation.
 */
namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    internal static async Task<(LocalClipboardSnapshot? Snapshot, bool UsedPlainFallback, Exception? RichReadError)>
        ReadOutgoingSnapshotWithFallbackAsync(
            Func<Task<LocalClipboardSnapshot?>> readRichAsync,
            Func<Task<LocalClipboardSnapshot?>> readPlainFallbackAsync)
    {
        ArgumentNullException.ThrowIfNull(readRichAsync);
        ArgumentNullException.ThrowIfNull(readPlainFallbackAsync);

        Exception? richReadError = null;
        try
        {
            var snap = await readRichAsync();
            if (snap is not null)
                return (snap, false, null);
        }
        catch (OperationCanceledException)
        {
            throw; // preserve cancellation
        }
        catch (Exception ex)
        {
            // Kept for the caller instead of rethrown; exceptions from the plain read still
            // propagate.
            richReadError = ex;
        }

        var plain = await readPlainFallbackAsync();
        // The fallback flag is true even if the plain read also returns null.
        return (plain, true, richReadError);
    }
}
