/*
 * Declares remote desktop credential codes: which protection backend holds credentials, how a read
 * ended, and how a teardown clear ended. Zero means Unavailable protection, a Found read and a
 * Cleared teardown.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal enum RemoteDesktopCredentialProtection
{
    Unavailable = 0,
    WindowsDpapi,
    MacKeychain,
    LinuxSecretService,
    InMemoryTestDouble,
}

internal enum RemoteDesktopCredentialReadStatus
{
    Found = 0,
    Missing,
    Unavailable,
    Corrupt,
}

internal enum RemoteDesktopTeardownClearResult
{
    Cleared = 0,
    NoProtectedStore,
    NoAccountScope,
    AccountScopeUnknown,
    DeviceScopeBlank,
    Unverified,
}
