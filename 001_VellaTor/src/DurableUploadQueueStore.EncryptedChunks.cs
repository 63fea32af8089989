internal sealed partial class DurableUploadQueueStore
{
    /// <summary>
    /// Forgets what an encrypted session kept to resume one chunk (its wire slice identity) once
    /// the relay confirmed that chunk, so a later resume never re-sends or re-checks it.
    /// </summary>
    internal void RemoveEncryptedChunkResumeState(string relativePath, int chunkIndex)
    {
        lock (_gate)
        {
            WithReopenRetry(() =>
            {
                using var command = _connection.CreateCommand();
                command.CommandText = """
                    CREATE TABLE IF NOT EXISTS upload_queue_encrypted_chunk_resume (
                      relative_path TEXT NOT NULL,
                      chunk_index INTEGER NOT NULL,
                      wire_sha256 TEXT NOT NULL,
                      PRIMARY KEY(relative_path, chunk_index)
                    );
                    DELETE FROM upload_queue_encrypted_chunk_resume WHERE relative_path = $path AND chunk_index = $chunk;
                    """;
                command.Parameters.AddWithValue("$path", relativePath);
                command.Parameters.AddWithValue("$chunk", chunkIndex);
                return command.ExecuteNonQuery();
            });
        }
    }
}
