using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Publishing a contact's security readback to the send surface.
public partial class MainWindow
{
    /// <summary>
    /// Hands the readback to the send view on the UI thread: its sentence for the contact and
    /// whether sending may proceed. A refusal replaces any earlier permission at once.
    /// </summary>
    private void AcceptContactClipboardSecurityReadback(string contactUserId, ContactClipboardSecuritySnapshot snapshot)
    {
        if (_isClosing) return;
        var name = LookupContactNickname(contactUserId);
        if (string.IsNullOrWhiteSpace(name))
            name = _contactSendTargets.FirstOrDefault(target => target.ContactUserId == contactUserId)?.DisplayName ?? contactUserId;
        _manualSendView.SetContactClipboardSecurity(
            contactUserId,
            () => ContactClipboardUiText.SecurityState(snapshot.State, name),
            snapshot.CanProceed);
    }
}
