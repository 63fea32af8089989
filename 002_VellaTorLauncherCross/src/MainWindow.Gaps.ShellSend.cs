using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// A menu send to a recent recipient.
public partial class MainWindow
{
    /// <summary>
    /// Sends the menu's files to the recipient its token names: waits (within the cold-start grace)
    /// for the recipient to be available, refuses while the composer is busy, and reports the
    /// verdict. Files the menu put into the composer are dropped again when nothing was sent.
    /// </summary>
    private async Task SendToShellTargetAsync(ShellActionRequest request, string failedTitle)
    {
        var target = await WaitForShellTargetAsync(request.Target!,
            () => _manualSendView.OwnDeviceTargets.Concat(_manualSendView.ContactSendTargets));
        var admission = target is null
            ? ShellSendAdmission.TargetGone
            : _manualSendView.HoldsDraft || !_manualSendView.AcceptsFiles
                ? ShellSendAdmission.ComposerBusy
                : ShellSendAdmission.Admitted;
        if (admission != ShellSendAdmission.Admitted)
        {
            BringWindowUp(SendRoute);
            DiagLog.Warn("SHELL", "menu send not admitted: " + admission);
            ShowShellActionResult(failedTitle, Loc.T(admission == ShellSendAdmission.TargetGone
                ? "Shell_Send_TargetGone"
                : "Shell_Send_ComposerBusy"), true);
            return;
        }
        var to = target!.Value;
        var label = request.Paths.Count == 1
            ? Path.GetFileName(request.Paths[0])
            : Loc.TF("Shell_Send_FilesLabel", request.Paths.Count);
        var result = await RunShellSendAsync(label, () => SendCollectionFromShellAsync(request.Paths, to));
        if (result.Verdict != ShellSendVerdict.Sent)
            _manualSendView.DiscardShellFiles(request.Paths);
        ReportShellSend(result, to, Loc.T("Shell_Send_SentTitle"), failedTitle);
    }
}
