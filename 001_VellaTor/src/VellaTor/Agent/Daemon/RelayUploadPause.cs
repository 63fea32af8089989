using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// The relay upload pause as recorded on this machine (<c>relay-upload-pause.json</c>): why uploads
/// are paused, the owner's decision to let them proceed through the capacity block (for a folder
/// and device, or for all), and the delivery sequence of the last pause signal read from the inbox.
/// </summary>
internal static class RelayUploadPause
{
    internal sealed record State(string? Reason, long SignalDeliverySequence, bool ProceedThroughCapacity, string? FolderId, string? DeviceId, DateTimeOffset? DecidedAtUtc)
    {
        public static readonly State None = new(null, 0, false, null, null, null);
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The file the pause writer maintains; the same file as the reader's unless the platform state root differs.</summary>
    public static string WriterStatePath() => Path.Combine(CorePlatformPaths.Create().StateRoot, CoreProductConstants.RelayUploadPauseStateFileName);

    /// <summary>The recorded state; a missing or unreadable file reads as no pause.</summary>
    public static State Read(string path)
    {
        if (!FolderSessionPathSafety.TryReadTextFile(path, out var text)) return State.None;
        try
        {
            return JsonSerializer.Deserialize<State>(text, Json) ?? State.None;
        }
        catch (JsonException)
        {
            return State.None;
        }
    }

    public static bool Write(string path, State state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return FolderSessionPathSafety.TryWriteAtomicFile(path, JsonSerializer.Serialize(state, Json));
    }

    /// <summary>
    /// A cursor that is negative or ahead of the writer's own sequence (the writer started over)
    /// would skip every new signal: it is reset to zero and written back. True when reset.
    /// </summary>
    public static bool ResetSequenceCursorIfOutOfRange(string path, State state)
    {
        var writer = string.Equals(path, WriterStatePath(), StringComparison.OrdinalIgnoreCase) ? state : Read(WriterStatePath());
        if (state.SignalDeliverySequence >= 0 && (writer == State.None || state.SignalDeliverySequence <= writer.SignalDeliverySequence)) return false;
        Write(path, state with { SignalDeliverySequence = 0 });
        return true;
    }

    /// <summary>The owner let uploads of this folder on this device proceed, in the state itself or in the writer's newer state, and no stop was recorded after that decision.</summary>
    internal static bool ProceedsThroughCapacity(State state, string? folderId, string? deviceId, string? writerStatePath, string? stopPath)
    {
        bool Applies(State s) => s.ProceedThroughCapacity
            && (s.FolderId is null || string.Equals(s.FolderId, folderId, StringComparison.Ordinal))
            && (s.DeviceId is null || string.Equals(s.DeviceId, deviceId, StringComparison.Ordinal));
        var decision = Applies(state) ? state : writerStatePath is not null && Read(writerStatePath) is var writer && Applies(writer) ? writer : null;
        if (decision is null) return false;
        return stopPath is null || !File.Exists(stopPath) || decision.DecidedAtUtc is not { } decided || File.GetLastWriteTimeUtc(stopPath) <= decided.UtcDateTime;
    }
}

/// <summary>
/// Watches for what ends a relay upload pause: a pause signal in the inbox past the captured
/// sequence (an owner resume or discard), the pause reason cleared in the writer's state, or the
/// stop file written by this process when it discards the paused uploads. With
/// <c>registerRelease</c>, the signal seen is recorded as consumed (cursor advanced, reason
/// cleared) so the next pass does not pause again on it.
/// </summary>
internal sealed class RelayUploadPauseSignalWatcher(
    string? signalInbox,
    string? statePath,
    string folderId,
    string? deviceId,
    string? writerStatePath,
    string? stopPath,
    long initialSequence = 0,
    bool probeImmediately = false,
    bool registerRelease = false) : IUploadCapacityEdge
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(2);

    private readonly bool _stopPresentAtStart = stopPath is not null && File.Exists(stopPath);

    private string StatePath => statePath ?? Path.Combine(CoreProductConstants.LocalData.StateRoot, CoreProductConstants.RelayUploadPauseStateFileName);

    public static bool UploadActionProceedsThroughCapacity(RelayUploadPause.State state, string? folderId, string? deviceId, string? writerStatePath, string? stopPath)
        => RelayUploadPause.ProceedsThroughCapacity(state, folderId, deviceId, writerStatePath, stopPath);

    /// <summary>
    /// Before a fresh local snapshot, outbound mutations wait while a pause is recorded that the
    /// owner has not let through; they go on once it lifts or the pass is cancelled.
    /// </summary>
    public static Task QuiesceOutboundMutationsAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(CoreProductConstants.LocalData.StateRoot, CoreProductConstants.RelayUploadPauseStateFileName);
        return UploadCapacityResumeCoordinator.PollAsync(
            _ => Task.FromResult(RelayUploadPause.Read(path) is var state && (state.Reason is null || state.ProceedThroughCapacity)),
            ProbeInterval, true, cancellationToken);
    }

    public Task WaitForEdgeAsync(CancellationToken cancellationToken)
        => UploadCapacityResumeCoordinator.PollAsync(_ => Task.FromResult(Seen()), ProbeInterval, probeImmediately, cancellationToken);

    private bool Seen()
    {
        if (stopPath is not null && !_stopPresentAtStart && File.Exists(stopPath)) return true;
        if (writerStatePath is not null && RelayUploadPause.Read(writerStatePath).Reason is null && RelayUploadPause.Read(StatePath).Reason is not null)
            return Release(0);
        var signal = LatestSignal();
        return signal > initialSequence && Release(signal);
    }

    private bool Release(long sequence)
    {
        if (registerRelease)
        {
            var current = RelayUploadPause.Read(StatePath);
            RelayUploadPause.Write(StatePath, current with { Reason = null, SignalDeliverySequence = Math.Max(current.SignalDeliverySequence, sequence) });
        }
        return true;
    }

    /// <summary>The highest delivery sequence in the inbox (JSON lines) addressed to this folder and device.</summary>
    private long LatestSignal()
    {
        if (signalInbox is null || !File.Exists(signalInbox)) return 0;
        long latest = 0;
        foreach (var line in File.ReadLines(signalInbox))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.TryGetProperty("folderId", out var f) && f.GetString() is { } fid && fid != folderId) continue;
                if (root.TryGetProperty("deviceId", out var d) && d.GetString() is { } did && deviceId is not null && did != deviceId) continue;
                if (root.TryGetProperty("sequence", out var s) && s.TryGetInt64(out var sequence)) latest = Math.Max(latest, sequence);
            }
            catch (JsonException)
            {
            }
        }
        return latest;
    }
}
