using VellaTor.Core.Crypto;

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

    /// <summary>Same rule for a signed creation time; one before the Unix epoch is past retention.</summary>
    public static bool Retained(long createdAtUnixMs, long nowUnixMs) =>
        createdAtUnixMs >= 0 && Retained((ulong)createdAtUnixMs, nowUnixMs);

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

    /// <summary>
    /// How an offer is presented, from the relay state, this device's apply journal and receipt:
    /// applied with a known receipt is confirmed history; applied without one waits for the
    /// acknowledgement until the relay deadline; a running apply shows as applying; then the relay
    /// state decides. An archived offer is moved to history with accepting off.
    /// </summary>
    public static ContactClipboardLifecycleProjection Project(
        ContactClipboardOfferDto offer,
        ContactClipboardApplyJournalEntry? journal,
        bool receiptKnown,
        bool originalJournalPending,
        bool applying,
        bool archived,
        long nowUnixMs,
        bool priorCommentAvailable)
    {
        var projected = ProjectLive(offer, journal, receiptKnown, originalJournalPending, applying, nowUnixMs, priorCommentAvailable);
        return archived && !projected.IsHistory
            ? projected with { Phase = ContactClipboardPresentationPhase.History, CanAccept = false, AckOnly = false }
            : projected;
    }

    private static ContactClipboardLifecycleProjection ProjectLive(
        ContactClipboardOfferDto offer,
        ContactClipboardApplyJournalEntry? journal,
        bool receiptKnown,
        bool originalJournalPending,
        bool applying,
        long nowUnixMs,
        bool priorCommentAvailable)
    {
        var deadline = offer.ExpiresAtUnixMs > long.MaxValue ? long.MaxValue : (long)offer.ExpiresAtUnixMs;
        var open = nowUnixMs <= deadline;
        if (journal?.State == ContactClipboardApplyState.Applied)
        {
            if (receiptKnown)
                return History("copied", "ContactClipboard_HistoryConfirmed");
            return open
                ? new(ContactClipboardPresentationPhase.Acknowledgement, "unconfirmed",
                    "ContactClipboard_HistoryAppliedUnconfirmed", true, true, deadline)
                : History("unconfirmed", "ContactClipboard_HistoryAppliedUnconfirmed");
        }
        if (applying || originalJournalPending || journal?.State == ContactClipboardApplyState.InFlight)
            return new(ContactClipboardPresentationPhase.Applying, "pending", "ContactClipboard_Applying", false, false, deadline);
        return offer.State switch
        {
            "apply_unknown" => new(ContactClipboardPresentationPhase.ApplyUnknown, "apply_unknown",
                "ContactClipboard_HistoryUnknown", false, false, null),
            "claimed" => History("copied", "ContactClipboard_HistoryReceived"),
            "declined" => History("declined", string.Empty),
            "expired" => History("expired", "ContactClipboard_Expired"),
            "pending" when receiptKnown || !open => priorCommentAvailable || receiptKnown
                ? History("copied", "ContactClipboard_HistoryReceived")
                : History("unconfirmed", "ContactClipboard_HistoryNotReceived"),
            "pending" => new(ContactClipboardPresentationPhase.Decision, "pending", string.Empty, true, false, deadline),
            _ => new(ContactClipboardPresentationPhase.Unavailable, "unavailable", string.Empty, false, false, null),
        };

        static ContactClipboardLifecycleProjection History(string status, string textKey) =>
            new(ContactClipboardPresentationPhase.History, status, textKey, false, false, null);
    }
}
