using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The files a drag carries, as the send and drop paths take them.</summary>
internal static class FileDropData
{
    public static bool HasFiles(IDataTransfer? data) => data?.Contains(DataFormat.File) == true;

    /// <summary>
    /// One (local path, display name) pair per dropped item, in drop order. An item with no local
    /// path keeps an empty path, so the file checks report it instead of it vanishing.
    /// </summary>
    public static IReadOnlyList<(string, string)> Read(IDataTransfer? data) =>
        data?.TryGetFiles() is { } items
            ? items.Select(item => (item.TryGetLocalPath() ?? string.Empty, item.Name)).ToArray()
            : [];
}
