using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// What a contact batch receive session asks of the window before it writes received files.
public partial class MainWindow
{
    /// <summary>
    /// Refreshes the security evidence (key review state) of the contact behind
    /// <paramref name="senderParticipant"/>, without opening the review dialog. A sender that is
    /// no contact has nothing to refresh.
    /// </summary>
    private async Task FetchContactBatchSecurityEvidenceAsync(string senderParticipant, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var userId = ResolveContactBatchUserId(senderParticipant, _contactStore.Current.Contacts);
            if (userId is not null)
                await RefreshContactClipboardSecurityAsync(userId, openDialog: false, ContactSecurityReviewOrigin.OfferKeyChange);
        });
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>False once the window closes, sign-out begins or the folder E2E lifecycle was ended.</summary>
    private bool IsLifecycleRelevantToCurrentFolderTransfer()
        => !_isClosing && !_signOutInProgress && !CaptureFolderE2eLifecycleToken().IsCancellationRequested;
}
