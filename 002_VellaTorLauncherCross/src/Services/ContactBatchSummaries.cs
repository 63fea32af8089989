namespace VellaTor.Launcher.Cross.Services;

/// <summary>One file of a contact batch as its sender described it (name, plain size, note).</summary>
public sealed record ContactBatchLogicalItem(string Name, long Size, string? Note);

/// <summary>A verified item of an offered contact batch.</summary>
public sealed record VerifiedContactBatchItem(int Index, ContactBatchLogicalItem Logical);

/// <summary>The end of one contact batch receive: the journal when it ran, or the refusal code.</summary>
public sealed record ContactBatchReceiveResult(ReceivedContactBatchRecord? Receipt, string? Error);

/// <summary>Contact batch states as the relay reports them.</summary>
public static class ManualContactBatchStatus
{
    /// <summary>The batch as a whole is finished; nothing about it changes any more.</summary>
    public static bool IsTerminalParent(string? status)
        => status?.Trim().ToLowerInvariant() is "delivered" or "completed" or "declined" or "expired"
            or "withdrawn" or "recalled" or "cancelled" or "failed" or "revoked";
}
