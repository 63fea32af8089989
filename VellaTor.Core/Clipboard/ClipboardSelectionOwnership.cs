namespace VellaTor.Core.Clipboard;

/// <summary>
/// Evidence that this process read the whole clipboard from the platform provider, so the
/// current selection is known to be one this device owns.
/// </summary>
public static class ClipboardSelectionOwnership
{
    private static long _confirmedTicks;

    /// <summary>When local ownership was last confirmed; null before the first confirmation.</summary>
    public static DateTimeOffset? LastConfirmedLocalOwnerUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _confirmedTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    /// <summary>Records that a whole read just returned from the platform provider.</summary>
    public static void MarkConfirmedLocalOwner() =>
        Interlocked.Exchange(ref _confirmedTicks, DateTimeOffset.UtcNow.UtcTicks);
}
