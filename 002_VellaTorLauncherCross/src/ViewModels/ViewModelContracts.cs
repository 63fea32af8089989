/*
 * Declares view-model contracts: a contact last-seen bucket, action seams for folder updates and
 * incoming changes, the membership picker interface, and the kind of membership change. The picker
 * exposes most of its text as resource keys rather than resolved strings, alongside a role choice
 * and editable rows. BuildDiff returns change operations and RolesNotApplied returns role notices.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

public enum ContactLastSeenBucket
{
    /// <summary>
    /// None is zero, so an unset bucket reads as None.
    /// </summary>
    None = 0,
    Minutes,
    Today,
    Yesterday,
    Week,
    Month,
    Long,
}

internal interface IFolderUpdatesActions
{
    void MarkFolderUpdatesRead(string folderId);

    /// <summary>
    /// Takes several folder ids in one call, the batch form of MarkFolderUpdatesRead.
    /// </summary>
    void MarkFoldersUpdatesRead(IReadOnlyCollection<string> folderIds);

    void RevealFolderUpdate(string folderId, string relativePath);
}

internal interface IIncomingChangeActions
{
    void ShowIncomingChangeFiles(string folderId, IReadOnlyList<string> relativePaths);
}

public interface IMembershipPickerViewModel
{
    string Title { get; }

    string SubtitleResourceKey { get; }

    string SubtitleOverride { get; }

    string SectionLabelResourceKey { get; }

    string EmptyResourceKey { get; }

    string ConfirmResourceKey { get; }

    string NoteResourceKey { get; }

    bool ShowRoleChoice { get; }

    bool ShowEmailInvite { get; }

    string EmailInviteFolderId { get; }

    /// <summary>
    /// The only settable member, so the role choice is the one piece of picker state written
    /// through this interface.
    /// </summary>
    FolderRole SelectedRole { get; set; }

    ObservableCollection<MembershipPickerRowViewModel> Rows { get; }

    IReadOnlyList<MembershipChangeOperation> BuildDiff();

    IReadOnlyList<RoleNotAppliedNotice> RolesNotApplied();
}

public enum MembershipOperation
{
    /// <summary>
    /// None is zero, so an unset operation reads as None.
    /// </summary>
    None = 0,
    Grant,
    RevokeInvitation,
    RevokeAccess,
}
