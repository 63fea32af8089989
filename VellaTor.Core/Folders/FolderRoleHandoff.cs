using System.Text.Json;

namespace VellaTor.Core.Folders;

/// <summary>
/// The member's role in a folder as the launcher hands it to the folder's agent: a small JSON file
/// <c>{"folderId": "...", "userId": "...", "role": "owner"}</c>. The agent trusts it only for the
/// folder and member it was written for.
/// </summary>
public static class FolderRoleHandoff
{
    /// <summary>The role in the handoff at <paramref name="path"/>, or null when it is missing, unreadable or for another folder or member.</summary>
    public static string? TryRead(string path, string folderId, string userId)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !string.Equals(Text(root, "folderId"), folderId, StringComparison.Ordinal)
                || !string.Equals(Text(root, "userId"), userId, StringComparison.Ordinal))
                return null;
            var role = Text(root, "role")?.Trim();
            return string.IsNullOrEmpty(role) ? null : role;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the handoff atomically (temp file, then replace), as the launcher does before it
    /// starts or resumes the folder's agent. False when it could not be written.
    /// </summary>
    public static bool TryWrite(string path, string folderId, string userId, string role)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(folderId)
            || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(role))
            return false;
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(temp, JsonSerializer.Serialize(new { folderId, userId, role = role.Trim() }));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
