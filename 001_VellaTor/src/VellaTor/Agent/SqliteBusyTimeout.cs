using Microsoft.Data.Sqlite;

namespace VellaTor.Agent;

/// <summary>
/// Makes a connection wait for a competing writer (the launcher, a one-shot command) instead of
/// failing at once with SQLITE_BUSY.
/// </summary>
internal static class SqliteBusyTimeout
{
    public const int Milliseconds = 5000;

    public static void Apply(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA busy_timeout = {Milliseconds};";
        command.ExecuteNonQuery();
    }
}
