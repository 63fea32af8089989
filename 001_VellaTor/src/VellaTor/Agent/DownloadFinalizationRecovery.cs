/*
 * Recovers, at agent startup, download finalizations that were interrupted, before any sync worker
 * runs. A StartupOwner first pins the folder root, the downloads root, the instance lock and the
 * trash witness. Recovery then sweeps three places in turn: staged workspaces under downloads,
 * intent-bearing workspaces under each namespace's finalize folder, and leftover backups under the
 * service directory's replaced folder. Attributable bytes are retained through the trash store,
 * and the scratch files are then deleted. The owner is re-validated between mutations, and its
 * first failure is latched, so a lost lease stops all later work. Per-root notice dictionaries
 * keep telemetry to one report per folder.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Core.Paths;
using VellaTor.Core.Trash;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

internal static class DownloadFinalizationRecovery
{
    /// <summary>
    /// Returns Ready only if the owner still validates after every sweep. A failure while binding
    /// the owner refuses startup before anything is touched. A recoverable error inside one
    /// workspace is noted and skipped. Cancellation is not counted as recoverable, so it always
    /// propagates to the caller.
    /// </summary>
    internal static async Task<StartupRecoveryStatus> RecoverAtStartupAsync(string folderRoot,string downloadsRoot,FileStream instanceLease,LocalTrashStore trash,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        StartupOwner owner;
        try
        {
            // Construction checks the paths and the lease and captures every identity, so a
            // refusal here happens before any file is deleted.
            owner=new StartupOwner(folderRoot,downloadsRoot,instanceLease);
        }
        catch(Exception ex) when(IsRecoverable(ex))
        {
            return RefuseStartup(folderRoot,ex);
        }
        // Interrupted remote deletes are settled first. The owner is then checked again before any
        // finalize workspace is changed.
        try{await RemoteDeleteCommitGuard.RecoverInterruptedAsync(folderRoot,instanceLease,trash,cancellationToken,owner);owner.Validate();
        foreach(var workspace in Workspaces(owner,downloadsRoot,".finalize"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                owner.Validate();
                var relative=".finalize/"+workspace.Name;
                var ownedFiles=workspace.EnumerateFileSystemInfos().ToArray();
                // Any unexpected entry leaves the whole workspace untouched. For example, a
                // workspace holding "staged.tmp" and "notes.txt" is skipped with a notice rather
                // than half-cleaned.
                if(ownedFiles.Any(entry=>!IsRegular(entry)||entry.Name is not ("staged.tmp" or "plain.tmp"))){Notice(folderRoot);continue;}
                // Ownership is re-checked before each delete. Deletes are rooted at the downloads
                // identity captured at startup, so a swapped downloads root makes them fail
                // instead of reaching elsewhere.
                foreach(var file in ownedFiles){owner.Validate();RootedInboundMutation.DeleteStagedFile(downloadsRoot,$"{relative}/{file.Name}",owner.DownloadsIdentity);}
                // The directory is removed only after its files, because the rooted delete is for
                // empty directories.
                RootedInboundMutation.DeleteEmptyDirectory(downloadsRoot,relative,owner.DownloadsIdentity);
            }
            catch(Exception ex) when(IsRecoverable(ex)){owner.Validate();Notice(folderRoot);}
        }
        // Both namespace names are swept under the folder root. The workspace name and the
        // intent's namespace check are tied to whichever namespace is being scanned.
        foreach(var namespaceName in new[]{".pelverel",".vellator"})foreach(var workspace in Workspaces(owner,folderRoot,namespaceName+"/finalize"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                owner.Validate();
                var relative=namespaceName+"/finalize/"+workspace.Name;
                var files=workspace.EnumerateFileSystemInfos().ToArray();
                if(files.Any(entry=>!IsRegular(entry)||entry.Name is not ("replaced.tmp" or "recovery.json"))){Notice(folderRoot);continue;}
                // A workspace with no files has nothing to retain, so only its directory is
                // removed.
                if(files.Length==0){RootedInboundMutation.DeleteEmptyDirectory(folderRoot,relative,owner.RootIdentity);continue;}
                FinalizationRecoveryIntent? intent=null;
                if(files.Any(entry=>entry.Name=="recovery.json"))
                {
                    var opened=RootedInboundMutation.OpenExistingFile(folderRoot,relative+"/recovery.json");
                    Exception? metadataException=null;
                    // The intent is read only up to 16 KiB. The preserved path must sit exactly
                    // one segment under this namespace's replaced folder: ".vellator/replaced/x"
                    // passes, but ".vellator/replaced/a/b" or ".pelverel/replaced/x" in a
                    // .vellator workspace is rejected.
                    try{if(opened.Length>16*1024)throw new InvalidDataException("Recovery intent exceeds its bound.");intent=await JsonSerializer.DeserializeAsync<FinalizationRecoveryIntent>(opened,cancellationToken:cancellationToken);if(intent==null)throw new InvalidDataException("Missing recovery intent.");RelativeInboundPath.Parse(intent.RelativePath);var canonical=RelativeInboundPath.Parse(intent.PreservedRelativePath).Canonical;var trashRelative=namespaceName+"/replaced/";if(!canonical.StartsWith(trashRelative,StringComparison.Ordinal)||canonical[trashRelative.Length..].Contains('/'))throw new InvalidDataException("Recovery intent references another namespace.");}
                    catch(Exception ex){metadataException=ex;}
                    // The stream is disposed whether or not parsing succeeded. Any parse or bound
                    // error is then rethrown with its original stack, so the workspace-level catch
                    // decides whether it is recoverable.
                    if(opened!=null)await opened.DisposeAsync();
                    if(metadataException!=null)ExceptionDispatchInfo.Capture(metadataException).Throw();
                }
                var replacedRelative=relative+"/replaced.tmp";
                // Captures whether replaced.tmp exists and its content hash; both are used to
                // choose what gets retained.
                var replaced=await RootedInboundMutation.CaptureAsync(folderRoot,replacedRelative,cancellationToken);
                var preservedRelative=intent?.PreservedRelativePath;
                var preserved=preservedRelative==null?null:await RootedInboundMutation.CaptureAsync(folderRoot,preservedRelative,cancellationToken);
                // A surviving preserved copy wins and is retained under the intent's path.
                // replaced.tmp is then deleted without being kept. Otherwise replaced.tmp is
                // attributed only when a non-blank expected hash matches, case-insensitively. A
                // workspace with no recovery.json has a null intent, so its bytes become "VellaTor
                // Recovery/unattributed-fragment-<workspace>.bin" and a notice is raised.
                if(preserved?.Exists==true)await RetainForRecoveryAsync(owner,trash,preservedRelative!,intent!.RelativePath,cancellationToken);
                else if(replaced.Exists){var verified=intent!=null&&!string.IsNullOrWhiteSpace(intent.ExpectedHash)&&string.Equals(replaced.ContentHash,intent.ExpectedHash,StringComparison.OrdinalIgnoreCase);var logicalRelative=verified?intent!.RelativePath:$"VellaTor Recovery/unattributed-fragment-{workspace.Name}.bin";await RetainForRecoveryAsync(owner,trash,replacedRelative,logicalRelative,cancellationToken);if(!verified)Notice(folderRoot);}
                // Cleanup runs only after retention returned. If retention throws, the catch skips
                // these deletes and the workspace stays for the next startup.
                owner.Validate();RootedInboundMutation.DeleteStagedFile(folderRoot,replacedRelative,owner.RootIdentity);
                RootedInboundMutation.DeleteStagedFile(folderRoot,relative+"/recovery.json",owner.RootIdentity);RootedInboundMutation.DeleteEmptyDirectory(folderRoot,relative,owner.RootIdentity);
            }
            catch(Exception ex) when(IsRecoverable(ex)){owner.Validate();Notice(folderRoot);}
        }
        // Leftover backups sit in the resolved service directory's replaced folder, outside any
        // workspace. So they have no intent and can only be retained as unattributed.
        var serviceDirectory=Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot));
        var replacedRoot=Path.Combine(folderRoot,serviceDirectory,"replaced");
        if(Directory.Exists(replacedRoot))
        {
            // A path identity under replaced is captured before enumerating, the same way
            // Workspaces does before listing a namespace.
            owner.Validate();RootedInboundMutation.CapturePathIdentity(folderRoot,serviceDirectory+"/replaced/witness",null);
            foreach(var entry in new DirectoryInfo(replacedRoot).EnumerateFileSystemInfos())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var match=BackupName.Match(entry.Name);
                if(!match.Success||!IsRegular(entry)){Notice(folderRoot);continue;}
                // The backup's 32-hex id names the recovery file, so "12345678901234567-<id>-x"
                // becomes "VellaTor Recovery/unattributed-<id>.bin". A notice is raised even on
                // success, because the bytes cannot be attributed.
                try{await RetainForRecoveryAsync(owner,trash,serviceDirectory+"/replaced/"+entry.Name,"VellaTor Recovery/unattributed-"+match.Groups["id"].Value+".bin",cancellationToken);Notice(folderRoot);}
                catch(Exception ex) when(IsRecoverable(ex)){owner.Validate();Notice(folderRoot);}
            }
        }}
        catch(Exception ex) when(IsRecoverable(ex))
        {
            // A failure that escapes the sweeps refuses startup if ownership is gone. Otherwise it
            // is noted, and the final validation decides the status.
            var status=ValidateStartupOwner(owner);
            if(status!=StartupRecoveryStatus.Ready)return status;
            Notice(folderRoot);
        }
        cancellationToken.ThrowIfCancellationRequested();
        var finalStatus=ValidateStartupOwner(owner);
        // On success the binding and owner-unavailable notices for this root are cleared, so a
        // later refusal reports again. The breadcrumb dictionary is never cleared.
        if(finalStatus==StartupRecoveryStatus.Ready)
        {
            RootBindingNotices.TryRemove(Path.GetFullPath(folderRoot),out _);
            OwnerUnavailableNotices.TryRemove(Path.GetFullPath(folderRoot),out _);
        }
        return finalStatus;
    }

    private static readonly ConcurrentDictionary<string,byte> Notices=new(StringComparer.Ordinal);
    /// <summary>
    /// Root keys compare case-insensitively on Windows, matching how paths are compared there. The
    /// breadcrumb set stays ordinal.
    /// </summary>
    private static readonly ConcurrentDictionary<string,byte> RootBindingNotices=new(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string,byte> OwnerUnavailableNotices=new(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);
    /// <summary>
    /// Matches an optional "failed-" prefix, 17 digits, a 32-hex "id" group, then a dash and at
    /// least one more character.
    /// </summary>
    private static readonly Regex BackupName=new("^(?:failed-)?[0-9]{17}-(?<id>[a-fA-F0-9]{32})-.+$",RegexOptions.CultureInvariant);
    /// <summary>
    /// Holds the identities bound at startup and re-checks them on demand. Once any check fails,
    /// the owner stays failed.
    /// </summary>
    internal sealed class StartupOwner
    {
        private readonly FileStream _lease;private ExceptionDispatchInfo? _ownershipFailure;private readonly string _downloadsRoot,_leaseIdentity;private readonly RootedPathIdentity _serviceOwner,_trashOwner;
        internal string FolderRoot{get;}internal string RootIdentity{get;}internal string DownloadsIdentity{get;}
        internal StartupOwner(string folderRoot,string downloadsRoot,FileStream lease)
        {FolderRoot=Path.GetFullPath(folderRoot);
            var comparison=OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            var serviceDirectory=Path.GetFileName(SyncPathSafety
                .ResolveServiceDirectoryPath(FolderRoot));
            // The downloads root must be exactly <root>/<service>/downloads, and the lease must be
            // <root>/<service>/state/agent.lock. Both comparisons ignore case only on Windows.
            if(!Path.GetFullPath(downloadsRoot).Equals(
                Path.Combine(FolderRoot,serviceDirectory,"downloads"),
                comparison)||
                !Path.GetFullPath(lease.Name).Equals(
                    Path.Combine(FolderRoot,serviceDirectory,"state","agent.lock"),
                    comparison))
            {throw new InvalidOperationException("Startup recovery requires this folder's instance ownership.");}
            if(lease.SafeFileHandle.IsClosed||!lease.CanWrite)throw new IOException("Startup instance ownership was released before recovery.");
            // Every identity is captured before the closing Validate, so an owner that is already
            // inconsistent never leaves the constructor.
            _lease=lease;_downloadsRoot=Path.GetFullPath(downloadsRoot);RootIdentity=RootedInboundMutation.CaptureRootIdentity(FolderRoot);DownloadsIdentity=RootedInboundMutation.CaptureRootIdentity(downloadsRoot);_leaseIdentity=RootedInboundMutation.OpenFileIdentity(lease);serviceDirectory=Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(FolderRoot));_serviceOwner=RootedInboundMutation.CapturePathIdentity(FolderRoot,serviceDirectory+"/downloads",null);_trashOwner=RootedInboundMutation.CapturePathIdentity(FolderRoot,serviceDirectory+"/trash/witness",null);Validate();}
        internal void Validate()
        {
            // The latched failure is rethrown first, so every call after a failure fails the same
            // way, even if the underlying state later looks valid.
            _ownershipFailure?.Throw();
            try{ValidateCore();}
            catch(Exception ex) when(IsRecoverable(ex)){_ownershipFailure=ExceptionDispatchInfo.Capture(ex);throw;}
        }
        private void ValidateCore()
        {var serviceDirectory=Path.GetFileName(SyncPathSafety.ResolveServiceDirectoryPath(FolderRoot));
            // The lease handle must be open and writable. The lock file on disk must also still
            // have the identity of the file the handle opened, which rules out a replaced lock
            // file.
            if(_lease.SafeFileHandle.IsClosed||!_lease.CanWrite||!string.Equals(_leaseIdentity,RootedInboundMutation.CaptureFileIdentity(FolderRoot,serviceDirectory+"/state/agent.lock",RootIdentity),StringComparison.Ordinal))throw new IOException("Startup instance ownership changed; no artifact was released.");
            if(!string.Equals(DownloadsIdentity,RootedInboundMutation.CaptureRootIdentity(_downloadsRoot),StringComparison.Ordinal))throw new UnsafeInboundMutationPathException(serviceDirectory+"/downloads");
            RootedInboundMutation.ValidatePathIdentity(FolderRoot,serviceDirectory+"/downloads",_serviceOwner);
            RootedInboundMutation.ValidatePathIdentity(FolderRoot,serviceDirectory+"/trash/witness",_trashOwner);}
    }

    /// <summary>
    /// Turns a validation failure into a refusal status, so callers get a status rather than an
    /// exception.
    /// </summary>
    private static StartupRecoveryStatus ValidateStartupOwner(StartupOwner owner)
    {
        try{owner.Validate();return StartupRecoveryStatus.Ready;}
        catch(Exception ex) when(IsRecoverable(ex)){return RefuseStartup(owner.FolderRoot,ex);}
    }

    private static StartupRecoveryStatus RefuseStartup(string root,Exception error)
    {
        // These two errors mean the root or service path could not be bound. Everything else is
        // treated as ownership being unavailable.
        if(error is UnsafeInboundMutationPathException or Win32Exception{NativeErrorCode:4395})
        {ReportRootBindingRefusal(root);return StartupRecoveryStatus.RootBindingRefused;}
        // Telemetry is sent once per root until a successful startup clears it. The console line
        // is written on every refusal.
        if(OwnerUnavailableNotices.TryAdd(Path.GetFullPath(root),0))Telemetry.CaptureNotice("Startup recovery cannot verify exclusive folder ownership. Remaining artifacts are retained and sync workers have not started.","sync-recovery",["download-finalization-startup-owner-unavailable"]);
        Console.WriteLine("[sync][ROOT-IO] reason=SYNC_FOLDER_IO_UNAVAILABLE Startup recovery is waiting for verifiable folder ownership; sync workers have not started.");
        return StartupRecoveryStatus.OwnerUnavailable;
    }

    internal static void ReportRootBindingRefusal(string root)
    {
        // Reports once per full root path until cleared. The console line below is printed every
        // time.
        if(RootBindingNotices.TryAdd(Path.GetFullPath(root),0))
            Telemetry.CaptureNotice("The sync folder or its service-state path cannot be bound safely. This folder is stopped without following redirected paths; other folders are unaffected.","sync",["agent-root-binding-refused"]);
        Console.WriteLine("[sync][ROOT-BINDING] result=refused reason=SYNC_FOLDER_IO_UNAVAILABLE");
    }

    private static async Task RetainForRecoveryAsync(StartupOwner owner,LocalTrashStore trash,string source,string relativePath,CancellationToken cancellationToken)
        =>await RemoteDeleteCommitGuard.RetainFinalizationSourceAsync(owner,trash,source,relativePath,cancellationToken);
    /// <summary>
    /// Lists only directories named as 32-hex GUIDs in "N" form that are not links or reparse
    /// points. A missing folder yields an empty list. A failure re-validates the owner, which may
    /// throw, then notes it and also yields an empty list.
    /// </summary>
    private static IReadOnlyList<DirectoryInfo> Workspaces(StartupOwner owner,string root,string relative)
    {
        try
        {
            var path=Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar));
            if(!Directory.Exists(path))return Array.Empty<DirectoryInfo>();
            RootedInboundMutation.CapturePathIdentity(root,relative+"/witness",null);
            return new DirectoryInfo(path).EnumerateDirectories().Where(entry=>Guid.TryParseExact(entry.Name,"N",out _)&&entry.LinkTarget==null&&!entry.Attributes.HasFlag(FileAttributes.ReparsePoint)).ToArray();
        }
        catch(Exception ex) when(IsRecoverable(ex)){owner.Validate();Notice(root);return Array.Empty<DirectoryInfo>();}
    }
    /// <summary>
    /// Plain files only, so symlinks and reparse points are never opened or deleted as workspace
    /// contents.
    /// </summary>
    private static bool IsRegular(FileSystemInfo entry)=>entry is FileInfo&&entry.LinkTarget==null&&!entry.Attributes.HasFlag(FileAttributes.ReparsePoint);
    /// <summary>
    /// Errors treated as skippable per workspace. Cancellation exceptions are not in the list, so
    /// they abort recovery.
    /// </summary>
    private static bool IsRecoverable(Exception ex)=>ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or Win32Exception;
    private static void Notice(string root)
    {if(!Notices.TryAdd(Path.GetFullPath(root),0))return;Telemetry.AddBreadcrumb("Startup found interrupted finalization recovery. Attributable bytes were indexed; unknown fragments are labelled in Recovery, and unsafe/unreadable artifacts remain untouched.","sync-recovery");}
}
