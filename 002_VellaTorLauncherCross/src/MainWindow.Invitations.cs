using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// The outgoing invitations of the folders this account owns, as last listed by the relay.
public partial class MainWindow
{
    private readonly OutgoingInvitationStore _outgoingInvitations = new();

    /// <summary>Owned folders whose last invitation listing failed because the relay was unreachable.</summary>
    private readonly HashSet<string> _outgoingInvitationTransportGaps = new(StringComparer.Ordinal);

    /// <summary>Join-polling failure kinds already reported this session (each is reported once).</summary>
    private readonly HashSet<string> _pendingJoinPollFailureReported = new(StringComparer.Ordinal);

    /// <summary>A result captured under <paramref name="context"/> may still be shown.</summary>
    private bool IsResultCurrent(TransferOperationContext context) => !_isClosing && IsCurrentTransferContext(context);

    /// <summary>One folder's invitation listing: the last known items, whether any listing succeeded, and whether the last one failed.</summary>
    private sealed record PendingInvitationListing(IReadOnlyList<PendingInviteViewModel> Items, bool Known, bool Stale)
    {
        public static PendingInvitationListing Empty { get; } = new([], false, false);

        /// <summary>The warning the invitation surfaces show for a failed refresh, null when current.</summary>
        public string? WarningKey => Stale ? "Invitations_Unavailable" : null;
    }

    /// <summary>
    /// Per folder, the last invitation listing. Each refresh takes a ticket first; only the
    /// newest ticket of a folder may complete, so a slow older listing never overwrites a newer one.
    /// A failed listing keeps the last known items and marks them stale.
    /// </summary>
    private sealed class OutgoingInvitationStore
    {
        private readonly Dictionary<string, PendingInvitationListing> _listings = new(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _tickets = new(StringComparer.Ordinal);
        private long _lastTicket;

        public long Begin(string folderId)
        {
            var ticket = ++_lastTicket;
            _tickets[folderId] = ticket;
            return ticket;
        }

        public PendingInvitationListing Read(string folderId) =>
            _listings.GetValueOrDefault(folderId) ?? PendingInvitationListing.Empty;

        /// <summary>Stores the listing (null: the refresh failed); false when a newer refresh owns the folder.</summary>
        public bool Complete(string folderId, long ticket, IReadOnlyList<PendingInviteViewModel>? items)
        {
            if (_tickets.GetValueOrDefault(folderId) != ticket) return false;
            _tickets.Remove(folderId);
            var previous = Read(folderId);
            _listings[folderId] = items is null
                ? previous with { Stale = true }
                : new PendingInvitationListing(items, true, false);
            return true;
        }

        /// <summary>Drops one invitation (revoked or accepted) from the folder's listing.</summary>
        public void Remove(string folderId, string inviteId)
        {
            if (!_listings.TryGetValue(folderId, out var listing)) return;
            _listings[folderId] = listing with
            {
                Items = listing.Items.Where(i => !string.Equals(i.InviteId, inviteId, StringComparison.Ordinal)).ToArray(),
            };
        }

        /// <summary>Keeps only the listed folders (the ones this account still owns).</summary>
        public void Retain(IEnumerable<string> folderIds)
        {
            var keep = folderIds.ToHashSet(StringComparer.Ordinal);
            foreach (var folderId in _listings.Keys.Where(id => !keep.Contains(id)).ToList())
                ForgetFolder(folderId);
        }

        public void ForgetFolder(string folderId)
        {
            _listings.Remove(folderId);
            _tickets.Remove(folderId);
        }

        public void Reset()
        {
            _listings.Clear();
            _tickets.Clear();
        }
    }
}
