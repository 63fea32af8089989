using Avalonia.Input;
using Avalonia.Input.Platform;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The one way the app touches the desktop clipboard: work runs on the UI thread, exclusive work
/// runs one at a time, and reads and writes are bounded so a stuck provider answers as a timeout.
/// </summary>
internal sealed class DesktopClipboardAdapter
{
    private static readonly TimeSpan ProviderDeadline = TimeSpan.FromSeconds(10);

    public static DesktopClipboardAdapter Current { get; } = new();

    /// <summary>Receives the closed reason of each clipboard notice, for tests.</summary>
    internal static Action<string>? NoticeObserverForTests { get; set; }

    private readonly SemaphoreSlim _exclusive = new(1, 1);
    private readonly AsyncLocal<bool> _insideExclusive = new();
    private readonly AsyncLocal<CancellationToken> _deadline = new();

    /// <summary>The deadline of the operation running on this flow; none outside one.</summary>
    public CancellationToken CurrentDeadline => _deadline.Value;

    /// <summary>
    /// Runs <paramref name="work"/> on the UI thread. <paramref name="exclusive"/> waits for other
    /// exclusive work first (nested calls do not wait again); <paramref name="observeCancellation"/>
    /// lets <paramref name="cancellationToken"/> end the wait; <paramref name="publishDeadline"/>
    /// makes the token the <see cref="CurrentDeadline"/> of reads inside the work.
    /// </summary>
    public async Task<T> RunAsync<T>(
        Func<Task<T>> work,
        CancellationToken cancellationToken = default,
        bool exclusive = false,
        bool observeCancellation = false,
        bool publishDeadline = false)
    {
        var waitToken = observeCancellation ? cancellationToken : CancellationToken.None;
        var enter = exclusive && !_insideExclusive.Value;
        if (enter)
            await _exclusive.WaitAsync(waitToken).ConfigureAwait(false);
        try
        {
            waitToken.ThrowIfCancellationRequested();
            return await UiThreadMarshal.RunAsync(async () =>
            {
                if (enter) _insideExclusive.Value = true;
                if (publishDeadline) _deadline.Value = cancellationToken;
                var task = work();
                return observeCancellation ? await task.WaitAsync(cancellationToken) : await task;
            }).ConfigureAwait(false);
        }
        finally
        {
            if (enter) _exclusive.Release();
        }
    }

    public Task RunAsync(Func<Task> work, CancellationToken cancellationToken = default,
        bool exclusive = false, bool observeCancellation = false, bool publishDeadline = false)
        => RunAsync(async () => { await work(); return true; }, cancellationToken, exclusive, observeCancellation, publishDeadline);

    /// <summary>
    /// Opens the clipboard content and hands it to <paramref name="read"/>; the content is disposed
    /// afterwards. A provider that does not answer in time throws <see cref="TimeoutException"/>.
    /// </summary>
    public Task<T> ReadAsync<T>(IClipboard clipboard, Func<ClipboardReadScope, Task<T>> read,
        CancellationToken cancellationToken = default)
        => RunAsync(async () =>
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(ProviderDeadline);
            try
            {
                using var scope = await ClipboardReadScope.OpenAsync(clipboard).WaitAsync(deadline.Token);
                return await read(scope).WaitAsync(deadline.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("The clipboard provider did not answer in time.");
            }
        }, cancellationToken, exclusive: true, observeCancellation: true);

    /// <summary>
    /// Writes <paramref name="data"/> through the write coordinator. <paramref name="requireCurrent"/>
    /// may throw to drop a write that went stale while queued. Never throws for provider failures.
    /// </summary>
    public async Task<ClipboardPublishResult> PublishAsync(IClipboard? clipboard, IAsyncDataTransfer data,
        Action? requireCurrent = null, CancellationToken cancellationToken = default)
    {
        if (clipboard is null)
            return new ClipboardPublishResult(false, "provider_unavailable");
        try
        {
            await RunAsync(
                () => ClipboardWriteCoordinator.SetDataAsync(clipboard, data, requireCurrent)
                    .WaitAsync(ProviderDeadline, cancellationToken),
                cancellationToken, exclusive: true, observeCancellation: true).ConfigureAwait(false);
            return new ClipboardPublishResult(true, null);
        }
        catch (TimeoutException)
        {
            return new ClipboardPublishResult(false, "timeout");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new ClipboardPublishResult(false, "cancelled");
        }
        catch
        {
            // Provider exception text may quote clipboard content; only a closed reason leaves.
            return new ClipboardPublishResult(false, "write_failed");
        }
    }

    /// <summary>True once the transfer was given to the clipboard provider, which then owns it.</summary>
    public bool WasHandedToProvider(IAsyncDataTransfer data) => ClipboardWriteCoordinator.WasHandedToProvider(data);
}

/// <summary>How a clipboard publication ended; <see cref="Reason"/> is a closed code on failure.</summary>
internal readonly record struct ClipboardPublishResult(bool Succeeded, string? Reason);
