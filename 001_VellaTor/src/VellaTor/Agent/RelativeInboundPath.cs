namespace VellaTor.Agent;

/// <summary>
/// A relay-relative path checked for safe use under the folder root: not rooted, no empty, "." or
/// ".." segment, no NUL. Canonical joins the segments with '/'. On Windows '\' also separates.
/// </summary>
internal sealed class RelativeInboundPath
{
    private static readonly char[] Separators = OperatingSystem.IsWindows() ? ['/', '\\'] : ['/'];

    private RelativeInboundPath(IReadOnlyList<string> segments)
    {
        Segments = segments;
        Canonical = string.Join('/', segments);
    }

    public string Canonical { get; }
    public IReadOnlyList<string> Segments { get; }
    public string Leaf => Segments[^1];

    public static RelativeInboundPath Parse(string relativePath)
        => TryParse(relativePath, out var parsed)
            ? parsed
            : throw new UnsafeInboundMutationPathException(relativePath ?? string.Empty);

    public static bool TryParse(string relativePath, out RelativeInboundPath parsed)
    {
        parsed = null!;
        if (string.IsNullOrEmpty(relativePath) || relativePath.Contains('\0') || Path.IsPathRooted(relativePath))
            return false;
        var segments = relativePath.Split(Separators);
        if (segments.Any(segment => segment is "" or "." or ".."))
            return false;
        parsed = new RelativeInboundPath(segments);
        return true;
    }

    public override string ToString() => Canonical;
}
