sealed record ServerFileRecord(string Id, string RelativePath, string OriginalFileName, string StoredFileName, long Size, string ContentHash, int Version, DateTimeOffset UploadedAtUtc, bool IsDeleted, string? RenamedToRelativePath, int Operation = 0, string? UploadOperationId = null, long? LogicalSizeBytes = null, string? LogicalContentHash = null, long? WireSizeBytes = null, string? WireContentHash = null, string? FolderId = null, string? UploadedBy = null, string? UploadedByScope = null, string? ActedBy = null, string? ActedByScope = null)
{
    /// <summary>
    /// JsonIgnore keeps this local-only, so a record read from relay JSON leaves it null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? LocalUploadOperationId { get; init; }

    /// <summary>
    /// Also local-only; it stays false when a record is read from JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool RelayDeduplicated { get; init; }
}
