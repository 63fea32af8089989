using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Maps Contact Clipboard state and wire errors to localized user text.
/// </summary>
internal static class ContactClipboardUiText
{
    /// <summary>
    /// The body shown when a per-contact security review is closed: the mismatch sentence
    /// for a mismatch, otherwise the dismissal sentence.
    /// </summary>
    public static string DialogDismissalBody(ContactSecurityDialogResult result) =>
        result == ContactSecurityDialogResult.Mismatch
            ? Loc.T("ContactSecurity_MismatchBody")
            : Loc.T("ContactSecurity_DismissedBody");

    /// <summary>
    /// The toast raised after a People security review settles, or <c>null</c> when there is
    /// nothing to say.
    ///
    /// Only a mismatch speaks at all, and it says "keys do not match".
    /// </summary>
    public static (string Title, string Body)? PeopleSecurityOutcomeToast(ContactSecurityDialogResult result)
    {
        if (result == ContactSecurityDialogResult.Mismatch)
        {
            return (Loc.T("ContactSecurity_Mismatch"), Loc.T("ContactSecurity_MismatchBody"));
        }

        return null;
    }

    /// <summary>
    /// The toast for a People security review that did not complete, carrying the
    /// caller's sentence as its body.
    /// </summary>
    public static (string Title, string Body) PeopleSecurityFailureToast(string body) =>
        (Loc.T("Shell_NavContacts"), body);

    /// <summary>
    /// Maps a Contact Clipboard continuity state to its localized product sentence.
    /// </summary>
    public static string SecurityState(ContactClipboardSecurityState state, string contactName) => state switch
    {
        ContactClipboardSecurityState.FirstUse => Loc.TF("ContactSecurity_FirstUse", contactName),
        ContactClipboardSecurityState.Tofu => Loc.T("ContactSecurity_Tofu"),
        ContactClipboardSecurityState.Verified => Loc.T("ContactSecurity_Verified"),
        ContactClipboardSecurityState.Changed => Loc.TF("ContactSecurity_Changed", contactName),
        ContactClipboardSecurityState.RekeyRequired => Loc.T("ContactSecurity_RekeyRequired"),
        ContactClipboardSecurityState.AuthenticationRequired => Loc.T("ContactClipboard_ErrorSession"),
        ContactClipboardSecurityState.PeerNotProvisioned => Loc.TF(
            "ContactSecurity_ContactNotReady",
            contactName),
        ContactClipboardSecurityState.TemporarilyUnavailable => Loc.T("ContactSecurity_CheckUnreachable"),
        ContactClipboardSecurityState.TrustBindingRejected => Loc.T("ContactSecurity_TrustBindingRejected"),
        ContactClipboardSecurityState.Unavailable => Loc.T("ContactSecurity_Unavailable"),
        _ => Loc.T("ContactSecurity_Unavailable"),
    };

    /// <summary>
    /// A mapped code's sentence wins over canRetry. Only unmapped codes choose between the
    /// temporary and permanent copy.
    /// </summary>
    public static string Error(string code, bool canRetry) => Mapped(code) ?? Loc.T(canRetry
        ? "ContactClipboard_ErrorTemporary"
        : "ContactClipboard_ErrorPermanent");

    /// <summary>
    /// Without a retry hint, every unmapped code reads as temporary.
    /// </summary>
    public static string Error(string code) => Mapped(code) ?? Loc.T("ContactClipboard_ErrorTemporary");

    /// <summary>
    /// These codes are checked before the shared map, so "already_claimed" and "offer_expired" get
    /// recall sentences here instead of the generic ones in Mapped.
    /// </summary>
    public static string RecallError(string code, bool canRetry) => code switch
    {
        "already_claimed" => Loc.T("ContactClipboard_RecallTooLate"),
        "not_found" or "offer_expired" => Loc.T("ContactClipboard_RecallGone"),
        "state_conflict" => Loc.T("ContactClipboard_RecallConflict"),
        _ => Error(code, canRetry),
    };

    /// <summary>
    /// Maps a recall reject using the server's refreshed outcome when present.
    /// Without <paramref name="refreshedState"/>, or for unknown states, the plain recall
    /// copy is used.
    /// </summary>
    public static string RecallError(string code, bool canRetry, string? refreshedState)
    {
        // Only a state conflict consults the refreshed state. Any other code, or an unrecognized
        // state, falls through to the plain recall mapping, where "state_conflict" still gets the
        // conflict sentence.
        if (code == "state_conflict" &&
            RecallConflictOutcome(refreshedState) is { } outcome)
        {
            return Loc.T(outcome);
        }

        return RecallError(code, canRetry);
    }

    /// <summary>
    /// Maps a decline reject using the server's refreshed outcome. Without
    /// <paramref name="refreshedState"/>, or for unknown states, the generic
    /// wire copy is used.
    /// </summary>
    public static string DeclineError(string code, bool canRetry, string? refreshedState)
    {
        // "not_found" has no entry in the shared map. Without a recognized refreshed state it gets
        // the temporary or permanent copy, depending on canRetry.
        if ((code == "state_conflict" || code == "not_found") &&
            DeclineConflictOutcome(refreshedState) is { } outcome)
        {
            return Loc.T(outcome);
        }

        return Error(code, canRetry);
    }

