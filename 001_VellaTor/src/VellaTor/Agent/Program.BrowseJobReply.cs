/*
 * Answers one pending remote-browse request for this device. It first resolves which local roots
 * the request's folder scope may see and checks that those roots are usable. It then dispatches on
 * the request kind: it lists a directory, uploads one file, or creates a folder, and it refuses
 * rename, delete and unknown kinds. Most outcomes are reported back through PostResultAsync under
 * the request id. Fetches may wait for a turn from an optional upload gate, and the opened file
 * handle and the turn are released in nested finally blocks. Cancellation propagates, while other
 * exceptions are logged and, where possible, answered with a failure reply.
 */
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Agent.Sync;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

internal partial class Program
{
    /// <summary>
    /// Handles a single item from start to finish and returns nothing; the reply posted to the
    /// server is its result. When uploadTurns is null, no turn is ever taken and fetches upload
    /// straight away.
    /// </summary>
    private static async Task HandleOneAsync(
        string serverUrl,
        string deviceId,
        string accessToken,
        BrowsePendingItem item,
        HttpClient http,
        IEnumerable<string> approvedRoots,
        IReadOnlyDictionary<string, BrowseFolderRoot> folderRootLookup,
        CancellationToken cancellationToken,
        BrowseUploadAuth? uploadAuth = null,
        BrowseUploadTurnGate? uploadTurns = null)
    {
        // No auth was supplied: build a momentary one from the access token.
        uploadAuth ??= BrowseUploadAuth.Fixed(accessToken);

        // The whole dispatch sits inside this try so that any unexpected exception still reaches
        // the general catch below. That catch posts a failure reply instead of leaving the request
        // unanswered.
        try
        {
            // When Resolve returns null it is expected to have set refusal; the null-forgiving
            // refusal! in the reply depends on that pairing.
            var resolution = BrowseRequestScope.Resolve(item.FolderId, item.Scope, approvedRoots, folderRootLookup, out var refusal);
            if (resolution is null)
            {
                Telemetry.CaptureNotice(
                    "Remote browse refused a cross-account request: the shared folder is not synced on this device.",
                    "remote-browse",
                    "browse-folder-scope-unavailable");
                await PostResultAsync(
                    http,
                    serverUrl,
                    deviceId,
                    accessToken,
                    item.RequestId,
                    ok: false,
                    error: refusal!,
                    entries: null,
                    cancellationToken: cancellationToken);
                // The kind comes from the server, so it is escaped before it is written to the
                // console.
                Console.WriteLine($"[browse] {LogValue.Escape(item.Kind ?? string.Empty)} refused: folder not synced here");
                return;
            }

            var roots = resolution.Roots;
            // Exclude patterns are only built for folder-scoped requests. For any other request
            // folderExcludes stays null, so ExcludedByPolicy is always false and no listing is
            // filtered.
            var folderExcludes = resolution.FolderScoped
                ? BuildFolderExcludeSet(resolution.ExcludePatterns)
                : null;
            // The empty path (the root itself) is never excluded. Paths are always tested as
            // directories, even when the request is a fetch of a file.
            Boolean ExcludedByPolicy(string relativePath) => !string.IsNullOrEmpty(relativePath)
                && folderExcludes is not null
                && FolderPolicyFilter.IsExcluded(folderExcludes, relativePath, isDirectory: true);
            // A path that failed to resolve (null) counts as outside the spill area.
            bool InsideSpill(string? fullPath) => fullPath is not null && SideCarSpillPaths.IsInsideSpill(fullPath);
            // The health check runs after scope resolution and before the kind is looked at. An
            // unhealthy root therefore refuses every kind, including rename and delete.
            var rootHealthError = BrowseRootMonitor.BlockingError(roots);
            if (rootHealthError is not null)
            {
                await PostResultAsync(
                    http,
                    serverUrl,
                    deviceId,
                    accessToken,
                    item.RequestId,
                    ok: false,
                    error: rootHealthError,
                    entries: null,
                    cancellationToken: cancellationToken);
                Console.WriteLine($"[browse] {LogValue.Escape(item.Kind ?? string.Empty)} refused: {rootHealthError}");
                return;
            }

            // Normalises the requested path. For example, " /docs/a.txt/ " becomes "/docs/a.txt/"
            // after Trim() and "docs/a.txt" after Trim('/'). An empty result means the root.
            var relativePath = (item.Path ?? string.Empty).Trim().Trim('/');
            // Kinds are matched case-insensitively. A null kind becomes empty and falls through to
            // the default refusal.
            switch ((item.Kind ?? string.Empty).ToLowerInvariant())
            {
                case "list":
                {
                    List<AgentBrowseEntry>? entries;
                    string? listError;
                    // An excluded path, or a spill path inside a folder-scoped non-root request,
                    // gets the same "Folder not found." as a missing folder. The reply therefore
                    // does not show that the path exists.
                    if (ExcludedByPolicy(relativePath)
                        || (folderExcludes is not null && relativePath.Length > 0
                            && InsideSpill(ResolveBrowsePath(roots, relativePath, out _))))
                    {
                        entries = null;
                        listError = "Folder not found.";
                    }
                    else
                    {
                        // The filter below builds each child's path from the requested path, and
                        // uses the bare entry name at the root, so that it matches the form
                        // ExcludedByPolicy checks.
                        entries = ListBrowseEntries(roots, relativePath, out listError);
                        // A directory excluded by folder policy is invisible to its
                        // parent's listing — never reveal it, even by direct request.
                        entries?.RemoveAll(entry =>
                            entry.IsDirectory && ExcludedByPolicy(relativePath.Length == 0
                                ? entry.Name
                                : $"{relativePath}/{entry.Name}"));
                    }

                    // Of all the replies in this method, only the list reply passes the request's
                    // expiry through to PostResultAsync.
                    await PostResultAsync(
                        http,
                        serverUrl,
                        deviceId,
                        accessToken,
                        item.RequestId,
                        ok: listError is null,
                        error: listError,
                        entries: entries,
                        cancellationToken: cancellationToken,
                        requestExpiresAtUtc: item.ExpiresAtUtc);
                    // When listError is null, entries is taken to be non-null, which the entries!
                    // count relies on.
                    Console.WriteLine($"[browse] list '{LogValue.Escape(relativePath)}' -> {listError ?? $"{entries!.Count} entries"}");
                    break;
                }
                case "fetch":
                {
                    string? filePathError = null;
                    // An excluded path skips resolution, so filePathError stays null and the reply
                    // falls back to "File not found."
                    var filePath = ExcludedByPolicy(relativePath)
                        ? null
                        : ResolveBrowsePath(roots, relativePath, out filePathError);
                    if (InsideSpill(filePath))
                    {
                        // A sidecar spill file is never exposed on the browse surface.
                        filePath = null;
                    }

                    // File.Exists is false for a directory, so a fetch that names a folder is also
                    // answered with "File not found."
                    if (filePath is null || !File.Exists(filePath))
                    {
                        await PostResultAsync(
                            http,
                            serverUrl,
                            deviceId,
                            accessToken,
                            item.RequestId,
                            ok: false,
                            error: filePathError ?? "File not found.",
                            entries: null,
                            cancellationToken: cancellationToken);
                        break;
                    }

                    // Measure the file while the slot is not held, because a caller
                    // waiting for its turn must not occupy access to it.
                    var fileInfo = new FileInfo(filePath);
                    // The length falls back to 0 if the file disappeared after the existence check
                    // above.
                    var length = fileInfo is not null && fileInfo.Exists ? fileInfo.Length : 0L;

                    // The gate is told whether the uploader will use segments for this server and
                    // length, and is given the request's expiry. It can then return a turn marked
                    // Expired instead of waiting forever.
                    var turn = uploadTurns is null
                        ? null
                        : await uploadTurns.TakeUploadTurnAsync(
                            BrowseFileUploader.WantsSegments(serverUrl, length),
                            item.ExpiresAtUtc,
                            cancellationToken);
                    try
                    {
                        // This path posts no reply. The break still runs the outer finally, so the
                        // turn is released.
                        if (turn is not null && turn.Expired)
                        {
                            // Waiting for the turn is what kept this fetch alive past its
                            // expiry, so refuse it outright rather than start a transfer
                            // no reader can still open.
                            Console.WriteLine(
                                $"[browse] Request {item.RequestId} expired while it waited behind another upload; skipped.");
                            Telemetry.CaptureNotice(
                                "Remote browse fetch expired while it waited behind another segmented upload.",
                                "remote-browse",
                                "browse-fetch-expired-in-queue");
                            break;
                        }
                        // The file is opened again through the path resolver, working from the
                        // roots and the relative path rather than reusing filePath alone.
                        // openError reports why a null handle was returned.
                        var openedAtHnsInode = BrowsePathResolver.OpenFile(roots, relativePath, filePath, out var openError);
                        try
                        {
                            if (openedAtHnsInode is null)
                            {
                                if (openError is UnsafeInboundMutationPathException)
                                {
                                    // The file was real when the listing advertised
                                    // it; it has been replaced by a link or moved out
                                    // since. Refuse the fetch.
                                    Telemetry.CaptureNotice(
                                        "Remote browse fetch refused a file whose path changed into a link or left the approved folder.",
                                        "remote-browse",
                                        "browse-fetch-unsafe-path");
                                }
                                else if (openError is InboundMutationIOException openFailure)
                                {
                                    var openCause = openFailure.Cause;
                                    // A missing folder id is passed on as an empty string.
                                    BrowseRefusalNotice.OpenFailedOnce(openCause, item.FolderId ?? string.Empty);
                                }

                                // With no error object the reply is the plain "File not found."
                                // Otherwise RemoteBrowseErrorMessage builds the text from the
                                // exception and a flag for whether the agent is running on macOS.
                                await PostResultAsync(
                                    http,
                                    serverUrl,
                                    deviceId,
                                    accessToken,
                                    item.RequestId,
                                    ok: false,
                                    error: openError is null
                                        ? "File not found."
                                        : RemoteBrowseErrorMessage.For(openError, OperatingSystem.IsMacOS()),
                                    entries: null,
                                    cancellationToken: cancellationToken);
                                // The return still runs both finally blocks, so the turn is
                                // released before the method exits.
                                return;
                            }

                            // The last argument passes EnterSlot only when a gate exists and this
                            // turn does not already hold a slot. That lets the uploader take a
                            // slot itself. When the turn already holds one, or no gate exists,
                            // null is passed.
                            await BrowseFileUploader.UploadAsync(
                                http,
                                serverUrl,
                                deviceId,
                                uploadAuth,
                                item.RequestId,
                                Path.GetFileName(filePath),
                                openedAtHnsInode,
                                item.ExpiresAtUtc,
                                cancellationToken,
                                uploadTurns is not null && (turn is null || !turn.HoldsSlot)
                                    ? uploadTurns.EnterSlot
                                    : null);
                            Console.WriteLine(
                                $"[browse] fetch '{LogValue.Escape(relativePath)}' -> uploaded {LogValue.Escape(Path.GetFileName(filePath))}");
                        }
                        finally
                        {
                            // The file handle is disposed in the inner finally, before the outer
                            // finally releases the turn.
                            if (openedAtHnsInode is not null)
                            {
                                await openedAtHnsInode.DisposeAsync();
                            }
                        }
                    }
                    finally
                    {
                        turn?.Dispose();
                    }

                    break;
                }
                case "mkdir":
                {
                    // Whether mkdir is allowed is decided from the folder id alone, before any
                    // path is resolved.
                    var writeRefusal = BrowseMkdirPolicy.Refusal(item.FolderId);
                    if (writeRefusal is not null)
                    {
                        // Refuse rather than creating anything on a folder-scoped request.
                        Telemetry.CaptureNotice(
                            "Remote mkdir refused: the request was folder-scoped, not from the own-account picker.",
                            "remote-browse",
                            "browse-mkdir-folder-scoped");
                        await PostResultAsync(http, serverUrl, deviceId, accessToken, item.RequestId,
                            ok: false, error: writeRefusal,
                            entries: null, cancellationToken: cancellationToken);
                        Console.WriteLine($"[browse] mkdir '{LogValue.Escape(relativePath)}' -> refused: folder-scoped");
                        break;
                    }

                    // mkdir resolves its path with the mutation resolver rather than
                    // ResolveBrowsePath, which the read kinds use.
                    var mkdirPath = ResolveBrowseMutationPath(roots, relativePath, out var mkdirError);
                    if (mkdirPath is null)
                    {
                        await PostResultAsync(http, serverUrl, deviceId, accessToken, item.RequestId,
                            ok: false, error: mkdirError ?? "Invalid path.",
                            entries: null, cancellationToken: cancellationToken);
                        break;
                    }

                    try
                    {
                        // Recursive, and a no-op for an existing directory.
                        Directory.CreateDirectory(mkdirPath);
                    }
                    catch (Exception exception)
                    {
                        // The exception type and message go to telemetry and the local console.
                        // The reply sent to the server stays generic.
                        Telemetry.CaptureNotice(
                            $"Remote mkdir failed: {exception.GetType().Name}: {exception.Message}",
                            "remote-browse",
                            "browse-mkdir-failed", exception.GetType().Name);
                        // The real path stays on the agent; the server may log this reason,
                        // so it has to be generic.
                        await PostResultAsync(http, serverUrl, deviceId, accessToken, item.RequestId,
                            ok: false, error: "Could not create the folder on the server.",
                            entries: null, cancellationToken: cancellationToken);
                        Console.WriteLine(
                            $"[browse] mkdir '{LogValue.Escape(relativePath)}' -> FAILED: {exception.GetType().Name}: {LogValue.Escape(exception.Message)}");
                        break;
                    }

                    // The reply entry's name is the last path segment, so "Photos/Trips" gives
                    // "Trips". If that segment is empty, the whole relative path is used instead.
                    var created = Path.GetFileName(relativePath);
                    // The entry is built from the request rather than read back from disk, so its
                    // size is 0 and it has no modification time.
                    var entry = new AgentBrowseEntry(
                        string.IsNullOrEmpty(created) ? relativePath : created,
                        relativePath,
                        IsDirectory: true,
                        SizeBytes: 0,
                        ModifiedAtUtc: null);
                    await PostResultAsync(http, serverUrl, deviceId, accessToken, item.RequestId,
                        ok: true, error: null, entries: new List<AgentBrowseEntry> { entry },
                        cancellationToken: cancellationToken);
                    Console.WriteLine($"[browse] mkdir '{LogValue.Escape(relativePath)}' -> created");
                    break;
                }
                case "rename":
                    // Rename is refused for every path. Only the scope and root-health checks
                    // above run before this reply.
                    await PostResultAsync(
                        http,
                        serverUrl,
                        deviceId,
                        accessToken,
                        item.RequestId,
                        ok: false,
                        error: "Remote rename is disabled because it could remove the original folder.",
                        entries: null,
                        cancellationToken: cancellationToken);
                    Console.WriteLine($"[browse] rename '{LogValue.Escape(relativePath)}' -> blocked by non-destructive policy");
                    break;
                case "delete":
                    // Delete is likewise refused unconditionally, with no path resolution.
                    await PostResultAsync(
                        http,
                        serverUrl,
                        deviceId,
                        accessToken,
                        item.RequestId,
                        ok: false,
                        error: "Remote delete is disabled until a reversible recovery-bin workflow is available.",
                        entries: null,
                        cancellationToken: cancellationToken);
                    Console.WriteLine($"[browse] delete '{LogValue.Escape(relativePath)}' -> blocked by non-destructive policy");
                    break;
                default:
                    // The message includes the raw, unescaped kind, or nothing if the kind was
                    // null.
                    await PostResultAsync(
                        http,
                        serverUrl,
                        deviceId,
                        accessToken,
                        item.RequestId,
                        ok: false,
                        error: $"Unsupported browse kind '{item.Kind}'.",
                        entries: null,
                        cancellationToken: cancellationToken);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch can turn a shutdown into a
            // failed-request reply.
            throw;
        }
        catch (BrowseRequestGoneException gone)
        {
            // No reply is posted here. Only the console and telemetry record that the request
            // expired first.
            Console.WriteLine(
                $"[browse] Request {item.RequestId} expired before it could be answered — {LogValue.Escape(gone.Message)}.");
            Telemetry.CaptureNotice(
                $"Remote browse request expired before the agent could answer it — {gone.Message}.",
                "remote-browse",
                "browse-request-expired", item.Kind ?? "unknown");
        }
        catch (BrowseUploadSessionChangedException changed)
        {
            // No reply is posted for a session change either. It is logged and counted in
            // telemetry.
            Console.WriteLine(
                $"[browse] Request {item.RequestId} stopped: {LogValue.Escape(changed.Message)}.");
            Telemetry.CaptureNotice(
                "Remote browse fetch stopped: the device session that accepted it was signed out or replaced.",
                "remote-browse",
                "browse-upload-session-changed");
        }
        catch (Exception exception)
        {
            Console.WriteLine(
                $"[browse] Request {item.RequestId} failed: {exception.GetType().Name}: {LogValue.Escape(exception.Message)}");
            // This reply uses uploadAuth.CurrentAsync instead of the accessToken parameter. If
            // fetching that token or posting the reply fails, the inner catch swallows the error
            // so the method still completes.
            try
            {
                // A failed request must reply, or the submitter polls to expiry instead of
                // failing at once.
                await PostResultAsync(
                    http,
                    serverUrl,
                    deviceId,
                    await uploadAuth.CurrentAsync(cancellationToken),
                    item.RequestId,
                    ok: false,
                    error: RemoteBrowseErrorMessage.For(exception, OperatingSystem.IsMacOS()),
                    entries: null,
                    cancellationToken: cancellationToken);
            }
            catch
            {
                // The relay row expires on its own.
            }
        }
    }
}
