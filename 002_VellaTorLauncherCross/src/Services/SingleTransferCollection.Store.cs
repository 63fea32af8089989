using System.IO.Compression;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What a collection upload sends: the packed collection and how many files it holds.</summary>
internal sealed record CollectionAnnouncement(string CiphertextPath, int FileCount);

/// <summary>
/// The single-link collection store: files are staged under their logical names, packed into one
/// announcement for the link, and once the relay took it a local manifest under the relay code
/// lists the collection. Disposing drops the staging folder, never the manifest.
/// </summary>
internal sealed partial class SingleTransferCollection : IDisposable
{
    private string? _storeDirectory;
    private string _code = "";
    private string _link = "";
    private string _collectionName = "";
    private readonly List<string> _storedFiles = [];

    internal static string ManifestDirectory => LauncherRuntimeOptions.GetVellaTorPath("share-manifests");

    /// <summary>The local manifest written by CompleteAsync.</summary>
    internal string ResultManifestPath { get; private set; } = "";

    private string FilesDirectory => Path.Combine(_storeDirectory!, "files");

    internal static Task<SingleTransferCollection> CreateAsync(string code, string link, string collectionName)
    {
        var store = new SingleTransferCollection([], default, "")
        {
            _storeDirectory = LauncherRuntimeOptions.GetVellaTorPath("collection-staging", Guid.NewGuid().ToString("N")),
            _code = code,
            _link = link,
            _collectionName = collectionName,
        };
        Directory.CreateDirectory(store.FilesDirectory);
        return Task.FromResult(store);
    }

    /// <summary>Copies a file into the collection under its logical path; a path leaving the collection is refused.</summary>
    internal async Task StoreFileAsync(string sourcePath, string logicalName)
    {
        var root = Path.GetFullPath(FilesDirectory) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(root, logicalName.Replace('\\', '/').TrimStart('/')));
        if (!target.StartsWith(root, StringComparison.Ordinal))
            throw new InvalidOperationException("Collection path leaves the collection: " + logicalName);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using (var source = File.OpenRead(sourcePath))
        await using (var copy = File.Create(target))
            await source.CopyToAsync(copy);
        lock (_storedFiles) _storedFiles.Add(Path.GetRelativePath(root, target).Replace('\\', '/'));
    }

    /// <summary>Packs the stored files with a collection.json header (format version, sequence) into one file.</summary>
    internal async Task<CollectionAnnouncement> BuildAnnouncementAsync(int version, int sequence)
    {
        var path = Path.Combine(_storeDirectory!, $"announcement-{sequence}.zip");
        string[] files;
        lock (_storedFiles) files = _storedFiles.ToArray();
        File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            var header = zip.CreateEntry("collection.json");
            await using (var stream = header.Open())
                await JsonSerializer.SerializeAsync(stream, new { version, sequence, code = _code, name = _collectionName, files });
            foreach (var file in files)
                zip.CreateEntryFromFile(Path.Combine(FilesDirectory, file), "files/" + file);
        }
        return new CollectionAnnouncement(path, files.Length);
    }

    /// <summary>Writes the local manifest of the collection under the relay code it landed at.</summary>
    internal async Task CompleteAsync(string relayCode)
    {
        Directory.CreateDirectory(ManifestDirectory);
        var path = LauncherApp.ShareManifestPath(relayCode);
        string[] files;
        lock (_storedFiles) files = _storedFiles.ToArray();
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new CollectionManifest(relayCode, _code, _link, _collectionName, files)));
        ResultManifestPath = path;
    }

    /// <summary>The files the local manifest of the relay code lists; none without a manifest.</summary>
    internal static async Task<IReadOnlyList<string>> ListFilesAsync(string relayCode)
    {
        var path = LauncherApp.ShareManifestPath(relayCode);
        if (!File.Exists(path)) return [];
        var manifest = JsonSerializer.Deserialize<CollectionManifest>(await File.ReadAllTextAsync(path));
        return manifest?.Files ?? [];
    }

    /// <summary>The link the local manifest of the relay code records; null without a manifest.</summary>
    internal static string? TryReadManifestLink(string relayCode)
    {
        var path = LauncherApp.ShareManifestPath(relayCode);
        return File.Exists(path) ? JsonSerializer.Deserialize<CollectionManifest>(File.ReadAllText(path))?.Link : null;
    }

    public void Dispose()
    {
        var directory = Interlocked.Exchange(ref _storeDirectory, null);
        if (directory is null || !Directory.Exists(directory)) return;
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
            // A file still held open by a running copy keeps the folder; it is left behind.
        }
    }

    private sealed record CollectionManifest(string RelayCode, string Code, string Link, string CollectionName, string[] Files);
}
