using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What account-key teardown removed, could not remove, or could not check.</summary>
public sealed record AccountKeyMaterialTeardownReport(
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string>? Retained = null)
{
    /// <summary>True only when nothing failed to be removed.</summary>
    public bool Complete => Failed.Count == 0;
}

/// <summary>
/// Deletes the account's sender, folder, binding and clipboard key material.
/// </summary>
public static class AccountKeyMaterialTeardown
{
    /// <summary>True when <paramref name="candidate"/> resolves to a path below <paramref name="root"/>.</summary>
    private static bool IsInside(string root, string candidate)
    {
        // GetFullPath resolves ".." segments, so a candidate is judged by where it ends up, not by
        // how it is spelled.
        var full = Path.GetFullPath(candidate);
        // The appended separator keeps the root itself out and stops prefix siblings from
        // matching: root "/a/keys" rejects "/a/keys2/x". The match is ordinal and case-sensitive,
        // so root must already be a full path with no trailing separator.
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Deletes the key directories and key files directly under <paramref name="root"/>. A name is
    /// reported removed once it is gone, failed when it could not be deleted; paths that resolve
    /// outside the root are left alone.
    /// </summary>
    public static AccountKeyMaterialTeardownReport Purge(string root)
    {
        var removed = new List<string>();
        var failed = new List<string>();
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!Directory.Exists(fullRoot)) return new(removed, failed);
        foreach (var name in KeyDirectories)
        {
            var directory = Path.Combine(fullRoot, name);
            if (!Directory.Exists(directory) || !IsInside(fullRoot, directory)) continue;
            try
            {
                // A linked directory loses only its link; what it points at is not ours to delete.
                Directory.Delete(directory, recursive: new DirectoryInfo(directory).LinkTarget is null);
                removed.Add(name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(name);
            }
        }
        foreach (var pattern in KeyFilePatterns)
        {
            foreach (var file in Directory.EnumerateFiles(fullRoot, pattern))
            {
                if (!IsInside(fullRoot, file)) continue;
                var name = Path.GetFileName(file);
                try
                {
                    File.Delete(file);
                    removed.Add(name);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    failed.Add(name);
                }
            }
        }
        if (failed.Count > 0)
            Telemetry.CaptureNotice("account key material could not be fully removed (" + failed.Count + " item(s))",
                "account-teardown", new[] { "account-key-material-purge-incomplete" });
        return new(removed, failed);
    }

    /// <summary>Directories that hold key material.</summary>
    internal static readonly string[] KeyDirectories =
    [
        "mac-own-key-preparations-v1",
        "folder-keys",
        "folder-roles",
        "contact-security-v2",
    ];

    /// <summary>File name patterns of stored account, folder and clipboard keys.</summary>
    internal static readonly string[] KeyFilePatterns =
    [
        "secret-account-key_*.dat",
        "secret-account-key_*.dpapi",
        "secret-folder-key_*.dat",
        "secret-folder-key_*.dpapi",
        "secret-clipboard-key.dat",
        "secret-clipboard-key.dpapi",
    ];
}
