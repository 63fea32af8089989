namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Retention and clearing rules for contact clipboard offers and their history rows.</summary>
internal static class ContactClipboardLifecyclePolicy
{
    /// <summary>How long an offer and its history row are kept after creation.</summary>
    public const int RetentionDays = 30;

    /// <summary>How long an offer not waiting for activation may go without activity in its direction.</summary>
    private static readonly TimeSpan IdleClearAfter = TimeSpan.FromMinutes(15);

    /// <summary>
    /// True while the creation time is inside the retention window. The window's last instant still
    /// counts; a creation time in the future counts as retained.
    /// </summary>
    public static bool Retained(ulong createdAtUnixMs, long nowUnixMs)
    {
        if (nowUnixMs < 0 || createdAtUnixMs >= (ulong)nowUnixMs) return true;
        return (ulong)nowUnixMs - createdAtUnixMs <= (ulong)TimeSpan.FromDays(RetentionDays).TotalMilliseconds;
    }

    /// <summary>Only incoming clipboard offers show the in-progress activity.</summary>
    public static bool IsInProgressIncoming(bool incoming, bool clipboard) => incoming && clipboard;

    /// <summary>
    /// An offer past retention is cleared. One waiting for activation (connecting) is kept; any
    /// other is cleared once its own direction has been idle since the later of its creation and
    /// the last activity for longer than the idle window. Activity in the other direction does not count.
    /// </summary>
    public static bool ShouldClearOffer(
        ulong createdAtUnixMs,
        bool awaitingActivation,
        bool outgoing,
        DateTime lastOutboundActivity,
        DateTime lastInboundActivity,
        DateTime now)
    {
        var nowUtc = now.ToUniversalTime();
        if (!Retained(createdAtUnixMs, new DateTimeOffset(nowUtc).ToUnixTimeMilliseconds())) return true;
        if (awaitingActivation) return false;
        var created = createdAtUnixMs > (ulong)DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
            ? DateTime.MaxValue
            : DateTimeOffset.FromUnixTimeMilliseconds((long)createdAtUnixMs).UtcDateTime;
        var ownActivity = (outgoing ? lastOutboundActivity : lastInboundActivity).ToUniversalTime();
        var lastSeen = ownActivity > created ? ownActivity : created;
        return nowUtc - lastSeen > IdleClearAfter;
    }
}
