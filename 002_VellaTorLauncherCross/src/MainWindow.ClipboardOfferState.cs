using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Contact clipboard state held by the window, and the block-confirm modal's sizes.
public partial class MainWindow
{
    private const double CommandButtonHorizontalPadding = 16;
    private const double CommandOkButtonHorizontalPadding = 24;
    private const double ContactConfirmPrimaryFontSize = 15;
    private const double ContactConfirmSecondaryFontSize = 13;
    private const double ContactConfirmModalWidth = 440;
    private const double ContactConfirmModalMinHeight = 180;

    // The modal's content scrolls past the shared dialog cap for this window's height.
    private double ContactConfirmModalMaxHeight => DialogHeightCap.For(Bounds.Height);

    private static Control BuildModalButtonRow(string text) => new TextBlock
    {
        Text = text,
        Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The sender an offer's label was resolved for, and the label. Callers name the parts
    /// SenderId/Participant/DeviceId and Label/SenderUserId/Name.
    /// </summary>
    private readonly record struct ContactClipboardOfferLabel(Guid SenderId, string Label)
    {
        public Guid DeviceId => SenderId;
        public Guid Participant => SenderId;
        public string Name => Label;
        public string SenderUserId => Label;

        public static implicit operator ContactClipboardOfferLabel((Guid SenderId, string Label) pair) => new(pair.SenderId, pair.Label);
    }

    private readonly BatchNotificationOutbox _batchNotificationOutbox = new();
    private readonly Dictionary<string, BatchNotificationEntry> _batchNotificationCards = new(StringComparer.Ordinal);

    // Offers whose outcome was settled here (acknowledged, accepted elsewhere, apply unknown).
    private readonly HashSet<string> _contactClipboardProcessedOffers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contactClipboardUnreadableFormatNoticed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContactClipboardOfferDto> _contactClipboardSentOffers = new(StringComparer.Ordinal);
    private TransferOperationContext? _contactClipboardRowsOwner;
    private IReadOnlyDictionary<Guid, string> _contactClipboardHistoryComments = new Dictionary<Guid, string>();
    private readonly HashSet<(long Generation, string FolderId)> _parkedSeedLogEpisodes = new();
    private readonly ContactSenderHydration _contactSenderHydration = new();
    private readonly ContactClipboardQaScenarios _contactClipboardQaScenarios = new(ReadInitialQaClipboardClockOffset());


    // The history sources last loaded for each participant; history filters offer only these.
    private readonly Dictionary<Guid, IReadOnlyList<Services.ClipboardHistorySource>> _contactClipboardHistoryFilterSourcesByParticipant = new();

    /// <summary>
    /// History rows for the stored records that are inside the retention window and still have a
    /// loaded source, keyed by their row id.
    /// </summary>
    private IEnumerable<KeyValuePair<string, TransferViewModel>> BuildContactClipboardHistoryRows(
        TimeSpan retention,
        IReadOnlyList<ContactClipboardHistoryRecord> records,
        IReadOnlyList<Services.ClipboardHistorySource> sources)
    {
        var loaded = sources.Select(source => source.ActionKey).ToHashSet(StringComparer.Ordinal);
        var oldest = ContactClipboardNowUnixMs() - (long)retention.TotalMilliseconds;
        return records
            .Where(record => record.CreatedAtUnixMs >= (ulong)Math.Max(oldest, 0)
                && loaded.Contains(new Services.ClipboardHistorySource.AcceptedContact(record).ActionKey))
            .Select(record => new KeyValuePair<string, TransferViewModel>(
                ContactClipboardRowId.ForOffer(record.OfferId.ToString("D")),
                BuildContactClipboardHistoryRow(record, null, null, new Dictionary<Guid, string>())))
            .ToArray();
    }

    /// <summary>
    /// Throttles contact-projection polls for senders without a label: each unknown sender asks
    /// once per cooldown, longer when the contact snapshot is fresh (it already lacked them).
    /// </summary>
    private sealed class ContactSenderHydration
    {
        private const long StaleCooldownMs = 15_000;
        private const long FreshCooldownMs = 5 * 60_000;
        private readonly Dictionary<Guid, long> _lastAsked = new();

        public bool ShouldRefresh(IEnumerable<Guid> unknown, bool snapshotFresh, long nowMs)
        {
            var due = false;
            lock (_lastAsked)
            {
                foreach (var sender in unknown)
                {
                    if (_lastAsked.TryGetValue(sender, out var at) &&
                        nowMs - at < (snapshotFresh ? FreshCooldownMs : StaleCooldownMs))
                        continue;
                    _lastAsked[sender] = nowMs;
                    due = true;
                }
            }
            return due;
        }

        public void Reset()
        {
            lock (_lastAsked) _lastAsked.Clear();
        }
    }

    /// <summary>
    /// QA lifecycle scenarios armed per offer within one account context, and the QA clock offset.
    /// Both only take effect on isolated QA storage with a control port.
    /// </summary>
    private sealed class ContactClipboardQaScenarios(long initialClockOffsetMs)
    {
        private readonly object _gate = new();
        private readonly Dictionary<Guid, (TransferOperationContext Context, string Action)> _armed = new();
        private long _clockOffsetMs = initialClockOffsetMs;

        private static bool Enabled =>
            LauncherRuntimeOptions.HasIsolatedQaStorage && LauncherRuntimeOptions.QaControlPort.HasValue;

        public long NowUnixMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Interlocked.Read(ref _clockOffsetMs);

        public bool SetClockOffset(long offsetMs)
        {
            if (!Enabled) return false;
            Interlocked.Exchange(ref _clockOffsetMs, offsetMs);
            return true;
        }

        public bool Arm(TransferOperationContext context, Guid offerId, string action)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(action)) return false;
            lock (_gate) _armed[offerId] = (context, action);
            return true;
        }

        public bool Release(TransferOperationContext context)
        {
            lock (_gate)
            {
                var mine = _armed.Where(pair => pair.Value.Context.Matches(context)).Select(pair => pair.Key).ToArray();
                foreach (var offerId in mine) _armed.Remove(offerId);
                return mine.Length > 0;
            }
        }

        public object Snapshot(TransferOperationContext context)
        {
            lock (_gate)
            {
                return new
                {
                    clockOffsetMs = Interlocked.Read(ref _clockOffsetMs),
                    armed = _armed.Where(pair => pair.Value.Context.Matches(context))
                        .Select(pair => new { offerId = pair.Key.ToString("D"), action = pair.Value.Action })
                        .ToArray(),
                };
            }
        }

        public void Reset()
        {
            lock (_gate) _armed.Clear();
        }
    }
}
