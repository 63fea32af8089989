using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The display sequence of each transfer source owner: it advances when what the Transfers list
/// shows for that owner was replaced, so work begun under an older sequence can tell it is behind.
/// </summary>
internal static class TransferSupervisor
{
    private static readonly ConcurrentDictionary<string, long> Sequences = new(StringComparer.Ordinal);

    /// <summary>Raised with the owner and its sequence when the current projection was mounted.</summary>
    public static event Action<TransferOperationContext, long>? CurrentMounted;

    private static string Key(TransferOperationContext owner)
        => string.Join('|', owner.RelayBaseUrl.Trim().TrimEnd('/').ToLowerInvariant(), owner.AccountId, owner.DeviceId, owner.AccountGeneration);

    public static long Generation(TransferOperationContext owner) => Sequences.GetValueOrDefault(Key(owner));

    public static void NotifyDisplaySequenceAdvanced(TransferOperationContext owner)
        => Sequences.AddOrUpdate(Key(owner), 1, (_, sequence) => sequence + 1);

    public static void PublishCurrentMounted(TransferOperationContext owner) => CurrentMounted?.Invoke(owner, Generation(owner));
}
