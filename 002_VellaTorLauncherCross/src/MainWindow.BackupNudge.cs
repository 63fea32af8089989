using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The backup (add an e-mail) nudge's data probe, and other settings-save state.
public partial class MainWindow
{
    private readonly BackupNudgeDataProbe _backupNudgeDataProbe = new();
    private BackupNudgeProbeRequest? _backupNudgeCachedRequest;

    // The uploads-held banner's kind as last shown, for deciding on an automatic recheck.
    private UploadLedgerFailureKind _lastUploadsHeldBannerKind;

    private bool IsAccountTeardownInProgress => _accountTeardownInProgress;

    /// <summary>
    /// The relay a folder's requests go to: every folder of this window is bound to the signed-in
    /// relay, so it is the request's own relay as its API base.
    /// </summary>
    private static string ResolvePerFolderServerUrl(FolderEntry? folder, string requestUrl) =>
        RelayEndpointResolver.ResolveApiBaseUrl((requestUrl ?? string.Empty).Trim().TrimEnd('/'));
}
