using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

// Invitations this account sent that are not accepted yet, and the plans link of the meter.
public partial class ContactBookView
{
    /// <summary>A sent invitation's folder asks for its access drawer (folder id).</summary>
    public event EventHandler<string>? SentInvitationAccessRequested;

    public event EventHandler? SeePlansRequested;

    /// <summary>The control of this view that has focus while a folder access request is handled; focus returns there.</summary>
    public Control? FolderAccessFocusTarget =>
        TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Control focused
        && (ReferenceEquals(focused, this) || focused.FindAncestorOfType<ContactBookView>() == this)
            ? focused
            : null;

    public void LoadSentInvitations(IReadOnlyList<OutgoingFolderInvitationViewModel> rows, ContactSnapshotHealth health)
    {
        // Each owned folder comes with a row; only those with someone invited and not yet in are sent invitations.
        _sentInvitations = rows.Where(row => row.Count > 0 || row.HasSeatRefusals).ToArray();
        SentInvitationsPanel.IsVisible = _sentInvitations.Count > 0;
        // A stale snapshot or a stale listing keeps the rows but says the counts may be old.
        SentInvitationsWarning.IsVisible = health == ContactSnapshotHealth.StaleWithError || _sentInvitations.Any(row => row.Stale);
        RelocalizeSentInvitations();
    }

    /// <summary>Re-renders the title and the rows' count texts in the current language.</summary>
    public void RelocalizeSentInvitations()
    {
        SentInvitationsTitle.Text = Loc.TF("Contacts_SentInvitations_Title", _sentInvitations.Count);
        SentInvitationRows.ItemsSource = null;
        SentInvitationRows.ItemsSource = _sentInvitations;
    }

    // Share opens the folder's access drawer, where the pending people are managed.
    private void ShareInvitationClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: OutgoingFolderInvitationViewModel row })
            SentInvitationAccessRequested?.Invoke(this, row.FolderId);
    }

    private void SeePlansClicked(object? sender, RoutedEventArgs e) =>
        SeePlansRequested?.Invoke(this, EventArgs.Empty);
}
