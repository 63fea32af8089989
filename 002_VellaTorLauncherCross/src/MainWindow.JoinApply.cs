using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// An approved join handed to the one place that applies an approved session.
public partial class MainWindow
{
    private Task ApplyJoinedDeviceSession(
        InviteService service,
        ConsumeInviteDeviceResponse device,
        string folderId,
        string joinFolderInput,
        string joinRequestId,
        JoinApprovalPollResponse approval,
        string wrapSecret,
        PendingJoinPollingOwner.Lease pollingLease) =>
        ApplyApprovedAccountLinkAsync(folderId, joinRequestId, approval, device, service, wrapSecret, joinFolderInput, pollingLease);
}
