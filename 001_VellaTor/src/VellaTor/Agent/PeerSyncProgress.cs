/*
 * Reads a peer-progress JSON object into a `PeerSyncProgressSnapshot`, rejecting the whole payload
 * if any field has the wrong type, a negative number or an unknown freshness. Reporters whose
 * freshness is not "fresh" become gaps, keyed by trimmed device id and returned in ordinal order.
 * `Known` is reported true only when a `peerReporters` array is present and `peerStateKnown`
 * agrees with it: true exactly when there are no gaps.
 */
using System.Text;
using System.Text.Json;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

internal sealed record PeerSyncProgressSnapshot(
    bool Known, bool PeerSyncing, bool PeerInventoryKnown,
    int PeerSyncableCount, long PeerSyncableBytes, int PeerExcludedItems,
    IReadOnlyList<PeerProgressGap> PeerProgressGaps,
    int OwnerPendingDecisions = 0);

internal static class PeerSyncProgressParser
{
    private const int MaximumReporterCount = 4_096;
    private const int MaximumDeviceIdLength = 256;

    internal static bool TryParse(JsonElement root, out PeerSyncProgressSnapshot snapshot)
    {
        // The all-false snapshot is set before any early return, so a rejected payload still
        // yields a usable "unknown" value.
        snapshot = new(false, false, false, 0, 0, 0, Array.Empty<PeerProgressGap>());
        if (!root.TryGetProperty("peerStateKnown", out var known) ||
            known.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }
        // Only `peerSyncing` is required. The optional numeric fields read as 0 and
        // `peerInventoryKnown` as false when absent, but a present value of the wrong type fails
        // parsing.
        if (!TryReadBoolean(root, "peerSyncing", required: true, out var syncing) ||
            !TryReadBoolean(root, "peerInventoryKnown", required: false, out var knownInventory) ||
            !TryReadNonNegativeInt32(root, "peerSyncableCount", out var count, required: false) ||
            !TryReadNonNegativeInt64(root, "peerSyncableBytes", out var bytes) ||
            !TryReadNonNegativeInt32(root, "peerExcludedItems", out var excluded, required: false) ||
            !TryReadNonNegativeInt32(root, "ownerPendingDecisions", out var ownerPending, required: false))
        {
            return false;
        }

        // With ordinal keys, ids differing only in case stay separate, while a repeated id
        // overwrites its earlier gap.
        var reporterGaps = new Dictionary<string, PeerProgressGap>(StringComparer.Ordinal);
        if (root.TryGetProperty("peerReporters", out var reporters))
        {
            // Arrays longer than 4,096 entries are rejected outright, which bounds the work per
            // payload.
            if (reporters.ValueKind != JsonValueKind.Array ||
                reporters.GetArrayLength() > MaximumReporterCount)
            {
                return false;
            }
            foreach (var item in reporters.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("deviceId", out var deviceElement) ||
                    deviceElement.ValueKind != JsonValueKind.String ||
                    !item.TryGetProperty("freshness", out var freshnessElement) ||
                    freshnessElement.ValueKind != JsonValueKind.String)
                {
                    return false;
                }

                var deviceId = deviceElement.GetString()?.Trim();
                // Lowercasing lets "Stale" or "NEVER" pass the freshness check below.
                var freshness = freshnessElement.GetString()?.ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(deviceId) ||
                    deviceId.Length > MaximumDeviceIdLength ||
                    freshness is not ("fresh" or "stale" or "never"))
                {
                    return false;
                }

                DateTimeOffset? reportedAtUtc = null;
                // A missing or null `reportedAtUtc` is accepted, but a present value that is not a
                // parsable date fails the whole payload.
                if (item.TryGetProperty("reportedAtUtc", out var reportedElement) &&
                    reportedElement.ValueKind != JsonValueKind.Null)
                {
                    if (!reportedElement.TryGetDateTimeOffset(out var value)) return false;
                    reportedAtUtc = value;
                }

                // Fresh reporters are validated but not recorded.
                if (freshness != "fresh")
                {
                    reporterGaps[deviceId] = new PeerProgressGap(
                        deviceId, freshness, reportedAtUtc);
                }
            }
        }

        var relayKnown = known.GetBoolean();
        // For example, `peerStateKnown` true with one stale reporter is rejected. When
        // `peerReporters` is absent, the default element's kind is `Undefined`, so this check is
        // skipped.
        if (reporters.ValueKind == JsonValueKind.Array &&
            relayKnown != (reporterGaps.Count == 0))
        {
            return false;
        }

        // Without an explicit flag, inventory counts as known once any count or byte total is
        // nonzero: count 0 with bytes 512 gives true.
        var inventoryKnown = root.TryGetProperty("peerInventoryKnown", out _)
            ? knownInventory
            : count > 0 || bytes > 0;
        snapshot = new(
            Known: reporters.ValueKind == JsonValueKind.Array && relayKnown,
            PeerSyncing: syncing,
            PeerInventoryKnown: inventoryKnown,
            PeerSyncableCount: count,
            PeerSyncableBytes: bytes,
            PeerExcludedItems: excluded,
            PeerProgressGaps: reporterGaps.Values
                .OrderBy(gap => gap.DeviceId, StringComparer.Ordinal)
                .ToArray(),
            OwnerPendingDecisions: ownerPending);
        return true;
    }

    private static bool TryReadBoolean(
        JsonElement root,
        string property,
        bool required,
        out bool value)
    {
        value = false;
        if (!root.TryGetProperty(property, out var element))
        {
            // A missing property succeeds only when it is optional, leaving the value false.
            return !required;
        }
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        value = element.GetBoolean();
        return true;
    }

    private static bool TryReadNonNegativeInt32(
        JsonElement root,
        string property,
        out int value,
        bool required = false)
    {
        value = 0;
        if (!root.TryGetProperty(property, out var element))
        {
            return !required;
        }
        // Fractional or out-of-range numbers fail `TryGetInt32`. For example, 3000000000 fails
        // here but would pass the Int64 reader.
        return element.TryGetInt32(out value) && value >= 0;
    }

    private static bool TryReadNonNegativeInt64(
        JsonElement root,
        string property,
        out long value)
    {
        value = 0;
        if (!root.TryGetProperty(property, out var element))
        {
            // This reader has no required flag, so an absent property always succeeds with 0.
            return true;
        }
        return element.TryGetInt64(out value) && value >= 0;
    }
}
