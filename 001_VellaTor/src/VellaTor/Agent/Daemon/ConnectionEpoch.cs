using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>The connection control checkpoint in force for this process: channel, connection generation and relay epoch commitment.</summary>
internal sealed record ConnectionControlCheckpoint(string ChannelId, long? Generation, string? Epoch, DateTimeOffset SavedAtUtc)
{
    private static ConnectionControlCheckpoint? _current;

    public static ConnectionControlCheckpoint? Current => Volatile.Read(ref _current);

    public void PublishAsCurrent() => Volatile.Write(ref _current, this);
}

/// <summary>
/// Persists the control checkpoint of one channel in the folder's connection control fence file:
/// the last persisted checkpoint is loaded at start, and a publisher writes the current one
/// whenever it changes (and once more when stopped).
/// </summary>
internal sealed class ConnectionContextControlCheckpointStore(string fencePath, string channelId, long? connectionGeneration)
{
    public static readonly TimeSpan PublishInterval = TimeSpan.FromSeconds(5);

    /// <summary>The persisted checkpoint of this channel and generation; null when none or it belongs to another.</summary>
    public ConnectionControlCheckpoint? LoadPersisted()
    {
        if (!FolderSessionPathSafety.TryReadTextFile(fencePath, out var text)) return null;
        try
        {
            var checkpoint = JsonSerializer.Deserialize<ConnectionControlCheckpoint>(text, JsonSerializerOptions.Web);
            return checkpoint is not null && checkpoint.ChannelId == channelId && (connectionGeneration is null || checkpoint.Generation == connectionGeneration)
                ? checkpoint
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public IAsyncDisposable StartPublisher() => new Publisher(this);

    private bool Persist(ConnectionControlCheckpoint checkpoint)
    {
        SyncRootGuard.CreateDirectoryForDb(fencePath);
        return FolderSessionPathSafety.TryWriteAtomicFileExistingParent(fencePath, JsonSerializer.Serialize(checkpoint with { ChannelId = channelId, Generation = connectionGeneration ?? checkpoint.Generation }, JsonSerializerOptions.Web));
    }

    private sealed class Publisher : IAsyncDisposable
    {
        private readonly ConnectionContextControlCheckpointStore _store;
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _loop;
        private ConnectionControlCheckpoint? _written;

        public Publisher(ConnectionContextControlCheckpointStore store)
        {
            _store = store;
            _loop = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    PublishChanged();
                    try { await Task.Delay(PublishInterval, _stop.Token); } catch (OperationCanceledException) { }
                }
            });
        }

        private void PublishChanged()
        {
            if (ConnectionControlCheckpoint.Current is { } current && current != _written && _store.Persist(current)) _written = current;
        }

        public async ValueTask DisposeAsync()
        {
            await _stop.CancelAsync();
            await _loop;
            PublishChanged();
            _stop.Dispose();
        }
    }
}

/// <summary>How a harness tightens the epoch barrier: strict compares whole commitments; the gap is the wait between the two observations.</summary>
internal sealed record EpochCommitmentHarnessConfiguration(bool Strict, TimeSpan ObservationGap)
{
    public const string ModeVariable = "VELLATOR_EPOCH_HARNESS";
    public const string FileVariable = "VELLATOR_EPOCH_HARNESS_FILE";

    /// <summary>The configuration a harness wrote to the file named by VELLATOR_EPOCH_HARNESS_FILE; null when none is named or readable.</summary>
    public static async Task<EpochCommitmentHarnessConfiguration?> FromEnvironmentAsync()
    {
        var path = Environment.GetEnvironmentVariable(FileVariable);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(path));
            var root = doc.RootElement;
            return new(root.TryGetProperty("strict", out var s) && s.ValueKind == JsonValueKind.True,
                TimeSpan.FromMilliseconds(root.TryGetProperty("observationGapMs", out var g) && g.TryGetInt32(out var ms) ? ms : 0));
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    public static EpochCommitmentHarnessConfiguration ParseEnvironment()
        => new(string.Equals(Environment.GetEnvironmentVariable(ModeVariable), "strict", StringComparison.OrdinalIgnoreCase), TimeSpan.Zero);
}

/// <summary>
/// The startup barrier on the relay's epoch commitment (its /version answer): two live
/// observations on this channel must agree before sync starts. Strict harnesses compare the whole
/// answer, otherwise the version alone. Afterwards the commitment is re-observed every
/// <see cref="RecheckInterval"/> and a change is reported.
/// </summary>
internal sealed class TransportEpochCommitmentVerifier : IAsyncDisposable
{
    public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(10);

    private readonly CancellationTokenSource _stop = new();
    private readonly Task _recheck;

    private TransportEpochCommitmentVerifier(string epoch, Func<CancellationToken, Task<string?>> observe)
    {
        Epoch = epoch;
        _recheck = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await Task.Delay(RecheckInterval, _stop.Token);
                    if (await observe(_stop.Token) is { } now && now != Epoch)
                        Console.WriteLine("[sync][EPOCH] relay epoch commitment changed since startup.");
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public string Epoch { get; }

    public static async Task<TransportEpochCommitmentVerifier?> StartAsync(string serverUrl, HttpClient httpClient, string rootFolder, AgentStateChannel agentChannel, string? deviceId, CancellationToken cancellationToken, EpochCommitmentHarnessConfiguration strictHarness)
    {
        async Task<string?> Observe(CancellationToken token)
        {
            try
            {
                using var response = await httpClient.GetAsync(serverUrl.TrimEnd('/') + "/version", token);
                if (!response.IsSuccessStatusCode) return null;
                var body = await response.Content.ReadAsStringAsync(token);
                using var doc = JsonDocument.Parse(body);
                var committed = strictHarness.Strict ? body : doc.RootElement.TryGetProperty("version", out var v) ? v.ToString() : null;
                return committed is null ? null : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(agentChannel.Id + "\n" + deviceId + "\n" + committed)));
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !token.IsCancellationRequested)
            {
                return null;
            }
        }

        var first = await Observe(cancellationToken);
        if (strictHarness.ObservationGap > TimeSpan.Zero) await Task.Delay(strictHarness.ObservationGap, cancellationToken);
        var second = await Observe(cancellationToken);
        return first is not null && first == second ? new TransportEpochCommitmentVerifier(first, Observe) : null;
    }

    /// <summary>Makes the confirmed epoch part of the current control checkpoint.</summary>
    public void PublishCurrent()
        => (ConnectionControlCheckpoint.Current is { } current
                ? current with { Epoch = Epoch, SavedAtUtc = DateTimeOffset.UtcNow }
                : new ConnectionControlCheckpoint("", null, Epoch, DateTimeOffset.UtcNow))
            .PublishAsCurrent();

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await _recheck;
        _stop.Dispose();
    }
}
