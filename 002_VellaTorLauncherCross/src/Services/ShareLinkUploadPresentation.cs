using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>How a share-link upload's result reads in the Send view and the share-link sheet.</summary>
internal static partial class ShareLinkUploadPresentation
{
    /// <summary>
    /// The sentence after "the link is ready" about its e-mail: none without a recipient; otherwise
    /// whether the draft was opened, is still being opened, or could not be opened.
    /// </summary>
    public static string EmailFeedback(string? recipientEmail, bool emailSent, bool emailPending)
    {
        if (string.IsNullOrWhiteSpace(recipientEmail)) return string.Empty;
        var key = emailSent ? "Send_LinkEmailSent"
            : emailPending ? "Send_LinkEmailPending"
            : "Send_LinkEmailNotSent";
        return " " + Loc.TF(key, recipientEmail.Trim());
    }
}
