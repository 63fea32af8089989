/*
 * Keeps one shared callback slot that any code can set or clear, and passes each timestamp given
 * to Notify to it.
 */
namespace VellaTor.Agent;

internal static class UploadProgressHeartbeatHub
{
    private static Action<DateTimeOffset>? _callback;

    internal static Action<DateTimeOffset>? Callback
    {
        get => Volatile.Read(ref _callback);
        set => Volatile.Write(ref _callback, value);
    }

    internal static void Notify(DateTimeOffset nowUtc)
    {
        // The property is read once, so clearing it on another thread cannot cause a null
        // invocation here.
        Callback?.Invoke(nowUtc);
    }
}
