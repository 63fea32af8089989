using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Paths, listings and replies of the relayed browse service. With one root, request paths are relative to it;
/// with several (the own-account picker), the first path segment names the root by its folder name and the
/// empty path lists the roots themselves.
/// </summary>
internal partial class Program
{
    private sealed record BrowseResultBody(bool Ok, string? Error, List<AgentBrowseEntry>? Entries);

    /// <summary>
    /// Posts the answer to one browse request. A request past <paramref name="requestExpiresAtUtc"/>, or one the
    /// relay no longer holds, throws <see cref="BrowseRequestGoneException"/>; any other refusal throws.
    /// </summary>
    internal static async Task PostResultAsync(
        HttpClient http,
        string serverUrl,
        string deviceId,
        string accessToken,
        string? requestId,
        bool ok,
        string? error,
        List<AgentBrowseEntry>? entries,
        CancellationToken cancellationToken,
        DateTimeOffset? requestExpiresAtUtc = null)
    {
        if (requestExpiresAtUtc is { } expiry && expiry <= DateTimeOffset.UtcNow)
        {
            throw new BrowseRequestGoneException("the request expired before its answer was ready");
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{serverUrl.TrimEnd('/')}/browse/{Uri.EscapeDataString(requestId ?? string.Empty)}/result");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        ClientVersionInfo.Stamp(request);
        request.Content = JsonContent.Create(new BrowseResultBody(ok, error, entries), options: JsonSerializerOptions.Web);
        using var response = await http.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.StatusCode == HttpStatusCode.Gone
            || (response.StatusCode == HttpStatusCode.NotFound && body.Contains("browse_request_not_found", StringComparison.Ordinal)))
        {
            throw new BrowseRequestGoneException($"the relay answered HTTP {(int)response.StatusCode}");
        }

        throw new HttpRequestException($"Browse result post failed: HTTP {(int)response.StatusCode}", null, response.StatusCode);
    }

    /// <summary>A folder's own exclude patterns ("a;*.tmp;b/") as a case-insensitive set.</summary>
    private static IReadOnlySet<string> BuildFolderExcludeSet(string? excludePatterns) =>
        new HashSet<string>(
            (excludePatterns ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The full path of an existing entry. Null with a null error when it does not exist; null with an error when
    /// the path is malformed or crosses a link.
    /// </summary>
    internal static string? ResolveBrowsePath(IReadOnlyList<string> roots, string relativePath, out string? error)
    {
        error = null;
        if (SelectBrowseRoot(roots, relativePath) is not var (root, rest))
        {
            return null;
        }

        if (rest.Length == 0)
        {
            return Directory.Exists(root) ? Path.GetFullPath(root) : null;
        }

        var resolved = RootedPathGuard.ResolveExistingPath(root, rest, out var failure);
        if (failure == RootedPathResolutionFailure.Invalid)
        {
            error = "Invalid path.";
        }

        return resolved;
    }

    /// <summary>
    /// The full path at which a folder may be created. The root itself and the agent's service directory are
    /// never targets, and no existing link is crossed.
    /// </summary>
    private static string? ResolveBrowseMutationPath(IReadOnlyList<string> roots, string relativePath, out string? error)
    {
        error = "Invalid path.";
        if (SelectBrowseRoot(roots, relativePath) is not var (root, rest)
            || rest.Length == 0
            || SyncPathSafety.IsServiceRelativePath(rest))
        {
            return null;
        }

        var resolved = RootedPathGuard.ResolvePathForCreate(root, rest, out _);
        if (resolved is not null)
        {
            error = null;
        }

        return resolved;
    }

    /// <summary>
    /// The entries of a folder, directories first; links and the agent's service directory are left out. Null
    /// with an error when the folder is missing or cannot be read.
    /// </summary>
    private static List<AgentBrowseEntry>? ListBrowseEntries(IReadOnlyList<string> roots, string relativePath, out string? error)
    {
        error = null;
        if (roots.Count > 1 && relativePath.Length == 0)
        {
            return roots.Where(Directory.Exists)
                .Select(root => new AgentBrowseEntry(BrowseRootName(root), BrowseRootName(root), IsDirectory: true, SizeBytes: 0,
                    ModifiedAtUtc: FormatModified(Directory.GetLastWriteTimeUtc(root))))
                .ToList();
        }

        var directory = ResolveBrowsePath(roots, relativePath, out var resolveError);
        if (directory is null || !Directory.Exists(directory))
        {
            error = resolveError ?? "Folder not found.";
            return null;
        }

        try
        {
            return new DirectoryInfo(directory).EnumerateFileSystemInfos()
                .Where(info => info.LinkTarget is null && !SyncPathSafety.IsServiceDirectorySegment(info.Name))
                .Select(info => new AgentBrowseEntry(
                    info.Name,
                    relativePath.Length == 0 ? info.Name : $"{relativePath}/{info.Name}",
                    IsDirectory: info is DirectoryInfo,
                    SizeBytes: info is FileInfo file ? file.Length : 0,
                    ModifiedAtUtc: FormatModified(info.LastWriteTimeUtc)))
                .OrderByDescending(entry => entry.IsDirectory)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = RemoteBrowseErrorMessage.For(exception, OperatingSystem.IsMacOS());
            return null;
        }
    }

    private static (string Root, string Relative)? SelectBrowseRoot(IReadOnlyList<string> roots, string relativePath)
    {
        if (roots.Count == 1)
        {
            return (roots[0], relativePath);
        }

        var slash = relativePath.IndexOf('/');
        var head = slash < 0 ? relativePath : relativePath[..slash];
        var root = roots.FirstOrDefault(candidate => head.Length > 0 && string.Equals(BrowseRootName(candidate), head, StringComparison.Ordinal));
        return root is null ? null : (root, slash < 0 ? string.Empty : relativePath[(slash + 1)..]);
    }

    private static string BrowseRootName(string root) => Path.GetFileName(Path.TrimEndingDirectorySeparator(root));

    private static string FormatModified(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToString("O", System.Globalization.CultureInfo.InvariantCulture);
}
