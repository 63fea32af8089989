using VellaTor.Core.Trash;

namespace VellaTor.Agent;

/// <summary>
/// Who a file version is attributed to: the device that uploaded its bytes (UploadedBy with its
/// scope) and, when different, the device that acted on it last (a rename, a restore). Stored with
/// the local state row and carried into the trash when the version is replaced.
/// </summary>
internal sealed record VersionAttribution(
    string? UploadedBy,
    string? UploadedByScope,
    string? ActedBy,
    string? ActedByScope,
    DateTimeOffset? CreatedAtUtc)
{
    public const string SelfScope = "self";

    /// <summary>The label this device's own versions carry: the launcher-given device name, else
    /// the machine name.</summary>
    public static string OwnDeviceLabel()
        => Environment.GetEnvironmentVariable("VELLATOR_DEVICE_NAME") is { Length: > 0 } name
            ? name.Trim()
            : Environment.MachineName;

    /// <summary>A version this device uploaded now.</summary>
    public static VersionAttribution SelfUpload()
        => new(OwnDeviceLabel(), SelfScope, null, null, DateTimeOffset.UtcNow);

    /// <summary>The attribution the row already records, for writes that move bytes unchanged.</summary>
    public static VersionAttribution CarriedFrom(LocalStateEntry entry)
        => new(entry.LastUploadedBy, entry.LastUploadedByScope, entry.LastActedBy, entry.LastActedByScope, entry.VersionCreatedAtUtc);

    /// <summary>
    /// A local rename keeps the source's uploader when the bytes are the source's, and records this
    /// device as the actor; renamed-and-edited bytes are this device's own upload.
    /// </summary>
    public static VersionAttribution ForLocalRename(LocalStateEntry? source, string contentHash)
        => source is not null && string.Equals(source.LastSyncedHash, contentHash, StringComparison.OrdinalIgnoreCase)
            ? CarriedFrom(source) with { ActedBy = OwnDeviceLabel(), ActedByScope = SelfScope }
            : SelfUpload();

    /// <summary>The relay's record of an upload it confirmed; this device's own upload when the
    /// relay names no uploader.</summary>
    public static VersionAttribution ForUploadConfirm(ServerFileRecord record)
        => string.IsNullOrWhiteSpace(record.UploadedBy)
            ? SelfUpload() with { CreatedAtUtc = record.UploadedAtUtc }
            : new(record.UploadedBy, record.UploadedByScope, record.ActedBy, record.ActedByScope, record.UploadedAtUtc);

    /// <summary>
    /// The trash entry's version details. The row's attribution is used only while the row still
    /// describes the bytes being trashed (its synced hash is the expected base hash).
    /// </summary>
    public static TrashVersionInfo ToTrashInfo(LocalStateEntry? entry, string? expectedBaseHash, string entryKind)
        => entry is not null && expectedBaseHash is not null
           && string.Equals(entry.LastSyncedHash, expectedBaseHash, StringComparison.OrdinalIgnoreCase)
            ? new TrashVersionInfo(entryKind, entry.VersionCreatedAtUtc, entry.LastUploadedBy, entry.LastUploadedByScope, entry.LastActedBy, entry.LastActedByScope)
            : new TrashVersionInfo(entryKind, null, null, null, null, null);
}
