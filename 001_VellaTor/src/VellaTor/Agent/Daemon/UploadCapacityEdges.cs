using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>One control edge that can lift an upload-capacity block; the wait ends when the edge is seen.</summary>
internal interface IUploadCapacityEdge
{
    Task WaitForEdgeAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The live loop's resume wait after a capacity-blocked pass: every registered edge is watched, and
/// the first one seen ends the idle wait (the given source is cancelled) so the next pass runs.
/// </summary>
internal sealed class UploadCapacityResumeCoordinator
{
    private readonly List<(IUploadCapacityEdge Edge, string Label)> _edges = [];

    public static UploadCapacityResumeCoordinator CaptureLiveLoop() => new();

    public void Register(IUploadCapacityEdge edge, string label)
    {
        lock (_edges) _edges.Add((edge, label));
    }

    public async Task Wait(CancellationTokenSource idleWait)
    {
        (IUploadCapacityEdge Edge, string Label)[] edges;
        lock (_edges) edges = [.. _edges];
        if (edges.Length == 0) return;
        var waits = edges.Select(e => e.Edge.WaitForEdgeAsync(idleWait.Token)).ToArray();
        var first = await Task.WhenAny(waits);
        if (first.IsCompletedSuccessfully)
            Console.WriteLine("[sync][CAPACITY] resume edge: " + edges[Array.IndexOf(waits, first)].Label);
        if (!idleWait.IsCancellationRequested) await idleWait.CancelAsync();
    }

    /// <summary>Polls <paramref name="seen"/> until it holds (first check at once when asked).</summary>
    internal static async Task PollAsync(Func<CancellationToken, Task<bool>> seen, TimeSpan interval, bool probeImmediately, CancellationToken cancellationToken)
    {
        if (!probeImmediately) await Task.Delay(interval, cancellationToken);
        while (!await seen(cancellationToken))
            await Task.Delay(interval, cancellationToken);
    }
}

/// <summary>Whether queued uploads may go out now, and which quota blocks them.</summary>
internal sealed record UploadCapacityDecision(UploadCapacityState State, string? QuotaSubject)
{
    public const string AccountRelayQuota = "account-relay-quota";

    public static UploadCapacityDecision Current()
        => UploadQuotaState.IsQuotaBlocked
            ? new(UploadCapacityState.Blocked, AccountRelayQuota)
            : new(UploadCapacityState.Available, null);
}

/// <summary>
/// Server quota edge: asks the relay for the account's current quota (GET /me/quota) until it has
/// room again, then lifts the device's quota block. A block lifted meanwhile by an accepted upload
/// (the quota subject went away) counts as the edge too, once no typed refusal is held.
/// </summary>
internal sealed class RegionalQuotaCurrentCapacityWatcher(HttpClient httpClient, string serverUrl, string folderId, Func<string?> quotaSubject, bool probeImmediately = false) : IUploadCapacityEdge
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(60);

    public string FolderId { get; } = folderId;

    public Task WaitForEdgeAsync(CancellationToken cancellationToken)
        => UploadCapacityResumeCoordinator.PollAsync(async token =>
        {
            // Without a quota block, a typed relay refusal (account cap, relay full) still held in
            // the stall backoff is no edge until the hold ends.
            if (quotaSubject() is null) return RelayDeliveryRefusalFeedback.Current("sync-capacity") is null;
            try
            {
                using var response = await httpClient.GetAsync(serverUrl.TrimEnd('/') + "/me/quota", token);
                if (!response.IsSuccessStatusCode) return false;
                var quota = await response.Content.ReadFromJsonAsync<JsonElement>(token);
                if (!quota.TryGetProperty("availableBytes", out var available) || available.GetInt64() <= 0) return false;
                UploadQuotaState.ClearQuotaBlocked();
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException || ex is TaskCanceledException && !token.IsCancellationRequested)
            {
                return false;
            }
        }, ProbeInterval, probeImmediately, cancellationToken);
}

/// <summary>
/// The relay's incoming-work signal for one folder on this device: a small file the signal
/// consumer rewrites whenever the relay announces new work. Its content is the signal.
/// </summary>
internal static class RelayIncomingWorkSignal
{
    public static string PathFor(string stateRoot, string folderId, string? deviceId)
        => Path.Combine(stateRoot, "incoming-work", Sanitize(folderId) + (string.IsNullOrEmpty(deviceId) ? "" : "." + Sanitize(deviceId)) + ".signal");

    public static string? Read(string path)
        => FolderSessionPathSafety.TryReadTextFile(path, out var text) ? text.Trim() : null;

    private static string Sanitize(string value) => string.Concat(value.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_'));
}

/// <summary>
/// Watches the incoming-work signal (and, when given, the signal inbox it is fed from) and sees an
/// edge when the signal differs from <see cref="BaselineSignal"/>, the value captured before the pass.
/// </summary>
internal sealed class RelayIncomingWorkStateWatcher(string? signalInbox, string signalPath) : IUploadCapacityEdge
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(2);

    public RelayIncomingWorkStateWatcher(string signalPath) : this(null, signalPath)
    {
    }

    public string SignalPath { get; } = signalPath;

    public string? BaselineSignal { get; set; }

    public static string PathFor(string stateRoot, string folderId, string? deviceId) => RelayIncomingWorkSignal.PathFor(stateRoot, folderId, deviceId);

    public string? CurrentSignal() => RelayIncomingWorkSignal.Read(SignalPath);

    public bool Changed() => !string.Equals(CurrentSignal(), BaselineSignal, StringComparison.Ordinal);

    public Task WaitForEdgeAsync(CancellationToken cancellationToken)
    {
        var inboxLength = signalInbox is not null && File.Exists(signalInbox) ? new FileInfo(signalInbox).Length : 0;
        return UploadCapacityResumeCoordinator.PollAsync(
            _ => Task.FromResult(Changed() || (signalInbox is not null && File.Exists(signalInbox) && new FileInfo(signalInbox).Length != inboxLength)),
            ProbeInterval, true, cancellationToken);
    }
}
