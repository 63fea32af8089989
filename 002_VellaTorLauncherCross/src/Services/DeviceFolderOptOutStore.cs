using System.IO;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Folders the user removed from this device, kept on disk so a later discovery pass does not
/// bring them back. Record and Forget report whether the change reached the file.
/// </summary>
internal sealed class DeviceFolderOptOutStore
{
    private readonly object _gate = new();
    private readonly string _path;
    private HashSet<string>? _ids;

    internal DeviceFolderOptOutStore(string path) => _path = path;

    internal bool Contains(string folderId)
    {
        lock (_gate) return Load().Contains(folderId.Trim());
    }

    internal bool Record(string folderId) => Change(ids => ids.Add(folderId.Trim()));

    internal bool Forget(string folderId) => Change(ids => ids.Remove(folderId.Trim()));

    private bool Change(Func<HashSet<string>, bool> change)
    {
        lock (_gate)
        {
            var ids = Load();
            if (!change(ids)) return true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(ids.Order(StringComparer.OrdinalIgnoreCase)));
                File.Move(temp, _path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file is the truth: drop the cache so the next read sees what was kept.
                _ids = null;
                return false;
            }
        }
    }

    private HashSet<string> Load()
    {
        if (_ids is not null) return _ids;
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_path) && JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path)) is { } stored)
                ids.UnionWith(stored.Where(id => !string.IsNullOrWhiteSpace(id)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return _ids = ids;
    }
}
