namespace VellaTor.Core.Sync;

/// <summary>
/// Binds partial download files to the exact object they came from. Part bytes are kept for a
/// resume only while the relay names the same strong ETag they were fetched under; a weak or
/// missing validator never vouches for old bytes.
/// </summary>
public static class DownloadResumeValidator
{
    /// <summary>The strong ETag of a response (quotes kept), or null when it is weak or absent.</summary>
    public static string? StrongTagOf(HttpResponseMessage response)
    {
        var tag = response.Headers.ETag;
        return tag is null || tag.IsWeak || string.IsNullOrEmpty(tag.Tag) ? null : tag.Tag;
    }

    /// <summary>
    /// A chunk request for an object fetched under <paramref name="strongTag"/> must hit that same
    /// object: with If-Match the relay refuses (412) instead of serving bytes of a newer version.
    /// </summary>
    public static void ApplyChunk(HttpRequestMessage request, string? strongTag)
    {
        if (strongTag is null) return;
        request.Headers.IfMatch.Clear();
        request.Headers.IfMatch.Add(new System.Net.Http.Headers.EntityTagHeaderValue(strongTag));
    }

    /// <summary>Earlier parts are reusable only when both the recorded and the probed tag exist and match.</summary>
    public static bool ChunkPartsReusable(string? recordedTag, string? probeTag) =>
        recordedTag is not null && probeTag is not null && string.Equals(recordedTag, probeTag, StringComparison.Ordinal);

    /// <summary>The tag recorded beside the parts, or null when there is none (or the path leaves the root).</summary>
    public static string? Read(string downloadsRoot, string indexPath)
    {
        if (!InsideRoot(downloadsRoot, indexPath)) return null;
        try
        {
            string text = File.ReadAllText(indexPath).Trim();
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Records the tag the parts now belong to (write-then-rename, so a crash leaves the old record
    /// or the new one). False when nothing could be recorded, including when there is no strong
    /// tag: then the parts have no owner.
    /// </summary>
    public static bool Write(string downloadsRoot, string indexPath, string? strongTag)
    {
        if (!InsideRoot(downloadsRoot, indexPath)) return false;
        Delete(downloadsRoot, indexPath);
        if (strongTag is null) return false;
        string temp = indexPath + ".tmp";
        try
        {
            File.WriteAllText(temp, strongTag);
            File.Move(temp, indexPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    public static void Delete(string downloadsRoot, string indexPath)
    {
        if (!InsideRoot(downloadsRoot, indexPath)) return;
        try
        {
            File.Delete(indexPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool InsideRoot(string root, string path)
    {
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(fullRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
