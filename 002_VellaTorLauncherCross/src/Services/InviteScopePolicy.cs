namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Client policy for server-returned invite/share scope values.
/// </summary>
/// <remarks>
/// The transport <c>ServerScope</c> is deliberately nullable: string literals scattered across
/// the launcher, stores and views cannot prove the wire contract or the display policy stayed in
/// agreement. Every client call site should use this type, while the nullable property remains
/// only at the transport boundary.
/// </remarks>
public static class InviteScopePolicy
{
    public const string AccountScope = "account";
    public const string ContactScope = "contact";
    public const string FolderScope = "folder";

    /// <summary>
    /// A null scope is never contact scope. "CONTACT" counts.
    /// </summary>
    public static bool IsContactScope(string? serverScope) =>
        string.Equals(serverScope, ContactScope, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "account" forces true and "folder" forces false, whatever the flag says. Null, "contact" or
    /// any other value defers to the entry point's flag.
    /// </summary>
    public static bool IsAccountLinkJoin(bool entryPointDeclaredAccountLink, string? serverScope)
    {
        // When the server explicitly states the scope, that scope is authoritative and the launcher's own
        // account-detection flag never overrides it.
        return string.Equals(serverScope, AccountScope, StringComparison.OrdinalIgnoreCase)
            ? true
            : string.Equals(serverScope, FolderScope, StringComparison.OrdinalIgnoreCase)
                ? false
                : entryPointDeclaredAccountLink;
    }

    /// <summary>
    /// True only for account or folder scope. A contact scope is not counted as stated, matching
    /// IsAccountLinkJoin's fallback to the flag.
    /// </summary>
    public static bool ServerStatedScope(string? serverScope) =>
        string.Equals(serverScope, AccountScope, StringComparison.OrdinalIgnoreCase)
        || string.Equals(serverScope, FolderScope, StringComparison.OrdinalIgnoreCase);
}
