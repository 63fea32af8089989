/*
 * Presents a created invitation in a fixed-width window and reports through Result how the user
 * left it. The owner fills it with SetInviteData, and optionally SetGrantedRole and
 * SetEmailStatus, before showing it; SetInviteData stores the link, invitation id, relay address,
 * device id and token that the copy and withdraw handlers read later. Copying sets Result without
 * closing the window. Button closes go through CloseWith and the explicit-close policy, while
 * closing the window itself goes through the window-close policy in the Closing handler.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Shows a created invitation: QR code, link, code, expiry, role and e-mail delivery. The link
/// can be copied, the invitation withdrawn, or a new link asked for; Result says how it closed.
/// </summary>
internal sealed class InviteDialog : Window
{
    private readonly Image _qr = new() { Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBox _link = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _role = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _email = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly Button _withdraw = new() { Content = Loc.T("InviteDialog_Withdraw"), Classes = { "danger" } };
    private string _joinUrl = string.Empty;
    private string _inviteId = string.Empty;
    private string _apiBaseUrl = string.Empty;
    private string _deviceId = string.Empty;
    private string _accessToken = string.Empty;
    /// <summary>
    /// CloseWith sets this before calling Close, so the Closing handler, which runs during Close,
    /// leaves the result it has just stored alone.
    /// </summary>
    private bool _explicitClose;

    internal InviteDialog()
    {
        Title = Loc.T("Main_InviteSomeoneTitle");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var copy = new Button { Content = Loc.T("InviteDialog_CopyLink"), Classes = { "primary" } };
        var newLink = new Button { Content = Loc.T("InviteDialog_NewLink") };
        var close = new Button { Content = Loc.T("Common_Close") };
        AutomationProperties.SetAutomationId(copy, "InviteDialogCopyLink");
        AutomationProperties.SetAutomationId(_withdraw, "InviteDialogWithdraw");
        AutomationProperties.SetAutomationId(close, "InviteDialogClose");
        copy.Click += async (_, _) => await CopyLinkAsync();
        _withdraw.Click += async (_, _) => await WithdrawAsync();
        newLink.Click += (_, _) => CloseWith(InviteDialogResult.NewLinkRequested);
        // Close passes on the current Result, so an earlier copy outcome, or the default
        // WindowClosed, goes through the explicit-close policy.
        close.Click += (_, _) => CloseWith(Result);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in new[] { _withdraw, newLink, close, copy })
        {
            button.Margin = new Thickness(8, 0, 0, 8);
            actions.Children.Add(button);
        }
        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 12 };
        panel.Children.Add(_qr);
        panel.Children.Add(_link);
        panel.Children.Add(_details);
        panel.Children.Add(_role);
        panel.Children.Add(_email);
        panel.Children.Add(_status);
        panel.Children.Add(actions);
        Content = panel;
        // Closing the window itself (not a button) normalizes what happened so far.
        Closing += (_, _) =>
        {
            if (!_explicitClose) Result = InviteDialogResultPolicy.CompleteWindowClose(Result);
        };
    }

    /// <summary>A copy of the link reached the clipboard.</summary>
    internal event Action? LinkCopySucceeded;

    /// <summary>
    /// Stays WindowClosed until a copy, a withdrawal or a button close sets it.
    /// </summary>
    internal InviteDialogResult Result { get; private set; } = InviteDialogResult.WindowClosed;

    internal void SetGrantedRole(FolderRole role) =>
        _role.Text = Loc.TF("InviteDialog_Role", Loc.T(ContactFolderVocabulary.RoleResourceKey(role)));

    /// <summary>No recipient hides the line; otherwise it says sent, on its way, or not sent.</summary>
    internal void SetEmailStatus(string? email, bool sent, bool pending)
    {
        _email.IsVisible = !string.IsNullOrWhiteSpace(email);
        if (!_email.IsVisible) return;
        // Sent takes precedence over pending, so sent=true with pending=true still shows the sent
        // text. The address is known to be non-blank here.
        _email.Text = Loc.TF(sent ? "InviteDialog_EmailSent" : pending ? "InviteDialog_EmailPending" : "InviteDialog_EmailNotSent", email!);
    }

    internal void SetInviteData(
        Bitmap qrImage, string joinUrl, DateTimeOffset? expiresAtUtc, string inviteId,
        string apiBaseUrl, string deviceId, string? shortCode, string accessToken)
    {
        _qr.Source = qrImage;
        _joinUrl = joinUrl;
        _link.Text = joinUrl;
        _inviteId = inviteId;
        _apiBaseUrl = apiBaseUrl;
        _deviceId = deviceId;
        _accessToken = accessToken;
        var lines = new List<string>();
        // With neither a code nor an expiry, the details block is left empty.
        if (!string.IsNullOrWhiteSpace(shortCode)) lines.Add(Loc.TF("InviteDialog_Code", shortCode));
        if (expiresAtUtc is { } expires) lines.Add(Loc.TF("InviteDialog_Expires", LauncherHelpers.FormatLocalDateTime(expires)));
        _details.Text = string.Join(Environment.NewLine, lines);
        // Withdrawing needs the invitation id and a token.
        _withdraw.IsEnabled = !string.IsNullOrWhiteSpace(inviteId) && !string.IsNullOrWhiteSpace(accessToken);
    }

    /// <summary>
    /// Copying leaves the window open; the outcome sits in Result until the window closes.
    /// </summary>
    private async Task CopyLinkAsync()
    {
        // With no link, nothing happens: Result stays as it was and no status is shown.
        if (string.IsNullOrWhiteSpace(_joinUrl)) return;
        var clipboard = Clipboard;
        // When the window has no Clipboard, the copy counts as failed without any attempt to
        // write.
        var copied = clipboard is not null && await ClipboardCopy.TrySetTextAsync(clipboard, _joinUrl);
        Result = copied ? InviteDialogResult.LinkCopied : InviteDialogResult.LinkCopyFailed;
        if (copied) LinkCopySucceeded?.Invoke();
        ShowStatus(Loc.T(copied ? "Main_InviteLinkCopied" : "Main_ClipboardCopyFailed"));
    }

    private async Task WithdrawAsync()
    {
        // Disabled for the whole call, so a second click cannot send another revoke. It is turned
        // back on only on failure, because success closes the window.
        _withdraw.IsEnabled = false;
        // A blank device id is passed as null, and log messages from the service are dropped.
        var invites = new InviteService(_apiBaseUrl, _accessToken, _ => { }, string.IsNullOrWhiteSpace(_deviceId) ? null : _deviceId);
        var result = await invites.RevokeInviteAsync(_inviteId, "revoked from the invite dialog", _accessToken);
        if (result.IsSuccess)
        {
            CloseWith(InviteDialogResult.InviteRevoked);
            return;
        }
        _withdraw.IsEnabled = true;
        // When the relay gives no message, the failure reason's enum name is shown instead.
        ShowStatus(Loc.TF("InviteDialog_WithdrawFailed", result.ErrorMessage ?? result.FailureReason.ToString()));
    }

    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.IsVisible = true;
    }

    private void CloseWith(InviteDialogResult result)
    {
        // The requested result passes through the policy before it is stored, so Result can differ
        // from the button's value.
        Result = InviteDialogResultPolicy.CompleteExplicitClose(result);
        _explicitClose = true;
        // Close raises Closing, which sees _explicitClose already set to true.
        Close();
    }
}
