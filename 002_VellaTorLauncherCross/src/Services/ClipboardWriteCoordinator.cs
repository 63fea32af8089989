using Avalonia.Input;
using Avalonia.Input.Platform;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Serialises the app's own clipboard writes and counts them: <see cref="Revision"/> is odd while a
/// write is in progress and even otherwise, so a reader that saw the same even value before and after
/// its read knows the app did not write in between.
/// </summary>
internal static class ClipboardWriteCoordinator
{
    private static readonly SemaphoreSlim WriteGate = new(1, 1);
    private static long _revision;
    // Transfers given to the provider; from then on the provider owns them.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IAsyncDataTransfer, object> Handed = new();

    public static long Revision => Interlocked.Read(ref _revision);

    /// <summary>
    /// Publishes <paramref name="data"/> once earlier writes finished. <paramref name="requireCurrent"/>
    /// runs after the wait and may throw to drop a write that became stale while it queued.
    /// </summary>
    public static async Task SetDataAsync(IClipboard clipboard, IAsyncDataTransfer data, Action? requireCurrent = null)
    {
        await WriteGate.WaitAsync();
        try
        {
            requireCurrent?.Invoke();
            Interlocked.Increment(ref _revision);
            try
            {
                Handed.AddOrUpdate(data, Handed);
                await clipboard.SetDataAsync(data);
            }
            finally
            {
                Interlocked.Increment(ref _revision);
            }
        }
        finally
        {
            WriteGate.Release();
        }
    }

    public static bool WasHandedToProvider(IAsyncDataTransfer data) => Handed.TryGetValue(data, out _);
}
