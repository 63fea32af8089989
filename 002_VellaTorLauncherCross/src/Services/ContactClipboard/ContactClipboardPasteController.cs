using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Runs received-clipboard writes one at a time, in the order submitted, so two payloads never
/// race for the clipboard. A failing job is logged and the next one still runs.
/// </summary>
internal sealed class ContactClipboardPasteController
{
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    public void Submit(ContactClipboardPasteJob job)
    {
        lock (_gate)
        {
            _tail = _tail.ContinueWith(async _ =>
            {
                try
                {
                    await job.Run(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("CONTACT-CLIPBOARD", "paste job failed: " + ex.GetType().Name);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }
}
