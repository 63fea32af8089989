using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.State;

/// <summary>One folder's facts for the Home sync line: its agent, its last structured report and when it came.</summary>
internal sealed record StructuredFolderStatusObservation(
    string FolderId,
    bool AgentRunning,
    SyncStatusReport? Report,
    DateTimeOffset ReceivedAtUtc,
    bool Paused,
    bool NotStartableHere,
    bool AgentNotRunningDiagnosed,
    bool NotSyncedHere);

/// <summary>The Home sync line as a state word ("applied", "pending"...) and its detail ("running", "retrying"...).</summary>
internal sealed record StructuredSyncStatusToken(string State, string Details);
