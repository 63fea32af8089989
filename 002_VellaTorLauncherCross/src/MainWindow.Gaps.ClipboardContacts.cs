using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross;

// Which contact a clipboard offer's participant id belongs to, and whether that contact is active.
public partial class MainWindow
{
    private readonly object _localIdentityLock = new();

    // Remote file history could not be read, so offer rows must not claim a complete history.
    private bool _remoteFileHistoryUnavailable;

    private ContactListItem? FindClipboardContact(Guid participant) =>
        participant == Guid.Empty
            ? null
            : _contactStore.Current.Contacts.FirstOrDefault(contact =>
                (Guid.TryParse(contact.ParticipantId, out var id) && id == participant) ||
                (Guid.TryParse(contact.ContactUserId, out var userId) && userId == participant));

    // Only an active contact relationship counts as trusted for clipboard offers.
    private bool IsTrustedContact(Guid participant) =>
        FindClipboardContact(participant)?.Status == ContactStatus.Active;

    // Known to the roster but blocked or removed; an unknown sender is not "known inactive".
    private bool HasKnownInactiveClipboardContact(Guid participant) =>
        FindClipboardContact(participant)?.Status is ContactStatus.Blocked or ContactStatus.Removed;
}
