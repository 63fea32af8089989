using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// What a folder's subscription answer means for the devices a send or a wait counts on.
public partial class MainWindow
{
    /// <summary>Which subscription answers may drive the folder's recipient state, and which park receiving.</summary>
    private static class FolderOfflineRecipientPolicy
    {
        /// <summary>Only a full answer says which devices are subscribed.</summary>
        public static bool CanDriveSelection(SubscriptionOutcome outcome) => outcome == SubscriptionOutcome.Ok;

        /// <summary>
        /// The reason receiving into the folder is parked: the relay refused this device the
        /// folder, or it cannot hold a full copy. Transient failures park nothing.
        /// </summary>
        public static string? ReceiveParkError(SubscriptionOutcome outcome, string? errorCode) => outcome switch
        {
            SubscriptionOutcome.Denied or SubscriptionOutcome.NotFound or SubscriptionOutcome.Unauthorized
                or SubscriptionOutcome.DeviceCannotFullFolderSync => string.IsNullOrWhiteSpace(errorCode) ? outcome.ToString() : errorCode,
            _ => null,
        };
    }

    /// <summary>
    /// A failed answer leaves the folder's recipients unproven: the stored snapshot is dropped so
    /// the wait for other devices reads Unknown rather than a stale roster.
    /// </summary>
    private void PublishFolderOfflineRecipientState(FolderViewModel vm, SubscriptionOutcome outcome, string? errorCode)
    {
        if (FolderOfflineRecipientPolicy.CanDriveSelection(outcome)) return;
        if (_folderSubscriptionSnapshots.Remove(vm.FolderId))
            DiagLog.Warn("FOLDER-DEVICES", $"subscriptions unavailable folder={vm.FolderId} outcome={outcome} error={errorCode ?? "-"}; recipients unknown");
    }

    /// <summary>Notes why pending transfers cannot be received; each reason is logged once until another replaces it.</summary>
    private static class TransferCoordinator
    {
        private static string? s_lastBlockedReason;

        public static void NotePendingTransferBlocked(string reason)
        {
            if (Interlocked.Exchange(ref s_lastBlockedReason, reason) == reason) return;
            DiagLog.Warn("TRANSFER", "pending transfers blocked: " + reason);
        }
    }
}
