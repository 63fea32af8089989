using Pelverel.Agent;
using FastRsync.Hash;
using FastRsync.Signature;
using VellaTor.Core.Sync;
using VellaTor.Core.Crypto;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Agent;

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

partial class Program
{
    private sealed partial class lp
    {
        internal string ComputePublicationIdentity()
        {
            var (decision, folderKey, _) = Program.axm(entry.ObjectPath, Program.azb("VELLATOR_FOLDER_ID"), false);
            // The identity holds only a SHA-256 digest of the key, never the raw key. With no key
            // the fingerprint is empty.
            var keyFingerprint = folderKey is null
                ? string.Empty
                : Convert.ToHexString(SHA256.HashData(folderKey.AsSpan()));
            // Changing the decision, the keyed-hash policy or the key changes this string.
            return $"{decision}:{E2ePolicyState.KeyedContentHashAllowed}:{keyFingerprint}";
        }

        internal bool IsStillPending() =>
            uploadQueue.ContainsPendingOperation(entry) && few();

        internal async Task<ServerFileRecord?> UploadCurrentEntryAsync(Action renameDeferred)
        {
            // Checked again right before sending. If the operation has left the queue or the
            // identity differs from the captured publicationIdentity, nothing is uploaded and null
            // is returned.
            if (!uploadQueue.ContainsPendingOperation(entry) || ComputePublicationIdentity() != publicationIdentity)
            {
                return null;
            }

            try
            {
                return await Program.avh(serverUrl, httpClient, uploadQueue, stateStore, entry, sourcePath, retryCount, retryBaseDelay, cancellationToken, renameDeferred, rootFolder, conflictRecoveryScope, conflictRecoveryAuthorization);
            }
            catch (RelayCapacityRefusal)
            {
                Program.auy(entry, false);
                // Rethrown so the caller still sees the capacity refusal.
                throw;
            }
        }
    }
}
