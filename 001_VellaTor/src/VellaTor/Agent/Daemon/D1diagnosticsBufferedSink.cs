namespace VellaTor.Agent;

/// <summary>
/// Buffers runtime diagnostics lines and appends them to the cache file in segments of at most
/// <c>maxSegmentBytes</c> (a full segment moves to <c>&lt;file&gt;.1</c>). Writes only while this
/// process holds the cache's lease; the anchor callbacks run before a method change, after a
/// provenance line, and before a source is opened.
/// </summary>
internal sealed class D1diagnosticsBufferedSink(
    IDisposable? lease,
    string path,
    int maxSegmentBytes,
    DiagnosticsFolderContext folder,
    Action<string> beforeMethodChange,
    Action<string> afterProvenance,
    Action<string> prepareOpen)
{
    private readonly object _gate = new();
    private readonly List<string> _pending = [];
    private string? _method;

    public bool Writes => lease is not null;

    public void Record(string method, string line)
    {
        if (!Writes) return;
        lock (_gate)
        {
            if (!string.Equals(method, _method, StringComparison.Ordinal))
            {
                Flush();
                beforeMethodChange(method);
                _method = method;
            }
            _pending.Add($"{DateTimeOffset.UtcNow:O} folder={folder.FolderId ?? "-"} e2e={folder.E2eEnabled} {method}: {line}");
        }
    }

    public void RecordProvenance(string identity)
    {
        Record("provenance", identity);
        Flush();
        afterProvenance(identity);
    }

    public void OpenSource(string sourcePath)
    {
        prepareOpen(sourcePath);
        Record("open", sourcePath);
    }

    public void Flush()
    {
        if (!Writes) return;
        lock (_gate)
        {
            if (_pending.Count == 0) return;
            var text = string.Concat(_pending.Select(l => l + "\n"));
            _pending.Clear();
            if (File.Exists(path) && new FileInfo(path).Length + text.Length > maxSegmentBytes) File.Move(path, path + ".1", overwrite: true);
            File.AppendAllText(path, text);
        }
    }
}
