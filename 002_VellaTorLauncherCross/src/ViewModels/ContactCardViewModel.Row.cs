using System.ComponentModel;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Converters;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>What a contact row's "more actions" menu offers.</summary>
public enum ContactCardActionKind
{
    ReviewSecurity,
    Block,
    Unblock,
    Remove,
}

/// <summary>One row of a contact card's "more actions" menu.</summary>
public sealed record ContactCardAction(string Label, ContactCardActionKind Kind, ContactCardViewModel Card)
{
    public bool IsAccentTinted => Kind == ContactCardActionKind.ReviewSecurity;

    public override string ToString() => Label;
}

// The names the contact book's card template (ContactBookView.xaml) binds: the row shows the person,
// a click opens its details (RowState), and the details offer the main action and the "more actions" menu.
public sealed partial record ContactCardViewModel : INotifyPropertyChanged
{
    private AccessManagementRowState _rowState;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether the relay reports this contact online (shown only where they share presence).</summary>
    public bool IsOnline { get; init; }

    /// <summary>The card is its own seat: its id and name are the contact's.</summary>
    public ContactCardViewModel Seat => this;

    public string SeatId => ContactUserId;

    public bool IsPendingApproval => false;

    public bool HasSeat => false;

    public bool IsIncomingInvitation => false;

    public string AvatarInitials => Initials;

    public object? AvatarSource => null;

    public bool IsReceivingAutomatically => false;

    public bool EntryExposureIsAboveDefault => false;

    public bool EntryExposureIsStale => false;

    public bool EntryExposureIsCachedCopy => false;

    public string EntryExposureLabel => string.Empty;

    public bool IsPeerStorable => false;

    public bool ShowsPendingExpiryCopy => false;

    public string ExpiryMessage => string.Empty;

    public bool ShowsReceiveAccessRow => false;

    public string FolderAccessMessage => string.Empty;

    /// <summary>The relay's word on whether this contact may send here; not changed from the card.</summary>
    public bool IsMessageAllowed => CanSendFiles;

    public bool ShowsPermissionToggles => false;

    /// <summary>The stale-snapshot note shows in the details while the book could not be refreshed.</summary>
    public bool IsVisiblyUnavailable => IsStale;

    public bool CanMessage => false;

    public string PrimaryActionLabel => Loc.T(CanSendFiles ? "Contacts_Row_SendFile" : "Contacts_Row_ShareFolder");

    public string PrimaryActionTag => ContactUserId;

    public AccessManagementRowState RowState
    {
        get => _rowState;
        set
        {
            if (_rowState == value) return;
            _rowState = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowState)));
        }
    }

    /// <summary>Whether the row's details are open; view state the book keeps across reloads.</summary>
    public bool IsDetailsExpanded
    {
        get => RowState != AccessManagementRowState.Message;
        set => RowState = value ? AccessManagementRowState.Editor : AccessManagementRowState.Message;
    }

    /// <summary>Names the contact (the card is its own seat, so the generated text would never end).</summary>
    public override string ToString() => DisplayName;

    /// <summary>Opens the row's details, or closes them when open.</summary>
    public void ToggleDetails() => RowState = RowState == AccessManagementRowState.Message
        ? AccessManagementRowState.Editor
        : AccessManagementRowState.Message;

    public IReadOnlyList<ContactCardAction> OverflowRows =>
    [
        new(Loc.T("Contacts_Row_ReviewSecurity"), ContactCardActionKind.ReviewSecurity, this),
        Status == ContactStatus.Blocked
            ? new(Loc.T("Contacts_Row_Unblock"), ContactCardActionKind.Unblock, this)
            : new(Loc.T("Contacts_Row_Block"), ContactCardActionKind.Block, this),
        new(Loc.T("Contacts_Row_Remove"), ContactCardActionKind.Remove, this),
    ];
}
