using System.Net;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The upload of one checked single-file send: the request, the relay, the recipient name, the
/// callback that marks the upload as started, progress, and the cancellation of this send.</summary>
internal delegate Task<FileSendOutcome> FileSendUpload(
    FileSendRequest request,
    string serverUrl,
    string? recipientDisplayName,
    Action started,
    IProgress<UploadByteProgress>? progress,
    CancellationToken cancellationToken);

/// <summary>
/// Runs one single-file send at a time: checks the target and relay address, refuses locally once
/// the relay's daily allowance was hit (for the rest of that UTC day), hands the file to the
/// upload, and turns a cancel, close or account change into the matching failure kind.
/// </summary>
internal sealed class FileSendCoordinator(FileSendUpload upload)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, DateOnly> _dailyLimitHit = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _running;
    private long _epoch;
    private bool _closed;

    public async Task<FileSendOutcome> SendAsync(
        string serverUrl,
        string filePath,
        string fileName,
        ManualSendTarget target,
        string clientTransferId,
        Action<FileSendRequest> uploadStarting,
        string? noteText,
        IProgress<UploadByteProgress>? progress = null,
        string? recipientDisplayName = null,
        string? contentFingerprint = null)
    {
        var request = new FileSendRequest(filePath, fileName, target, clientTransferId, noteText, contentFingerprint);
        if (!target.IsSet)
            return new FileSendOutcome(request) { FailureKind = FileSendFailureKind.InvalidTarget };
        var relay = Normalize(serverUrl);
        if (relay is null || string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(clientTransferId))
            return new FileSendOutcome(request) { FailureKind = FileSendFailureKind.InvalidRequest };
        if (IsDailyLimitRemembered(relay))
            return new FileSendOutcome(request) { RefusedLocally = true };
        CancellationTokenSource cancellation;
        long epoch;
        lock (_gate)
        {
            if (_closed)
                return new FileSendOutcome(request) { FailureKind = FileSendFailureKind.LifecycleEnded };
            if (_running is not null)
                return new FileSendOutcome(request) { FailureKind = FileSendFailureKind.AlreadyRunning };
            _running = cancellation = new CancellationTokenSource();
            epoch = _epoch;
        }
        try
        {
            var outcome = await upload(request, relay, recipientDisplayName, () => uploadStarting(request), progress, cancellation.Token);
            if (Ended(epoch))
                return new FileSendOutcome(request) { FailureKind = FileSendFailureKind.LifecycleEnded };
            if (cancellation.IsCancellationRequested && !outcome.Ok)
                return new FileSendOutcome(request) { FailureKind = FileSendFailureKind.Cancelled };
            if (outcome.AdmissionFailure is not null)
                lock (_gate) _dailyLimitHit[relay] = DateOnly.FromDateTime(DateTime.UtcNow);
            return outcome;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested || Ended(epoch))
        {
            return new FileSendOutcome(request)
            {
                FailureKind = Ended(epoch) ? FileSendFailureKind.LifecycleEnded : FileSendFailureKind.Cancelled,
            };
        }
        finally
        {
            lock (_gate)
                if (ReferenceEquals(_running, cancellation)) _running = null;
            cancellation.Dispose();
        }
    }

    /// <summary>Cancels the send in flight, if any.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            try { _running?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>The window is closing: the running send ends and no new one starts.</summary>
    public void Close()
    {
        lock (_gate) _closed = true;
        Cancel();
    }

    /// <summary>A result of the previous account is dropped as ended, and its remembered limits are forgotten.</summary>
    public void ResetForAccountChange()
    {
        lock (_gate)
        {
            _epoch++;
            _dailyLimitHit.Clear();
        }
    }

    /// <summary>Whether this relay refused a send for the daily allowance earlier this UTC day.</summary>
    public bool IsDailyLimitRemembered(string serverUrl)
    {
        var relay = Normalize(serverUrl);
        lock (_gate)
            return relay is not null
                && _dailyLimitHit.TryGetValue(relay, out var day)
                && day == DateOnly.FromDateTime(DateTime.UtcNow);
    }

    private bool Ended(long epoch)
    {
        lock (_gate) return _closed || epoch != _epoch;
    }

    private static string? Normalize(string? serverUrl) =>
        Uri.TryCreate((serverUrl ?? string.Empty).Trim().TrimEnd('/'), UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https"
            ? uri.GetLeftPart(UriPartial.Path).TrimEnd('/')
            : null;
}
