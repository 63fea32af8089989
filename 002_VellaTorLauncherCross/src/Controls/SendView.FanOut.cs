using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

// One recipient at a time of a several-recipient send: the host opens a step, the single-send
// result that follows settles it instead of releasing the composer.
public partial class SendView
{
    /// <summary>A step's outcome, raised once when its send settles.</summary>
    internal event EventHandler<SendFanOutOutcome>? FanOutStepSettled;

    internal void BeginFanOutStep(SendFanOutProgress progress)
    {
        if (_fanOut is not { } run) return;
        run.Step = progress;
        run.StepOpen = true;
        if (_statusMessage is { } message) ApplyStatusText(message);
    }

    /// <summary>True when an open step took this result (the composer stays as it is); <paramref name="sent"/> and <paramref name="state"/> come from the same single-send result.</summary>
    private bool TrySettleFanOutStep(bool sent, string message, SendFanOutState state)
    {
        if (_fanOut is not { StepOpen: true, Step: { } step } run) return false;
        run.StepOpen = false;
        FanOutStepSettled?.Invoke(this, new SendFanOutOutcome(step.Target, state, message));
        return true;
    }

    /// <summary>While a step runs, the status names whose turn it is ("2 of 5 · Laptop") above the message.</summary>
    private string WithFanOutStepLine(string message) =>
        _fanOut is { StepOpen: true, Step: { } step } && step.Total > 1
            ? Loc.TF("Send_FanOutStepLine", step.Index, step.Total, step.Target.DisplayName) + Environment.NewLine + message
            : message;
}
