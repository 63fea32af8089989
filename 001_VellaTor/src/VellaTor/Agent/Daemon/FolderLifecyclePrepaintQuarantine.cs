using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Before a fenced folder switch, the dialog the launcher will show is written ("prepainted") into
/// the folder's service state as <c>lifecycle-prepaint.json</c>, together with the local write gate:
/// while that file stands, local writes stay quarantined. The gate is armed only when the file was
/// written.
/// </summary>
internal static class FolderLifecyclePrepaintQuarantine
{
    public const string FileName = "lifecycle-prepaint.json";

    internal sealed record Request(string Kind)
    {
        public static readonly Request PartitionReset = new("partition-reset");

        public string? AccountId { get; init; }
        public string? DeviceId { get; init; }
        public string? FolderId { get; init; }
        public long LifecycleControlEpoch { get; init; }
        public long LifecycleControlFenceSequence { get; init; }
    }

    /// <summary>Which model the dialog needs: one given now, or the extended one the launcher must load first (<paramref name="model"/> null).</summary>
    internal sealed record ExtendedModelSource(bool Required, string? Model)
    {
        public static ExtendedModelSource RequiredNow(string? model) => new(true, model);
    }

    internal sealed record Result(bool LocalWriteGateArmed, string Path);

    public static string PathFor(string rootFolder) => System.IO.Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "state", FileName);

    public static Result Write(string rootFolder, Request request, ExtendedModelSource modelSource)
    {
        var path = PathFor(rootFolder);
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var document = JsonSerializer.Serialize(new
            {
                kind = request.Kind,
                request.AccountId,
                request.DeviceId,
                request.FolderId,
                request.LifecycleControlEpoch,
                request.LifecycleControlFenceSequence,
                extendedModelRequired = modelSource.Required,
                model = modelSource.Model,
                localWriteGate = "armed",
                writtenAtUtc = DateTimeOffset.UtcNow,
            }, JsonSerializerOptions.Web);
            return new Result(FolderSessionPathSafety.TryWriteAtomicFile(path, document), path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Result(false, path);
        }
    }
}
