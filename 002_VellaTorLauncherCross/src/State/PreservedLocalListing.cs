using Microsoft.Data.Sqlite;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// The local copies the folder's agent kept when a conflict was preserved: the rows its local state
/// database marks preserved_local, read from the folder's service directory.
/// </summary>
public sealed class PreservedLocalListing : IPreservedLocalListing
{
    // The agent keeps its per-folder state in this database, in the service directory's state folder.
    private static readonly string StateDatabaseName = Path.Combine("state", "local-state.db");

    private PreservedLocalListing(IReadOnlyList<string> relativePaths) => RelativePaths = relativePaths;

    public IReadOnlyList<string> RelativePaths { get; }

    public int TotalCount => RelativePaths.Count;

    /// <summary>The listing of one service directory; null when there is no state database or it cannot be read.</summary>
    public static PreservedLocalListing? TryRead(string serviceDirectoryPath)
    {
        var database = Path.Combine(serviceDirectoryPath, StateDatabaseName);
        if (!File.Exists(database)) return null;
        try
        {
            var connection = new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var sqlite = new SqliteConnection(connection.ToString());
            sqlite.Open();
            using var command = sqlite.CreateCommand();
            command.CommandText = "SELECT relative_path FROM file_state WHERE preserved_local = 1 ORDER BY relative_path";
            var paths = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read()) paths.Add(reader.GetString(0));
            return new PreservedLocalListing(paths);
        }
        catch (SqliteException)
        {
            return null;
        }
    }
}
