using VellaTor.Agent;

internal partial class Program
{
    /// <summary>A body-less request; a fresh message per call, so a retry never resends one.</summary>
    internal static Task<HttpResponseMessage> SendRequestAsync(HttpMethod method, string url, HttpClient httpClient, CancellationToken cancellationToken)
        => httpClient.SendAsync(new HttpRequestMessage(method, url), cancellationToken);

    /// <summary>
    /// The synced folder holding targetPath: one directory up per segment of its relative path
    /// ("docs/x.txt" at /f/docs/x.txt gives /f).
    /// </summary>
    internal static string ResolveConflictCopyRoot(string targetPath, string relativePath)
    {
        var directory = Path.GetFullPath(targetPath);
        foreach (var _ in RelativeInboundPath.Parse(relativePath).Segments)
            directory = Path.GetDirectoryName(directory) ?? throw new UnsafeInboundMutationPathException(relativePath);
        return directory;
    }
}
