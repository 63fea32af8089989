namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// This device's request that another of the account's devices approve its own key (a join
/// request the relay issues).
/// </summary>
internal sealed partial class OwnDeviceKeyApprovalRequest
{
    /// <summary>
    /// The id as the relay issues it: a GUID in its plain hyphenated form (any letter case),
    /// returned lower-case; braces, blanks, padding or anything else give null.
    /// </summary>
    public static string? NormalizeRequestId(string? id) =>
        id is not null && Guid.TryParseExact(id, "D", out var parsed) ? parsed.ToString("D") : null;

    /// <summary>Both ids normalize and name the same request; an unparseable id matches nothing.</summary>
    public static bool SameRequestId(string? left, string? right) =>
        NormalizeRequestId(left) is { } l && l == NormalizeRequestId(right);
}
