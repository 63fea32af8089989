/*
 * Checks that a device-without-E2E-key hold survives the trip through an agent log line.
 * DeviceWithoutE2eHoldWatch must escalate a folder held for DefaultThreshold, then drop the
 * escalation when a line without the hold arrives.
 */
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Sync;

public class StatusLineHandoffTests
{
    /// <summary>
    /// Builds a report for folder f1 with or without the hold, writes it with ToLogLine behind an
    /// agent prefix and parses it back.
    /// </summary>
    private static SyncStatusReport ParsedLine(bool deviceWithoutE2eHeld, DateTimeOffset at)
    {
        var report = new SyncStatusReport
        {
            FolderId = "f1",
            Phase = SyncPhase.SyncPending,
            Cause = deviceWithoutE2eHeld ? SyncCause.DeviceWithoutE2eKeyPending : SyncCause.None,
            ReportSequence = 3,
        };
        report = report with
        {
            Issues = SyncStatusIssueProjection.FromReport(report, "dev:1", 3, 1, at, false, false, false, false, deviceWithoutE2eHeld),
            IssuesComplete = true,
        };
        Assert.True(SyncStatusReport.TryParse("agent: " + report.ToLogLine(), out var parsed));
        return parsed;
    }

    [Fact]
    public void DeviceWithoutE2eHold_CrossesTheAgentLineAndEscalatesAfterTheThreshold()
    {
        var watch = new DeviceWithoutE2eHoldWatch();
        var t0 = new DateTimeOffset(2026, 1, 1, 9, 0, 0, TimeSpan.Zero);

        // The first sighting at t0 does not escalate.
        Assert.False(watch.Observe("f1", ParsedLine(true, t0), t0));
        Assert.True(watch.Observe("f1", ParsedLine(true, t0), t0 + DeviceWithoutE2eHoldWatch.DefaultThreshold));
        // A report without the hold, eleven minutes in, clears the escalation.
        Assert.False(watch.Observe("f1", ParsedLine(false, t0), t0.AddMinutes(11)));
        Assert.False(watch.IsEscalated("f1"));
    }
}
