using System.Text.Json;

namespace VellaTor.Core.Folders;

/// <summary>
/// The role hand-off file: the launcher writes the signed-in member's authoritative role in a
/// folder, and that folder's agent reads it before it allows local writes (it stays read-only,
/// "fail-closed", until a role for its own folder and member is there).
/// Shape: <c>{"FolderId":"..","UserId":"..","Role":"owner|editor|reader|..","WrittenAtUtc":".."}</c>.
/// </summary>
public static class FolderRoleHandoff
{
    private sealed record Document(string FolderId, string UserId, string Role, DateTimeOffset WrittenAtUtc);

    /// <summary>
    /// The role written for exactly this folder and member (user ids compare case-insensitively),
    /// or null when the file is missing, unreadable, or about someone else.
    /// </summary>
    public static string? TryRead(string path, string folderId, string? userId)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(userId))
            return null;
        try
        {
            if (!File.Exists(path)) return null;
            var doc = JsonSerializer.Deserialize<Document>(File.ReadAllText(path));
            if (doc is null
                || !string.Equals(doc.FolderId, folderId, StringComparison.Ordinal)
                || !string.Equals(doc.UserId, userId.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(doc.Role))
                return null;
            return doc.Role.Trim().ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes the file atomically (temp file, then replace). False when it could not be written.</summary>
    public static bool TryWrite(string path, string folderId, string userId, string role)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folderId)
            || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(role))
            return false;
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(temp, JsonSerializer.Serialize(
                new Document(folderId, userId.Trim(), role.Trim().ToLowerInvariant(), DateTimeOffset.UtcNow)));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return false;
        }
    }
}
