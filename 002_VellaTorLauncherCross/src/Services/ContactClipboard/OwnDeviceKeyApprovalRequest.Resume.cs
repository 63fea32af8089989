namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

// Resuming a stored request, and re-reading local state after a failed create.
internal sealed partial class OwnDeviceKeyApprovalRequest
{
    internal enum ResumeState
    {
        /// <summary>Still waiting for another device to approve.</summary>
        Pending,
        /// <summary>A grant was sealed; its security code must be confirmed before import.</summary>
        ConfirmationRequired,
        /// <summary>Denied, expired or unknown to the relay.</summary>
        Gone,
        /// <summary>The state could not be read; polling goes on.</summary>
        Unresolved,
    }

    internal sealed record ResumeOutcome(
        ResumeState State,
        string? ErrorCode,
        string SecurityCode = "",
        bool ConfirmationRecorded = false);

    /// <summary>What a re-read of local state says about a failed create.</summary>
    internal enum FailureRecheck
    {
        /// <summary>The key set is on this device now; no request is needed.</summary>
        NoLongerNeeded,
        /// <summary>The account's keys are on hold until the quarantine ends.</summary>
        Quarantined,
        /// <summary>A replacement (rekey) offer is available instead.</summary>
        RekeyOfferAvailable,
        /// <summary>The request is still needed; the failure stands.</summary>
        StillNeeded,
        /// <summary>Local state could not be re-read.</summary>
        Unreadable,
    }

    internal sealed record FailureRecheckResult(FailureRecheck Result, string? Code, DateTimeOffset? QuarantineEndsAtUtc = null)
    {
        public bool Benign => Result is FailureRecheck.NoLongerNeeded or FailureRecheck.Quarantined
            or FailureRecheck.RekeyOfferAvailable;
    }

    /// <summary>A relay code fit for a log line or fingerprint: "none", or at most 40 of [a-z0-9_-].</summary>
    public static string BoundedCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "none";
        var kept = new string(code.Trim().ToLowerInvariant()
            .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-').Take(40).ToArray());
        return kept.Length == 0 ? "invalid" : kept;
    }

    /// <summary>
    /// Runs a resume; a result that arrives after the account stopped being current keeps its state
    /// but carries "account_changed" so the caller neither confirms, polls nor reports.
    /// </summary>
    public static async Task<ResumeOutcome> ResumeForAccountAsync(Func<Task<ResumeOutcome>> resume, Func<bool> isCurrent)
    {
        var outcome = await resume().ConfigureAwait(false);
        return isCurrent() ? outcome : outcome with { ErrorCode = "account_changed" };
    }

    /// <summary>
    /// Runs the apply only while current and hands its result on only if still current after it.
    /// False when the apply was skipped or its result dropped.
    /// </summary>
    public static async Task<bool> ApplyIfCurrentAsync<T>(Func<Task<T>> apply, Func<bool> isCurrent, Action<T> onResult)
    {
        if (!isCurrent()) return false;
        var result = await apply().ConfigureAwait(false);
        if (!isCurrent()) return false;
        onResult(result);
        return true;
    }

    /// <summary>
    /// Re-reads the local key set, the quarantine end and an orphan rekey offer, in that order; the
    /// first that explains the failure wins.
    /// </summary>
    public static async Task<FailureRecheckResult> RecheckAfterFailureAsync(
        Func<CancellationToken, Task<(bool Present, string? Detail)>> localKeySet,
        Func<CancellationToken, Task<DateTimeOffset?>> quarantineEndsAt,
        Func<CancellationToken, Task<bool>> orphanRekeyOffer,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        try
        {
            var (present, detail) = await localKeySet(cancellationToken).ConfigureAwait(false);
            if (present) return new(FailureRecheck.NoLongerNeeded, detail);
            if (await quarantineEndsAt(cancellationToken).ConfigureAwait(false) is { } ends && ends > now)
                return new(FailureRecheck.Quarantined, "quarantined", ends);
            if (await orphanRekeyOffer(cancellationToken).ConfigureAwait(false))
                return new(FailureRecheck.RekeyOfferAvailable, "rekey_offer");
            return new(FailureRecheck.StillNeeded, detail);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or System.Text.Json.JsonException)
        {
            return new(FailureRecheck.Unreadable, ex.GetType().Name);
        }
    }

    /// <summary>The string key a user's press is told for a benign recheck; null when nothing is worth saying.</summary>
    public static string? BenignUserMessageKey(FailureRecheckResult recheck) => recheck.Result switch
    {
        FailureRecheck.NoLongerNeeded => "OwnDeviceKey_Approved",
        FailureRecheck.Quarantined => recheck.QuarantineEndsAtUtc is null
            ? "ResetContactKeys_QuarantinedNoTime"
            : "ResetContactKeys_Quarantined",
        _ => null,
    };
}
