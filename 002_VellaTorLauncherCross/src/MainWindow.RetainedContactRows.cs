using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Network;

namespace VellaTor.Launcher.Cross;

// Rows kept for a contact whose clipboard route was demoted: their previews, offer zips and statuses.
public partial class MainWindow
{
    // Zips staged for contact file offers, by offer id, with the participant they came from.
    private readonly Dictionary<string, (string ParticipantId, string ZipPath)> _contactFileOfferZips = new(StringComparer.Ordinal);

    // The local-network discovery the send page lists peers from; none is running in this build.
    private INetworkDiscovery? _networkDiscovery;

    // Device ids of the local-network peers the send page last drew.
    private HashSet<Guid> _visibleNetworkPeerIds = new();

    /// <summary>Retires the open clipboard previews of rows exchanged with <paramref name="participantId"/>.</summary>
    private void ClearContactClipboardPreview(string participantId)
    {
        foreach (var transfer in _transferViewModels.Where(row =>
                     string.Equals(row.CounterpartUserId, participantId, StringComparison.OrdinalIgnoreCase)
                     && row.ClipboardPreview.IsVisible).ToArray())
            transfer.ClipboardPreview.Retire();
    }

    /// <summary>Deletes the staged zips of file offers from <paramref name="participantId"/>; a file that cannot go stays for the next pass.</summary>
    private void ClearContactFileOfferZips(string participantId)
    {
        foreach (var (offerId, zip) in _contactFileOfferZips.Where(entry =>
                     string.Equals(entry.Value.ParticipantId, participantId, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            try
            {
                File.Delete(zip.ZipPath);
                _contactFileOfferZips.Remove(offerId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Queues a status text (by key) for one contact clipboard offer on the UI thread. A status
    /// the history claimed leaves the offer without accept.
    /// </summary>
    private void QueueContactClipboardStatus(string offerId, string key, bool historyClaimed = false)
        => Dispatcher.UIThread.Post(() =>
        {
            SetContactClipboardOfferStatus(offerId, Loc.T(key), canAccept: !historyClaimed);
            LoadAllContactOffers();
        });

    private IReadOnlyList<INetworkDiscovery.RemoteDevice> GetVisibleNetworkPeers()
        => _networkDiscovery?.Devices ?? Array.Empty<INetworkDiscovery.RemoteDevice>();

    /// <summary>Redraws the send targets against the local-network peers now visible.</summary>
    private void RenderSends(IReadOnlyList<INetworkDiscovery.RemoteDevice> peers)
    {
        _visibleNetworkPeerIds = peers.Select(peer => peer.DeviceId).ToHashSet();
        RefreshSendPresence(DateTimeOffset.UtcNow);
    }
}
