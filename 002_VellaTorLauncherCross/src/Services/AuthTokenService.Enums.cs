/*
 * Declares four enums nested in AuthTokenService, each with explicit values, so a default or
 * uninitialized field of each type holds its zero member: None, Clear or Missing.
 */
namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Manages device/agent tokens on the launcher side.
/// </summary>
public sealed partial class AuthTokenService
{
    internal enum AccountPrincipalRefusal
    {
        None = 0,
        StoreUnreadable = 1,
        ForeignAccount = 2,
        ForeignToAnchoredAccount = 3,
    }

    internal enum AccountSessionPersistRefusal
    {
        None = 0,
        Superseded = 1,
        LockUnavailable = 2,
        LockFault = 3,
        Rejected = 4,
        InvalidSession = 5,
    }

    internal enum FolderSessionRemovalKind
    {
        Clear = 0,
        Delete = 1,
    }

    /// <summary>
    /// Private, unlike the three internal enums, so only AuthTokenService can use it.
    /// </summary>
    private enum StoreReadState
    {
        Missing = 0,
        Readable = 1,
        Unreadable = 2,
    }
}
