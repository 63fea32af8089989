using System.Net;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Tells the relay whether this device's key store is blocked, once per change and per owner key.
/// A failed write is retried on the next observation and noticed once per owner and status.
/// </summary>
internal sealed class KeyStoreStatusReporter(
    Func<string, bool, Func<bool>, CancellationToken, Task<HttpStatusCode?>> send,
    Action<string, string[]> notice)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, bool> _reported = new(StringComparer.Ordinal);
    private readonly HashSet<string> _noticed = new(StringComparer.Ordinal);

    public async Task ObserveAsync(string storeKey, string relay, bool blocked, Func<bool> isCurrent, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!isCurrent() || _reported.TryGetValue(storeKey, out var last) && last == blocked) return;
            HttpStatusCode? status;
            try
            {
                status = await send(relay, blocked, isCurrent, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                Notice(storeKey, "transport", $"The key-store status could not be sent to the relay ({ex.GetType().Name}); it is retried on the next change.");
                return;
            }
            // Null: the owner changed while the token was refreshed; nothing is recorded.
            if (status is null) return;
            if ((int)status.Value is >= 200 and < 300)
            {
                _reported[storeKey] = blocked;
                return;
            }
            Notice(storeKey, ((int)status.Value).ToString(), $"The relay refused the key-store status (HTTP {(int)status.Value}); it is retried on the next change.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Notice(string storeKey, string cause, string message)
    {
        if (_noticed.Add(storeKey + "|" + cause))
            notice(message, ["key-store-status-write-failed", cause]);
    }
}
