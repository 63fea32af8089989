using System.Net;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Why the server refused to CREATE an invite, read off an HTTP error response.
/// </summary>
internal sealed record InviteCreateRefusal(InviteFailureReason Reason, string ReasonCode, string MessageKey)
{
    /// <summary>
    /// Closed-set code carried on outcomes the server never stamped a refusal code on.
    /// </summary>
    internal const string UnmappedCode = "unmapped_status";

    /// <summary>
    /// Ledger <c>reasonCode</c> for creates that failed on the way — see <see cref="FingerprintCode"/>.
    /// The server never measured these (they never reached it), so the word is one the server will not
    /// send.
    /// </summary>
    internal const string NetworkFingerprintCode = "network";

    /// <summary>Server key for "the invite was created but could not be confirmed in time".</summary>
    internal const string TimedOutKey = "Main_InviteCreateTimedOut";

    /// <summary>Server key for "the app could not reach the server".</summary>
    internal const string UnreachableKey = "Main_CannotReachServer";

    /// <summary>The ledger <c>reasonCode</c> an invite-create refusal should be fingerprinted with.</summary>
    /// <remarks>
    /// The network refusals carry no server code — the word the ledger records is a client-side note
    /// stating the request never reached the server.
    /// </remarks>
    internal static string FingerprintCode(InviteFailureReason reason, string reasonCode) =>
        reason is InviteFailureReason.ServerUnreachable or InviteFailureReason.RequestTimedOut
            ? NetworkFingerprintCode
            : reasonCode;

    /// <summary>
    /// Read a refusal from the response body when the server provided a closed-set code, otherwise fall
    /// back to the status.
    /// </summary>
    /// <remarks>
    /// The body is preferred because the status alone cannot tell "too many active invites" from "rate
    /// limited": the server uses <c>429</c> for both. The fallback still carries a code, so no refusal is
    /// recorded without one.
    /// </remarks>
    public static InviteCreateRefusal Classify(HttpStatusCode status, string body)
    {
        // ReadBody yields all nulls for a blank, malformed or non-object body. Any field that
        // fails its check also reads as null, so such bodies fall through to the status mapping
        // below.
        var (code, reasonCode, error, title) = ReadBody(body);
        // Precedence is code, then reasonCode, then error. A field rejected by ReadBody lets the
        // next one decide: {"code":"a/b","error":"invite_rate_limited"} classifies as RateLimited.
        // The title never picks a code here; only ByStatus uses it.
        var wire = code ?? reasonCode ?? error;
        // Only exact, case-sensitive matches hit an arm. Any other wire value, including null, is
        // decided by status and title.
        return wire switch
        {
            "device_revoked" => new InviteCreateRefusal(InviteFailureReason.AuthRejected, "device_revoked",
                "Main_InviteDeviceRevoked"),

            "device_not_found" => new InviteCreateRefusal(InviteFailureReason.AuthRejected, "device_not_found",
                "Main_InviteDeviceRevoked"),

            "device_session_mismatch" => new InviteCreateRefusal(InviteFailureReason.AuthRejected,
                "device_session_mismatch", "Main_SessionExpiredSignInAgain"),

            "invite_scope_requires_session" => new InviteCreateRefusal(InviteFailureReason.AuthRejected,
                "invite_scope_requires_session", "Main_SessionExpiredSignInAgain"),

            "invite_manage_access_denied" => new InviteCreateRefusal(InviteFailureReason.InviteOwnerOnly,
                "invite_manage_access_denied", "Main_InviteOwnerOnly"),

            "folder_access_denied" => new InviteCreateRefusal(InviteFailureReason.FolderAccessDenied,
                "folder_access_denied", "Main_InviteFolderAccessDenied"),

            "folder_not_found" => new InviteCreateRefusal(InviteFailureReason.FolderNotFound,
                "folder_not_found", "Contacts_Error_FolderGone"),

            // An account-scoped invite while the account has no shareable folders. It keeps its own code
            // and message rather than reusing folder_not_found.
            "account_scope_requires_folder" => new InviteCreateRefusal(InviteFailureReason.FolderNotFound,
                "account_scope_requires_folder", "Main_InviteNoShareableFolders"),

            "invite_recipient_is_owner" => new InviteCreateRefusal(InviteFailureReason.InviteRecipientIsOwner,
                "invite_recipient_is_owner", "Main_InviteRecipientIsSelf"),

            "too_many_active_contact_invites" => new InviteCreateRefusal(InviteFailureReason.TooManyActiveInvites,
                "too_many_active_contact_invites", "Main_InviteTooManyActive"),

            "too_many_active_invites" => new InviteCreateRefusal(InviteFailureReason.TooManyActiveInvites,
                "too_many_active_invites", "Main_InviteTooManyActive"),

            "invite_rate_limited" => new InviteCreateRefusal(InviteFailureReason.RateLimited,
                "invite_rate_limited", "Main_InviteRateLimited"),

            // Both shapes below are a server contract violation the app cannot recover from, so both carry
            // the one generic refusal key.
            "invalid_role" or "invalid_contact_invite" => new InviteCreateRefusal(InviteFailureReason.UnexpectedError,
                wire, "Main_InviteRequestRefused"),

            // The status fallback already maps 503 to ServerBusy; carrying the code too keeps the outcome
            // ledger honest and keeps a configured code out of "unmapped".
            "server_busy" => new InviteCreateRefusal(InviteFailureReason.ServerBusy, "server_busy",
                "Main_ServerBusyTryAgain"),

            _ => ByStatus(status, title)
        };
    }

