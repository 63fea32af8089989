namespace VellaTor.Launcher.Cross.Services;

// How agent output lines are read by the sync telemetry.
internal sealed partial class SyncTelemetryTracker
{
    // What a deferred transfer line is about; other deferrals (scans, probes) are not transfers.
    private static readonly string[] TransferDeferralSubjects =
        ["upload", "download", "ack batch", "staging", "sync operation"];

    /// <summary>
    /// An agent "[sync]" line saying a transfer step was put off to a later cycle, e.g.
    /// "[sync] Upload deferred (...)". Such a line is a wait, not a failure.
    /// </summary>
    internal static bool IsTransferDeferredLine(string? line) =>
        !string.IsNullOrEmpty(line)
        && line.Contains("[sync]", StringComparison.Ordinal)
        && line.Contains("deferred", StringComparison.OrdinalIgnoreCase)
        && TransferDeferralSubjects.Any(subject => line.Contains(subject, StringComparison.OrdinalIgnoreCase));
}
