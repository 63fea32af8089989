using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.FolderLifecycle;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// The authenticated transport of this run: whether the relay requests ride a token, and which
/// one (by fingerprint) the latest roster refresh saw.
/// </summary>
internal sealed class ServerIdentityVerifier
{
    private ServerIdentityVerifier(HttpClient httpClient) => HttpClient = httpClient;

    public HttpClient HttpClient { get; }

    public string? TransportTokenFingerprint { get; private set; }

    public bool Authenticated => TransportTokenFingerprint is not null;

    public static ServerIdentityVerifier Install(HttpClient httpClient) => new(httpClient);

    public void RefreshTransportRoster(string? authenticatingRelayToken)
        => TransportTokenFingerprint = string.IsNullOrEmpty(authenticatingRelayToken)
            ? null
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(authenticatingRelayToken)))[..16];
}

/// <summary>The server partition local state is built against: the relay origin and the account and device on it.</summary>
internal sealed record FolderPartitionIdentity(string RelayOrigin, string? UserId, string? DeviceId, bool Authenticated)
{
    public bool SamePartition(FolderPartitionIdentity? other)
        => other is not null && string.Equals(RelayOrigin, other.RelayOrigin, StringComparison.OrdinalIgnoreCase)
           && string.Equals(UserId, other.UserId, StringComparison.Ordinal) && string.Equals(DeviceId, other.DeviceId, StringComparison.Ordinal);
}

/// <summary>
/// Decides at start whether a folder's local state may be used against the server partition this
/// launch presents. Same partition (or none recorded): resume. A different partition needs the
/// reset token the launcher passes for a confirmed switch; the reset then activates, and the run
/// resumes only with the resume token sealed to that reset and partition, otherwise local writes
/// are fenced (the folder-switch dialog) or the runtime switches over.
/// </summary>
internal static class FolderServerPartitionGate
{
    public const string ResetTokenFlag = "--partition-reset-token";
    public const string ResumeTokenFlag = "--partition-resume-token";

    internal sealed record ActivationDocument(string FolderId, FolderPartitionIdentity Observed, FolderPartitionIdentity? Prior, string? ResetToken);

    internal sealed record ResumeFence(bool AllowsResume, bool ArmsLocalFencing);

    internal sealed record IdentityActivationProof(string FolderId, string Value);

    internal sealed record EvidenceGate(long ServerEpoch, long FenceSequence);

    internal sealed record IdentityActivationApplySnapshotV3(int Version, string FolderId, string Proof, DateTimeOffset ServerAcceptedUtc);

    internal sealed class ReconcilePlan(ActivationDocument document, bool durableResetActivated)
    {
        public ActivationDocument Document { get; } = document;

        public bool DurableResetActivated { get; } = durableResetActivated;

        /// <summary>The server accepted the switch for <paramref name="observed"/>; refused when the partition moved since the plan.</summary>
        public IdentityActivationTransaction BeginServerAcceptedTransaction(FolderPartitionIdentity observed)
        {
            if (!observed.SamePartition(Document.Observed))
                throw new FolderServerPartitionException("partition_moved", "The observed partition changed after the activation plan was made.");
            return new IdentityActivationTransaction(this, DateTimeOffset.UtcNow);
        }
    }

    internal sealed class IdentityActivationTransaction(ReconcilePlan plan, DateTimeOffset serverAcceptedUtc)
    {
        public DateTimeOffset ServerAcceptedUtc { get; } = serverAcceptedUtc;

        /// <summary>The lifecycle epoch (the acceptance time) and fence sequence (distinct per activated reset) this transaction holds.</summary>
        public EvidenceGate ExclusiveEvidenceGate { get; } = new(serverAcceptedUtc.ToUnixTimeSeconds(), BitConverter.ToInt64(Hash(plan.Document.ResetToken ?? ""), 0) & long.MaxValue);

        public bool RuntimeSwitchConfigured { get; private set; }

        public IdentityActivationProof ComputeIdentityActivationProof()
        {
            if (plan.Document.Observed.UserId is null)
                throw new FolderServerPartitionException("identity_unproven", "The activation has no account identity to prove.");
            var d = plan.Document;
            return new(d.FolderId, Convert.ToHexStringLower(Hash($"{d.FolderId}\n{d.Observed.RelayOrigin}\n{d.Observed.UserId}\n{d.Observed.DeviceId}\n{d.ResetToken}\n{ServerAcceptedUtc:O}")));
        }

