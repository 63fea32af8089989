using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One pre-formatted presence line for a contact row. This is the only thing the
/// Contacts list renders: the viewmodel does no time bucketing itself. <c>Text</c>
/// is empty when <c>Show</c> is false, so an XAML binding can never reveal a live
/// heartbeat or an unobserved presence flag.
/// </summary>
public readonly record struct ContactPresencePresentation(
    bool Show,
    bool IsOnline,
    string Text,
    bool IsStale = false,
    string Tooltip = "");

/// <summary>
/// Single source of truth for contact presence display. Every row surface
/// renders the same three-band model: online, a coarse per-contact offline
/// age, or nothing.
///
/// A blocked contact, or one with no observable presence at all, gets
/// <c>Show = false</c>.
/// </summary>
public static class ContactPresenceText
{
    /// <summary>
    /// Checks run in a fixed order. Blocked, hidden or unavailable contacts are hidden before any
    /// other signal is looked at. An offline contact is always shown, with plain "Offline" when no
    /// age is known.
    /// </summary>
    public static ContactPresencePresentation Format(
        ContactStatus status,
        ContactPresence presence,
        DateTimeOffset? lastSeenAtUtc,
        ContactSnapshotHealth health,
        DateTimeOffset nowUtc,
        string? lastSeenBucket = null,
        TimeZoneInfo? viewerTimeZone = null)
    {
        if (status == ContactStatus.Blocked
            || presence is ContactPresence.Hidden or ContactPresence.Unavailable)
        {
            // A blocked contact never shows presence, whatever signal arrived.
            return new ContactPresencePresentation(false, false, string.Empty);
        }

        // Only StaleWithError counts as stale; every other health value is treated as fresh.
        var stale = health == ContactSnapshotHealth.StaleWithError;
        // The bucket is resolved once here because both the stale-online path and the offline path
        // use it.
        var bucket = ResolveBucket(lastSeenBucket, lastSeenAtUtc, nowUtc, viewerTimeZone);

        if (presence == ContactPresence.Online)
        {
            // Online is only claimed when the snapshot is not stale, so an old heartbeat can't
            // show as live.
            if (!stale)
            {
                var text = Loc.T("Devices_Status_Online");
                return new ContactPresencePresentation(
                    true, true, text, false, Loc.T("Contacts_Presence_OnlineTooltip"));
            }

            // The liveness age is unknown, but a coarse bucket
            // (e.g. "Yesterday") is still worth showing.
            if (bucket != ContactLastSeenBucket.None)
            {
                var text = FormatStaleBucket(bucket);
                return new ContactPresencePresentation(
                    true, false, text, true, Loc.TF("Contacts_Presence_OfflineTooltip", text));
            }
            // A stale online contact with no known age is hidden rather than shown as online or
            // offline.
            return new ContactPresencePresentation(false, false, string.Empty);
        }

        // The stale flag carries through to offline rows, so a stale snapshot is marked even when
        // the contact reads as offline.
        var copy = bucket != ContactLastSeenBucket.None
            ? FormatOfflineBucket(bucket)
            : Loc.T("Devices_Status_Offline");

        return new ContactPresencePresentation(
            true, false, copy, stale, Loc.TF("Contacts_Presence_OfflineTooltip", copy));
    }

