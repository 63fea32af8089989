using System.Security.Cryptography;
using VellaTor.Core.Paths;

namespace VellaTor.Core.Crypto;

/// <summary>
/// How the launcher hands a folder key to the folder's agent: a file holding the key in base64,
/// readable by the user only. The agent reads the file named by VELLATOR_FOLDER_KEY_PATH, or else
/// <c>state/folder-key</c> in the folder's service directory.
/// </summary>
public static class FolderKeyHandoff
{
    public const string PathVariable = "VELLATOR_FOLDER_KEY_PATH";
    public const string FileName = "folder-key";

    /// <summary>The key configured for a folder, or null when none is handed over or it is unreadable.</summary>
    public static FolderKey? TryReadConfigured(string folderRoot)
    {
        var configured = Environment.GetEnvironmentVariable(PathVariable);
        return TryReadPath(string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot), "state", FileName)
            : configured);
    }

    public static FolderKey? TryReadPath(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bytes = Convert.FromBase64String(File.ReadAllText(path).Trim());
            try { return bytes.Length == FolderKey.SizeBytes ? FolderKey.FromBytes(bytes) : null; }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Writes the key atomically; on Unix the file is created readable by its owner only.</summary>
    public static void WriteToPath(string path, FolderKey key)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        var temp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using (var writer = new StreamWriter(temp, System.Text.Encoding.ASCII, options))
                writer.Write(Convert.ToBase64String(key.AsSpan()));
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }
}
