using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>The folder clipboard traffic is attributed to: the active folder, else the first configured one.</summary>
    private FolderEntry? ResolveClipboardFolder()
    {
        var folders = _settings.Raw?.Folders;
        if (folders is null || folders.Count == 0)
            return null;
        return folders.FirstOrDefault(folder =>
                   string.Equals(folder.LocalPath, _auth.ActiveFolderPath, StringComparison.OrdinalIgnoreCase))
               ?? folders[0];
    }

    private Task<AgentAuthSessionFile?> LoadClipboardSessionAsync() => ResolveClipboardAccountSessionAsync(ServerUrl);

    /// <summary>
    /// Throws once the token is cancelled, the clipboard operation is superseded, or the stored
    /// account session no longer belongs to the owner and device the operation started with.
    /// </summary>
    private async Task EnsureClipboardOperationCurrentAsync(AgentAuthSessionFile session, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await RequireCurrentClipboardOperationAsync();
        var current = await ClipboardStorageAsync(ReadClipboardAccountSession);
        if (current is null
            || string.IsNullOrWhiteSpace(current.AccessToken)
            || !string.Equals(current.OwnerUserId, session.OwnerUserId, StringComparison.Ordinal)
            || !string.Equals(current.DeviceId, session.DeviceId, StringComparison.Ordinal))
            throw new OperationCanceledException("The clipboard account session changed.", cancellationToken);
    }

    /// <summary>As <see cref="EnsureClipboardOperationCurrentAsync"/>, and the relay must still be the one the send began on.</summary>
    private Task EnsureTargetedClipboardSessionAsync(string serverUrl, AgentAuthSessionFile session, CancellationToken cancellationToken)
    {
        if (!string.Equals(ServerUrl, serverUrl, StringComparison.Ordinal))
            throw new OperationCanceledException("The clipboard relay changed.", cancellationToken);
        return EnsureClipboardOperationCurrentAsync(session, cancellationToken);
    }

    /// <summary>
    /// Fixes the post-enable baseline to what the clipboard held when sync was enabled, so that
    /// content is never published; the log line says how long after arming and whether the
    /// clipboard revision moved in between.
    /// </summary>
    private void RecordPostEnableBaseline(LocalClipboardSnapshot local, string reason)
    {
        _postEnableBaseline = PostEnableFingerprintOf(local);
        _postEnableCaptureFailures = 0;
        DiagLog.Step("CLIPBOARD",
            $"post-enable baseline recorded reason={reason} armAgeMs={PostEnableArmAgeMs()} revisionMoved={RevisionMoved(_baselineArmedRevision, local.Witness?.Revision)}");
    }
}
