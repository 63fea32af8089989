/*
 * Re-derives an identity string from the current encryption decision, policy flag and folder-key
 * fingerprint, and compares it with the stored publicationIdentity before delegating the actual
 * transfer.
 */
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

partial class Program
{
    private sealed partial class QueuedEntryUpload
    {
        internal string ComputePublicationIdentity()
        {
            var (decision, folderKey, _) = Program.DecideUploadEncryption(entry.ObjectPath, Program.ReadEnv("VELLATOR_FOLDER_ID"), false);
            // Hashing the key makes the identity change whenever the key changes, without placing
            // the key itself in the string; with no key the result ends in an empty fingerprint,
            // as in "decision:flag:".
            var keyFingerprint = folderKey is null
                ? string.Empty
                : Convert.ToHexString(SHA256.HashData(folderKey.AsSpan()));
            return $"{decision}:{E2ePolicyState.KeyedContentHashAllowed}:{keyFingerprint}";
        }

        internal bool IsStillPending() =>
            uploadQueue.ContainsPendingOperation(entry) && IsAuthorityCurrent();

        internal async Task<ServerFileRecord?> UploadCurrentEntryAsync(Action renameDeferred)
        {
            // Null means no upload happened, either because the entry left the queue or because
            // the encryption settings no longer match the stored identity.
            if (!uploadQueue.ContainsPendingOperation(entry) || ComputePublicationIdentity() != publicationIdentity)
            {
                return null;
            }

            try
            {
                return await Program.UploadRelativePathAttemptAsync(serverUrl, httpClient, uploadQueue, stateStore, entry, sourcePath, retryCount, retryBaseDelay, cancellationToken, renameDeferred, rootFolder, conflictRecoveryScope, conflictRecoveryAuthorization);
            }
            catch (RelayCapacityRefusal)
            {
                // The abandonment is reported first, and the refusal is then rethrown to the
                // caller.
                Program.EmitUploadAbandoned(entry, false);
                throw;
            }
        }
    }
}
