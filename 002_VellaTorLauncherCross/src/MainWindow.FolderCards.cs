using VellaTor.Core.Devices;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The device and member lines of the folder cards, and the account-level device evidence they read.
public partial class MainWindow
{
    // How many device chips a folder card shows before the rest go into "+N".
    private const int FolderCardDeviceChips = 4;

    private readonly DeviceReachabilityTracker _deviceReachability = new();
    private readonly AccountDeviceNotifications _accountDeviceNotifications = new();

    /// <summary>How long an account poll or a verified live report counts as evidence that the relay answers.</summary>
    private static class DeviceReachabilityEvidence
    {
        public static readonly TimeSpan Freshness = TimeSpan.FromSeconds(90);
    }

    /// <summary>
    /// The last account device poll, kept for the account it ran for. The device refresh records
    /// each result; a read for another account or after <see cref="DeviceReachabilityEvidence.Freshness"/> gives null.
    /// </summary>
    private sealed class DeviceReachabilityTracker
    {
        private TransferOperationContext? _context;
        private DeviceCatalogRefreshResult? _result;

        /// <summary>When the last poll answered; null when none did.</summary>
        public DateTimeOffset? ObservedAtUtc { get; private set; }

        public void Record(TransferOperationContext context, DeviceCatalogRefreshResult result, DateTimeOffset observedAtUtc)
        {
            _context = context;
            _result = result;
            ObservedAtUtc = observedAtUtc;
        }

        public DeviceCatalogRefreshResult? Read(TransferOperationContext context, DateTimeOffset now)
        {
            if (_context is null || _context != context || ObservedAtUtc is not { } observed) return null;
            return observed <= now && now - observed <= DeviceReachabilityEvidence.Freshness ? _result : null;
        }
    }

    /// <summary>
    /// The devices each account had when first seen in this session; later rosters name the ones
    /// added since. The first roster of an account only sets the baseline.
    /// </summary>
    private sealed class AccountDeviceNotifications
    {
        private readonly Dictionary<string, HashSet<string>> _known = new(StringComparer.Ordinal);

        public IReadOnlyList<string> Observe(string ownerUserId, IEnumerable<string> liveDeviceIds, string? selfDeviceId)
        {
            var live = liveDeviceIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!_known.TryGetValue(ownerUserId, out var known))
            {
                _known[ownerUserId] = live;
                return [];
            }
            var added = live.Where(id => !known.Contains(id)
                && !string.Equals(id, selfDeviceId, StringComparison.OrdinalIgnoreCase)).ToArray();
            known.UnionWith(live);
            return added;
        }
    }

    /// <summary>The folder's member roster could not be read: no member count is shown rather than a stale one.</summary>
    private static void ApplyMemberCountFailure(FolderViewModel vm) => vm.MemberCount = 0;

    /// <summary>The card's member count: the roster's members whose membership is not pending.</summary>
    private static void ApplyMembersTooltip(FolderViewModel vm, IReadOnlyCollection<FolderMemberDto> members) =>
        vm.MemberCount = members.Count(member =>
            !string.Equals(member.Status, "pending", StringComparison.OrdinalIgnoreCase));

    /// <summary>The folder's devices could not be read: the card drops its chips and summary.</summary>
    private static void ApplyFolderCountFailure(FolderViewModel vm)
    {
        vm.DeviceChips.Clear();
        vm.OverflowCount = 0;
        vm.ShowAddDevices = false;
        vm.DeviceSummary = vm.IsPaused ? Loc.T("Dash_DeviceSummary_PausedHere") : string.Empty;
    }

    private void ApplyFolderSubscriptionState(FolderViewModel vm, FolderSubscriptions? subscriptions,
        IReadOnlyDictionary<string, bool> onlineById) =>
        ApplyFolderSubscriptionState(vm, SubscriptionOutcome.Ok, subscriptions, onlineById, vm.IsShared);

    /// <summary>
    /// Paints the card's devices from the folder's subscriptions: chips for the enabled devices (this
    /// one first), "+N" for the rest, and the summary, or the add-devices prompt when no other device syncs it.
    /// </summary>
    private void ApplyFolderSubscriptionState(FolderViewModel vm, SubscriptionOutcome outcome,
        FolderSubscriptions? subscriptions, IReadOnlyDictionary<string, bool> onlineById, bool isShared)
    {
        if (outcome != SubscriptionOutcome.Ok || subscriptions is null)
        {
            ApplyFolderCountFailure(vm);
            return;
        }
        StoreFolderSubscriptionSnapshot(vm.FolderId, subscriptions);
        vm.IsShared = isShared;
        bool IsSelf(FolderSubDevice device) => string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase);
        var enabled = subscriptions.Devices.Where(device => device.Enabled)
            .OrderByDescending(IsSelf).ToList();
        var peers = enabled.Where(device => !IsSelf(device)).ToList();
        bool? Online(FolderSubDevice device) =>
            IsSelf(device) ? true : onlineById.TryGetValue(device.DeviceId, out var online) ? online : null;
        vm.DeviceChips.Clear();
        foreach (var device in enabled.Take(FolderCardDeviceChips))
        {
            var chip = new FolderDeviceChipViewModel
            {
                DeviceId = device.DeviceId,
                DeviceName = device.Name,
                Platform = device.Platform,
                IsThisDevice = IsSelf(device),
            };
            chip.UpdatePresence(Online(device) switch
            {
                true => DevicePresence.Online,
                false => DevicePresence.Offline,
                null => DevicePresence.Unknown,
            });
            vm.DeviceChips.Add(chip);
        }
        vm.OverflowCount = Math.Max(0, enabled.Count - FolderCardDeviceChips);
        vm.ShowAddDevices = peers.Count == 0;
        vm.DeviceSummary = vm.IsPaused
            ? Loc.T("Dash_DeviceSummary_PausedHere")
            : peers.Count == 0
                ? Loc.T(subscriptions.Devices.Any(device => !IsSelf(device))
                        && subscriptions.Devices.Where(device => !IsSelf(device)).All(device => !device.SupportsFullFolderSync)
                    ? "Dash_DeviceSummary_OnlyThisPhonesOnly"
                    : "Dash_DeviceSummary_OnlyThis")
                : FolderDeviceCountSummary(enabled.Count, enabled.Count(device => Online(device) == true));
    }
}
