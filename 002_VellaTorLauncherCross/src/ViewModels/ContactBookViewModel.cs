using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>The contact book's actions on a seat holder; the host says what each one does.</summary>
public sealed class ContactBookViewModel
{
    public ContactBookViewModel(
        Action<ParticipantSeatHolderViewModel> openPrimaryAction,
        Action<ParticipantSeatHolderViewModel> removeContact,
        Action<ParticipantSeatHolderViewModel> approvePending)
    {
        OpenContactPrimaryActionCommand = new RelayCommand<ParticipantSeatHolderViewModel>(s => openPrimaryAction(s!), s => s != null);
        RemoveContactCommand = new RelayCommand<ParticipantSeatHolderViewModel>(s => removeContact(s!), s => s != null);
        // Only a pending seat can be approved.
        ApprovePendingContactCommand = new RelayCommand<ParticipantSeatHolderViewModel>(
            s => approvePending(s!), s => s is { State: Models.MembershipState.Pending });
    }

    public IRelayCommand<ParticipantSeatHolderViewModel> OpenContactPrimaryActionCommand { get; }
    public IRelayCommand<ParticipantSeatHolderViewModel> RemoveContactCommand { get; }
    public IRelayCommand<ParticipantSeatHolderViewModel> ApprovePendingContactCommand { get; }
    public ContactKebabPopup ContactKebabPopup { get; } = new();

    /// <summary>The seat a non-remove row acts on (approve); remove rows carry none here.</summary>
    public static ParticipantSeatHolderViewModel? SeatHolderOfOverflowRow(ContactOverflowRow row)
        => row.IsRemove ? null : row.Seat;
}

/// <summary>The contact row's kebab menu: one overflow menu open at a time.</summary>
public sealed class ContactKebabPopup
{
    public void PrepareToOpen() => OverflowMenuGuard.CloseAll();
}

/// <summary>One entry of a seat holder's kebab menu.</summary>
public sealed record ContactOverflowRow(string Label, ParticipantSeatHolderViewModel Seat, bool IsRemove)
{
    public override string ToString() => Label;
}
