using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Volume;

namespace VellaTor.Agent;

/// <summary>What did not match when a folder's recorded identity was checked: which phase, and the recorded and observed account and folder.</summary>
internal sealed record FolderIdentityMismatchDiagnostic(string Phase, string? RecordedUserId, string? ObservedUserId, string? RecordedFolderId, string? ObservedFolderId);

/// <summary>The folder is bound to another account or folder identity than the one this launch presents.</summary>
internal sealed class FolderIdentityMismatchException(FolderIdentityMismatchDiagnostic diagnostic)
    : Exception($"Folder identity mismatch (phase={diagnostic.Phase}).")
{
    public FolderIdentityMismatchDiagnostic Diagnostic { get; } = diagnostic;

    /// <summary>The status line: the phase only, never the account or folder ids.</summary>
    public static string RefusalMessage(FolderIdentityMismatchDiagnostic diagnostic)
        => $"Safety paused: this folder belongs to a different account or folder than this sign-in (identity=mismatch, phase={diagnostic.Phase}). The folder data is unchanged.";
}

/// <summary>
/// Tells other local processes (the launcher, sibling agents) about the folder's identity state
/// through <c>identity-state.json</c> in the folder's public open state: blocked with the mismatch
/// phase, or confirmed for the listed folder.
/// </summary>
internal static class FolderIdentityMismatchIpc
{
    public const string FileName = "identity-state.json";

    public static string PathFor(string rootFolder) => Path.Combine(CoreProductConstants.LocalData.PublicOpenStateRoot(rootFolder), FileName);

    public static Task PublishBlockedAsync(string rootFolder, string serverUrl, FolderIdentityMismatchDiagnostic diagnostic, CancellationToken cancellationToken)
        => WriteAsync(rootFolder, new { kind = "blocked", phase = diagnostic.Phase, serverUrl, folderId = diagnostic.RecordedFolderId, atUtc = DateTimeOffset.UtcNow }, cancellationToken);

    /// <summary>Marks the folder confirmed; a folder without an id clears the published state.</summary>
    public static Task PublishConfirmedOrClearAsync(string rootFolder, SelectedFolder folder, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(folder.FolderId))
        {
            File.Delete(PathFor(rootFolder));
            return Task.CompletedTask;
        }
        return WriteAsync(rootFolder, new { kind = "confirmed", folderId = folder.FolderId, atUtc = DateTimeOffset.UtcNow }, cancellationToken);
    }

    private static Task WriteAsync(string rootFolder, object state, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathFor(rootFolder);
        // A removed folder is not brought back by its service state (SyncRootGuard refuses it), nor
        // by the write after it: a folder moved away in between fails the write.
        SyncRootGuard.CreateDirectoryUnder(rootFolder, Path.GetDirectoryName(path)!);
        if (!FolderSessionPathSafety.TryWriteAtomicFileExistingParent(path, JsonSerializer.Serialize(state)))
            throw new IOException("Folder identity state could not be published.");
        return Task.CompletedTask;
    }
}

/// <summary>The upload was refused for quota and the owner notification about it is being delivered.</summary>
internal sealed class RegisteredUploadQuotaException(Task notificationPublication, string message) : Exception(message)
{
    /// <summary>Completes once the coalesced owner notification is recorded.</summary>
    public Task NotificationPublication { get; } = notificationPublication;
}

/// <summary>Delivering an upload-rejection warning failed after its request journal was committed (or while it still commits).</summary>
internal sealed class UploadNotificationPublisherException(Task committedJournal, Exception inner)
    : Exception("Upload-rejection warning delivery failed.", inner)
{
    public Task CommittedJournal { get; } = committedJournal;
}
