using System.Net;
using System.Text.Json;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reading and wording of encrypted manual-transfer refusals. E2E refusal codes carry the
/// <c>manual_e2e_</c> prefix, whether raised on this device or normalized by the relay into a
/// JSON error body (<c>{"code": "...", "accountScoped": true}</c>).
/// </summary>
internal static class ManualTransferE2eRefusal
{
    internal const string Prefix = "manual_e2e_";
    internal const string SignInRequired = "manual_e2e_sign_in_required";
    internal const string LocalRekeyRequired = "manual_e2e_local_rekey_required";
    internal const string ProtectedStorageUnavailable = "manual_e2e_protected_storage_unavailable";
    internal const string AccountKeyApprovalRequired = "manual_e2e_account_key_approval_required";
    internal const string ContactKeyChanged = "manual_e2e_contact_key_changed";
    internal const string OfferWithdrawn = "manual_e2e_offer_withdrawn";
    internal const string OfferExpired = "manual_e2e_offer_expired";
    internal const string Unavailable = "manual_e2e_unavailable";

    /// <summary>The E2E refusal code of a relay error body, or null when the body holds none.</summary>
    internal static string? TryExtractCode(string? errorBody)
    {
        var code = ReadBody(errorBody, "code") is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
        return IsE2eCode(code) ? code : null;
    }

    /// <summary>Whether the refusal concerns the sender's own account key set rather than one device.</summary>
    internal static bool TryExtractAccountScope(string? errorBody)
        => ReadBody(errorBody, "accountScoped") is { ValueKind: JsonValueKind.True };

    internal static bool NeedsLocalKeyRecovery(string? code) => code == LocalRekeyRequired;

    internal static bool IsLocalKeyStoreUnavailable(string? code) => code == ProtectedStorageUnavailable;

    /// <summary>This device's key waits for approval by the own account's other devices.</summary>
    internal static bool NeedsOwnDeviceApproval(string? code, bool accountScoped)
        => accountScoped && code == AccountKeyApprovalRequired;

    internal static bool IsContactKeyChanged(string? code) => code == ContactKeyChanged;

    /// <summary>The offer was withdrawn by its sender or expired: an expected race, not a fault.</summary>
    internal static bool IsOfferGone(string? code) => code is OfferWithdrawn or OfferExpired;

    /// <summary>
    /// A send refusal that a retry of the same send cannot cure: a 4xx other than 401, 408, 409
    /// and 429 whose code is not one of the account states the user can resolve (sign in, key
    /// recovery, key store, device approval, contact key review).
    /// </summary>
    internal static bool IsPermanentSendRefusal(HttpStatusCode status, string? code)
    {
        var value = (int)status;
        if (value is < 400 or >= 500 || status is HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout
            or HttpStatusCode.Conflict or HttpStatusCode.TooManyRequests)
        {
            return false;
        }
        return code is not (SignInRequired or LocalRekeyRequired or ProtectedStorageUnavailable
            or AccountKeyApprovalRequired or ContactKeyChanged);
    }

    /// <summary>Maps a local key-set error to the refusal a transfer would meet.</summary>
    internal static string FromLocalKeySetError(string? errorCode) => errorCode switch
    {
        "local_rekey_required" or "rekey_required" => LocalRekeyRequired,
        "device_key_approval_required" or "device_key_needs_approval" => AccountKeyApprovalRequired,
        "security_unavailable" or "key_store_unavailable" => ProtectedStorageUnavailable,
        "unauthorized" => SignInRequired,
        _ => Unavailable,
    };

    /// <summary>A code safe for logs: "none" when absent, "other" when not a plain snake_case code of at most 64 characters.</summary>
    internal static string LogCode(string? code)
    {
        if (string.IsNullOrEmpty(code)) return "none";
        return code.Length <= 64 && code.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_') ? code : "other";
    }

    /// <summary>Short telemetry fingerprint part: the log code without the E2E prefix, dash-separated.</summary>
    internal static string FingerprintCode(string? code)
    {
        var logged = LogCode(code);
        return (logged.StartsWith(Prefix, StringComparison.Ordinal) ? logged[Prefix.Length..] : logged).Replace('_', '-');
    }

    /// <summary>Send-side wording of an E2E refusal; null when <paramref name="code"/> is none.</summary>
    internal static string? Describe(string? code, bool? ownAccountScope)
    {
        if (!IsE2eCode(code)) return null;
        return Loc.T(code switch
        {
            SignInRequired => "Access_Toast_SessionExpired",
            LocalRekeyRequired => "ManualE2e_PollKeyRecovery",
            ProtectedStorageUnavailable => "ManualE2e_PollKeyStoreUnavailable",
            AccountKeyApprovalRequired => ownAccountScope == true ? "OwnDeviceKey_SendBlocked" : "ManualE2e_PollApproval",
            ContactKeyChanged => "ManualE2e_ContactKeyChangedNoReview",
            _ => "ManualE2e_PollUnavailable",
        });
    }

    /// <summary>Receive-side wording of a refusal attached to an incoming transfer or offer.</summary>
    internal static string DescribeReceive(string code, bool accountScope = false) => Loc.T(code switch
    {
        SignInRequired => "ManualE2e_PollSignIn",
        LocalRekeyRequired => "ManualE2e_PollKeyRecovery",
        ProtectedStorageUnavailable => "ManualE2e_PollKeyStoreUnavailable",
        AccountKeyApprovalRequired => accountScope ? "KeyRecovery_NeedsKeyApproval" : "ManualE2e_PollApproval",
        ContactKeyChanged => "ManualE2e_ContactKeyChangedReceiveNoReview",
        OfferWithdrawn or OfferExpired => "Transfers_Offers_NoLongerAvailable",
        _ => "ManualE2e_PollUnavailable",
    });

    private static bool IsE2eCode(string? code)
        => code is not null && code.Length > Prefix.Length && code.StartsWith(Prefix, StringComparison.Ordinal);

    private static JsonElement? ReadBody(string? errorBody, string property)
    {
        if (string.IsNullOrWhiteSpace(errorBody)) return null;
        try
        {
            using var doc = JsonDocument.Parse(errorBody);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(property, out var value)
                ? value.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
