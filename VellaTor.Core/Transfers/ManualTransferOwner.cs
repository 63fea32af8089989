namespace VellaTor.Core.Transfers;

/// <summary>The account and device a manual transfer's local state belongs to.</summary>
public sealed record ManualTransferOwner(string OwnerUserId, string DeviceId);
