namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The /me/quota fields beyond the positional core. They bind by name (case-insensitive); a
    /// relay that leaves one out reads as 0 (or null for the support code).
    /// </summary>
    private sealed partial record MeQuotaDto
    {
        /// <summary>The account id the quota answer belongs to.</summary>
        public string? Id => UserId;
        public string? SupportCode { get; init; }
        public long RelayUsedBytes { get; init; }
        public long SignedInChunkUploadedBytes { get; init; }
        public long SignedInUnclaimedDropBytes { get; init; }
        public long SignedInOrphanChunkBytes { get; init; }
        public long StagedBytes => UserStagedBytes;
        public long ShareLinkBytes => UserShareLinkBytes;
        public long OtherUploadBytes { get; init; }
        public long PendingFreeTrialClaimBytes { get; init; }
        public int MaxPendingFreeTrialClaimDrops { get; init; }
        public long ChunkSizeBytes { get; init; }
        public long ShareTtlCapSeconds { get; init; }
        public long MaxUploadRequestBytes { get; init; }
        public int StagedObjectCount { get; init; }
    }
}
