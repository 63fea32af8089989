using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Trash;

namespace VellaTor.Agent;

/// <summary>Commits an explicit remote deletion only while its authorised content is unchanged.</summary>
internal static class RemoteDeleteCommitGuard
{
  /// <summary>
  /// Keys are full root paths. The byte value is never read. The set only makes Notice report once
  /// per root for the life of the process.
  /// </summary>
  private static readonly ConcurrentDictionary<string, byte> NoticedRoots = new(StringComparer.Ordinal);

  private sealed record Intent(
    string Id, string RelativePath, string ExpectedHash, int? Version, DateTimeOffset CreatedAtUtc,
    /// <summary>
    /// Trash reason for the retained file. Nullable so recovery can read intents
    /// written with no <c>reason</c> field; null falls back to RemoteDelete.
    /// </summary>
    TrashReason? Reason = null,
    /// <summary>
    /// Optional set-displacement attribution. Nullable so older intents still
    /// recover; absence defers to reason-derived defaults at read time.
    /// </summary>
    string? EntryKind = null,
    DateTimeOffset? VersionCreatedAtUtc = null,
    string? AuthorLabel = null,
    string? AuthorScope = null,
    string? ActorLabel = null,
    string? ActorScope = null)
  {
    internal TrashVersionInfo ToVersionInfo() => new(EntryKind, VersionCreatedAtUtc, AuthorLabel, AuthorScope, ActorLabel, ActorScope);

    /// <summary>
    /// Attribution is flattened into the record so intent.json carries it for recovery.
    /// </summary>
    internal static Intent Create(
        string id, string path, string expectedHash, int? version, DateTimeOffset createdAtUtc,
        TrashReason reason, TrashVersionInfo? info) => new(
        id, path, expectedHash, version, createdAtUtc, reason, info?.EntryKind, info?.VersionCreatedAtUtc,
        info?.AuthorLabel, info?.AuthorScope, info?.ActorLabel, info?.ActorScope);
  }

