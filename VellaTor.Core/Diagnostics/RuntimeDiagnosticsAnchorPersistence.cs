namespace VellaTor.Core.Diagnostics;

/// <summary>
/// The anchor beside a runtime diagnostics cache file (<c>&lt;file&gt;.anchor</c>): the last method,
/// provenance identity and opened source path, written before the cache moves on so a reader can
/// tell which part of the cache belongs to which run and source.
/// </summary>
public static class RuntimeDiagnosticsAnchorPersistence
{
    public static string AnchorPath(string diagnosticsPath) => diagnosticsPath + ".anchor";

    public static void BeforeMethodChange(string diagnosticsPath, string method) => Write(diagnosticsPath, "method", method);

    public static void AfterProvenance(string diagnosticsPath, string identity) => Write(diagnosticsPath, "provenance", identity);

    public static void PrepareOpen(string diagnosticsPath, string sourcePath) => Write(diagnosticsPath, "source", sourcePath);

    /// <summary>The anchor's entries (key → value); empty when there is no anchor.</summary>
    public static IReadOnlyDictionary<string, string> Read(string diagnosticsPath)
    {
        var path = AnchorPath(diagnosticsPath);
        if (!File.Exists(path)) return new Dictionary<string, string>();
        return File.ReadAllLines(path).Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1], StringComparer.Ordinal);
    }

    private static void Write(string diagnosticsPath, string key, string value)
    {
        var entries = new Dictionary<string, string>(Read(diagnosticsPath), StringComparer.Ordinal)
        {
            [key] = value.Replace('\n', ' '),
            ["at"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        var path = AnchorPath(diagnosticsPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path + ".tmp", entries.Select(e => e.Key + "=" + e.Value));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
