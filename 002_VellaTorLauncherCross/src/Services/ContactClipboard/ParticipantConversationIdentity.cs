using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>Which account's contact conversations a pass reads: the account binding in canonical form.</summary>
internal static class ParticipantConversationIdentity
{
    /// <summary>Relay as its canonical origin, user id trimmed, e-mail as given (callers normalize it).</summary>
    public static AccountStorageBinding FromAccountBinding(AccountStorageBinding binding) => new(
        ContactClipboardCanonical.NormalizeRelayOrigin(binding.ServerUrl),
        binding.AccountUserId.Trim(),
        binding.AccountEmail);
}
