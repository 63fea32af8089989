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
}
