namespace VellaTor.Launcher.Cross;

// The Transfers page's relay reads: this device's sent transfers and the account clipboard history.
public partial class MainWindow
{
    private const int ClipboardHistoryPageSize = 50;

    private async Task<HttpResponseMessage> ManualTransfersGetAsync(
        string serverUrl, Func<Task<string?>> accessTokenProvider, CancellationToken cancellationToken)
    {
        var token = await accessTokenProvider() ?? string.Empty;
        using var client = CreateManualTransferClient(token, RelayRequestTimeout);
        return await client.GetAsync(
            serverUrl + "/manual-transfers/sent?deviceId=" + Uri.EscapeDataString(_deviceId ?? string.Empty),
            cancellationToken);
    }

    private async Task<HttpResponseMessage> ClipboardTransfersGetAsync(
        string serverUrl, Func<Task<string?>> accessTokenProvider, CancellationToken cancellationToken)
    {
        var token = await accessTokenProvider() ?? string.Empty;
        using var client = CreateRelayClient(token, RelayRequestTimeout);
        return await client.GetAsync(serverUrl + "/clipboard/recent?limit=" + ClipboardHistoryPageSize, cancellationToken);
    }
}
