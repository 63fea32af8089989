using VellaTor.Core.Contacts;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The contact key set this account pinned for one contact, the trust row's revision, and whether
/// the pin was verified (security code compared) rather than taken on first use.
/// </summary>
public sealed record ContactTrustRecord(
    ContactTrustScope Scope,
    ContactClipboardPublicKeySet PinnedKeySet,
    long Revision,
    bool Verified);
