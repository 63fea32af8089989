using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>A person holding a participant seat in one of my folders whom no contact card names.</summary>
public sealed class ParticipantSeatHolderViewModel
{
    public required string FolderId { get; init; }
    public required string UserId { get; init; }
    public required string DisplayName { get; init; }
    public required string FolderDisplayName { get; init; }
    public FolderRole Role { get; init; }
    public MembershipState State { get; init; }

    /// <summary>The kebab rows that apply to this seat: approve while pending, then remove.</summary>
    public IReadOnlyList<ContactOverflowRow> OverflowActionRows(ContactBookViewModel viewModel)
    {
        var rows = new List<ContactOverflowRow>();
        if (viewModel.ApprovePendingContactCommand.CanExecute(this))
            rows.Add(new ContactOverflowRow(Loc.T("KeyRecovery_Approve"), this, IsRemove: false));
        if (viewModel.RemoveContactCommand.CanExecute(this))
            rows.Add(new ContactOverflowRow(string.Format(Loc.T("Contacts_Book_RemoveContactTitle"), DisplayName), this, IsRemove: true));
        return rows;
    }
}
