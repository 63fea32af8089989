using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Runs received-clipboard writes one at a time, in the order submitted, so two payloads never
/// race for the clipboard. A failing job is logged and the next one still runs.
/// </summary>
internal sealed class ContactClipboardPasteController : IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    public void Submit(ContactClipboardPasteJob job)
    {
        lock (_gate)
        {
            var token = _lifetime.Token;
            _tail = _tail.ContinueWith(async _ =>
            {
                if (token.IsCancellationRequested) return;
                try
                {
                    await job.Run(token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
                {
                    DiagLog.Warn("CONTACT-CLIPBOARD", "paste job failed: " + ex.GetType().Name);
                }
                catch (OperationCanceledException)
                {
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }

    public void Dispose() => _lifetime.Cancel();
}
