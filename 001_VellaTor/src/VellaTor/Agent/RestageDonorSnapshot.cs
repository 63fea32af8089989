namespace VellaTor.Agent;

/// <summary>
/// What the last restage run found about donors: how many queued entries still wait for a device
/// that holds their content, and which devices were asked. The daemon keeps the latest one for
/// its status reports.
/// </summary>
internal sealed record RestageDonorSnapshot(DateTimeOffset CapturedAtUtc, int WaitingEntries, IReadOnlyList<string> WaitingPaths);
