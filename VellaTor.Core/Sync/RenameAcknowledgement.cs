using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Core.Sync;

/// <summary>The relay's answer to <c>POST /rename</c>: the version the rename committed at.</summary>
public sealed class RenameResponse
{
    public bool Ok { get; set; }
    public string? Status { get; set; }
    public int? Version { get; set; }
}

/// <summary>One operation of <c>POST /changes-batch</c> (<c>{"op":"rename","oldRelativePath":..,"newRelativePath":..}</c>).</summary>
public sealed record BatchOperation<TOp, TOld, TNew>(
    [property: JsonPropertyName("op")] TOp Op,
    [property: JsonPropertyName("oldRelativePath")] TOld OldRelativePath,
    [property: JsonPropertyName("newRelativePath")] TNew NewRelativePath);

/// <summary>The body of <c>POST /changes-batch</c>: <c>{"operations":[...]}</c>.</summary>
public sealed record BatchRequest<T>([property: JsonPropertyName("operations")] T Operations);

/// <summary>The relay's answer to <c>POST /changes-batch</c>.</summary>
public sealed class ChangesBatchResponse
{
    public List<ChangesBatchResult>? Results { get; set; }
}

/// <summary>The relay's result for one batched rename.</summary>
public sealed class ChangesBatchResult
{
    public string? OldRelativePath { get; set; }
    public string? NewRelativePath { get; set; }
    public bool Ok { get; set; }
    public string? Status { get; set; }
    public int? Version { get; set; }
}

/// <summary>What an acknowledged rename lets the agent record.</summary>
public enum RenameAcknowledgementDisposition
{
    /// <summary>The relay committed the rename at a version: move the tracked row.</summary>
    Committed,
    /// <summary>The relay did not confirm the source: release it, and upload the new path as a new file.</summary>
    SourceNotConfirmed,
    /// <summary>No usable answer (no result, or a refusal): leave both paths to other handling.</summary>
    NotAcknowledged,
}

/// <summary>
/// When a rename response may be booked as committed. Only a positive version proves the relay
/// moved the file; a success without one is an unconfirmed source, never a commit.
/// </summary>
public static class RenameResponseCommitPolicy
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Statuses by which the relay says it holds no live source for the rename.</summary>
    private static readonly HashSet<string> SourceMissingStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "not_found", "source_not_found", "source_missing", "missing", "deleted",
    };

    public static bool TryGetCommittedVersion(int? version, out int committedVersion)
    {
        committedVersion = version is > 0 ? version.Value : 0;
        return committedVersion > 0;
    }

    public static RenameAcknowledgementDisposition ClassifyBatchAcknowledgement(
        bool hasResult, bool ok, string? status, int? version, out int committedVersion)
    {
        committedVersion = 0;
        if (!hasResult) return RenameAcknowledgementDisposition.NotAcknowledged;
        if (ok)
        {
            return TryGetCommittedVersion(version, out committedVersion)
                ? RenameAcknowledgementDisposition.Committed
                : RenameAcknowledgementDisposition.SourceNotConfirmed;
        }
        return status is not null && SourceMissingStatuses.Contains(status)
            ? RenameAcknowledgementDisposition.SourceNotConfirmed
            : RenameAcknowledgementDisposition.NotAcknowledged;
    }

    /// <summary>The acknowledgement body, or null when it is empty, not JSON, or cut short.</summary>
    public static async Task<T?> TryReadAcknowledgementAsync<T>(HttpContent content, CancellationToken cancellationToken) where T : class
    {
        try
        {
            return await content.ReadFromJsonAsync<T>(Json, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }
}

/// <summary>What a relay record's rename announcement (<c>renamedToRelativePath</c>) means.</summary>
public enum RenameAnnouncementDisposition
{
    /// <summary>No announcement.</summary>
    None,
    /// <summary>The announced name is another spelling (case or Unicode composition) of the same name: one live file.</summary>
    LiveAlias,
    /// <summary>The file moved to a different name.</summary>
    MovedAway,
}

public static class RenameResolutionPolicy
{
    public static RenameAnnouncementDisposition Classify(string relativePath, string? renamedToRelativePath)
    {
        if (string.IsNullOrEmpty(renamedToRelativePath) || string.Equals(relativePath, renamedToRelativePath, StringComparison.Ordinal))
            return RenameAnnouncementDisposition.None;
        static string Identity(string path) => path.Replace('\\', '/').Normalize(System.Text.NormalizationForm.FormC).ToUpperInvariant();
        return Identity(relativePath) == Identity(renamedToRelativePath)
            ? RenameAnnouncementDisposition.LiveAlias
            : RenameAnnouncementDisposition.MovedAway;
    }
}
