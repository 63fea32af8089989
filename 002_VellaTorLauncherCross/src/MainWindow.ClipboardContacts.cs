using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross;

// Which contact a clipboard offer's participant id belongs to, and whether that contact is active.
public partial class MainWindow
{
    private readonly object _localIdentityLock = new();

    // Remote file history could not be read, so offer rows must not claim a complete history.
    private bool _remoteFileHistoryUnavailable;

    // The one roster contact whose participant id is this one (the same match as display names use).
    private ContactListItem? FindClipboardContact(Guid participant)
    {
        var matches = _contactStore.Current.Contacts
            .Where(contact => TryParseParticipantId(contact.ParticipantId ?? string.Empty, out var candidate)
                && candidate == participant)
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    // Only an active contact relationship counts as trusted for clipboard offers.
    private bool IsTrustedContact(Guid participant) =>
        FindClipboardContact(participant)?.Status == ContactStatus.Active;

    // Known to the roster but blocked or removed; an unknown sender is not "known inactive".
    private bool HasKnownInactiveClipboardContact(Guid participant) =>
        FindClipboardContact(participant)?.Status is ContactStatus.Blocked or ContactStatus.Removed;
}
