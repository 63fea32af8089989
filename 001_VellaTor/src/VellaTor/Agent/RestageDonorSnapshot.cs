namespace VellaTor.Agent;

/// <summary>
/// What the last restage run found about donors: the queued entries whose staged copy and local
/// source are both gone, so they wait for a device that holds their content. The daemon keeps the
/// latest one.
/// </summary>
internal sealed record RestageDonorSnapshot(DateTimeOffset CapturedAtUtc, int WaitingEntries, IReadOnlyList<string> WaitingPaths);
