using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Asks the member about a security key: compare a contact's code (match, differ, not now),
/// repair this device's own keys, or replace an orphaned own key set. Closing it answers
/// <see cref="ContactSecurityDialogResult.Dismissed"/>.
/// </summary>
public sealed class ContactSecurityDialog : Window
{
    private readonly TextBlock _body = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _code = new()
    {
        FontSize = 22,
        FontWeight = FontWeight.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
        IsVisible = false,
    };
    private readonly StackPanel _actions = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Spacing = 8,
    };

    public ContactSecurityDialog()
    {
        Title = Loc.T("ContactSecurity_Title");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 12,
            Children = { _body, _code, _actions },
        };
    }

    public ContactSecurityDialogResult Result { get; private set; } = ContactSecurityDialogResult.Dismissed;

    /// <summary>A contact's key: the state's explanation, the code to compare and the answers it allows.</summary>
    internal void Configure(
        string deviceName,
        string contactLabel,
        string? contactParticipantId,
        string? contactEmail,
        ContactClipboardSecuritySnapshot snapshot)
    {
        // The participant id tells two contacts with the same name apart.
        var who = string.IsNullOrWhiteSpace(contactEmail) ? contactLabel : $"{contactLabel} <{contactEmail}>";
        if (!string.IsNullOrWhiteSpace(contactParticipantId)) ToolTip.SetTip(_code, contactParticipantId);
        // The title names this device: the code belongs to the pair of it and the contact.
        Title = $"{Loc.T("ContactSecurity_Title")} · {deviceName}";
        _actions.Children.Clear();
        switch (snapshot.State)
        {
            case ContactClipboardSecurityState.RekeyRequired:
                _body.Text = Loc.T("ContactSecurity_RepairBody");
                AddAction(Loc.T("KeyRecovery_Repair"), ContactSecurityDialogResult.RepairLocal, isDefault: true);
                AddAction(Loc.T("Main_Later"), ContactSecurityDialogResult.DoNotProceed);
                return;
            case ContactClipboardSecurityState.Changed:
                _body.Text = Loc.T("ContactSecurity_Changed", contactLabel) + " " + Loc.T("ContactSecurity_MismatchBody");
                break;
            case ContactClipboardSecurityState.FirstUse:
                _body.Text = Loc.T("ContactSecurity_FirstUse", contactLabel);
                break;
            case ContactClipboardSecurityState.PeerNotProvisioned:
                _body.Text = Loc.T("ContactSecurity_ContactNotReady", contactLabel);
                AddAction(Loc.T("Main_Close"), ContactSecurityDialogResult.DoNotProceed, isDefault: true);
                return;
            case ContactClipboardSecurityState.TrustBindingRejected:
                _body.Text = Loc.T("ContactSecurity_TrustBindingRejected");
                AddAction(Loc.T("Main_Close"), ContactSecurityDialogResult.DoNotProceed, isDefault: true);
                return;
            case ContactClipboardSecurityState.Unavailable or ContactClipboardSecurityState.TemporarilyUnavailable
                or ContactClipboardSecurityState.AuthenticationRequired:
                _body.Text = Loc.T("ContactSecurity_CheckUnreachable");
                AddAction(Loc.T("Main_Close"), ContactSecurityDialogResult.DoNotProceed, isDefault: true);
                return;
            default:
                _body.Text = Loc.T("ContactSecurity_CompareCode", who);
                break;
        }
        if (!string.IsNullOrWhiteSpace(snapshot.SecurityCode))
        {
            _code.Text = snapshot.SecurityCode;
            _code.IsVisible = true;
        }
        if (_code.IsVisible)
        {
            AddAction(Loc.T("ContactSecurity_CodesDiffer"), ContactSecurityDialogResult.Mismatch);
            AddAction(Loc.T("ContactSecurity_CodesMatch"), ContactSecurityDialogResult.Verified, isDefault: true);
        }
        AddAction(Loc.T("Main_Later"), ContactSecurityDialogResult.DoNotProceed);
    }

    /// <summary>This device's own keys are missing here: repair them or leave it for later.</summary>
    public void ConfigureLocalRecovery(string deviceName) =>
        ConfigureRepair(Loc.T("ContactSecurity_LocalRecoveryBody", deviceName));

    /// <summary>No device holds this account's keys any more: create new ones here or leave it.</summary>
    public void ConfigureOrphanRekey(string deviceName) =>
        ConfigureRepair(Loc.T("ContactSecurity_OrphanRekeyBody", deviceName));

    private void ConfigureRepair(string body)
    {
        Title = Loc.T("KeyRecovery_Title");
        _body.Text = body;
        _code.IsVisible = false;
        _actions.Children.Clear();
        AddAction(Loc.T("Button_Cancel"), ContactSecurityDialogResult.Dismissed);
        AddAction(Loc.T("KeyRecovery_Repair"), ContactSecurityDialogResult.RepairLocal, isDefault: true);
    }

    private void AddAction(string text, ContactSecurityDialogResult result, bool isDefault = false)
    {
        var button = new Button { Content = text, IsDefault = isDefault };
        button.Click += (_, _) =>
        {
            Result = result;
            Close();
        };
        _actions.Children.Add(button);
    }
}
