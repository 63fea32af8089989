using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.Trash;

namespace VellaTor.AgentHost;

/// <summary>
/// The running folder's version history: the local trash that keeps displaced versions, and the
/// rename lineage (which path a version was renamed from, at which committed version and by whom)
/// appended as JSON lines to <c>rename-history.jsonl</c> in the history directory. Both are set
/// once the daemon has opened its service directory; before that, nothing is captured.
/// </summary>
internal static class VersionHistoryContext
{
    public const string RenameHistoryFileName = "rename-history.jsonl";

    private static readonly object Gate = new();
    private static string? _historyDirectory;

    public static LocalTrashStore? Trash { get; private set; }

    public static void Configure(LocalTrashStore trash, string historyDirectory)
    {
        lock (Gate)
        {
            Trash = trash;
            _historyDirectory = historyDirectory;
        }
    }

    public static void RecordRename(string sourceRelativePath, string relativePath, string contentHash, int committedVersion, VersionAttribution attribution)
    {
        lock (Gate)
        {
            if (_historyDirectory is null) return;
            var line = JsonSerializer.Serialize(new
            {
                from = sourceRelativePath,
                to = relativePath,
                hash = contentHash,
                version = committedVersion,
                uploadedBy = attribution.UploadedBy,
                actedBy = attribution.ActedBy,
                atUtc = DateTimeOffset.UtcNow,
            });
            try
            {
                Directory.CreateDirectory(_historyDirectory);
                File.AppendAllText(Path.Combine(_historyDirectory, RenameHistoryFileName), line + "\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine("[sync][VERSIONS] rename history not recorded: " + ex.GetType().Name);
            }
        }
    }
}
