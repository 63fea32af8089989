using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// The account participant lookup, and which participants' clipboard history is active for the signed-in account.
public partial class MainWindow
{
    private AccountParticipantResolver? _participantResolver;

    private AccountParticipantResolver _accountParticipantResolver => _participantResolver ??= new(BuildAccountBearerClient);

    /// <summary>The resolver's read-only view of a participant binding: its owner parts and a currentness check.</summary>
    private AccountParticipantContext ReadOnlyContext(AccountParticipantBinding binding) => new(
        binding.Owner, binding.Device, binding.Server, binding.Generation,
        () => !_isClosing && _accountGeneration.IsCurrent(binding.Generation)
              && string.Equals(_verifiedUserId, binding.Owner, StringComparison.OrdinalIgnoreCase));

    private sealed record LocalHistoryIdentity(string? FolderpairUserId);

    // A row's identity is the participant's conversation identity (canonical relay, user, e-mail), the form a poll context carries.
    private sealed record HistoryParticipantRow(VellaTor.Core.Auth.AccountStorageBinding Identity, string DisplayName);

    /// <summary>The signed-in account whose folder-pair history rows this window shows; null while signed out.</summary>
    private LocalHistoryIdentity? _identity => string.IsNullOrWhiteSpace(_verifiedUserId) ? null : new(_verifiedUserId);

    /// <summary>
    /// The participants whose history rows belong to the folder-pair user: the participant this
    /// device is bound as for that user, while the binding is current.
    /// </summary>
    private IEnumerable<HistoryParticipantRow> ActiveHistoryParticipants(string folderpairUserId)
    {
        var binding = Volatile.Read(ref _accountParticipantBinding);
        return binding is not null && binding.Participant != Guid.Empty
               && string.Equals(binding.Owner, folderpairUserId, StringComparison.OrdinalIgnoreCase)
               && ParticipantBindingCurrent(binding)
            ? [new HistoryParticipantRow(ParticipantConversationIdentity.FromAccountBinding(new VellaTor.Core.Auth.AccountStorageBinding(
                binding.Server, binding.Owner, VellaTor.Core.Auth.EmailAuthValidation.NormalizeEmail(_accountEmail))), binding.Owner)]
            : [];
    }
}
