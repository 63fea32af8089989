using System.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

// Whether work begun under one session, poll, start request or collection may still act.
public partial class MainWindow
{
    private readonly object _manualE2eGate = new();
    private ManualTransferE2eClient? _manualE2e;

    /// <summary>The token is the one the stored account session carries now.</summary>
    private bool IsCurrentPollingAccessToken(string? accessToken) =>
        !string.IsNullOrWhiteSpace(accessToken)
        && !_isClosing && !_signOutInProgress && !_accountTeardownInProgress
        && string.Equals(_auth.ReadAccountSession()?.AccessToken, accessToken, StringComparison.Ordinal);

    /// <summary>
    /// Without a lease the account token must still be current; with one, the pending-join poll
    /// that owns the lease must still be running.
    /// </summary>
    private bool IsPendingJoinPollingActive(PendingJoinPollingOwner.Lease? pollingLease, string? accessToken) =>
        !_isClosing && !string.IsNullOrWhiteSpace(accessToken)
        && (pollingLease is null
            ? IsCurrentPollingAccessToken(accessToken)
            : _pendingJoinPollingOwner.IsCurrent(pollingLease));

    /// <summary>Same relay (as typed in Settings) and same stored token as when the pass began.</summary>
    private bool IsCurrentRelaySession(string serverUrl, string accessToken)
    {
        if (!IsCurrentPollingAccessToken(accessToken)) return false;
        var current = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')).TrimEnd('/');
        return string.Equals(current, RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.Trim().TrimEnd('/')).TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>No newer start request, same account generation, same relay text, window open.</summary>
    private bool IsSyncStartRequestCurrent(long requestEpoch, long requestAccount, string requestedRelay) =>
        !_isClosing
        && requestEpoch == Volatile.Read(ref _agentStartRequestEpoch)
        && _accountGeneration.IsCurrent(requestAccount)
        && string.Equals((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), requestedRelay, StringComparison.Ordinal);

    /// <summary>
    /// The manual E2E long poll goes on only while its client was built under the current account
    /// generation and nobody is signing out.
    /// </summary>
    private bool IsCurrentForLongPoll()
    {
        if (_isClosing || _signOutInProgress || _accountTeardownInProgress) return false;
        lock (_manualE2eGate)
        {
            var parts = _manualE2eScope?.Split('\n');
            return _manualE2e is not null && parts is { Length: 5 }
                   && long.TryParse(parts[3], out var generation) && _accountGeneration.IsCurrent(generation);
        }
    }

    /// <summary>
    /// The collection is still the pending one (same plan), under the context and account
    /// generation it was started for.
    /// </summary>
    private bool IsPendingSingleCollection(PendingSingleCollection pending) =>
        !_isClosing
        && _pendingSingleCollection is { } current
        && ReferenceEquals(current.Plan, pending.Plan)
        && IsCurrentTransferContext(pending.Context)
        && _accountGeneration.IsCurrent(pending.Generation);

    /// <summary>Starts sync; a start that ends with no refusal is the running-agent outcome only when an agent runs.</summary>
    private async Task<SyncStartRefusal> TryStartSyncAsync(long requestEpoch, long requestAccount)
    {
        var refusal = await StartSyncAsync(requestEpoch, requestAccount);
        if (refusal != SyncStartRefusal.None) return refusal;
        return _folderRunner is { IsRunning: true } ? SyncStartRefusal.RunningAgent : SyncStartRefusal.NoAgentSpawned;
    }
}
