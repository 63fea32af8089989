using System.Text.Json;

namespace VellaTor.Core.Sync;

/// <summary>What the user chose for a locally preserved conflict copy.</summary>
public enum PreservedLocalAction
{
    /// <summary>Accept the other side's delete: the local copy goes to the trash.</summary>
    AcceptDelete,
    /// <summary>Keep the local copy and publish it again.</summary>
    KeepLocal,
}

public enum PreservedLocalOutcome
{
    Applied,
    /// <summary>The path holds no preserved conflict (already resolved, or never recorded).</summary>
    NotPreserved,
    /// <summary>The file changed since the conflict was recorded; the user must look again.</summary>
    RaceChanged,
    /// <summary>The change could not be made safely (trash capture or the durable record failed).</summary>
    TrashFailed,
}

/// <summary>The agent's answer to one preserved-local request, written for the launcher.</summary>
public sealed record PreservedLocalResult(string RequestId, string Status, string? Detail);

/// <summary>The rules by which a preserved-local request may be applied.</summary>
public static class PreservedLocalResolution
{
    /// <summary>
    /// Applies only to a recorded, still-preserved path whose disk state is what was recorded: an
    /// accept-delete of a file that is already gone is fine, a keep of a missing file is a race,
    /// and a file whose hash moved away from the recorded one is a race either way.
    /// </summary>
    public static PreservedLocalOutcome Classify(bool stateRecorded, bool statePreservedLocal, bool fileExists,
        string? stateLastSyncedHash, string? currentDiskHash, PreservedLocalAction action)
    {
        if (!stateRecorded || !statePreservedLocal) return PreservedLocalOutcome.NotPreserved;
        if (!fileExists) return action == PreservedLocalAction.AcceptDelete ? PreservedLocalOutcome.Applied : PreservedLocalOutcome.RaceChanged;
        if (stateLastSyncedHash is not null && !string.Equals(stateLastSyncedHash, currentDiskHash, StringComparison.OrdinalIgnoreCase))
            return PreservedLocalOutcome.RaceChanged;
        return PreservedLocalOutcome.Applied;
    }

    /// <summary>A relative path that cannot leave the folder root: not rooted, no "..", no empty or control-character names.</summary>
    public static bool IsSafeRelativePath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath) || relativePath.Contains(':')) return false;
        if (relativePath.Any(char.IsControl)) return false;
        return relativePath.Split('/', '\\').All(segment => segment.Length > 0 && segment != "." && segment != "..");
    }

    /// <summary>The local copy may be deleted only once the trash holds it.</summary>
    public static bool MayDeleteAfterTrashCapture(string? trashItemId) => !string.IsNullOrWhiteSpace(trashItemId);

    /// <summary>The conflict counts as cleared only when the record read back shows it cleared.</summary>
    public static bool MayClearPreservedFlagAfterRepublish(bool recordReadBackCleared) => recordReadBackCleared;
}

/// <summary>
/// The folder's preserved-local request directory (under the service root), where the launcher
/// drops requests and the agent writes <c>&lt;id&gt;.result.json</c> answers.
/// </summary>
public static class PreservedLocalRequestQueue
{
    public const string DirectoryName = "preserved-local-requests";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string ResolveDirectory(string serviceRoot) => Path.Combine(serviceRoot, DirectoryName);

    /// <summary>The id under which a held-restore request's completion is answered.</summary>
    public static string RestoreCompletionId(string requestId) => "restore-" + requestId;

    /// <summary>Writes the answer atomically (temp file, then rename); false when it could not be written.</summary>
    public static bool TryWriteResult(string serviceRoot, PreservedLocalResult result)
    {
        if (!PreservedLocalResolution.IsSafeRelativePath(result.RequestId) || result.RequestId.Contains('/') || result.RequestId.Contains('\\'))
            return false;
        string directory = ResolveDirectory(serviceRoot);
        string target = Path.Combine(directory, result.RequestId + ".result.json");
        string temp = target + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(temp, JsonSerializer.Serialize(result, Json));
            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }
}

/// <summary>The bearer token a remote-browse upload sends, and how it is renewed after a 401.</summary>
public sealed class BrowseUploadAuth(Func<CancellationToken, Task<string>> current, Func<string, CancellationToken, Task<bool>> refreshAfterUnauthorized)
{
    /// <summary>A token that cannot be renewed: a 401 stays final.</summary>
    public static BrowseUploadAuth Fixed(string accessToken) =>
        new(_ => Task.FromResult(accessToken), (_, _) => Task.FromResult(false));

    public Task<string> CurrentAsync(CancellationToken cancellationToken) => current(cancellationToken);

    /// <summary>Renews after <paramref name="rejectedToken"/> drew a 401; true when a different token is now current.</summary>
    public Task<bool> RefreshAfterUnauthorizedAsync(string rejectedToken, CancellationToken cancellationToken) =>
        refreshAfterUnauthorized(rejectedToken, cancellationToken);
}

/// <summary>Held-restore requests are answered through the preserved-local queue; one already answered is not taken again.</summary>
public static class HeldRestoreRequestAdmission
{
    /// <summary>True while no answer for the request has been written, so the launcher may still deliver it (again).</summary>
    public static bool MayBeRedelivered(string serviceRoot, string requestId) =>
        !File.Exists(Path.Combine(PreservedLocalRequestQueue.ResolveDirectory(serviceRoot),
            PreservedLocalRequestQueue.RestoreCompletionId(requestId) + ".result.json"));
}

/// <summary>The folder's version-revert request directory under the service root.</summary>
public static class VersionRevertRequestQueue
{
    public const string DirectoryName = "version-revert-requests";

    public static string ResolveDirectory(string serviceRoot) => Path.Combine(serviceRoot, DirectoryName);
}
