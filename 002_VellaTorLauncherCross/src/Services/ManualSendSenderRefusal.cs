using System.Net;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A manual send the relay refused because of the sender's own state (this device removed, the
/// account gone, the device identity blocked) or the contact relation (blocked, removed),
/// read from the error body's <c>code</c>.
/// </summary>
internal sealed record ManualSendSenderRefusal(string Reason, string Message, bool CanRetry, bool ContactUnreachable)
{
    /// <summary>The telemetry fingerprint of this refusal kind.</summary>
    public string Fingerprint => "manual-transfer-sender-refused-" + Reason;

    public static ManualSendSenderRefusal? TryClassify(HttpStatusCode status, string? errorBody)
    {
        if ((int)status is < 400 or >= 500) return null;
        return RelayErrorBody.ReadString(errorBody, "code") switch
        {
            "device_revoked" => new("device-revoked", Loc.T("Main_DeviceRevokedBanner"), false, false),
            "device_required" => new("device-unregistered", Loc.T("Main_SessionExpiredCreateLink"), false, false),
            "account_gone" => new("account-gone", Loc.T("Main_AccountDeletedTitle"), false, false),
            "device_identity_blocked" => new("device-identity-blocked", Loc.T("Main_DeviceIdentityBlocked"), false, false),
            "contact_blocked" => new("contact-blocked", Loc.T("Main_SendContactBlocked"), false, true),
            "contact_removed" or "not_a_contact" => new("contact-removed", Loc.T("Send_ContactRemoved"), false, true),
            _ => null,
        };
    }

    /// <summary>
    /// The contact cannot take sends at all: a contact refusal, a recipient the relay no longer
    /// knows, or a contact without an encryption key.
    /// </summary>
    public static bool MarksContactUnreachable(HttpStatusCode status, string? e2eCode, ManualSendSenderRefusal? refusal)
    {
        if (refusal is not null) return refusal.ContactUnreachable;
        if (e2eCode == ManualTransferE2eRefusal.Unavailable) return true;
        return e2eCode is null && status is HttpStatusCode.NotFound or HttpStatusCode.Gone;
    }
}
