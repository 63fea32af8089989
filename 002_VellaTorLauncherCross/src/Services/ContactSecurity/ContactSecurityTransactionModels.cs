/*
 * Declares the name-keyed secret-store seam and the status codes for contact security loads,
 * mutations, legacy alias adoption and storage phases. Read returns a result object, while Write
 * and Clear report success as a bool.
 */
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

internal interface IContactSecretStore
{
    ContactSecretReadResult Read(string name);

    bool Write(string name, string value);

    bool Clear(string name);
}

internal enum ContactSecurityLoadStatus
{
    /// <summary>
    /// The load, mutation, adoption and secret-read enums start at 1, so a zero default matches
    /// none of their members.
    /// </summary>
    Missing = 1,
    Ready,
    Unavailable,
}

internal enum ContactSecurityMutationStatus
{
    Created = 1,
    Updated,
    Unchanged,
    Stale,
    Blocked,
    Unavailable,
    Verified,
    KeyChangeAccepted,
    ExplicitReplacementAccepted,
}

internal enum ContactLegacyAliasAdoptionStatus
{
    NotFound = 1,
    Adopted,
    AlreadyPresent,
    Ambiguous,
    Invalid,
    Unavailable,
    Mismatch,
}

internal enum ContactSecurityStoragePhase
{
    Other,
    KeySetRead,
    RecoveryRead,
    TrustRead,
    JournalRead,
    Initialize,
    Quarantine,

    // Names other callers use for the same values.
    None = Other,
}

internal enum ContactSecretReadStatus
{
    Missing = 1,
    Found,
    Unavailable,
}
