using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Helpers the contact clipboard route and history work shares.
public partial class MainWindow
{
    // While this UTC instant is ahead, incoming API errors and in-progress activity are not shown.
    private DateTime _ignoreIncomingApiErrorsUntil = DateTime.MinValue;

    // A file under the launcher's cache folder.
    private static string CachePath(string fileName) =>
        LauncherRuntimeOptions.GetVellaTorPath("cache", fileName);

    /// <summary>
    /// Runs a blocking helper with a token that the caller's token or the timeout cancels,
    /// whichever comes first.
    /// </summary>
    private static T CancelContactClipboardHelperActionAfter<T>(
        TimeSpan timeout,
        Func<CancellationToken, T> action,
        CancellationToken cancel)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        linked.CancelAfter(timeout);
        return action(linked.Token);
    }

    // The offer's other party is the peer: its sender when incoming, its recipient when outgoing.
    private static bool ContactClipboardOfferMatchesPeer(ContactClipboardOfferDto offer, string peerId) =>
        Guid.TryParse(peerId, out var peer) && peer != Guid.Empty && offer.ParticipantId == peer;
}