        public void MarkRuntimeSwitchConfigured() => RuntimeSwitchConfigured = true;
    }

    public static FolderPartitionIdentity BuildCandidateIdentity(string serverUrl, AgentAuthSession? session, ServerIdentityVerifier verifier)
        => new(Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : serverUrl.TrimEnd('/'),
            session?.UserId ?? session?.OwnerUserId, session?.DeviceId, verifier.Authenticated);

    public static string? ExtractResetToken(string[] args) => ValueOf(args, ResetTokenFlag);

    public static string? ExtractResumeToken(string[] args) => ValueOf(args, ResumeTokenFlag);

    public static ActivationDocument BuildActivationPrewriteDocument(string folderId, FolderPartitionIdentity observed, FolderPartitionIdentity? prior, string? resetToken)
        => new(folderId, observed, prior, string.IsNullOrWhiteSpace(resetToken) ? null : resetToken.Trim());

    /// <summary>Refuses a different partition without a reset token; with one, the reset activates.</summary>
    public static ReconcilePlan CreateActivationReconcilePlan(ActivationDocument document)
    {
        if (document.Prior is null || document.Prior.SamePartition(document.Observed)) return new ReconcilePlan(document, false);
        if (document.ResetToken is null)
            throw new FolderServerPartitionException("partition_changed", "Local state belongs to another server partition and no reset was requested.");
        return new ReconcilePlan(document, true);
    }

    /// <summary>The seal a resume token must carry: the reset token bound to the observed partition and folder.</summary>
    public static string ResumeSeal(ActivationDocument document)
        => Convert.ToHexStringLower(Hash($"{document.FolderId}\n{document.Observed.RelayOrigin}\n{document.Observed.UserId}\n{document.Observed.DeviceId}\n{document.ResetToken}"))[..32];

    public static ResumeFence EvaluateResumeFence(ActivationDocument document, string? resumeToken, ReconcilePlan plan, FolderPartitionIdentity observed)
    {
        if (!plan.DurableResetActivated) return new ResumeFence(true, false);
        var sealedResume = resumeToken is not null && observed.SamePartition(document.Observed)
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(resumeToken), Encoding.UTF8.GetBytes(ResumeSeal(document)));
        return new ResumeFence(sealedResume, !sealedResume && document.Prior is not null);
    }

    public static IdentityActivationApplySnapshotV3 BuildIdentityActivationApplySnapshotV3(IdentityActivationProof proof, DateTimeOffset serverAcceptedUtc)
        => new(3, proof.FolderId, proof.Value, serverAcceptedUtc);

    /// <summary>
    /// Without a folder id: the connection context recorded in the folder's own state directory
    /// must belong to the same account, unless a reset was requested.
    /// </summary>
    public static void ThrowIfActiveConflict(string rootFolder, string? resetToken, FolderPartitionIdentity candidate, string userId)
    {
        var recorded = LocalConnectionContext.Persisted(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "state"));
        if (recorded?.UserId is null || !string.IsNullOrWhiteSpace(resetToken) || string.Equals(recorded.UserId, userId, StringComparison.Ordinal)) return;
        throw new FolderIdentityMismatchException(new FolderIdentityMismatchDiagnostic("partition", recorded.UserId, candidate.UserId ?? userId, recorded.FolderId, null));
    }

    /// <summary>
    /// A mismatch whose recorded folder is the same folder under an equivalent identity (same
    /// folder id, account changed by an accepted switch) is handed to the folder switch: the
    /// launcher restarts this folder with a reset token, so this run only reports and ends.
    /// </summary>
    public static bool TryForwardPelverelEquivalentFolderSwitch(FolderIdentityMismatchException exception, string[] args)
    {
        var d = exception.Diagnostic;
        if (d.RecordedFolderId is null || !string.Equals(d.RecordedFolderId, d.ObservedFolderId, StringComparison.Ordinal) || ExtractResetToken(args) is not null) return false;
        Console.WriteLine("[sync][IDENTITY] folder switch requested (phase=" + d.Phase + ", forward=equivalent-folder)");
        return true;
    }

    private static string? ValueOf(string[] args, string flag)
    {
        var at = Array.FindIndex(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));
        return at >= 0 && at + 1 < args.Length && !string.IsNullOrWhiteSpace(args[at + 1]) ? args[at + 1] : null;
    }

    private static byte[] Hash(string value) => SHA256.HashData(Encoding.UTF8.GetBytes(value));
}
