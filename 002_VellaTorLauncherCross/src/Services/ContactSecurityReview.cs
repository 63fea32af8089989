using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Core;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

internal static class ContactSecurityReview
{
    /// <summary>
    /// Shared by FailureCause and the message-key switch, which pattern-matches this constant.
    /// </summary>
    public const string TransportCause = "transport";

    /// <summary>
    /// A capability that is still unknown (null) counts as absent. The feature flag and the
    /// advertised capability must both hold.
    /// </summary>
    public static bool CanOpen(bool contactClipboardFeature, bool? contactClipboardCapability)
        => contactClipboardFeature && contactClipboardCapability == true;

    /// <summary>
    /// Only reviews opened from the clipboard depend on the clipboard capability.
    /// </summary>
    public static bool RequiresClipboardCapability(ContactSecurityReviewOrigin origin)
        => origin == ContactSecurityReviewOrigin.Clipboard;

    public static string? NoReviewCause(
        ContactClipboard.ContactClipboardSecurityState state,
        bool remoteKeyRead)
    {
        // A readable remote anchor is the precondition for ANY review, whatever
        // the local branch.
        if (remoteKeyRead) return null;
        // Any other state yields null, the same result as a readable remote key.
        return state switch
        {
            ContactClipboard.ContactClipboardSecurityState.PeerNotProvisioned
                => "contact-key-not-served",
            ContactClipboard.ContactClipboardSecurityState.TemporarilyUnavailable
                => "relay-temporarily-unavailable",
            ContactClipboard.ContactClipboardSecurityState.Unavailable
                => "security-unavailable",
            _ => null
        };
    }

    public static string FailureCause(Exception ex)
    {
        // Local storage is classified BEFORE the transport chain.
        if (ex is ContactSecurity.ContactSecurityStorageUnavailableException)
            return "inspect-failed";
        // The storage check runs first, so a storage failure wrapping a transport exception still
        // reads as "inspect-failed".
        return IsTransport(ex) ? TransportCause : "inspect-failed";
    }

    /// <summary>
    /// Walks the whole inner-exception chain, so a socket error wrapped in an HttpRequestException
    /// still counts. OperationCanceledException also covers TaskCanceledException.
    /// </summary>
    static bool IsTransport(Exception ex)
        => ex is HttpRequestException or TimeoutException or SocketException or
                 System.IO.IOException or OperationCanceledException
            || (ex.InnerException is { } inner && IsTransport(inner));

    // ONE shared message per situation: the cause is log detail, never user copy.
    public static string NoReviewMessageKey(ContactSecurityReviewOrigin origin, string cause)
        => (origin, cause) switch
        {
            (ContactSecurityReviewOrigin.FileKeyChange, TransportCause) => "ManualE2e_ContactKeyChangedRelayUnreachable",
            (ContactSecurityReviewOrigin.FileKeyChange, _) => "ManualE2e_ContactKeyChangedNoReview",
            (_, TransportCause) => "ManualE2e_ContactKeyChangedReceiveRelayUnreachable",
            _ => "ManualE2e_ContactKeyChangedReceiveNoReview",
        };
}

/// <summary>
/// Expiry rules for cached contact send and seed capability answers.
/// </summary>
public static class ContactSendCapabilityAnswer
{
    public static readonly TimeSpan SurfacedWithin = TimeSpan.FromMinutes(5);

    // A live "can't send" answer must not survive past the recipient
    // enrolling: while the picker still shows one, the send box re-checks
    // periodically instead of keeping the dead end for the whole session.
    public static readonly TimeSpan RequeryInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Stamped by both NegativeAnswerExpiry and AnswerExpiry. Usable expires only a false answer,
    /// while ExpiringAnswer expires true and false alike, both at or after the stamp. Example: an
    /// answer cached at 10:00:00 reads as missing from 10:04:00.
    /// </summary>
    public static readonly TimeSpan NegativeAnswerTtl = TimeSpan.FromMinutes(4);

    /// <summary>Read-filter for a cached seed/send capability answer (Invariant 2):
    /// a negative answer expires at <paramref name="negativeAnswerExpiresAtUtc"/> and
    /// then reads as missing (null); a positive answer is always usable.</summary>
    public static bool? Usable(bool? cached, DateTimeOffset negativeAnswerExpiresAtUtc, DateTimeOffset nowUtc)
        => cached == false && nowUtc >= negativeAnswerExpiresAtUtc ? null : cached;

    /// <summary>Expiry stamped when a negative answer is cached: now + <see cref="NegativeAnswerTtl"/>.</summary>
    public static DateTimeOffset NegativeAnswerExpiry(DateTimeOffset nowUtc)
        => nowUtc + NegativeAnswerTtl;

    /// <summary>The ONE transition for a cached contact seed/send capability answer:
    /// at-or-after the deadline the cached answer is dropped and the query re-issues.</summary>
    public static bool? ExpiringAnswer(bool? cached, DateTimeOffset expiresAtUtc, DateTimeOffset nowUtc)
        => cached is not null && nowUtc >= expiresAtUtc ? null : cached;

