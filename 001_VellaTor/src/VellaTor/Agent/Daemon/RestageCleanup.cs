using System.Text.Json;

namespace VellaTor.Agent;

/// <summary>One queued restage cleanup decision (FIFO journal entry).</summary>
internal sealed record RestageCleanupDecision(string Id, string Kind, string? RelativePath, DateTimeOffset EnqueuedAtUtc);

/// <summary>
/// The FIFO journal of restage cleanup decisions kept beside the folder's cache database
/// (<c>restage-cleanup-journal.jsonl</c>). A drain captures the decisions queued now and consumes
/// them in order; decisions consumed completely are accepted, and committing removes accepted
/// decisions from the journal. Decisions that need a retry or attention stay queued.
/// </summary>
internal sealed class RestageCleanup(LocalStateStore stateStore)
{
    public const string JournalFileName = "restage-cleanup-journal.jsonl";

    private static readonly SemaphoreSlim Drains = new(1, 1);
    private readonly HashSet<string> _accepted = new(StringComparer.Ordinal);

    private string JournalPath => Path.Combine(stateStore.CacheDirectory, JournalFileName);

    public IReadOnlyList<RestageCleanupDecision> Capture()
    {
        if (!File.Exists(JournalPath)) return [];
        var decisions = new List<RestageCleanupDecision>();
        foreach (var line in File.ReadLines(JournalPath))
        {
            try
            {
                if (JsonSerializer.Deserialize<RestageCleanupDecision>(line, JsonSerializerOptions.Web) is { } decision) decisions.Add(decision);
            }
            catch (JsonException)
            {
            }
        }
        return decisions;
    }

    /// <summary>Consumes the decisions queued now, in order; the worst outcome is returned, and the drain stops at the first that needs attention.</summary>
    public async Task<ConsumeRestageCleanupJournalResult> CaptureAndDrainAsync(Func<RestageCleanupDecision, Task<ConsumeRestageCleanupJournalResult>> consume, CancellationToken cancellationToken)
    {
        await Drains.WaitAsync(cancellationToken);
        try
        {
            var worst = ConsumeRestageCleanupJournalResult.Complete;
            foreach (var decision in Capture())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = await consume(decision);
                if (result == ConsumeRestageCleanupJournalResult.Complete) _accepted.Add(decision.Id);
                worst = worst.Worst(result);
                if (result == ConsumeRestageCleanupJournalResult.NeedsAttention) break;
            }
            return worst;
        }
        finally
        {
            Drains.Release();
        }
    }

    /// <summary>Removes the accepted decisions from the journal (whatever the overall result).</summary>
    public async Task CommitAcceptedWorkAndCompleteAsync(ConsumeRestageCleanupJournalResult result, ConsumeRestageCleanupJournalResult lastQueueResult, CancellationToken cancellationToken)
    {
        await Drains.WaitAsync(cancellationToken);
        try
        {
            var remaining = Capture().Where(d => !_accepted.Contains(d.Id)).ToList();
            var temporary = JournalPath + ".tmp";
            await File.WriteAllLinesAsync(temporary, remaining.Select(d => JsonSerializer.Serialize(d, JsonSerializerOptions.Web)), cancellationToken);
            File.Move(temporary, JournalPath, overwrite: true);
            if (result.Worst(lastQueueResult) != ConsumeRestageCleanupJournalResult.Complete)
                Console.WriteLine($"[sync][RESTAGE] cleanup journal: {remaining.Count} decision(s) remain ({result.Worst(lastQueueResult)}).");
        }
        finally
        {
            Drains.Release();
        }
    }

    /// <summary>Waits out a drain still running in this process (a sibling's residue), then commits what this cleanup accepted.</summary>
    public async Task DrainAndCompleteAsync(bool startupRun, CancellationToken cancellationToken)
    {
        await Drains.WaitAsync(cancellationToken);
        Drains.Release();
        await CommitAcceptedWorkAndCompleteAsync(ConsumeRestageCleanupJournalResult.Complete, ConsumeRestageCleanupJournalResult.Complete, cancellationToken);
        if (startupRun) Console.WriteLine("[sync][RESTAGE] startup cleanup journal settled.");
    }
}
