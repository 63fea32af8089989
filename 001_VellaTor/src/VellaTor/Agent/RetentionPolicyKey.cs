/*
 * Packs a retention policy state's status, tiers and pro limits into a record, so equal fields
 * give equal keys.
 */
using VellaTor.Core.Trash;

namespace VellaTor.Agent;

internal sealed record RetentionPolicyKey(
    RetentionPolicyFileStatus Status,
    string? Tier,
    string? PendingTier,
    int? ProRetentionDays,
    long? ProMaxBytes)
{
    /// <summary>
    /// ConfirmedPlanTier becomes Tier here; the other fields keep their names.
    /// </summary>
    public static RetentionPolicyKey Of(RetentionPolicyState state)
        => new(state.Status, state.ConfirmedPlanTier, state.PendingTier, state.ProRetentionDays, state.ProMaxBytes);
}
