using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Volume;

namespace VellaTor.Agent;

/// <summary>Single-file state that holds identities or tokens is readable by the owning user only.</summary>
internal static class SingleFileStateWriter
{
    /// <summary>Creates the file when missing and restricts it to the owner (mode 600 off Windows, where the profile directory's ACL applies).</summary>
    public static void SetPrivateFileAcl(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using (new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}

/// <summary>
/// What a remote access session needs to find this agent again (the per-agent context file): the
/// agent, relay, folder, account and device, and the owner process that launched it.
/// </summary>
internal sealed record RemoteAccessContextPersistence(
    string? AgentInstanceId,
    string? ServerUrl,
    string? FolderId,
    string? UserId,
    string? DeviceId,
    string? RootFolder,
    int? OwnerPid,
    DateTimeOffset? OwnerProcessCreatedAtUtc)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static readonly RemoteAccessContextPersistence Empty = new(null, null, null, null, null, null, null, null);

    /// <summary>The stored context; a missing, empty or unreadable file gives <see cref="Empty"/>.</summary>
    public static RemoteAccessContextPersistence Load(string path)
    {
        if (!FolderSessionPathSafety.TryReadTextFile(path, out var text) || string.IsNullOrWhiteSpace(text)) return Empty;
        try
        {
            return JsonSerializer.Deserialize<RemoteAccessContextPersistence>(text, Json) ?? Empty;
        }
        catch (JsonException)
        {
            return Empty;
        }
    }

    public static void Save(string path, RemoteAccessContextPersistence context)
    {
        if (!FolderSessionPathSafety.TryWriteAtomicFile(path, JsonSerializer.Serialize(context, Json)))
            throw new IOException("Remote access context could not be written: " + Path.GetFileName(path));
        SingleFileStateWriter.SetPrivateFileAcl(path);
    }
}

/// <summary>Files a caller names that must lie inside the synced folder: checked without following links out of it.</summary>
internal static class FolderScopedLocalFileHandle
{
    public static bool Exists(string rootFolder, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path, root);
        if (!full.StartsWith(root, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)) return false;
        var info = new FileInfo(full);
        return info.Exists && info.LinkTarget is null;
    }
}

/// <summary>The order in which a folder's volumes are tried: those on the folder's own relay first (no other server named), then by server and id.</summary>
internal static class ParticipantFolderServerOrderer
{
    public static IReadOnlyList<SelectedFolderVolume> OrderForFolderServer(IReadOnlyList<SelectedFolderVolume> volumes)
        => volumes
            .OrderBy(v => string.IsNullOrWhiteSpace(v.ServerUrl) ? 0 : 1)
            .ThenBy(v => v.ServerUrl, StringComparer.Ordinal)
            .ThenBy(v => v.Id, StringComparer.Ordinal)
            .ToArray();
}

/// <summary>
/// The volume a passphrase folder lives on when the relay lists none: the id recovered into, or
/// discovered and written to, the agent's local configuration (<c>agent-config.json</c>).
/// </summary>
internal static class LocalVolumeRecovery
{
    public static async Task<string?> TryReadRecoveredOrDiscoveredVolumeIdAsync()
    {
        var path = Path.Combine(CoreProductConstants.LocalData.AppPaths().RootPath, CoreProductConstants.LocalData.ConfigurationFileName);
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            using var config = await JsonDocument.ParseAsync(stream);
            foreach (var name in new[] { "recoveredVolumeId", "discoveredVolumeId", "volumeId" })
            {
                if (config.RootElement.ValueKind == JsonValueKind.Object
                    && config.RootElement.TryGetProperty(name, out var value)
                    && value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(value.GetString()))
                    return value.GetString();
            }
            return null;
        }
        catch (JsonException ex)
        {
            throw new VolumeMetadataException(VolumeMetadataException.PublicReasons.LocalUnreadable, "The local configuration is not valid JSON.", ex);
        }
    }
}
