using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

/// <summary>Account batch history: its bearer, the per-route send source states and the route marks.</summary>
public partial class MainWindow
{
    private readonly TransferSendSourceStates _transferSourceSnapshot = new();

    /// <summary>This device's name as history rows show it; empty until one is known.</summary>
    private string DeviceName => _deviceName ?? string.Empty;

    // Last refresh state of each server batch route ("own-device", "contact-account").
    private readonly Dictionary<string, TransferSourceRefreshState> _serverBatchSendStates = new(StringComparer.Ordinal);

    /// <summary>The account bearer for the configured relay; null when signed out or once the context changed.</summary>
    private Task<string?> BuildAuthHeaderValueAsync() => BuildAuthHeaderValueAsync(CaptureTransferContext());

    /// <summary>The account bearer for <paramref name="context"/>'s relay; null when signed out or once that context is no longer current.</summary>
    private async Task<string?> BuildAuthHeaderValueAsync(TransferOperationContext context)
    {
        var paths = _folders.Select(folder => folder.LocalPath).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(context.RelayBaseUrl, paths!);
        return IsCurrentTransferContext(context) && !string.IsNullOrWhiteSpace(token) ? token : null;
    }

    /// <summary>A refreshed bearer, kept only while <paramref name="context"/> is still current.</summary>
    private async Task<string?> RefreshAuthTokenAsync(TransferOperationContext context, CancellationToken cancellationToken)
    {
        var token = await _auth.EnsureValidTokenAsync(cancellationToken);
        return IsCurrentTransferContext(context) && !string.IsNullOrWhiteSpace(token) ? token : null;
    }

    /// <summary>The account key of <paramref name="context"/>'s account; unavailable once the context is stale or while signed out.</summary>
    private SecureStoreRead<VellaTor.Core.Crypto.AccountKey> TryReadFreshAccountKeyState(TransferOperationContext context, int keyVersion)
        => IsCurrentTransferContext(context) && context.AccountId is { } account && _folderKeyStore is { } store
            ? store.ReadAccountKey(account, keyVersion)
            : SecureStoreRead<VellaTor.Core.Crypto.AccountKey>.Unavailable();

    private void StoreServerBatchSendState(string route, TransferSourceRefreshState state)
        => _serverBatchSendStates[route] = state;

    /// <summary>A recipient route came back or went away while the upload zone shows: its recipient rows are redrawn.</summary>
    private void UpdateSourceCredentials() => RefreshSendPresence(DateTimeOffset.UtcNow);

    /// <summary>A route read succeeded, so the local store that serves it is reachable again.</summary>
    private void ClearLocalUnavailable(string source) => ClearKeyStoreUnavailable(source, CaptureTransferContext());

    /// <summary>Saves a relay's history cursors; an index below 0 is a relay that was never saved.</summary>
    private async Task PersistServerAsync(UpdateServerRequest request)
    {
        if (request.ServerIndex < 0)
            return;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Only the relay still configured takes the cursors; an empty cursor restarts that route.
            if (!string.Equals(CaptureTransferContext().RelayBaseUrl, request.ApiBaseUrl, StringComparison.OrdinalIgnoreCase))
                return;
            if (request.BatchHistoryCursor is not null)
                _ownHistoryCursor = request.BatchHistoryCursor.Length == 0 ? null : request.BatchHistoryCursor;
            if (request.ContactBatchHistoryCursor is not null)
                _contactHistoryCursor = request.ContactBatchHistoryCursor.Length == 0 ? null : request.ContactBatchHistoryCursor;
        });
    }
}
