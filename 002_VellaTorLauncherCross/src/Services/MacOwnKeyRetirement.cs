using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Which own-key partitions of an account are still enrolled in the active generation.</summary>
internal static class MacOwnKeyRetirement
{
    /// <summary>How an owed enrollment stands now: already retired, still active, or not readable now.</summary>
    internal enum OwedEnrollment { Retired, Active, Inactive }

    /// <summary>One enrolled partition: its enrollment fingerprint and the slots it holds.</summary>
    internal sealed record EnrolledPartition(string Enrollment, IReadOnlyCollection<string> Slots);

    /// <summary>The account's partitions enrolled for the device; empty when no generation is active, null when it cannot be read.</summary>
    internal static IReadOnlyList<EnrolledPartition>? EnrolledPartitions(string root, string deviceId, string accountId)
    {
        try
        {
            using var lease = ProfileEpochGuard.AcquireAsync(root, CancellationToken.None).GetAwaiter().GetResult();
            var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
            if (files is null) return null;
            var read = MacOwnKeyCustody.ReadActive(files);
            if (read.State == SecureStoreState.NotFound) return [];
            if (read.State != SecureStoreState.Found) return null;
            return MacOwnKeyCustody.Parse<MacOwnKeyGenerationState>(read.Value!).Partitions.Values
                .Where(partition => partition.Binding.AccountId == accountId.Trim() && partition.Binding.DeviceId == deviceId)
                .Select(partition => new EnrolledPartition(partition.Enrollment, partition.Slots.Keys.ToArray()))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>True when none of the account's partitions is enrolled for the device any more.</summary>
    internal static bool AccountPartitionsRetired(string root, string deviceId, string accountId) =>
        EnrolledPartitions(root, deviceId, accountId) is { Count: 0 };

    private static readonly TimeSpan LeaseWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How an owed enrollment stands in the active generation: Active with its binding when the
    /// device still holds that partition, Retired when it is gone, Inactive when nothing can be read.
    /// </summary>
    internal static (OwedEnrollment Enrollment, MacOwnKeyBinding? Owner) Classify(string root, string fingerprint, string deviceId)
    {
        try
        {
            using var timeout = new CancellationTokenSource(LeaseWait);
            using var lease = ProfileEpochGuard.AcquireAsync(root, timeout.Token).GetAwaiter().GetResult();
            var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
            if (files is null) return (OwedEnrollment.Inactive, null);
            var read = MacOwnKeyCustody.ReadActive(files);
            if (read.State == SecureStoreState.NotFound) return (OwedEnrollment.Retired, null);
            if (read.State != SecureStoreState.Found) return (OwedEnrollment.Inactive, null);
            var partition = MacOwnKeyCustody.Parse<MacOwnKeyGenerationState>(read.Value!).Partitions.Values
                .FirstOrDefault(p => p.Enrollment == fingerprint && p.Binding.DeviceId == deviceId);
            return partition is null ? (OwedEnrollment.Retired, null) : (OwedEnrollment.Active, partition.Binding);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or OperationCanceledException)
        {
            return (OwedEnrollment.Inactive, null);
        }
    }

    /// <summary>
    /// Retires the device's partitions enrolled under the given fingerprints (those <paramref name="stillOwed"/>
    /// confirms) with their listed slots, in one generation write. Returns the fingerprints no longer
    /// enrolled afterwards; null when the generation cannot be read or written.
    /// </summary>
    internal static IReadOnlyList<string>? RetireOwed(string root, IReadOnlyList<string> fingerprints, string deviceId,
        Func<string, bool> stillOwed, Func<string, IReadOnlyCollection<string>?> slotsOf)
    {
        try
        {
            using var timeout = new CancellationTokenSource(LeaseWait);
            using var lease = ProfileEpochGuard.AcquireAsync(root, timeout.Token).GetAwaiter().GetResult();
            var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
            if (files is null) return null;
            var read = MacOwnKeyCustody.ReadActive(files);
            var owed = fingerprints.Distinct(StringComparer.Ordinal).Where(stillOwed).ToArray();
            // No active generation: nothing is enrolled, so every owed fingerprint is already retired.
            if (read.State == SecureStoreState.NotFound) return owed;
            if (read.State != SecureStoreState.Found) return null;
            var state = MacOwnKeyCustody.Parse<MacOwnKeyGenerationState>(read.Value!);
            var retiring = state.Partitions.Where(entry => entry.Value.Binding.DeviceId == deviceId
                    && owed.Contains(entry.Value.Enrollment, StringComparer.Ordinal))
                .ToArray();
            if (retiring.Length == 0) return owed;
            var next = state with
            {
                ActivePartitionId = retiring.Any(entry => entry.Key == state.ActivePartitionId) ? string.Empty : state.ActivePartitionId,
                Partitions = state.Partitions.Where(entry => !retiring.Any(gone => gone.Key == entry.Key))
                    .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal),
                RetiredPartitionIds = state.RetiredPartitionIds.Concat(retiring.Select(entry => entry.Value.Enrollment))
                    .Distinct(StringComparer.Ordinal).ToArray(),
                RetiredSlotNames = state.RetiredSlotNames.Concat(retiring.SelectMany(entry =>
                        slotsOf(entry.Value.Enrollment) ?? entry.Value.Slots.Keys))
                    .Distinct(StringComparer.Ordinal).ToArray(),
            };
            return files.Write(MacOwnKeyCustody.ActiveAsset, JsonSerializer.Serialize(next)) ? owed : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Empties the owner's partition in place: the listed slots (all when none are listed) leave it
    /// and are recorded as retired; the partition stays enrolled. False when nothing was written.
    /// </summary>
    internal static bool ScrubInPlace(string root, MacOwnKeyBinding owner, string deviceId, IReadOnlyCollection<string>? slots)
    {
        try
        {
            using var timeout = new CancellationTokenSource(LeaseWait);
            using var lease = ProfileEpochGuard.AcquireAsync(root, timeout.Token).GetAwaiter().GetResult();
            var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
            if (files is null) return false;
            var read = MacOwnKeyCustody.ReadActive(files);
            if (read.State != SecureStoreState.Found) return false;
            var state = MacOwnKeyCustody.Parse<MacOwnKeyGenerationState>(read.Value!);
            if (!state.Partitions.TryGetValue(owner.PartitionId, out var partition) || partition.Binding.DeviceId != deviceId)
                return false;
            var scrubbed = partition.Slots.Keys.Where(name => slots is null || slots.Contains(name)).ToArray();
            var partitions = new Dictionary<string, MacOwnKeyPartition>(state.Partitions, StringComparer.Ordinal)
            {
                [owner.PartitionId] = partition with
                {
                    Slots = partition.Slots.Where(slot => !scrubbed.Contains(slot.Key))
                        .ToDictionary(slot => slot.Key, slot => slot.Value, StringComparer.Ordinal),
                },
            };
            var next = state with
            {
                Partitions = partitions,
                RetiredSlotNames = state.RetiredSlotNames.Concat(scrubbed).Distinct(StringComparer.Ordinal).ToArray(),
            };
            return files.Write(MacOwnKeyCustody.ActiveAsset, JsonSerializer.Serialize(next));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or OperationCanceledException)
        {
            return false;
        }
    }
}
