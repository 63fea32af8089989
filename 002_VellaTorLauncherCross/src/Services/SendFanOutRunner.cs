using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What a send to several recipients needs from its host: confirmation, the sends, and step progress.</summary>
internal interface ISendFanOutPorts
{
    Task<bool> ConfirmSendToFirstAsync(int affordable, int total);

    Task<SendFanOutOutcome> SendFileAsync(ManualSendTarget target, SendFanOutFile file, string? clientTransferId, string? note, CancellationToken cancellationToken);

    Task<SendFanOutOutcome> SendClipboardToContactAsync(ManualSendTarget contact, string? note, CancellationToken cancellationToken);

    Task<IReadOnlyList<SendFanOutOutcome>> SendClipboardToDevicesAsync(IReadOnlyList<ManualSendTarget> devices, string? note, CancellationToken cancellationToken);

    void ReportProgress(SendFanOutProgress progress);
}

/// <summary>
/// Runs a fan-out plan one recipient at a time, in the plan's order. When today's allowance
/// covers fewer sends than the plan needs, the user may send to the first recipients it covers;
/// the rest are NotSent. Files already delivered in an earlier run of the same plan are not sent
/// again; each recipient and file keeps its transfer id across runs. After a cancel the remaining
/// recipients end Cancelled. One outcome per recipient comes back, in the plan's order.
/// </summary>
internal static class SendFanOutRunner
{
    public static async Task<IReadOnlyList<SendFanOutOutcome>> RunAsync(
        SendFanOutPlan plan, ISendFanOutPorts ports, int? transfersLeftToday, CancellationToken cancellationToken)
    {
        var perTarget = plan.Mode == SendContentMode.File ? plan.Files.Count : 1;
        var targets = plan.Targets.ToList();
        var outcomes = new Dictionary<ManualSendTarget, SendFanOutOutcome>();
        if (transfersLeftToday is { } left && left < targets.Count * perTarget)
        {
            var affordable = Math.Max(0, left) / perTarget;
            if (affordable == 0 || !await ports.ConfirmSendToFirstAsync(affordable, targets.Count))
                affordable = 0;
            foreach (var skipped in targets.Skip(affordable))
                outcomes[skipped] = new SendFanOutOutcome(skipped, SendFanOutState.NotSent, Cause: "daily-allowance");
            targets = targets.Take(affordable).ToList();
        }

        var note = string.IsNullOrEmpty(plan.Note) ? null : plan.Note;
        var index = 0;
        if (plan.Mode == SendContentMode.File)
        {
            foreach (var target in targets)
            {
                ports.ReportProgress(new SendFanOutProgress(++index, targets.Count, target, plan.Files.Count));
                outcomes[target] = await SendFilesAsync(plan, ports, target, note, cancellationToken);
            }
        }
        else
        {
            foreach (var contact in targets.Where(target => target.IsContact))
            {
                ports.ReportProgress(new SendFanOutProgress(++index, targets.Count, contact));
                outcomes[contact] = cancellationToken.IsCancellationRequested
                    ? new SendFanOutOutcome(contact, SendFanOutState.Cancelled)
                    : await ports.SendClipboardToContactAsync(contact, note, cancellationToken);
            }
            var devices = targets.Where(target => !target.IsContact).ToList();
            if (devices.Count > 0)
            {
                // Own devices take one clipboard publish together, reported as one step.
                ports.ReportProgress(new SendFanOutProgress(++index, targets.Count, devices[0], devices.Count));
                var published = cancellationToken.IsCancellationRequested
                    ? devices.Select(device => new SendFanOutOutcome(device, SendFanOutState.Cancelled)).ToList()
                    : await ports.SendClipboardToDevicesAsync(devices, note, cancellationToken);
                foreach (var outcome in published) outcomes[outcome.Target] = outcome;
            }
        }
        return plan.Targets.Select(target => outcomes.GetValueOrDefault(target)
            ?? new SendFanOutOutcome(target, SendFanOutState.NotSent, Cause: "no-result")).ToList();
    }

    /// <summary>Every file of the plan to one recipient; the first file that does not go through decides its outcome.</summary>
    private static async Task<SendFanOutOutcome> SendFilesAsync(
        SendFanOutPlan plan, ISendFanOutPorts ports, ManualSendTarget target, string? note, CancellationToken cancellationToken)
    {
        SendFanOutOutcome? last = null;
        foreach (var file in plan.Files)
        {
            if (plan.TransferIds.DoneOutcome(target, file) is { } done)
            {
                last = done;
                continue;
            }
            if (cancellationToken.IsCancellationRequested)
                return new SendFanOutOutcome(target, SendFanOutState.Cancelled);
            var transferId = plan.TransferIds.For(target, file, () => Guid.NewGuid().ToString("N"));
            var outcome = await ports.SendFileAsync(target, file, transferId, note, cancellationToken);
            if (outcome.State is SendFanOutState.Failed or SendFanOutState.Cancelled or SendFanOutState.NotSent)
                return outcome;
            plan.TransferIds.MarkDone(target, file, outcome);
            last = outcome;
        }
        return last ?? new SendFanOutOutcome(target, SendFanOutState.NotSent);
    }
}
