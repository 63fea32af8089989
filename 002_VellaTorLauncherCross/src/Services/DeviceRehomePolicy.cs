using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Rules for moving this device onto another account (re-home).</summary>
internal static class DeviceRehomePolicy
{
    // Evidence older than this no longer proves anything about the account.
    internal static readonly TimeSpan EvidenceMaxAge = TimeSpan.FromMinutes(5);

    /// <summary>
    /// True only when every piece of evidence is fresh and shows nothing on the guest account:
    /// no folders, contacts, account folders, other devices, share links or sent transfers.
    /// </summary>
    public static bool GuestAccountIsEmpty(GuestEmptinessEvidence e, DateTimeOffset now)
    {
        bool Fresh(DateTimeOffset? at) => at is { } t && t <= now && now - t <= EvidenceMaxAge;
        return e.AccountEmailProvenFresh
            && string.IsNullOrWhiteSpace(e.AccountEmail)
            && e.FoldersRegistered == 0
            && e.ContactsHealthFresh && Fresh(e.ContactsFreshAt)
            && e.FrozenContacts == 0
            && e.FrozenServerFolders == 0
            && e.RosterFreshForAccount && Fresh(e.RosterFreshAtUtc)
            && e.RosterNonCurrentUsableDevices == 0
            && Fresh(e.ShareLinkSuccessAnchorUtc) && e.TransfersRetained == 0
            && Fresh(e.ManualSuccessAnchorUtc) && e.ManualRetained == 0;
    }

    /// <summary>The link adds the very email it signs in to.</summary>
    public static bool IsEmailBeingAdded(string? emailBeingAdded, string? targetEmail) =>
        !string.IsNullOrWhiteSpace(emailBeingAdded)
        && !string.IsNullOrWhiteSpace(targetEmail)
        && string.Equals(emailBeingAdded.Trim(), targetEmail.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>An unknown target, or one other than the current email, leaves the current account.</summary>
    public static bool SignInLeavesCurrentAccount(string? currentEmail, string? targetEmail) =>
        string.IsNullOrWhiteSpace(targetEmail)
        || string.IsNullOrWhiteSpace(currentEmail)
        || !string.Equals(currentEmail.Trim(), targetEmail.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Re-home is offered only for an account link refused because the device belongs elsewhere.</summary>
    public static bool CanOfferRehome(bool isAccountLinkAttempt, InviteFailureReason? failureReason) =>
        isAccountLinkAttempt && failureReason == InviteFailureReason.DeviceOwnedByOtherAccount;

    public static string OfferPendingStatus() => Loc.T("Main_JoinDeviceRehomeOffered");
}
