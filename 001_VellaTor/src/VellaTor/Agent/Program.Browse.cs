using System.Net.Http.Headers;
using System.Net.Http.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Path resolution and replies of remote browse. With one root, browse paths are relative to it;
/// with several (the own-account picker) the first segment names a root by its folder name and the
/// top level lists the roots. Every path is resolved without following links.
/// </summary>
internal partial class Program
{
    /// <summary>Splits a browse path into its root and the path below it; false when no root matches.</summary>
    internal static bool TrySplitBrowsePath(IReadOnlyList<string> roots, string relativePath, out string root, out string rootRelative)
    {
        var path = relativePath.Replace('\\', '/').Trim('/');
        if (roots.Count == 1)
        {
            (root, rootRelative) = (roots[0], path);
            return true;
        }
        var slash = path.IndexOf('/');
        var head = slash < 0 ? path : path[..slash];
        root = roots.FirstOrDefault(candidate => string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(candidate)), head, StringComparison.Ordinal)) ?? string.Empty;
        rootRelative = slash < 0 ? string.Empty : path[(slash + 1)..];
        return root.Length > 0;
    }

    /// <summary>The existing file or folder a browse path names, or null with a user-facing error.</summary>
    private static string? ResolveBrowsePath(IReadOnlyList<string> roots, string relativePath, out string? error)
    {
        error = null;
        if (!TrySplitBrowsePath(roots, relativePath, out var root, out var rootRelative))
        {
            error = "Folder not found.";
            return null;
        }
        if (rootRelative.Length == 0) return Path.GetFullPath(root);
        var resolved = RootedPathGuard.ResolveExistingPath(root, rootRelative, out var failure);
        if (resolved is null)
            error = failure == RootedPathResolutionFailure.Invalid ? "Invalid path." : "File not found.";
        return resolved;
    }

    /// <summary>The path a browse mutation may write (never a root itself), or null with an error.</summary>
    private static string? ResolveBrowseMutationPath(IReadOnlyList<string> roots, string relativePath, out string? error)
    {
        error = null;
        if (!TrySplitBrowsePath(roots, relativePath, out var root, out var rootRelative) || rootRelative.Length == 0)
        {
            error = "Invalid path.";
            return null;
        }
        var resolved = RootedPathGuard.ResolvePathForCreate(root, rootRelative, out _);
        if (resolved is null) error = "Invalid path.";
        return resolved;
    }

    /// <summary>The entries of a browsed folder (the roots at the picker's top level), or null with
    /// an error.</summary>
    private static List<AgentBrowseEntry>? ListBrowseEntries(IReadOnlyList<string> roots, string relativePath, out string? error)
    {
        error = null;
        if (roots.Count > 1 && relativePath.Trim('/').Length == 0)
            return roots.Where(Directory.Exists).Select(root => new AgentBrowseEntry(
                Path.GetFileName(Path.TrimEndingDirectorySeparator(root)),
                Path.GetFileName(Path.TrimEndingDirectorySeparator(root)),
                true,
                0,
                Directory.GetLastWriteTimeUtc(root).ToString("O"))).ToList();
        var directory = ResolveBrowsePath(roots, relativePath, out error);
        if (directory is null || !Directory.Exists(directory))
        {
            error = "Folder not found.";
            return null;
        }
        var prefix = relativePath.Trim('/');
        var entries = new List<AgentBrowseEntry>();
        foreach (var info in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            // Links are not followed, so they are not listed either.
            if (info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            var isDirectory = info is DirectoryInfo;
            entries.Add(new AgentBrowseEntry(
                info.Name,
                prefix.Length == 0 ? info.Name : prefix + "/" + info.Name,
                isDirectory,
                isDirectory ? 0 : ((FileInfo)info).Length,
                info.LastWriteTimeUtc.ToString("O")));
        }
        return entries;
    }

    /// <summary>
    /// Posts the answer to a browse request. A relay that no longer holds the request raises
    /// BrowseRequestGoneException; any other refusal raises HttpRequestException.
    /// </summary>
    private static async Task PostResultAsync(
        HttpClient http,
        string serverUrl,
        string deviceId,
        string accessToken,
        string requestId,
        bool ok,
        string? error,
        List<AgentBrowseEntry>? entries,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{serverUrl.TrimEnd('/')}/browse/{Uri.EscapeDataString(requestId)}/result")
        {
            Content = JsonContent.Create(new { ok, error, entries }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        using var response = await http.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && body.Contains("browse_request_not_found", StringComparison.Ordinal))
            throw new BrowseRequestGoneException("the relay no longer holds this request");
        throw new HttpRequestException($"Browse result was refused: HTTP {(int)response.StatusCode}", null, response.StatusCode);
    }
}
