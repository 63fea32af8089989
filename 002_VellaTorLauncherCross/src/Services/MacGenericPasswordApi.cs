namespace VellaTor.Launcher.Cross.Services;

internal enum MacKeychainStatus
{
    Unavailable,
    Success,
    NotFound,
    Corrupt,
}

/// <summary>One generic-password read: the value only on Success.</summary>
internal sealed record MacKeychainReadResult(MacKeychainStatus Status, string? Value);

/// <summary>The account names held under one Keychain service.</summary>
internal sealed record MacKeychainEnumerateResult(MacKeychainStatus Status, IReadOnlyList<string> Accounts);

/// <summary>macOS Keychain generic passwords, read without ever prompting the user.</summary>
internal interface IMacGenericPasswordApi
{
    /// <summary>The Keychain services that hold this product's own keys.</summary>
    SecureStoreRead<IReadOnlyList<string>> EnumerateOwnKeyServices();

    MacKeychainEnumerateResult Enumerate(string service);

    MacKeychainReadResult Read(string service, string account);
}

/// <summary>
/// The no-prompt Keychain binding. This build carries no Security.framework interop, so where the
/// platform call would go every answer is Unavailable: callers then keep custody as it is and
/// never treat the Keychain as empty.
/// </summary>
internal sealed class NativeMacNoPromptGenericPasswordApi : IMacGenericPasswordApi
{
    public SecureStoreRead<IReadOnlyList<string>> EnumerateOwnKeyServices() =>
        SecureStoreRead<IReadOnlyList<string>>.Unavailable();

    public MacKeychainEnumerateResult Enumerate(string service) =>
        new(MacKeychainStatus.Unavailable, Array.Empty<string>());

    public MacKeychainReadResult Read(string service, string account) =>
        new(MacKeychainStatus.Unavailable, null);
}
