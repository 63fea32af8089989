using Avalonia.Threading;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

// "Copy logs" button: the single pending copy and the short feedback on the button.
public partial class MainWindow
{
    private static readonly TimeSpan CopyLogsFeedbackDuration = TimeSpan.FromSeconds(2);
    private DispatcherTimer? _copyLogsFeedbackTimer;

    // The copy in flight; a click while it runs is dropped.
    private Task PendingCopyLogs { get; set; } = Task.CompletedTask;

    // Replaces the system clipboard (tests, QA); answers whether the text was taken.
    internal Func<string, Task<bool>>? CopyLogsClipboardOverride { get; set; }

    /// <summary>The button says copied, nothing to copy, or copy failed, then returns to its label.</summary>
    private void ShowCopyLogsResult(bool copied, bool empty)
    {
        CopyLogsButton.Content = Loc.T(empty ? "Main_CopyLogsEmpty" : copied ? "Main_Copied" : "Main_CopyFailed");
        _copyLogsFeedbackTimer?.Stop();
        var timer = new DispatcherTimer { Interval = CopyLogsFeedbackDuration };
        _copyLogsFeedbackTimer = timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Only the latest feedback resets the label.
            if (ReferenceEquals(_copyLogsFeedbackTimer, timer)) ResetCopyLogsFeedback();
        };
        timer.Start();
    }

    private void ResetCopyLogsFeedback()
    {
        _copyLogsFeedbackTimer?.Stop();
        _copyLogsFeedbackTimer = null;
        CopyLogsButton.Content = Loc.T("Main_CopyLogs");
    }
}
