using System.Text.Json;

namespace VellaTor.Core.Sync;

/// <summary>A peer whose progress row is not fresh ("stale", "unknown"...), with when it last reported.</summary>
public sealed record PeerProgressGap(string DeviceId, string Freshness, DateTimeOffset? ReportedAtUtc);

/// <summary>One local change the agent holds back from the relay, as the launcher lists it for review.</summary>
public sealed record LocalChangesNotSharedEntry(
    string RelativePath,
    string MutationKind,
    string? RenamedFromRelativePath,
    string? OldRelativePath,
    bool OldNameRemovalRequested,
    string? OldNameKeptReason,
    string? HeldEditFingerprint,
    bool? HasSharedCopy);

/// <summary>A remote rename that kept both names here because the old name changed locally.</summary>
public sealed record RemoteRenameKeptBothEntry(string SourceRelativePath, string DestinationRelativePath);

/// <summary>How an encrypted folder's plaintext boundary judged one incoming content hash.</summary>
public enum PlaintextAdmission
{
    /// <summary>The folder has no boundary latched: everything is admitted.</summary>
    Unlatched,
    /// <summary>The boundary is still gathering the first complete manifest: admitted and recorded.</summary>
    AdmittedBeforeSeal,
    /// <summary>The sealed boundary holds the hash.</summary>
    AdmittedMember,
    /// <summary>The sealed boundary does not hold the hash.</summary>
    Refused,
}

/// <summary>
/// Whether the relay's <c>POST /path-renamed</c> answer is a conditional proof: a relay that
/// checks the rename against its manifest says so with the <see cref="HeaderName"/> header.
/// </summary>
public sealed class RenameHintCapability
{
    public const string HeaderName = "X-Rename-Hint-Capability";
    public const string ConditionalProof = "conditional-proof";

    public bool Accepts(HttpResponseMessage response) =>
        response.IsSuccessStatusCode
        && response.Headers.TryGetValues(HeaderName, out var values)
        && values.Any(value => string.Equals(value.Trim(), ConditionalProof, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A command the relay queued for this device's agent (<c>kind</c> "add-folder" with its payload).</summary>
public sealed record AgentCommandPendingItem(string CommandId, string Kind, JsonElement Payload);
