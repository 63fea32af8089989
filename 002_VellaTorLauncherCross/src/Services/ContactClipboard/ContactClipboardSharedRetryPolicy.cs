namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// What the caller should do after a save attempt, and whether the outcome should be reported.
/// </summary>
internal readonly record struct ContactClipboardSharedSaveDecision(
    ContactClipboardSharedSaveAction Action,
    bool Report);

/// <summary>
/// Drives the pause after the shared clipboard fails to save a delivery.
///
/// Each offer waits its own, individually scheduled interval. The backoff doubles from
/// <see cref="First"/> up to <see cref="Max"/> and caps there.
///
/// Three consecutive permanent save refusals are treated as a permanent save failure,
/// and the caller is told to settle.
/// </summary>
internal sealed class ContactClipboardSharedRetrySchedule
{
    public static readonly TimeSpan First = TimeSpan.FromMinutes(1);

    public static readonly TimeSpan Max = TimeSpan.FromMinutes(30);

    public const int SaveRefusalsBeforeSettle = 3;

    private readonly Func<DateTimeOffset> _now;

    private readonly Dictionary<string, (DateTimeOffset Due, TimeSpan Backoff, int SaveRefusals, bool SettleHandled)> _entries;

    private readonly HashSet<string> _settleReported;

    public ContactClipboardSharedRetrySchedule(Func<DateTimeOffset>? now = null)
    {
        // The clock is injectable so due times can be controlled; it defaults to UTC now.
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        // Offer ids are matched ordinally, so ids that differ only in case are separate entries.
        _entries = new Dictionary<string, (DateTimeOffset, TimeSpan, int, bool)>(StringComparer.Ordinal);
        _settleReported = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether the offer's own retry deadline has passed. An offer that is not currently
    /// scheduled is always due. The answer depends only on that offer's deadline.
    /// </summary>
    public bool IsDue(string? offerId)
        => !_entries.TryGetValue(offerId!, out var entry)
            || _now() >= entry.Due;

    /// <summary>
    /// Defers one offer by its own exponential backoff.
    ///
    /// A fresh defer starts at <see cref="First"/>; re-deferring an offer already deferred
    /// doubles its backoff. The backoff is capped at <paramref name="maxBackoff"/>, or at
    /// <see cref="Max"/> when none is given.
    /// </summary>
    public void Defer(string? offerId, TimeSpan? maxBackoff = null)
        => Defer(offerId, maxBackoff, permanentRefusal: false);

    /// <summary>
    /// Schedules the retry for a save result and decides whether that save failure has
    /// become permanent.
    ///
    /// A successful save clears the offer's entry. Permanent save refusals grow the offer's
    /// backoff like any other failure, but are counted separately, and the
    /// <see cref="SaveRefusalsBeforeSettle"/>th refusal tells the caller to settle, reported
    /// once per offer. Other failures are deferred and reported once per offer.
    /// </summary>
    public ContactClipboardSharedSaveDecision AfterSave(string offerId, ContactClipboardSaveResult result)
    {
        switch (result)
        {
            case ContactClipboardSaveResult.Saved:
                _entries.Remove(offerId);
                _settleReported.Remove(offerId);
                return new ContactClipboardSharedSaveDecision(ContactClipboardSharedSaveAction.Kept, Report: false);

            case var _ when result.IsPermanentRefusal():
            {
                // Refusals are counted across the whole entry, even with non-permanent failures in
                // between.
                var (_, _, saveRefusals, _) = Defer(offerId, null, permanentRefusal: true);

                if (saveRefusals < SaveRefusalsBeforeSettle)
                {
                    return new ContactClipboardSharedSaveDecision(
                        ContactClipboardSharedSaveAction.Retry,
                        Report: false);
                }

                // Every refusal from the third onward keeps answering Settle. Add returns true
                // only the first time, so the report happens once until Saved or Remove clears it.
                return new ContactClipboardSharedSaveDecision(
                    ContactClipboardSharedSaveAction.Settle,
                    Report: _settleReported.Add(offerId));
            }

            default:
            {
                var deferred = Defer(offerId, null, permanentRefusal: false);

                // Here SettleHandled marks that a non-permanent failure was already reported for
                // this entry, so only the first one reports.
                var report = !deferred.SettleHandled;

                // Replaces the entry Defer just stored, keeping its due time and backoff.
                _entries[offerId] = deferred with { SettleHandled = true };

                return new ContactClipboardSharedSaveDecision(
                    ContactClipboardSharedSaveAction.Retry,
                    Report: report);
            }
        }
    }

    /// <summary>
    /// Removes one offer's entry and its backoff.
    /// </summary>
    public void Remove(string? offerId)
    {
        // Dropping both means a later failure for this id restarts at First, counts refusals from
        // zero and reports again.
        _entries.Remove(offerId!);

        _settleReported.Remove(offerId!);
    }

    public void Clear()
    {
        _entries.Clear();

        _settleReported.Clear();
    }

    private (DateTimeOffset Due, TimeSpan Backoff, int SaveRefusals, bool SettleHandled) Defer(
        string? offerId,
        TimeSpan? maxBackoff,
        bool permanentRefusal)
    {
        var ceiling = maxBackoff ?? Max;

        var existing = _entries.TryGetValue(offerId!, out var prior);

        // Doubles the previous backoff, capped at the ceiling. With the defaults the delays run 1,
        // 2, 4, 8, 16, 30, 30 minutes. A ceiling below First caps even the first delay.
        var next = existing
            ? TimeSpan.FromTicks(Math.Min(prior.Backoff.Ticks * 2, ceiling.Ticks))
            : TimeSpan.FromTicks(Math.Min(First.Ticks, ceiling.Ticks));

        // Only permanent refusals add to the count. Other failures carry it forward unchanged, so
        // it resets only on Saved, Remove or Clear.
        var saveRefusals = (existing ? prior.SaveRefusals : 0) + (permanentRefusal ? 1 : 0);

        // A fresh entry starts with SettleHandled false. An existing entry keeps its flag.
        var entry = (Due: _now() + next, Backoff: next, SaveRefusals: saveRefusals, SettleHandled: existing && prior.SettleHandled);

        _entries[offerId!] = entry;

        return entry;
    }
}
