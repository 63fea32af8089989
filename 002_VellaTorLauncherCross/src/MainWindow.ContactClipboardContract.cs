using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// The relay contract a contact clipboard pass runs against, and the key upload it leaves behind.
public partial class MainWindow
{
    // Sync-client catch-ups in flight; while one runs it owns the transfer truth.
    private int _syncClientCatchups;

    private Task? _clipboardBackgroundKeyUpload;

    private bool UsesSyncClient => Volatile.Read(ref _syncClientCatchups) > 0;

    /// <summary>The relay API base and the contact key store; null without a relay address or once the store is retired.</summary>
    private ContactClipboardContractConfiguration? LoadContractConfigurationOrNull()
    {
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_authTokenService.ServerUrl.TrimEnd('/'));
        if (string.IsNullOrWhiteSpace(server) || !Uri.TryCreate(server, UriKind.Absolute, out _))
            return null;
        try
        {
            return new ContactClipboardContractConfiguration(server, GetOrCreateContactClipboardSecurityStore(CancellationToken.None));
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Publishes this device's contact key set on the relay in the background, so contacts can seal
    /// offers to it. One upload runs at a time; later requests while it runs are dropped. It lives as
    /// long as the contact clipboard lifecycle, not the poll that queued it.
    /// </summary>
    private void EnqueueClipboardBackgroundKeyUpload(
        ContactClipboardCoordinator coordinator, InAppReceiveTransferOperation operation, Func<bool> isCurrent)
    {
        if (_isClosing || _clipboardBackgroundKeyUpload is { IsCompleted: false }) return;
        var lifetime = _contactClipboardLifecycleCts?.Token ?? CancellationToken.None;
        var context = operation.Context;
        _clipboardBackgroundKeyUpload = Task.Run(async () =>
        {
            try
            {
                var (_, error) = await coordinator.EnsureLocalKeySetForManualTransferAsync(lifetime).ConfigureAwait(false);
                // A failure is reported only while the pass that queued it is still the current one.
                if (error is not null && isCurrent() && IsCurrentTransferContext(context))
                    DiagLog.Trace("CONTACT-CLIPBOARD", $"background key upload not done: {error}");
            }
            catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or InvalidOperationException)
            {
                DiagLog.Trace("CONTACT-CLIPBOARD", $"background key upload stopped: {ex.GetType().Name}");
            }
        }, CancellationToken.None);
    }
}
