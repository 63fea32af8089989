using Microsoft.Win32.SafeHandles;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// macOS may hand a volume a new raw device number after a remount, so custody identities there
/// use the volume's own stable identity instead. The volume lookup is a macOS platform call this
/// build does not bind: on macOS it answers unavailable (an <see cref="IOException"/>), so custody
/// refuses rather than trust a raw device number. Elsewhere the raw device number is kept and this
/// is never asked.
/// </summary>
internal static class MacProfileVolumeIdentity
{
    private static readonly AsyncLocal<Dictionary<ulong, ulong>?> Memo = new();

    /// <summary>Within the scope, each raw device resolves once, so one validation sees one answer.</summary>
    public static IDisposable BeginValidationScope()
    {
        var previous = Memo.Value;
        Memo.Value = new Dictionary<ulong, ulong>();
        return new Scope(previous);
    }

    /// <summary>Forgets the answers of the current scope (the filesystem may have changed under it).</summary>
    public static void InvalidateValidationScope() => Memo.Value?.Clear();

    /// <summary>Binds the profile's volume before custody is prepared under it.</summary>
    public static void EnsureConfigured(string profile)
    {
        if (OperatingSystem.IsMacOS())
            throw new IOException("The profile volume identity is unavailable.");
    }

    public static ulong Resolve(SafeFileHandle handle, ulong rawDevice)
    {
        if (Memo.Value is { } memo && memo.TryGetValue(rawDevice, out var known))
            return known;
        var resolved = LookUpVolume(handle, rawDevice);
        Memo.Value?.TryAdd(rawDevice, resolved);
        return resolved;
    }

    // Where the macOS volume-identity call would go.
    private static ulong LookUpVolume(SafeFileHandle handle, ulong rawDevice) =>
        throw new IOException("The profile volume identity is unavailable.");

    private sealed class Scope(Dictionary<ulong, ulong>? previous) : IDisposable
    {
        public void Dispose() => Memo.Value = previous;
    }
}