    /// <summary>
    /// Every arm yields a non-empty reason code, so a status-only refusal still leaves a ledger
    /// entry.
    /// </summary>
    private static InviteCreateRefusal ByStatus(HttpStatusCode status, string? title)
    {
        // Arm order matters: the title-guarded 429 must stay above the plain 429, or "too many
        // active invites" would always read as rate limiting. The title match is ordinal and
        // case-sensitive. Any unlisted status below 500 ends at the unmapped arm.
        return status switch
        {
            HttpStatusCode.Unauthorized => new InviteCreateRefusal(InviteFailureReason.AuthRejected, "unauthorized",
                "Main_SessionExpiredSignInAgain"),

            HttpStatusCode.TooManyRequests when string.Equals(title, "Too many active invites",
                StringComparison.Ordinal) => new InviteCreateRefusal(InviteFailureReason.TooManyActiveInvites,
                    "too_many_active_invites", "Main_InviteTooManyActive"),

            HttpStatusCode.TooManyRequests => new InviteCreateRefusal(InviteFailureReason.RateLimited,
                "rate_limited", "Main_InviteRateLimited"),

            // Bare 400s (no structured body key) are server contract violations — the app can't do
            // anything better than "try again", so they share the generic refusal string.
            HttpStatusCode.BadRequest => new InviteCreateRefusal(InviteFailureReason.UnexpectedError,
                "bad_request", "Main_InviteRequestRefused"),

            // 408 is a TRANSIENT outcome, so it shares the retryable refusal rather than the generic one.
            HttpStatusCode.RequestTimeout => new InviteCreateRefusal(InviteFailureReason.ServerBusy,
                "request_timeout", "Main_ServerBusyTryAgain"),

            // Every genuine 5xx is server-side trouble, not an app defect. Tell the user to wait.
            _ when (int)status >= 500 => new InviteCreateRefusal(InviteFailureReason.ServerBusy, "server_error",
                "Main_ServerBusyTryAgain"),

            // Genuinely unmapped: carry a code so it is still seen.
            _ => new InviteCreateRefusal(InviteFailureReason.UnexpectedError, UnmappedCode, "Main_UnexpectedError")
        };
    }

    /// <summary>
    /// The machine code, the reason code, the error and the title. Every string is validated against a
    /// closed alphabet on the way IN, so no caller has to escape one.
    /// </summary>
    /// <remarks>
    /// The machine-readable code is authoritative and wins when several are present.
    /// </remarks>
    private static (string? Code, string? ReasonCode, string? Error, string? Title) ReadBody(string body)
    {
        // With no body, the caller's status alone decides.
        if (string.IsNullOrWhiteSpace(body))
        {
            return (null, null, null, null);
        }

        try
        {
            // Malformed JSON throws JsonException, which the catch below turns into "no fields".
            using var doc = JsonDocument.Parse(body);
            // An array or scalar root is treated like an empty body.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (null, null, null, null);
            }

            static string? Read(JsonElement root, string name)
            {
                foreach (var prop in root.EnumerateObject())
                {
                    // Names match case-insensitively, so "Code" and "CODE" count as "code".
                    if (!string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A same-named property with a non-string value is skipped. A later duplicate
                    // can then still supply the field.
                    if (prop.Value.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }

                    // Validation happens on the way IN, so nothing downstream has to remember to encode this.
                    // Closed to the documented code/title alphabet: no separators for a path to confuse with,
                    // no characters that would need escaping.
                    var value = prop.Value.GetString();
                    // Allows 1 to 80 characters of ASCII letters, digits, space, '-' and '_'. "Too
                    // many active invites" passes. The first string-valued match decides: if it
                    // fails this check, the field is null even when a later duplicate would pass.
                    return value is { Length: > 0 and <= 80 }
                            && value.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is ' ' or '-' or '_')
                        ? value
                        : null;
                }

                return null;
            }

            return (Read(doc.RootElement, "code"), Read(doc.RootElement, "reasonCode"), Read(doc.RootElement, "error"),
                Read(doc.RootElement, "title"));
        }
        catch (JsonException)
        {
            // Only JsonException is absorbed; any other exception reaches the caller.
            return (null, null, null, null);
        }
    }
}
