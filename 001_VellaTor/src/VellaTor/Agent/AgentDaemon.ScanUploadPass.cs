/*
 * Carries per-scan results, such as scanned file stats, verified fingerprint paths and scan
 * snapshots, from the scan pass into the upload path.
 */
namespace VellaTor.Agent;

internal readonly record struct ScannedFileMetadata(long Length, long LastWriteTicks);

// Per-scan carry-over from the scan pass into the upload path.
internal sealed record ScanUploadPassContext(
    ScannedFileMetadata? ScannedFileStat,
    List<string> VerifiedFingerprintPaths,
    bool VerifiedPhysicalCase,
    bool? EncryptUploads = default,
    LocalFolderScanSnapshot? FolderScanSnapshot = default,
    LocalStateScanSnapshot? ScanStateSnapshot = default)
{
    /// <summary>
    /// Being AsyncLocal, a value set here flows into async calls started afterwards but stays
    /// separate from parallel, unrelated flows.
    /// </summary>
    internal static readonly AsyncLocal<ScanUploadPassContext?> Current = new();
}
