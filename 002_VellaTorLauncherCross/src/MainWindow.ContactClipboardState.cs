using Avalonia.Threading;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

// Contact clipboard refresh and receive bookkeeping.
public partial class MainWindow
{
    // One notice per malformed shape and direction until a clean page clears the set.
    private readonly DiagNoticeSet _contactClipboardIncomingMalformedNotices = new();
    private readonly DiagNoticeSet _contactClipboardSentMalformedNotices = new();

    // One contact clipboard refresh pass at a time.
    private readonly SemaphoreSlim _contactClipboardRefreshGate = new(1, 1);
    private bool _contactClipboardRefreshInFlight;
    private long _contactClipboardRefreshEpoch;

    // Incoming offer ids already shown, and ids whose replacement a confirm protects.
    private readonly HashSet<string> _contactClipboardSeenOffers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _contactClipboardProtectedReplacements = new(StringComparer.Ordinal);

    // Payload digests a recipient-row confirm already wrote; one mark suppresses one write.
    private readonly HashSet<string> _contactClipboardSuppressWrite = new(StringComparer.OrdinalIgnoreCase);

    // Received contact clipboard payloads are written to the local clipboard unless turned off.
    private bool _contactClipboardAutoWrite = true;

    private AuthTokenService _authTokenService => _auth;

    private TransferHistorySurface? _transferHistorySurface;
    private TransferHistorySurface TransferHistorySurfaceCoordinator => _transferHistorySurface ??= new(this);

    /// <summary>
    /// The sent contact clipboard list's state for the Transfers page. A list not proven complete
    /// never counts as loaded.
    /// </summary>
    private void SetTransferSourceRefreshState(TransferSourceRefreshState state, bool listReliable) =>
        _contactClipboardSentState = state == TransferSourceRefreshState.Succeeded && !listReliable
            ? TransferSourceRefreshState.Failed
            : state;

    /// <summary>Re-derives what the Transfers page shows once a source pass has settled.</summary>
    private sealed class TransferHistorySurface(MainWindow owner)
    {
        public Task ReportVisibleAsync(CancellationToken cancellationToken) =>
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (owner._isClosing) return;
                owner.ApplyTransfersSourceHealth();
                owner.PublishTransferProjection(owner.CaptureTransferContext());
            }, DispatcherPriority.Background, cancellationToken).GetTask();
    }
}
