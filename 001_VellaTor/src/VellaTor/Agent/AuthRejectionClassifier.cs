/*
 * Classifies server rejection text by searching a response body or error message for fixed reason
 * codes. The search is case-insensitive and matches anywhere in the text, so a code embedded in a
 * longer message still counts. Null or empty input is never classified.
 */
namespace VellaTor.Agent;

public static class AuthRejectionClassifier
{
    public const string DeviceRevokedReasonCode      = "device_revoked";
    public const string FolderAccessDeniedReasonCode = "folder_access_denied";
    public const string FolderSubscriptionDisabledReasonCode = "folder_subscription_disabled";
    public const string WriteAccessDeniedReasonCode = "write_access_denied";

    /// <summary>
    /// Each predicate is a substring test, not a JSON parse, so a body only has to mention the code
    /// somewhere.
    /// </summary>
    public static bool IsDeviceRevoked(string? responseBodyOrMessage)
        => !string.IsNullOrEmpty(responseBodyOrMessage) && responseBodyOrMessage.IndexOf(DeviceRevokedReasonCode, StringComparison.OrdinalIgnoreCase) >= 0;

    public static bool IsFolderAccessDenied(string? responseBodyOrMessage)
        => !string.IsNullOrEmpty(responseBodyOrMessage) && responseBodyOrMessage.IndexOf(FolderAccessDeniedReasonCode, StringComparison.OrdinalIgnoreCase) >= 0;

    public static bool IsFolderSubscriptionDisabled(string? responseBodyOrMessage)
        => !string.IsNullOrEmpty(responseBodyOrMessage) && responseBodyOrMessage.IndexOf(FolderSubscriptionDisabledReasonCode, StringComparison.OrdinalIgnoreCase) >= 0;

    public static bool IsWriteAccessDenied(string? responseBodyOrMessage)
        => !string.IsNullOrEmpty(responseBodyOrMessage) && responseBodyOrMessage.IndexOf(WriteAccessDeniedReasonCode, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The "role" field from a subscription-denial body, or null when
    /// the body carries no usable role.</summary>
    public static string? TryGetDeniedRole(string? responseBodyOrMessage)
    {
        if (string.IsNullOrEmpty(responseBodyOrMessage))
        {
            return null;
        }

        // This is a plain text scan: find the first quoted "role" key, then the next colon, then
        // the first quoted string after it.
        var field = responseBodyOrMessage.IndexOf("\"role\"", StringComparison.OrdinalIgnoreCase);
        if (field < 0)
        {
            return null;
        }

        var colon = responseBodyOrMessage.IndexOf(':', field + "\"role\"".Length);
        if (colon < 0)
        {
            return null;
        }

        var open = responseBodyOrMessage.IndexOf('"', colon + 1);
        if (open < 0)
        {
            return null;
        }

        var close = responseBodyOrMessage.IndexOf('"', open + 1);
        if (close <= open)
        {
            return null;
        }

        // For example, {"role": " viewer "} yields "viewer"; a value that is blank after trimming
        // yields null.
        var role = responseBodyOrMessage[(open + 1)..close].Trim();
        return role.Length == 0 ? null : role;
    }
}
