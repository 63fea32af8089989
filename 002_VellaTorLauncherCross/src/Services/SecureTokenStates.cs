/*
 * Declares status codes for secure token storage: a lookup's outcome, backend availability, and
 * which store kind holds tokens.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum SecureStoreState
{
    Unavailable = 0,
    Found,
    NotFound,
    Corrupt,
}

internal enum SecureTokenBackendState
{
    Available = 0,
    TemporarilyUnavailable,
    RecoveryBackend,
}

internal enum SecureTokenStoreKind
{
    File = 0,
    WindowsDpapi,
    MacKeychain,
    LinuxSecretService,
    Unsupported,
}
