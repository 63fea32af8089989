namespace VellaTor.Launcher.Cross;

// The Send and Transfers pages' requests reach the window's handlers, the share-link overlay's revoke button its action, and each
// route change the window's page refreshes (Send's device targets, the transfer sources).
public partial class MainWindow
{
    private void WireSendAndTransfersViews()
    {
        _manualSendView.SendRequested += Send_FileRequested;
        _manualSendView.FinishedOperationDismissed += Send_CancelRequested;
        _manualSendView.ClipboardSnapshotRequested += Send_ClipboardSnapshotRequested;
        _manualSendView.ClipboardSendRequested += Send_TargetedClipboardRequested;
        _manualSendView.ClipboardModeSelected += Send_PeerListDidChange;
        _manualSendView.ContactClipboardSendRequested += Send_ContactClipboardRequested;
        _manualSendView.ContactClipboardSecurityRequested += Send_RefreshContactSecurity;
        _manualSendView.ContactSecurityReviewRequested += Send_VerifyContactSecurity;
        _manualSendView.FileSecurityReviewRequested += Send_ReviewContactFingerprintChange;
        _manualSendView.KeyRecoveryRequested += Send_RetryManualTransferKeyRefresh;
        _manualSendView.CancelSendRequested += Send_CancelOperationRequested;
        _manualSendView.RetrySendRequested += Send_RetryRequested;
        _manualSendView.ShareLinkRequested += Send_UploadInlineShareRequested;
        _manualSendView.ShareLinkRevokeRequested += OnSendViewRevokeShareLink;
        _manualSendView.ShareLinkDetailsRequested += Send_RevokeRelayHold;
        _manualSendView.ShareLinkCopyRequested += OnSendViewCopyShareLink;
        _manualSendView.ShareLinkRevealFileRequested += OnSendViewRevealShareFile;
        _manualSendView.FilePickerFailed += Send_ActionFailed;

        _transfersView.RefreshRequested += OnTransfersRefreshRequested;
        _transfersView.SendFileRequested += OnTransfersSendRequested;
        _transfersView.HelpRequested += OnTransfersHelpRequested;
        _transfersView.OfferAcceptRequested += OnContactOfferAcceptRequested;
        _transfersView.OfferArchiveRequested += OnContactClipboardArchiveRequested;
        _transfersView.ContactClipboardAcknowledgementRequested += OnContactClipboardSaveRequested;
        _transfersView.OfferDeclineRequested += OnContactOfferDeclineRequested;
        _transfersView.OfferBlockSenderRequested += OnContactOfferBlockRequested;
        _transfersView.OfferSecurityReviewRequested += OnContactSecurityReviewRequested;
        _transfersView.TransferWithdrawRequested += OnContactOfferWithdrawRequested;
        _transfersView.LinkCopyRequested += OnTransfersCopyLink;
        _transfersView.LinkRevokeRequested += OnTransfersRevokeLink;
        _transfersView.ClipboardCopyAgainRequested += OnTransfersCopyClipboardAgain;
        _transfersView.ClipboardDeleteRequested += OnTransfersDeleteClipboard;
        _transfersView.FileNoLongerAvailable += OnFileGoneDetected;
        _transfersView.FileOpenFailed += OnFolderOpenFailed;

        ShareLinkRevokeButton.Click += (_, _) => RevokeShareLink();
        Shell.RouteChanged += ShellRouteChanged;
    }
}
