namespace VellaTor.Agent;

internal sealed partial class LocalStateStore
{
    /// <summary>
    /// True when the local record of the path already declares this uploaded content: its synced
    /// hash is the upload's hash and, when both sides know one, its content sample is the local
    /// fast hash the scan recorded for the queued bytes.
    /// </summary>
    internal bool DeclaredDurableUploadMatchesRecord(string relativePath, string contentHash, string? localXxHash)
        => Get(relativePath) is { } record
           && string.Equals(record.LastSyncedHash, contentHash, StringComparison.OrdinalIgnoreCase)
           && (localXxHash is null || record.ContentSample is null
               || string.Equals(record.ContentSample, localXxHash, StringComparison.OrdinalIgnoreCase));
}