    /// <summary>Expiry stamped when an answer is cached: now + <see cref="NegativeAnswerTtl"/>.</summary>
    public static DateTimeOffset AnswerExpiry(DateTimeOffset nowUtc)
        => nowUtc + NegativeAnswerTtl;

    /// <summary>Relay problem-body marker for the withdrawn transfers-to-contacts
    /// capability.</summary>
    public static bool IsCapabilityWithdrawn(string? problemBody)
        => !string.IsNullOrEmpty(problemBody)
           && problemBody.Contains("transfers_to_contacts_unavailable", StringComparison.Ordinal);
}

/// <summary>
/// Miss-driven on-demand remote-store hydration shared by sender-scoped
/// renderers: pure policy decisions only - when a best-effort remote store
/// refresh may run. A never-tried unresolved sender always qualifies once;
/// otherwise a stale store is retried at most once per retry window, and a
/// fresh store never retries.
/// </summary>
internal sealed class ContactSenderHydrationPolicy
{
    /// <summary>
    /// Grows until Reset. A sender qualifies as untried once per policy lifetime.
    /// </summary>
    private readonly HashSet<Guid> _tried = new();
    private readonly TimeSpan _staleRetryWindow;
    /// <summary>
    /// Null means no refresh yet, so the first stale check is not throttled.
    /// </summary>
    private long? _lastStaleRetryTickMs;

    public ContactSenderHydrationPolicy(TimeSpan staleRetryWindow)
    {
        _staleRetryWindow = staleRetryWindow;
    }

    /// <summary>One entry of an event drain. Returns true when the caller
    /// should run one best-effort remote store refresh:
    /// - a never-tried unresolved sender; or
    /// - the store is not fresh - bounded by the stale retry window.
    /// </summary>
    public bool ShouldRefresh(IEnumerable<Guid> unresolvedSenders, bool storeFresh, long nowTickMs)
    {
        var anySender = false;
        var untried = false;
        // The loop does not stop at the first untried sender, so every sender in the batch is
        // marked tried by this one call.
        foreach (var s in unresolvedSenders)
        {
            anySender = true;
            if (_tried.Add(s)) untried = true;
        }
        if (!anySender) return false;
        if (untried)
        {
            // An untried-sender refresh also restarts the stale window. Example: a 60 s window and
            // a refresh at tick 1000 allow the next stale retry at tick 61000.
            _lastStaleRetryTickMs = nowTickMs;
            return true;
        }
        if (storeFresh) return false;
        // Fractional milliseconds of the window are truncated by the cast.
        if (_lastStaleRetryTickMs is { } last && nowTickMs - last < (long)_staleRetryWindow.TotalMilliseconds)
            return false;
        _lastStaleRetryTickMs = nowTickMs;
        return true;
    }

    public void Reset()
    {
        _tried.Clear();
        _lastStaleRetryTickMs = null;
    }
}

/// <summary>
/// Stable wire identifiers of the contacts surface protocol (contacts-spec.md).
/// </summary>
public static class ContactWireErrorCodes
{
    /// <summary>
    /// The relay's codes are compared ordinally and case-sensitively against these exact strings.
    /// </summary>
    public const string ContactsUnavailable = "contacts_unavailable";
    public const string ContactsSnapshotFailed = "contacts_snapshot_failed";
    public const string AcceptSelfOnly = "accept_self_only";
    public const string MemberNotFound = "member_not_found";
    public const string MembershipRevoked = "membership_revoked";
    public const string MembershipInvitationExpired = "membership_invitation_expired";
    public const string LastOwner = "last_owner";
    public const string OwnerRoleImmutable = "owner_role_immutable";
    public const string MemberPending = "member_pending";
    public const string FolderNotFound = "folder_not_found";
    public const string InvalidRole = "invalid_role";
    public const string OwnerAccessRequired = "owner_access_required";
    public const string SelfRoleChangeDenied = "self_role_change_denied";
    /// <summary>Seat lock refusal - any code under its family prefix is a seat refusal.</summary>
    public const string CollaboratorLimitReached = "collaborator_limit_reached";
    /// <summary>Current-plan seat refusal.</summary>
    public const string CollaboratorLimitPlanChange = "collaborator_limit_plan_change";
    public const string AlreadyMember = "already_member";
    public const string NotAContact = "not_a_contact";
    public const string SelfInvitation = "self_invitation";
    public const string TargetNotFound = "target_not_found";
    public const string InvalidRequest = "invalid_request";
    public const string ContactInvitationFailed = "contact_invitation_failed";
    public const string TransfersToContactsUnavailable = "transfers_to_contacts_unavailable";
    public const string ContactBlocked = "contact_blocked";

    /// <summary>Seat refusals share one family; renderers use a generic guidance.</summary>
    public static bool IsSeatRefusal(string? code) =>
        code?.StartsWith("collaborator_limit_", StringComparison.Ordinal) == true;
}