    /// <summary>
    /// Uses a recognised raw bucket name when given; otherwise buckets a
    /// last-seen instant by calendar day in the viewer's timezone (null falls
    /// back to the device's local zone): under an hour is "Minutes", the same
    /// day is "Today", 1 day ago is "Yesterday", up to a week ago is "Week",
    /// up to 30 days is "Month", older is "Long".
    /// </summary>
    public static ContactLastSeenBucket ResolveBucket(
        string? rawBucket,
        DateTimeOffset? lastSeenAtUtc,
        DateTimeOffset nowUtc,
        TimeZoneInfo? viewerTimeZone = null)
    {
        // Raw names match after trimming and ignoring case. An unrecognised name falls through and
        // is tried as a timestamp below.
        if (!string.IsNullOrWhiteSpace(rawBucket))
        {
            switch (rawBucket.Trim().ToLowerInvariant())
            {
                case "minutes":
                    return ContactLastSeenBucket.Minutes;
                case "today":
                    return ContactLastSeenBucket.Today;
                case "yesterday":
                    return ContactLastSeenBucket.Yesterday;
                case "week":
                    return ContactLastSeenBucket.Week;
                case "month":
                    return ContactLastSeenBucket.Month;
                case "long":
                    return ContactLastSeenBucket.Long;
            }
        }

        // An explicit lastSeenAtUtc wins. The raw string is parsed as a timestamp only when it is
        // null.
        var value = lastSeenAtUtc ?? ContactFolderVocabulary.ParseUtcTimestamp(rawBucket);
        if (value is null)
        {
            return ContactLastSeenBucket.None;
        }

        // A last-seen time in the future is clamped to now, so it lands in Minutes instead of
        // giving a negative age.
        var utc = value.Value > nowUtc ? nowUtc : value.Value;
        // Elapsed time is checked before calendar days. Seen at 23:30 with now at 00:10 is 40
        // minutes, so this gives Minutes, not Yesterday.
        if ((nowUtc - utc).TotalMinutes < 60)
        {
            return ContactLastSeenBucket.Minutes;
        }

        var zone = viewerTimeZone ?? TimeZoneInfo.Local;
        var lastSeenDate = TimeZoneInfo.ConvertTime(utc, zone).Date;
        var todayDate = TimeZoneInfo.ConvertTime(nowUtc, zone).Date;
        // This counts calendar dates in the viewer's zone, not 24-hour spans. Seen at 22:00, now
        // 08:00 the next day, is 10 hours but a difference of 1, so Yesterday.
        var dayDifference = (todayDate - lastSeenDate).Days;

        if (dayDifference <= 0)
        {
            return ContactLastSeenBucket.Today;
        }
        if (dayDifference == 1)
        {
            return ContactLastSeenBucket.Yesterday;
        }
        // A difference of 2 to 7 days is Week, 8 to 30 is Month, and 31 or more is Long.
        if (dayDifference <= 7)
        {
            return ContactLastSeenBucket.Week;
        }
        if (dayDifference <= 30)
        {
            return ContactLastSeenBucket.Month;
        }
        return ContactLastSeenBucket.Long;
    }

    /// <summary>
    /// None, or any other value, falls back to the plain offline text.
    /// </summary>
    private static string FormatOfflineBucket(ContactLastSeenBucket bucket) => bucket switch
    {
        ContactLastSeenBucket.Minutes => Loc.T("Contacts_Presence_OfflineRecent"),
        ContactLastSeenBucket.Today => Loc.T("Contacts_Presence_OfflineToday"),
        ContactLastSeenBucket.Yesterday => Loc.T("Contacts_Presence_OfflineYesterday"),
        ContactLastSeenBucket.Week => Loc.T("Contacts_Presence_OfflineWeek"),
        ContactLastSeenBucket.Month => Loc.T("Contacts_Presence_OfflineMonth"),
        ContactLastSeenBucket.Long => Loc.T("Contacts_Presence_OfflineLong"),
        _ => Loc.T("Devices_Status_Offline"),
    };

    private static string FormatStaleBucket(ContactLastSeenBucket bucket) => bucket switch
    {
        ContactLastSeenBucket.Minutes => Loc.T("Contacts_Presence_StaleRecent"),
        ContactLastSeenBucket.Today => Loc.T("Contacts_Presence_StaleToday"),
        ContactLastSeenBucket.Yesterday => Loc.T("Contacts_Presence_StaleYesterday"),
        ContactLastSeenBucket.Week => Loc.T("Contacts_Presence_StaleWeek"),
        ContactLastSeenBucket.Month => Loc.T("Contacts_Presence_StaleMonth"),
        ContactLastSeenBucket.Long => Loc.T("Contacts_Presence_StaleLong"),
        _ => Loc.T("Devices_Status_Offline"),
    };
}
