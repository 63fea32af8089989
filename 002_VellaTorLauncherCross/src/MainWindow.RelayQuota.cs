namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private sealed partial record RelayQuotaResponse
    {
        // The /me/quota answer as the usage refresh passes it; the relay card keeps the account's
        // effective, staged, share-link, used and available bytes.
        public RelayQuotaResponse(
            string? userId, string? plan, long effectiveQuotaBytes, long userUsedBytes, long relayUsedBytes,
            long signedInChunkUploadedBytes, long signedInUnclaimedDropBytes, long signedInOrphanChunkBytes,
            long stagedBytes, long shareLinkBytes, long otherUploadBytes, long pendingFreeTrialClaimBytes,
            int maxPendingFreeTrialClaimDrops, long availableBytes, long chunkSizeBytes, long shareTtlCapSeconds,
            long maxUploadRequestBytes, int stagedObjectCount)
            : this(effectiveQuotaBytes, stagedBytes, shareLinkBytes, userUsedBytes, availableBytes)
        {
        }
    }
}
