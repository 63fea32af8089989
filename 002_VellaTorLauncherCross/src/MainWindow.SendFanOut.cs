using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// A send to several recipients: the run through the window's ports, and its summary in the send panel.
public partial class MainWindow
{
    /// <summary>
    /// Runs the request's plan one recipient at a time under a cancellation CancelSendFanOut can
    /// end, then shows one line per recipient: waiting when every recipient got it, cancelled
    /// after a cancel, failed (retryable) otherwise.
    /// </summary>
    private async Task RunSendFanOutAsync(Controls.SendFanOutRequest request)
    {
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var generation = _accountGeneration.Capture();
        using var cancellation = new CancellationTokenSource();
        _sendFanOutCancellation = cancellation;
        try
        {
            var outcomes = await SendFanOutRunner.RunAsync(
                request.Plan, new SendFanOutPorts(this, request), TransfersLeftTodayForFanOut(serverUrl), cancellation.Token);
            if (_isClosing || !_accountGeneration.IsCurrent(generation)) return;
            var summary = string.Join(Environment.NewLine, outcomes.Select(outcome =>
                outcome.Target.DisplayName + ": " + (outcome.DetailRender?.Invoke() ?? outcome.Detail ?? outcome.State.ToString())));
            if (cancellation.IsCancellationRequested)
                _manualSendView.SetSendCancelled(summary);
            else if (outcomes.All(outcome => outcome.State is not (SendFanOutState.Failed or SendFanOutState.Cancelled or SendFanOutState.NotSent)))
                _manualSendView.SetSendWaiting(summary);
            else
                _manualSendView.SetSendFailed(summary, true, true);
        }
        finally
        {
            if (ReferenceEquals(_sendFanOutCancellation, cancellation)) _sendFanOutCancellation = null;
        }
    }
}
