namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads a refused withdrawal (the relay's 404/409 body, a batch phase or its slot states) and
/// picks the toast that says how the transfer had already ended.
/// </summary>
internal static class WithdrawRefusalText
{
    /// <summary>The body's error code says another device or the recipient already took the offer.</summary>
    internal static bool IsAlreadyClaimed(string? errorBody)
        => RelayErrorBody.ReadString(errorBody, "error", "code") is "already_claimed" or "offer_already_claimed" or "batch_already_claimed"
           || ExplicitOfferStatus(errorBody) == "claimed";

    /// <summary>The offer state the body advertises ("status" or "state"), lower case; null when absent.</summary>
    internal static string? ExplicitOfferStatus(string? errorBody)
        => RelayErrorBody.ReadString(errorBody, "status", "state")?.Trim().ToLowerInvariant() is { Length: > 0 } status ? status : null;

    internal static string KeyForOfferRefusal(string? errorBody)
        => IsAlreadyClaimed(errorBody) ? "Transfers_Withdraw_AlreadyReceived" : KeyForState(ExplicitOfferStatus(errorBody));

    /// <summary>Toast key for a batch whose recall found it already in <paramref name="phase"/>.</summary>
    internal static string KeyForBatchPhase(string? phase) => phase switch
    {
        "Delivered" => "Transfers_Withdraw_AlreadyReceived",
        "Declined" => "Transfers_Withdraw_Declined",
        "Expired" => "Transfers_Withdraw_Expired",
        "Revoked" or "Recalled" or "Cancelled" => "Transfers_Withdraw_Gone",
        _ => "Transfers_Withdraw_AlreadyEnded",
    };

    /// <summary>
    /// Toast key for a history batch whose withdrawal was refused: received wins over declined, then
    /// expired. <paramref name="sender"/> picks own-device wording, otherwise the contact's.
    /// </summary>
    internal static string KeyForBatchSlotStates(IEnumerable<string?> states, bool sender)
    {
        var set = states.Select(state => state?.Trim().ToLowerInvariant()).ToHashSet();
        if (set.Overlaps(ReceivedStates))
            return sender ? "Transfers_Withdraw_AlreadyReceived" : "Transfers_Withdraw_ContactAlreadyReceived";
        if (set.Contains("declined")) return "Transfers_Withdraw_Declined";
        if (set.Contains("expired")) return "Transfers_Withdraw_Expired";
        return "Transfers_Withdraw_AlreadyEnded";
    }

    private static readonly string?[] ReceivedStates = ["delivered", "claimed", "accepted", "completed", "downloaded", "received"];

    private static string KeyForState(string? state) => state switch
    {
        "accepted" or "completed" or "downloaded" or "delivered" or "claimed" => "Transfers_Withdraw_AlreadyReceived",
        "declined" => "Transfers_Withdraw_Declined",
        "expired" => "Transfers_Withdraw_Expired",
        "recalled" or "withdrawn" or "cancelled" => "Transfers_Withdraw_Gone",
        _ => "Transfers_Withdraw_AlreadyEnded",
    };
}
