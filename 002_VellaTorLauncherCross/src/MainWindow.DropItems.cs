using System.IO.Compression;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

// Dropped or picked paths made ready to send: folders are zipped into a staging folder.
public partial class MainWindow
{
    // Staged copies handed to a send; deleted when the user deletes the outbox entry.
    private readonly List<string> _explicitDeleteSources = [];

    private static string DropStagingRoot => LauncherRuntimeOptions.GetVellaTorPath("drop-staging");

#pragma warning disable CS0618 // The window's drop handlers still get the legacy data object.
    private List<string> GetDroppedPaths(IDataObject data) =>
        (data.GetFiles() ?? [])
            .Select(item => item.TryGetLocalPath())
            .OfType<string>()
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList();
#pragma warning restore CS0618

    /// <summary>
    /// With toSelectedPad and a pad selected the files go to that pad; otherwise they go to the
    /// Send view like any other window drop.
    /// </summary>
    private async Task HandleDroppedPathsAsync(IReadOnlyList<string> paths, bool toSelectedPad)
    {
        if (paths.Count == 0) return;
        if (toSelectedPad && _inboxItems.FirstOrDefault(item => item.IsSelected) is { } pad)
        {
            await ShareByAliasAsync(pad, paths);
            return;
        }
        await HandleExternalFileDropSafelyAsync(() => paths.Select(path => (path, Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)))).ToArray());
    }

    /// <summary>
    /// One item per usable path, in order: files as resolved for upload, folders as a zip in a
    /// fresh staging folder. Also returns the unfinished zip parts and the staging folder, for
    /// CleanupPreparedDropItems.
    /// </summary>
    private async Task<(string[] Items, List<string> FolderZipCleanup, string StagingCleanup)> ResolveDropItemsAsync(string[] paths)
    {
        var staging = Path.Combine(DropStagingRoot, Guid.NewGuid().ToString("N"));
        var items = new List<string>();
        var zipParts = new List<string>();
        foreach (var path in paths)
        {
            var resolved = ExternalSelectionResolver.ResolveForUpload(path);
            if (File.Exists(resolved))
            {
                items.Add(resolved);
                continue;
            }
            if (!Directory.Exists(resolved)) continue;
            Directory.CreateDirectory(staging);
            var zip = Path.Combine(staging, Path.GetFileName(resolved.TrimEnd(Path.DirectorySeparatorChar)) + ".zip");
            var part = zip + ".part";
            zipParts.Add(part);
            try
            {
                await Task.Run(() => ZipFile.CreateFromDirectory(resolved, part, CompressionLevel.Optimal, includeBaseDirectory: true));
                File.Move(part, zip, overwrite: true);
                items.Add(zip);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppPaths.LogEvent("Dropped folder could not be zipped", ex);
            }
        }
        return (items.ToArray(), zipParts, staging);
    }

    /// <summary>Deletes staged items, leftover zip parts, and the staging folder once empty.</summary>
    private void CleanupPreparedDropItems(string[] items, List<string> folderZipCleanup, string stagingCleanup)
    {
        foreach (var path in items.Concat(folderZipCleanup)) TryDeletePreparedPath(path);
        try
        {
            if (Directory.Exists(stagingCleanup) && !Directory.EnumerateFileSystemEntries(stagingCleanup).Any())
                Directory.Delete(stagingCleanup);
        }
        catch (IOException ex)
        {
            AppPaths.LogEvent("Drop staging folder kept", ex);
        }
    }

    /// <summary>Staged items stay for the send and are deleted with their outbox entry.</summary>
    private void QueueSourceCleanupForExplicitFileDelete(string[] items) =>
        _explicitDeleteSources.AddRange(items.Where(IsStagedDropPath).Except(_explicitDeleteSources));

    /// <summary>The path the user picked when it is not the file delivered (a link or alias); else null.</summary>
    private string? ResolveFileContextPath(string deliveryPath, string contextPath) =>
        string.IsNullOrWhiteSpace(contextPath)
        || string.Equals(Path.GetFullPath(contextPath), Path.GetFullPath(deliveryPath), StringComparison.Ordinal)
            ? null
            : contextPath;

    private static bool IsStagedDropPath(string path) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(DropStagingRoot) + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    // Only files inside the drop staging root are ever deleted: user files never are.
    private static void TryDeletePreparedPath(string path)
    {
        if (!IsStagedDropPath(path)) return;
        try
        {
            File.Delete(path);
        }
        catch (IOException ex)
        {
            AppPaths.LogEvent("Staged drop file kept", ex);
        }
    }
}
