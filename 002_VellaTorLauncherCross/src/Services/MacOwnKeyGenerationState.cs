using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One own key held in a generation, with how its ownership was proven.</summary>
internal sealed record MacOwnKeySlot(
    string Value,
    string OwnershipProof,
    string BindingId,
    string SourceDigest,
    string EvidenceDigest);

/// <summary>A captured item whose ownership could not be proven, kept aside instead of adopted.</summary>
internal sealed record MacOwnKeyQuarantine(string Service, string Name, string Value, string SourceDigest);

/// <summary>The slots of one account binding inside a generation.</summary>
internal sealed record MacOwnKeyPartition(
    MacOwnKeyBinding Binding,
    string PartitionId,
    IReadOnlyDictionary<string, MacOwnKeySlot> Slots,
    bool UnresolvedLegacyContent)
{
    /// <summary>The enrollment fingerprint: the partition's own id, fresh for every enrollment.</summary>
    [JsonIgnore] public string Enrollment => PartitionId;
}

/// <summary>
/// A whole own-key generation: the device slots outside any partition, the account partitions, the
/// quarantined items, and the partitions and generation it retired.
/// </summary>
internal sealed record MacOwnKeyGenerationState(
    int Version,
    string GenerationId,
    string SlotBindingId,
    string ActivePartitionId,
    Dictionary<string, MacOwnKeySlot> DeviceSlots,
    Dictionary<string, MacOwnKeyPartition> Partitions,
    IReadOnlyList<MacOwnKeyQuarantine> Quarantine,
    IReadOnlyList<string> RetiredPartitionIds,
    IReadOnlyList<string> RetiredSlotNames,
    string PreviousGenerationId)
{
    /// <summary>The binding partition the generation serves now.</summary>
    [JsonIgnore] public string ActivePartition => ActivePartitionId;

    /// <summary>Enrollments this generation or an earlier one retired.</summary>
    [JsonIgnore] public IReadOnlyList<string> RetiredEnrollments => RetiredPartitionIds;
}
