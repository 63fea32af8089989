/*
 * Maps a contacts wire error code to a presentation, which pairs one of seven dispositions with a
 * localized resource key. Present trims the code and compares it exactly against the
 * ContactWireErrorCodes constants. If nothing matches, it checks the seat-refusal prefix family,
 * and anything else falls to UnknownError. Only StaleWithError reports IsRetryable. Several codes
 * share a key: MembershipRevoked and MemberNotFound both give "Contacts_Error_AlreadyRevoked", and
 * both the seat-lock code and unknown seat codes give "Moment_CollaboratorCap".
 */
using System;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Closed presentation branch. A code does not alternate with another.</summary>
public enum ContactErrorDisposition
{
    /// <summary>
    /// Used only for contacts_unavailable.
    /// </summary>
    FeatureUnavailable,
    /// <summary>
    /// Snapshot failure and contact invitation failure land here, and this is the only disposition
    /// that IsRetryable treats as retryable.
    /// </summary>
    StaleWithError,
    /// <summary>
    /// Last owner, both seat refusals (exact or by prefix), already member, not a contact and
    /// target not found.
    /// </summary>
    ExplainRefusal,
    /// <summary>
    /// Revoked membership, expired invitation, missing member and missing folder.
    /// </summary>
    RefreshSnapshot,
    /// <summary>
    /// Only member_pending, which uses the "Access_State_Pending" key rather than a Contacts_Error
    /// key.
    /// </summary>
    ShowPending,
    /// <summary>
    /// Role, self-role, owner-access, accept-self-only, self-invitation and invalid-request codes.
    /// </summary>
    ClientAffordanceBug,
    /// <summary>
    /// Fallback for null, blank and unrecognised codes, all with "Contacts_Error_Unknown".
    /// </summary>
    UnknownError
}

/// <summary>Exact display-contract branch and its localized key.</summary>
public sealed record ContactErrorPresentation(
    ContactErrorDisposition Disposition,
    string MessageResourceKey)
{
    /// <summary>
    /// For example, "contacts_snapshot_failed" gives true and "last_owner" gives false.
    /// </summary>
    public bool IsRetryable => Disposition == ContactErrorDisposition.StaleWithError;
}

/// <summary>
/// Holds no state, so Present gives the same result for the same code on every call.
/// </summary>
public static class ContactErrorPresenter
{
    /// <summary>
    /// Never returns null: every input, including null, reaches one of the switch arms.
    /// </summary>
    public static ContactErrorPresentation Present(string? code)
    {
        // Null becomes empty, and surrounding whitespace is removed, so " last_owner " matches
        // LastOwner. Case is not folded, so "LAST_OWNER" ends as UnknownError.
        var key = (code ?? string.Empty).Trim();
        // Exact constants are tried before the prefix guard, so "collaborator_limit_plan_change"
        // keeps its own key. An unlisted "collaborator_limit_x" gets the seat-lock key.
        return key switch
        {
            ContactWireErrorCodes.ContactsUnavailable => new(
                ContactErrorDisposition.FeatureUnavailable,
                "Contacts_Error_Unavailable"),
            ContactWireErrorCodes.ContactsSnapshotFailed => new(
                ContactErrorDisposition.StaleWithError,
                "Contacts_Error_SnapshotFailed"),
            ContactWireErrorCodes.LastOwner => new(
                ContactErrorDisposition.ExplainRefusal,
                "Contacts_Error_LastOwner"),
            ContactWireErrorCodes.OwnerRoleImmutable => new(
                ContactErrorDisposition.ClientAffordanceBug,
                "Contacts_Error_OwnerRoleImmutable"),
            ContactWireErrorCodes.SelfRoleChangeDenied => new(
                ContactErrorDisposition.ClientAffordanceBug,
                "Contacts_Error_SelfRoleChange"),
            ContactWireErrorCodes.OwnerAccessRequired => new(
                ContactErrorDisposition.ClientAffordanceBug,
                "Contacts_Error_OwnerAccessRequired"),
            ContactWireErrorCodes.InvalidRole => new(
                ContactErrorDisposition.ClientAffordanceBug,
                "Contacts_Error_InvalidRole"),
            ContactWireErrorCodes.MemberPending => new(
                ContactErrorDisposition.ShowPending,
                "Access_State_Pending"),
            ContactWireErrorCodes.MembershipRevoked => new(
                ContactErrorDisposition.RefreshSnapshot,
                "Contacts_Error_AlreadyRevoked"),
            ContactWireErrorCodes.MembershipInvitationExpired => new(
                ContactErrorDisposition.RefreshSnapshot,
                "Main_MembershipInvitationExpired"),
            ContactWireErrorCodes.MemberNotFound => new(
                ContactErrorDisposition.RefreshSnapshot,
                "Contacts_Error_AlreadyRevoked"),
            ContactWireErrorCodes.FolderNotFound => new(
                ContactErrorDisposition.RefreshSnapshot,
                "Contacts_Error_FolderGone"),
            ContactWireErrorCodes.AcceptSelfOnly => new(
                ContactErrorDisposition.ClientAffordanceBug,
                "Contacts_Error_AcceptSelfOnly"),
            // The cap lock and the invite seat cap: one shared refusal string.
            ContactWireErrorCodes.CollaboratorLimitReached => new(
                ContactErrorDisposition.ExplainRefusal,
                "Moment_CollaboratorCap"),
            ContactWireErrorCodes.CollaboratorLimitPlanChange => new(
                ContactErrorDisposition.ExplainRefusal,
                "Contacts_Error_SeatsPlanChange"),
            ContactWireErrorCodes.AlreadyMember => new(
                ContactErrorDisposition.ExplainRefusal,
                "Access_AlreadyMemberGuidance"),
            ContactWireErrorCodes.NotAContact => new(
                ContactErrorDisposition.ExplainRefusal,
                "Contacts_Error_NotAContact"),
            ContactWireErrorCodes.TargetNotFound => new(
                ContactErrorDisposition.ExplainRefusal,
                "Contacts_Error_TargetNotFound"),
            ContactWireErrorCodes.SelfInvitation => new(
                ContactErrorDisposition.ClientAffordanceBug,
                "Contacts_Error_SelfInvitation"),
            ContactWireErrorCodes.InvalidRequest => new(
                ContactErrorDisposition.ClientAffordanceBug,
                "Contacts_Error_InvalidRequest"),
            ContactWireErrorCodes.ContactInvitationFailed => new(
                ContactErrorDisposition.StaleWithError,
                "Contacts_Error_InvitationFailed"),
            // Family rule: a seat code with a string this client does not know
            // (new suffix, old build) still presents the seat-lock sentence.
            _ when ContactWireErrorCodes.IsSeatRefusal(key) => new(
                ContactErrorDisposition.ExplainRefusal,
                "Moment_CollaboratorCap"),
            _ => new(
                ContactErrorDisposition.UnknownError,
                "Contacts_Error_Unknown")
        };
    }
}
