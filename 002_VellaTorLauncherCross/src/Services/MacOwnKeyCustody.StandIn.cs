using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

// Stand-in for the macOS own-key custody store: the active generation is a JSON record in the
// profile's custody folder. A generation the stand-in helper confirmed ready becomes active the
// first time it is read after the launcher that armed it has exited.
internal static partial class MacOwnKeyCustody
{
    /// <summary>The custody asset holding the active generation.</summary>
    internal const string ActiveAsset = "mac-own-key-active-generation";

    /// <summary>The custody asset holding a legacy snapshot the user authorized earlier.</summary>
    internal const string AuthorizedLegacySnapshotAsset = "mac-own-key-authorized-legacy-snapshot";

    private static readonly TimeSpan RetireLeaseWait = TimeSpan.FromSeconds(2);

    /// <summary>The active generation for the device, and the digest of its record; throws when none can be read.</summary>
    internal static (MacOwnKeyGenerationState, string) CaptureActiveGeneration(ProfileEpochGuard.ProfileEpochLease lease, string deviceId)
    {
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile)
            ?? throw new IOException("The custody folder cannot be opened.");
        var read = ReadActive(files);
        if (read.State != SecureStoreState.Found) throw new IOException("No own-key generation is active.");
        var state = Parse<MacOwnKeyGenerationState>(read.Value!);
        if (state.Partitions.Values.Any(partition => partition.Binding.DeviceId != deviceId))
            throw new InvalidDataException("The active generation belongs to another device.");
        return (state, MacOwnKeyActivation.Digest(read.Value!));
    }

    /// <summary>
    /// The generation that follows <paramref name="active"/> for a verified rebind: the binding's
    /// partition becomes active (enrolled afresh when it has none), and the owed enrollments named
    /// by <paramref name="allowedFingerprints"/> are retired with their listed slots.
    /// </summary>
    internal static MacOwnKeyGenerationState PrepareVerifiedRebind(
        MacOwnKeyGenerationState active,
        MacOwnKeyBinding binding,
        string allowedPartition,
        IReadOnlyCollection<string> allowedFingerprints,
        IReadOnlyDictionary<string, IReadOnlyCollection<string>> slotsByFingerprint)
    {
        if (!binding.IsValid || string.IsNullOrWhiteSpace(allowedPartition))
            throw new InvalidDataException("The rebind is not verified.");
        var partitions = new Dictionary<string, MacOwnKeyPartition>(StringComparer.Ordinal);
        var retired = active.RetiredPartitionIds.ToList();
        var retiredSlots = active.RetiredSlotNames.ToList();
        foreach (var (key, partition) in active.Partitions)
        {
            if (!allowedFingerprints.Contains(partition.Enrollment)) { partitions[key] = partition; continue; }
            retired.Add(partition.Enrollment);
            retiredSlots.AddRange(slotsByFingerprint.TryGetValue(partition.Enrollment, out var slots) ? slots : partition.Slots.Keys);
        }
        if (!partitions.ContainsKey(binding.PartitionId))
            partitions[binding.PartitionId] = new MacOwnKeyPartition(binding, Guid.NewGuid().ToString("D"),
                new Dictionary<string, MacOwnKeySlot>(StringComparer.Ordinal), false);
        return active with
        {
            GenerationId = Guid.NewGuid().ToString("D"),
            ActivePartitionId = binding.PartitionId,
            DeviceSlots = new Dictionary<string, MacOwnKeySlot>(active.DeviceSlots, StringComparer.Ordinal),
            Partitions = partitions,
            RetiredPartitionIds = retired.Distinct(StringComparer.Ordinal).ToArray(),
            RetiredSlotNames = retiredSlots.Distinct(StringComparer.Ordinal).ToArray(),
            PreviousGenerationId = active.GenerationId,
        };
    }

    /// <summary>Retires the binding's partition in the active generation; false when it has none or the record cannot be written.</summary>
    internal static bool RetireCurrentPartition(string root, string deviceId, MacOwnKeyBinding binding)
    {
        using var timeout = new CancellationTokenSource(RetireLeaseWait);
        using var lease = ProfileEpochGuard.AcquireAsync(root, timeout.Token).GetAwaiter().GetResult();
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
        if (files is null) return false;
        var read = ReadActive(files);
        if (read.State != SecureStoreState.Found) return false;
        var state = Parse<MacOwnKeyGenerationState>(read.Value!);
        if (!state.Partitions.TryGetValue(binding.PartitionId, out var partition) || partition.Binding.DeviceId != deviceId)
            return false;
        var partitions = state.Partitions.Where(entry => entry.Key != binding.PartitionId)
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
        var next = state with
        {
            ActivePartitionId = state.ActivePartitionId == binding.PartitionId ? string.Empty : state.ActivePartitionId,
            Partitions = partitions,
            RetiredPartitionIds = state.RetiredPartitionIds.Append(partition.Enrollment).Distinct(StringComparer.Ordinal).ToArray(),
            RetiredSlotNames = state.RetiredSlotNames.Concat(partition.Slots.Keys).Distinct(StringComparer.Ordinal).ToArray(),
        };
        return files.Write(ActiveAsset, JsonSerializer.Serialize(next));
    }

    /// <summary>The legacy snapshot authorized earlier, with its digest recomputed; NotFound when there is none.</summary>
    internal static SecureStoreRead<MacOwnKeyCapturedSnapshot> ReadAuthorizedLegacySnapshot(ProfileEpochGuard.ProfileEpochLease lease)
    {
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
        if (files is null) return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable();
        var read = files.Read(AuthorizedLegacySnapshotAsset);
        if (read.State != SecureStoreState.Found)
            return read.State switch
            {
                SecureStoreState.NotFound => SecureStoreRead<MacOwnKeyCapturedSnapshot>.NotFound(),
                SecureStoreState.Corrupt => SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt(),
                _ => SecureStoreRead<MacOwnKeyCapturedSnapshot>.Unavailable(),
            };
        try
        {
            // Ordered and digested as a fresh capture is, so the two compare alike.
            var items = Parse<MacOwnKeyCapturedItem[]>(read.Value!)
                .OrderBy(item => item.Service, StringComparer.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal).ToArray();
            var digest = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(items))).ToLowerInvariant();
            return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Found(new MacOwnKeyCapturedSnapshot(items, digest));
        }
        catch (JsonException)
        {
            return SecureStoreRead<MacOwnKeyCapturedSnapshot>.Corrupt();
        }
    }

    /// <summary>
    /// Writes the folder key to the Agent's handoff path only while this process holds custody and
    /// the binding's partition is the active one; false otherwise.
    /// </summary>
    internal static bool TryWriteFolderHandoff(string root, MacOwnKeyBinding binding, string folderId, FolderKey key)
    {
        try
        {
            using var lease = ProfileEpochGuard.AcquireAsync(root, CancellationToken.None).GetAwaiter().GetResult();
            var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
            if (files is null || !files.IsCurrent()) return false;
            var read = ReadActive(files);
            if (read.State != SecureStoreState.Found
                || Parse<MacOwnKeyGenerationState>(read.Value!).ActivePartition != binding.PartitionId)
                return false;
            FolderKeyHandoff.WriteToPath(FolderRunnerService.GetFolderKeyHandoffPath(folderId), key);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// One name for an account-scoped key: "account-key_{account}_v{n}" of this binding's account and
    /// the unscoped legacy "account-key_v{n}" both read as "account-key.{digest}.v{n}"; other names
    /// are kept.
    /// </summary>
    internal static string CanonicalAccountSlotName(string slotName, MacOwnKeyBinding binding)
    {
        var match = Regex.Match(slotName, @"^account-key_(?:(?<account>[0-9A-Fa-f]+)_)?v(?<version>\d+)$");
        if (!match.Success
            || match.Groups["account"].Success && !string.Equals(match.Groups["account"].Value, binding.AccountIdHex, StringComparison.OrdinalIgnoreCase))
            return slotName;
        return "account-key." + MacOwnKeyActivation.Digest(binding.AccountId) + ".v" + match.Groups["version"].Value;
    }

    /// <summary>
    /// The active generation record. A staged generation the helper confirmed ready is promoted
    /// first when the launcher that armed it is gone, and its handoff, journal and ready record go.
    /// </summary>
    internal static SecureStoreRead<string> ReadActive(MacOwnKeyCustodyFiles files)
    {
        var ready = files.Read(MacCustodyPendingRestart.ReadyAsset);
        var written = files.Read(MacCustodyActivationHandoff.Asset);
        if (ready.State == SecureStoreState.Found && written.State == SecureStoreState.Found)
        {
            var handoff = Parse<MacCustodyActivationHandoff>(written.Value!);
            var generationId = handoff.Prepared.Journal.GenerationId;
            var staged = files.Read(MacOwnKeyPreparedGeneration.StateAsset(generationId));
            if (ready.Value == handoff.HandoffId.ToString("D") && !handoff.Parent.IsAlive()
                && staged.State == SecureStoreState.Found
                && MacOwnKeyActivation.Digest(staged.Value!) == handoff.Prepared.Journal.StateSha256
                && files.Write(ActiveAsset, staged.Value!))
            {
                files.Delete(MacCustodyActivationHandoff.Asset);
                files.Delete(MacOwnKeyPreparedGeneration.JournalAsset);
                files.Delete(MacOwnKeyPreparedGeneration.StateAsset(generationId));
                files.Delete(MacCustodyPendingRestart.ReadyAsset);
            }
        }
        return files.Read(ActiveAsset);
    }
}