  /// <summary>
  /// A relative path under root, with '/' separators: the service directory name followed by
  /// "/trash/retained".
  /// </summary>
  private static string RetainedRoot(string root) =>
    Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(root)) + "/trash/retained";

  /// <summary>
  /// Entry-kind fallback for population paths that don't thread attribution
  /// explicitly. Reasons without a mapping get no default.
  /// </summary>
  private static string? DefaultEntryKind(TrashReason reason) => reason switch
  {
    TrashReason.RemoteDelete => "remote-delete",
    TrashReason.TreeReplace => "revert-displaced",
    TrashReason.RemoteReplace => "remote-replace",
    _ => null,
  };

  /// <summary>
  /// Removes only if the current file still has the authorised hash. A concurrent
  /// staged arrival is left untouched and reappears through normal convergence.
  /// </summary>
  internal static async Task<bool> TryDeleteIfUnchangedAsync(
      string root, string relativePath, string expectedHash, int? version,
      LocalTrashStore trash, CancellationToken cancellationToken,
      TrashReason reason = TrashReason.RemoteDelete,
      TrashVersionInfo? versionInfo = null)
  {
    // Without an authorised hash nothing can be compared, so nothing is removed.
    cancellationToken.ThrowIfCancellationRequested();
    if (string.IsNullOrWhiteSpace(expectedHash))
      return false;

    var path = RelativeInboundPath.Parse(relativePath).Canonical;
    string? workspace = null;
    var moved = false;
    try
    {
      var initial = await RootedInboundMutation.CaptureAsync(root, path, cancellationToken);
      // A file that is already absent counts as deleted.
      if (!initial.Exists)
        return true;
      // The local content differs from the authorised version, so it is kept.
      if (!string.Equals(initial.ContentHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        return false;

      // Every component and parent remains root-bound; never capture/open/move
      // through a standalone drive-letter path.
      var rootIdentity = initial.RootIdentity;
      var intent = Intent.Create(
          Guid.NewGuid().ToString("N"), path, expectedHash, version, DateTimeOffset.UtcNow, reason,
          TrashVersionInfo.WithDefaultEntryKind(versionInfo, DefaultEntryKind(reason)));
      // Each operation gets its own workspace named by the intent Id, holding intent.json, payload
      // and settled.
      workspace = RetainedRoot(root) + "/" + intent.Id;
      RootedInboundMutation.EnsureDirectory(root, workspace, expectedFileSystemIdentity: null);
      RequireRoot(root, rootIdentity);
      // The intent is flushed to disk before the payload moves. A crash right after the move still
      // leaves a readable intent for RecoverInterruptedAsync.
      await using (var journal = RootedInboundMutation.OpenPartialFile(root, workspace + "/intent.json"))
      {
        await JsonSerializer.SerializeAsync(journal, intent, cancellationToken: cancellationToken);
        await journal.FlushAsync(cancellationToken);
        journal.Flush(true);
      }

      // Cancellation after this point cannot separate the committed byte move
      // from file-resource accounting.
      cancellationToken.ThrowIfCancellationRequested();

      // The move never replaces an existing file. If it fails, success is reported only when the
      // path is now empty anyway.
      moved = RootedInboundMutation.MoveFileNoReplace(
          root, path, workspace + "/payload", rootIdentity);
      if (!moved)
      {
        RequireRoot(root, rootIdentity);
        return !(await RootedInboundMutation.CaptureAsync(root, path, cancellationToken)).Exists;
      }

      // The index insert runs with CancellationToken.None, so the durable trash
      // state survives task teardown.
      // Recovery/indexing uses a fresh snapshot of the root-bound retained
      // bytes, not the earlier pre-commit observation.
      var retained = await RootedInboundMutation.CaptureAsync(
          root, workspace + "/payload", CancellationToken.None);
      var restored = await RootedInboundMutation.CaptureAsync(root, path, CancellationToken.None);
      RequireRoot(root, rootIdentity);
      // The file may have changed between the hash check and the move, or a new file may have
      // appeared at the path. Either way the delete is not reported as done.
      if (!retained.Exists || !string.Equals(retained.ContentHash, expectedHash, StringComparison.OrdinalIgnoreCase) ||
          restored.Exists)
      {
        // Settle before any return move so that recovery never tries to restore these bytes a
        // second time.
        SetSettled(root, workspace);
        if (!restored.Exists && RootedInboundMutation.MoveFileNoReplace(
            root, workspace + "/payload", path, rootIdentity))
        {
          // The payload is back at its path, so finally may remove the now-empty workspace.
          moved = false;
          return false;
        }
        // The path is occupied, so the bytes stay retained and are indexed to keep them
        // recoverable.
        await trash.IndexRetainedFileAsync(
            intent.Id,
            path,
            version,
            intent.CreatedAtUtc,
            CancellationToken.None,
            reason,
            intent.ToVersionInfo());
        Notice(root);
        return false;
      }
      await trash.IndexRetainedFileAsync(
          intent.Id,
          path,
          version,
          intent.CreatedAtUtc,
          CancellationToken.None,
          reason,
          intent.ToVersionInfo());
      // Settled is written after the index entry. Recovery skips a workspace only when both exist.
      SetSettled(root, workspace);
      return true;
    }
    catch (Exception ex) when (
        ex is IOException or UnauthorizedAccessException or InvalidOperationException or SqliteException)
    {
      Notice(root);
      return false;
    }
    finally
    {
      // Cancellation withdrawal may race with the commit. Never report
      // destroyed while authored bytes remain in hidden non-syncing recovery.
      if (!moved && workspace is not null)
        CleanupEmptyIntent(root, workspace);
    }
  }

  /// <summary>
  /// Captures provably authored post-commit source bytes under an instance-leased
  /// root-locked finalisation workspace. Caller cancellation is disconnected once
  /// the immutable bytes are acquired.
  /// </summary>
  internal static Task<LocalTrashItem> RetainFinalizationSourceAsync(
      DownloadFinalizationRecovery.StartupOwner owner,
      LocalTrashStore trash, string source, string relativePath,
      CancellationToken cancellationToken, TrashVersionInfo? versionInfo = null,
      int? serverVersion = null) =>
    RetainFinalizationSourceCoreAsync(
        owner.FolderRoot,
        owner.RootIdentity,
        owner.Validate,
        trash,
        source,
        relativePath,
        cancellationToken,
        versionInfo,
        serverVersion,
        reason: TrashReason.RemoteReplace);

  /// <summary>
  /// Retains the displaced side of a committed live overwrite/set. The
  /// operation-specific ownership root replaces the download WAL workspace,
  /// while the same recoverable LABH row is indexed before success is reported.
  /// </summary>
  internal static Task<LocalTrashItem> RetainCommittedReplacementAsync(
      string root,
      RootedPathIdentity recoveryOwnerIdentity,
      RootedPathIdentity trashOwnerIdentity,
      LocalTrashStore trash,
      string source,
      string relativePath,
      CancellationToken cancellationToken,
      TrashVersionInfo? versionInfo = null,
      int? serverVersion = null,
      Func<string, (TrashVersionInfo? VersionInfo, int? ServerVersion)>? resolveForRetainedHash = null,
      TrashReason reason = TrashReason.RemoteReplace)
  {
    var svcName = Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(root));
    return RetainFinalizationSourceCoreAsync(
        root,
        recoveryOwnerIdentity.RootIdentity,
        () =>
        {
          // Both the recovery owner and the trash owner must still match their captured identities
          // before each step.
          RootedInboundMutation.ValidatePathIdentity(root, svcName + "/replaced", recoveryOwnerIdentity);
          RootedInboundMutation.ValidatePathIdentity(root, svcName + "/trash/witness", trashOwnerIdentity);
        },
        trash,
        source,
        relativePath,
        cancellationToken,
        versionInfo,
        serverVersion,
        resolveForRetainedHash,
        reason);
  }

  private static async Task<LocalTrashItem> RetainFinalizationSourceCoreAsync(
      string root,
      string rootIdentity,
      Action validateOwner,
      LocalTrashStore trash,
      string source,
      string relativePath,
      CancellationToken cancellationToken,
      TrashVersionInfo? versionInfo = null,
      int? serverVersion = null,
      Func<string, (TrashVersionInfo? VersionInfo, int? ServerVersion)>? resolveForRetainedHash = null,
      TrashReason reason = TrashReason.RemoteReplace)
  {
    validateOwner();
    var path = RelativeInboundPath.Parse(relativePath).Canonical;
    // Capture happens before any workspace exists, so a missing source throws with nothing
    // created.
    var snapshot = await RootedInboundMutation.CaptureAsync(root, source, cancellationToken);
    if (!snapshot.Exists || string.IsNullOrWhiteSpace(snapshot.ContentHash))
      throw new IOException("Recovery source disappeared; recovery artifacts must remain untouched.");
    // Attribution and server version may be chosen from the hash actually captured, replacing the
    // passed values.
    if (resolveForRetainedHash is not null)
    {
      (versionInfo, serverVersion) = resolveForRetainedHash(snapshot.ContentHash);
    }
    var intent = Intent.Create(
        Guid.NewGuid().ToString("N"), path, snapshot.ContentHash, serverVersion,
        DateTimeOffset.UtcNow, reason, versionInfo);
    var svcName = Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(root));
    var workspace = svcName + "/trash/retained/" + intent.Id;
    var moved = false;
    try
    {
      // Initial workspace creation means "open a missing workspace". Witness
      // the exact partition root before creating and before writing intent.
      validateOwner();
      RootedInboundMutation.EnsureDirectory(root, workspace, expectedFileSystemIdentity: null);
      validateOwner();
      await using (var journal = RootedInboundMutation.OpenPartialFile(root, workspace + "/intent.json"))
      {
        await JsonSerializer.SerializeAsync(journal, intent, cancellationToken: cancellationToken);
        await journal.FlushAsync(cancellationToken);
        journal.Flush(true);
      }

      // Before external bytes leave, both recovery and trash owners must still
      // match their capabilities. No source/retained path is touched on failure.
      validateOwner();
      // Unlike TryDeleteIfUnchangedAsync, settled is written before the move. After a crash,
      // recovery indexes the payload instead of moving it to relativePath.
      SetSettled(root, workspace);
      // Past this point the bytes must be either retained+indexed or left
      // where they are. Disconnect resource cancellation in between.
      cancellationToken.ThrowIfCancellationRequested();
      validateOwner();
      moved = RootedInboundMutation.MoveFileNoReplace(root, source, workspace + "/payload", rootIdentity);
      if (!moved)
        throw new IOException("Recovery source could not be retained; recovery artifacts must remain untouched.");
      validateOwner();
      // CancellationToken.None keeps the index insert from being abandoned after the bytes have
      // moved.
      return await trash.IndexRetainedFileAsync(
          intent.Id, path, serverVersion, intent.CreatedAtUtc, CancellationToken.None, reason,
          intent.ToVersionInfo());
    }
    finally
    {
      // If the bytes never moved, only the empty workspace is removed; a
      // present payload is never deleted.
      if (!moved)
      {
        // Never erase a cancelled owner's settlement/intent if the handoff is still active.
        validateOwner();
        CleanupEmptyIntent(root, workspace);
      }
    }
  }

  /// <summary>Commits only fully journalled payloads on a later offline startup.</summary>
  internal static async Task RecoverInterruptedAsync(
      string root, FileStream instanceLease, LocalTrashStore trash, CancellationToken cancellationToken,
      DownloadFinalizationRecovery.StartupOwner? startupOwner = null)
  {
    // RetainedRoot uses '/' separators for the rooted mutation APIs, so it is converted here to an
    // OS path for direct directory enumeration.
    var held = Path.Combine(root, RetainedRoot(root).Replace('/', Path.DirectorySeparatorChar));
    if (!Directory.Exists(held)) return;
    try
    {
      var owner = startupOwner ?? new DownloadFinalizationRecovery.StartupOwner(
          root,
          Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(root), "downloads"),
          instanceLease);
      var rootIdentity = owner.RootIdentity;
      // Witness the retained partition while enumerating its workspaces.
      RootedInboundMutation.CapturePathIdentity(root, RetainedRoot(root) + "/witness");
      foreach (var directory in new DirectoryInfo(held).EnumerateDirectories())
      {
        cancellationToken.ThrowIfCancellationRequested();
        // Only directories named as a 32-digit "N" Guid, which is how workspaces are created, are
        // considered. Links and reparse points are skipped rather than followed.
        if (!Guid.TryParseExact(directory.Name, "N", out _)
            || directory.LinkTarget is not null
            || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
          continue;
        var workspace = RetainedRoot(root) + "/" + directory.Name;
        try
        {
          owner.Validate();
          await using var stream = RootedInboundMutation.OpenExistingFile(root, workspace + "/intent.json");
          // Intent records are bounded at creation; malformed oversized records are quarantined.
          if (stream.Length > 16 * 1024) throw new InvalidDataException("Recovery intent exceeds its bound.");
          var intent = await JsonSerializer.DeserializeAsync<Intent>(stream, cancellationToken: cancellationToken);
          // An intent is trusted for this workspace only if its Id matches the directory name.
          if (intent is null || intent.Id != directory.Name || string.IsNullOrWhiteSpace(intent.ExpectedHash))
            throw new InvalidDataException("Invalid retained recovery intent.");
          var path = RelativeInboundPath.Parse(intent.RelativePath).Canonical;
          var retained = await RootedInboundMutation.CaptureAsync(root, workspace + "/payload", cancellationToken);
          if (!retained.Exists)
          {
            owner.Validate();
            // Release the intent handle before CleanupEmptyIntent deletes intent.json.
            stream.Dispose();
            CleanupEmptyIntent(root, workspace, rootIdentity);
            continue;
          }
          var settled = (await RootedInboundMutation.CaptureAsync(root, workspace + "/settled", cancellationToken)).Exists;
          // Trash entries for retained files are keyed "retained-" plus the intent Id.
          var indexed = trash.Get("retained-" + intent.Id) is not null;
          if (settled && indexed) continue;
          // Neither marker nor index means the move committed but nothing followed it. The
          // operation is undone by moving the bytes back if the original path is still free.
          // Settling first means a crash during the return leads to indexing next time, not a
          // second restore.
          if (!settled && !indexed)
          {
            owner.Validate();
            // Mark settled first, then try to return the bytes to their original
            // path; if that path is taken, the bytes are indexed instead.
            SetSettled(root, workspace);
            if (RootedInboundMutation.MoveFileNoReplace(root, workspace + "/payload", path, rootIdentity))
            {
              stream.Dispose();
              CleanupEmptyIntent(root, workspace, rootIdentity);
              continue;
            }
          }
          // Settled without an index entry, or indexed without settled, falls through to indexing
          // and then settling.
          owner.Validate();
          // Intents with no reason are treated as RemoteDelete, for both the reason and the
          // default entry kind.
          await trash.IndexRetainedFileAsync(
              intent.Id,
              path,
              intent.Version,
              intent.CreatedAtUtc,
              cancellationToken,
              intent.Reason ?? TrashReason.RemoteDelete,
              TrashVersionInfo.WithDefaultEntryKind(
                  intent.ToVersionInfo(), DefaultEntryKind(intent.Reason ?? TrashReason.RemoteDelete)));
          owner.Validate();
          SetSettled(root, workspace);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or JsonException or ArgumentException or InvalidOperationException or SqliteException)
        {
          // A failed owner validation propagates instead of being retried.
          startupOwner?.Validate();
          // Corrupt or unsafe recovery artifacts are not interpreted as content.
          Notice(root);
        }
      }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
    {
      startupOwner?.Validate();
      Notice(root);
    }
  }

  /// <summary>
  /// Only the presence of the settled file is checked. The single byte is flushed to disk so the
  /// marker survives a crash.
  /// </summary>
  private static void SetSettled(string root, string workspace)
  {
    using var stream = RootedInboundMutation.OpenPartialFile(root, workspace + "/settled");
    stream.WriteByte(1); stream.Flush(true);
  }

  /// <summary>
  /// Throws when the root now resolves to a different identity than the one captured before the
  /// operation.
  /// </summary>
  private static void RequireRoot(string root, string expected)
  {
    if (!string.Equals(
        RootedInboundMutation.CaptureRootIdentity(root), expected, StringComparison.Ordinal))
    {
      throw new UnsafeInboundMutationPathException(RetainedRoot(root));
    }
  }

  /// <summary>
  /// The workspace is removed only when it holds no payload. A payload that exists, or any
  /// IOException other than FileNotFoundException, leaves everything in place.
  /// </summary>
  private static void CleanupEmptyIntent(string root, string workspace, string? expectedRootIdentity = null)
  {
    try
    {
      using (RootedInboundMutation.OpenExistingFile(root, workspace + "/payload"))
        return;
    }
    catch (FileNotFoundException)
    {
    }
    catch (IOException)
    {
      return;
    }

    try
    {
      // The files go first, then the directory, which is deleted only if empty.
      RootedInboundMutation.DeleteStagedFile(root, workspace + "/intent.json", expectedRootIdentity);
      RootedInboundMutation.DeleteStagedFile(root, workspace + "/settled", expectedRootIdentity);
      RootedInboundMutation.DeleteEmptyDirectory(root, workspace, expectedRootIdentity);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
    {
      Notice(root);
    }
  }

  private static void Notice(string root)
  {
    // Later failures for the same root are not reported again.
    if (!NoticedRoots.TryAdd(Path.GetFullPath(root), 0)) return;
    Telemetry.CaptureNotice(
        "An explicit delete could not settle safely; the hold remains and any moved bytes are retained in protected recovery.",
        "sync-recovery", ["explicit-delete-retained-recovery"]);
  }
}
