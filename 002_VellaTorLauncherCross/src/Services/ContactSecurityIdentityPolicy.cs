using System;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

internal readonly record struct ContactSecurityIdentity(
    string? AccountId,
    string? LocalAccountId)
{
    /// <summary>
    /// Both ids are required. Either one missing leaves the contact unverifiable.
    /// </summary>
    internal bool CanVerify => AccountId != null && LocalAccountId != null;
}

internal static class ContactSecurityIdentityPolicy
{
    internal static ContactSecurityIdentity Resolve(
        string? resolvedParticipantId,
        ContactTrustScope scope)
    {
        var participant = (resolvedParticipantId ?? string.Empty).Trim();
        // Only the 32-digit "N" and the hyphenated "D" forms are accepted; any other text becomes
        // Guid.Empty and yields no account id. An id equal to the local participant is also
        // dropped, so a contact never resolves to oneself.
        var accountId = Guid.TryParseExact(participant, "N", out var parsed)
            || Guid.TryParseExact(participant, "D", out parsed)
                ? parsed
                : Guid.Empty;

        // The ordinary Contacts projection is accepted only when its owner still
        // equals the locally activated contact. A divergent projection therefore
        // remains uncorroborated rather than becoming a second account identity.
        return new ContactSecurityIdentity(
            accountId == Guid.Empty
                || accountId != scope.RemoteParticipantId
                || accountId == scope.LocalParticipantId
                    ? null
                    : accountId.ToString("D"),
            scope.LocalParticipantId == Guid.Empty
                ? null
                : scope.LocalParticipantId.ToString("D"));
    }
}
