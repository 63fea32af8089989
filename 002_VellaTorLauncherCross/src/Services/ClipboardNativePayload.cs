namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The native clipboard representations (platform format identifier to bytes) built for one
/// apply. Dispose zeroes the bytes once, since they hold clipboard content.
/// </summary>
internal sealed class ClipboardNativePayload : IDisposable
{
    private int _disposed;

    public ClipboardNativePayload(IReadOnlyDictionary<string, byte[]> representations) =>
        Representations = representations;

    public IReadOnlyDictionary<string, byte[]> Representations { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        foreach (var bytes in Representations.Values)
            Array.Clear(bytes);
    }
}
