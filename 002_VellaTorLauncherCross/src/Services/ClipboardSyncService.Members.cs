using Avalonia.Input;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// Stops the tick and automatic runs (Disable also cancels ready maintenance), then drops the
    /// long-poll request, its pending response and the HTTP clients. The long-poll client is only
    /// ever released here.
    /// </summary>
    public void Dispose()
    {
        if (Dispatcher.UIThread.CheckAccess()) _timer.Stop();
        else Dispatcher.UIThread.Post(_timer.Stop);
        Disable();
        CancelLongPollWake(disposing: true);
        _httpClient.Dispose();
        _maintenanceHttpClient.Dispose();
    }

    internal sealed partial record ClipboardCaptureWitness
    {
        // Backing fields of the explicit BorrowedData/IsolatedText properties, seeded from the
        // positional parameters so the constructor keeps what the caller captured.
        private IAsyncDataTransfer voh = BorrowedData!;
        private string voi = IsolatedText!;
    }
}
