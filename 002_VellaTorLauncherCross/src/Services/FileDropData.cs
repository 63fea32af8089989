using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Local files and folders carried by a drag from outside the app.</summary>
internal static class FileDropData
{
    public static bool HasFiles(IDataTransfer data) => data.Contains(DataFormat.File);

    /// <summary>Each dropped item with a local path, as (path, name).</summary>
    public static IReadOnlyList<(string Path, string Name)> Read(IDataTransfer data) =>
        (data.TryGetFiles() ?? [])
            .Select(item => (Path: item.TryGetLocalPath(), item.Name))
            .Where(item => !string.IsNullOrWhiteSpace(item.Path))
            .Select(item => (item.Path!, item.Name))
            .ToArray();
}