    /// <summary>
    /// Confirmation text after a send.
    ///
    /// <paramref name="envelopeV2"/> selects the V2 waiting sentence.
    /// <paramref name="sentAsPlain"/> prefixes the plaintext-fallback sentence.
    /// </summary>
    /// <param name="commentDropped">Prefixes the sentence saying the comment was not
    /// delivered.</param>
    public static string SentText(bool sentAsPlain, bool envelopeV2, bool commentDropped)
    {
        // The prefixes stack outward. With all flags set, the text reads plain-fallback sentence,
        // then comment-dropped sentence, then the waiting sentence.
        var text = Loc.T(envelopeV2 ? "ContactClipboard_SentV2Waiting" : "ContactClipboard_WaitingAcceptance");

        if (commentDropped)
        {
            text = Loc.T("ContactClipboard_CommentDropped") + " " + text;
        }

        return sentAsPlain
            ? Loc.T("Send_ClipboardPlainFallbackReady") + " " + text
            : text;
    }

    /// <summary>
    /// Maps an accept reject, using the server's refreshed outcome when present so
    /// races (decline/recall/expire) show the right sentence. A missing or unknown
    /// <paramref name="refreshedState"/> gets the generic ended copy.
    /// </summary>
    public static string AcceptError(string code, bool canRetry, string? refreshedState = null)
    {
        // These two codes never reach the shared map. A null state takes the default arm because
        // the null-conditional yields null.
        if (code == "state_conflict" || code == "not_found")
        {
            // Refreshed states are compared case-insensitively. Error codes elsewhere are matched
            // exactly.
            return Loc.T(refreshedState?.ToLowerInvariant() switch
            {
                "recalled" => "ContactClipboard_AcceptWithdrawn",
                "expired" => "ContactClipboard_Expired",
                "declined" => "ContactClipboard_AcceptDeclinedElsewhere",
                _ => "ContactClipboard_AcceptEnded",
            });
        }

        return Error(code, canRetry);
    }

    /// <summary>
    /// Send-path errors. `not_found` means the recipient is unavailable, not a
    /// clipboard-missing error. Other codes use the shared error copy.
    /// </summary>
    public static string SendError(string code, bool canRetry)
    {
        // This is checked first, so the shared map never sees "not_found" on the send path.
        if (code == "not_found")
        {
            return Loc.T("ContactClipboard_ErrorRecipientUnavailable");
        }

        return Error(code, canRetry);
    }

    /// <summary>
    /// Returns a resource key, not text. Null tells the caller to fall back. "declined" has no
    /// entry here and falls back too.
    /// </summary>
    internal static string? DeclineConflictOutcome(string? refreshedState) =>
        refreshedState?.ToLowerInvariant() switch
        {
            "recalled" => "ContactClipboard_DeclineWithdrawn",
            "expired" => "ContactClipboard_Expired",
            _ => null,
        };

    /// <summary>
    /// Returns a resource key or null. States where the item was already taken map to the too-late
    /// sentence. States where the offer has ended map to the gone sentence.
    /// </summary>
    internal static string? RecallConflictOutcome(string? refreshedState) =>
        refreshedState?.ToLowerInvariant() switch
        {
            "copied" or "claimed" or "apply_unknown" => "ContactClipboard_RecallTooLate",
            "expired" or "declined" or "recalled" or "invalidated_key" =>
                "ContactClipboard_RecallGone",
            _ => null,
        };

    /// <summary>
    /// The three key-change codes share one sentence, while "local_rekey_required" gets the repair
    /// text. Unknown codes return null, so each caller supplies its own fallback.
    /// </summary>
    private static string? Mapped(string code) => code switch
    {
        "sender_capacity_busy" => Loc.T("ContactClipboard_ErrorCapacityBusy"),
        "payload_too_large" => Loc.T("ContactClipboard_ErrorTooLarge"),
        "pending_limit" => Loc.T("ContactClipboard_ErrorPendingLimit"),
        "rate_limited" => Loc.T("ContactClipboard_ErrorRateLimited"),
        "upgrade_required" => Loc.T("ContactClipboard_ErrorUpgrade"),
        "trust_binding_rejected" => Loc.T("ContactSecurity_TrustBindingRejected"),
        "local_rekey_required" => Loc.T("ContactSecurity_RepairBody"),
        "device_key_approval_required" => Loc.T("OwnDeviceKey_SendBlocked"),
        "rekey_required" or "remote_rekey_required" or "key_changed" => Loc.T("ContactClipboard_ErrorKeyChanged"),
        "apply_unknown" => Loc.T("ContactClipboard_ApplyUnknown"),
        "already_claimed" => Loc.T("ContactClipboard_AcceptedElsewhere"),
        "offer_expired" => Loc.T("ContactClipboard_Expired"),
        "unauthorized" => Loc.T("ContactClipboard_ErrorSession"),
        _ => null,
    };
}
