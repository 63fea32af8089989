using System.Text;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// A menu send to a recent recipient: files, or one file's content onto a contact's clipboard.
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

    /// <summary>
    /// Puts one file's content on a recent contact's clipboard: UTF-8 text, or a PNG image where the
    /// contact takes images. Any other file, or one too large for a clipboard bundle, is refused.
    /// </summary>
    private async Task SendClipboardToShellTargetAsync(ShellActionRequest request, string filePath, string failedTitle)
    {
        var target = await WaitForShellTargetAsync(request.Target!, () => _manualSendView.ContactSendTargets);
        var admission = target is not { IsContact: true } || !_manualSendView.ContactClipboardAvailable
            ? ShellSendAdmission.TargetGone
            : _manualSendView.HoldsDraft
                ? ShellSendAdmission.ComposerBusy
                : ShellSendAdmission.Admitted;
        if (admission != ShellSendAdmission.Admitted)
        {
            BringWindowUp(ContactsRoute);
            DiagLog.Warn("SHELL", "menu clipboard send not admitted: " + admission);
            ShowShellActionResult(failedTitle, Loc.T(admission == ShellSendAdmission.TargetGone
                ? "Shell_Send_TargetGone"
                : "Shell_Send_ComposerBusy"), true);
            return;
        }
        var imagesAllowed = _contactClipboardImagesCapability == true;
        var bundle = await Task.Run(() => ReadShellClipboardFile(filePath, imagesAllowed));
        if (bundle is null)
        {
            ShowShellActionResult(failedTitle, Loc.T("Shell_Clip_Unsupported"), true);
            return;
        }
        var to = target!.Value;
        var send = new ContactClipboardSendRequest(bundle, to.Id, to.DisplayName);
        var result = await RunShellSendAsync(Path.GetFileName(filePath), async () =>
        {
            // The same hand-over as the composer's own contact clipboard send.
            _pendingContactClipboardSend?.SendLease.Retire();
            _pendingTargetedClipboardSend = null;
            _manualSendOperation = ManualSendOperation.Clipboard;
            _pendingContactClipboardSend = send;
            await SendContactClipboardAsync(send, BeginTargetedClipboardOperation());
            return ManualSendEnd.Settled;
        });
        ReportShellSend(result, to, Loc.T("Shell_Clip_SentTitle"), failedTitle);
    }

    private static ClipboardBundle? ReadShellClipboardFile(string path, bool imagesAllowed)
    {
        if (new FileInfo(path).Length > ClipboardBundle.MaxEncodedBytes) return null;
        var bytes = File.ReadAllBytes(path);
        ReadOnlySpan<byte> png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        try
        {
            if (bytes.AsSpan().StartsWith(png)) return imagesAllowed ? ClipboardBundle.CreateImage(bytes) : null;
            return ClipboardBundle.Create(new UTF8Encoding(false, true).GetString(bytes));
        }
        catch (Exception ex) when (ex is DecoderFallbackException or ClipboardBundleTooLargeException)
        {
            return null;
        }
    }
}
