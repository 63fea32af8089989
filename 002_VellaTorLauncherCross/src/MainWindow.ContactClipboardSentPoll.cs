using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>The in-app transfer operation a contact clipboard poll runs under, and its retry.</summary>
public partial class MainWindow
{
    private bool _transferReconnectRetryQueued;

    /// <summary>
    /// An operation bound to the current transfer context, ended by the contact clipboard
    /// lifecycle; null once the window is closing.
    /// </summary>
    private InAppReceiveTransferOperation? BeginInAppReceiveTransferOperation()
    {
        if (_isClosing)
            return null;
        var lifecycle = _contactClipboardLifecycleCts?.Token ?? CancellationToken.None;
        return new InAppReceiveTransferOperation(CaptureTransferContext(), lifecycle);
    }

    /// <summary>The operation is not ended, its context is still the window's, and the list pass is current.</summary>
    private bool CanServeTransferOperation(InAppReceiveTransferOperation operation, Func<bool> listIsCurrent)
        => !operation.CancellationToken.IsCancellationRequested
           && IsCurrentTransferContext(operation.Context)
           && listIsCurrent();

    /// <summary>Polls the sent offers again in 15 seconds; one retry is queued at a time.</summary>
    private void scheduleTransferReconnectRetry()
    {
        if (_transferReconnectRetryQueued || _isClosing)
            return;
        _transferReconnectRetryQueued = true;
        DispatcherTimer.RunOnce(() =>
        {
            _transferReconnectRetryQueued = false;
            if (!_isClosing)
                _ = PollContactClipboardSentAsync();
        }, TimeSpan.FromSeconds(15));
    }
}

/// <summary>One in-app receive or poll: its transfer context and a token that ends with the lifecycle or Dispose.</summary>
internal sealed class InAppReceiveTransferOperation : IDisposable
{
    private readonly CancellationTokenSource _cancellation;

    public InAppReceiveTransferOperation(TransferOperationContext context, CancellationToken lifecycle)
    {
        Context = context;
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifecycle);
        CancellationToken = _cancellation.Token;
    }

    public TransferOperationContext Context { get; }

    public CancellationToken CancellationToken { get; }

    public void Dispose()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
