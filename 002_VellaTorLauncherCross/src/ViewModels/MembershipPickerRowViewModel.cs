using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>One row of the folder-access picker, reconciling one account against
/// the folder's server-held roster.</summary>
public sealed partial class MembershipPickerRowViewModel : ObservableObject
{
    /// <summary>
    /// Literal detail text, used only when no resource key is set.
    /// </summary>
    private string _targetDetail = string.Empty;

    public required string TargetId { get; init; }

    public required string TargetDisplayName { get; init; }

    public string TargetDetail
    {
        // A resource key takes precedence over the literal text, so the detail follows the current
        // language.
        get => !string.IsNullOrEmpty(TargetDetailResourceKey)
            ? Loc.T(TargetDetailResourceKey)
            : _targetDetail;
        init => _targetDetail = value;
    }

    /// <summary>Resource key for <see cref="TargetDetail"/>; used so a live
    /// language switch re-resolves.</summary>
    internal string TargetDetailResourceKey { get; init; }

    /// <summary>Re-resolves the detail from its key (live language switch).</summary>
    internal void RefreshLocalization()
    {
        // These three are built from localized strings and cache nothing. Raising change
        // notifications makes bindings re-read them in the new language.
        OnPropertyChanged(nameof(TargetDetail));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(IntentText));
    }

    /// <summary>True for a saved-contact person row; false for a single-use sender
    /// pin.</summary>
    public bool IsPersonRow { get; init; }

    /// <summary>Email for a person row; not a delivery address for a sender pin.</summary>
    public string TargetEmail { get; init; } = string.Empty;

    /// <summary>Secondary email line for saved-contact rows; empty for sender pins.
    /// Mirrors the Contacts list: show email only when it adds signal, and always
    /// show a plain fallback for an emailless saved contact.</summary>
    public string TargetEmailLine => IsPersonRow
        ? ContactEmailLine.For(TargetEmail, TargetDisplayName)
        : string.Empty;

    public bool HasTargetEmailLine => IsPersonRow
        && ContactEmailLine.Has(TargetEmail, TargetDisplayName);

    public required MembershipState CurrentState { get; init; }

    public required FolderRole CurrentRole { get; init; }

    /// <summary>The roster revision the current state was read at.</summary>
    public long? IntentRevision { get; set; }

    /// <summary>Localization key for the current state.</summary>
    public string StateResourceKey => ContactFolderVocabulary.MembershipStateResourceKey(CurrentState);

    /// <summary>
    /// Any state outside the three known ones shows the unknown text.
    /// </summary>
    public string StateText => CurrentState switch
    {
        MembershipState.Active => Loc.TF("Access_Row_ActiveWithRole", Loc.T(ContactFolderVocabulary.RoleResourceKey(CurrentRole))),
        MembershipState.Pending => Loc.T("Access_State_Pending"),
        MembershipState.None => Loc.T("Access_State_None"),
        _ => Loc.T("Access_State_Unknown"),
    };

    public bool IsPending => CurrentState == MembershipState.Pending;

    public bool IsActive => CurrentState == MembershipState.Active;

    public bool IsNone => CurrentState == MembershipState.None;

    /// <summary>True when the row has a safe single-line detail to show.</summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(TargetDetail);

    /// <summary>
    /// A row's toggle describes its current access: on means "has access".
    /// Owner rows read access but never offer a Give/Remove toggle.
    /// </summary>
    public bool IsEditable => CurrentState != MembershipState.Unknown && CurrentRole != FolderRole.Owner;

    /// <summary>
    /// The operation implied by the current state and the toggle.
    /// </summary>
    public MembershipOperation Operation
    {
        // Rows that can't be edited (Unknown state or Owner role) never yield an operation,
        // whatever the toggle says.
        get
        {
            if (!IsEditable)
            {
                return MembershipOperation.None;
            }
            // An operation appears only when the toggle differs from the current access. Pending
            // counts as having access, so switching it on never re-invites.
            return (CurrentState, IsGrantIntended) switch
            {
                (MembershipState.None, true) => MembershipOperation.Grant,
                (MembershipState.None, false) => MembershipOperation.None,
                (MembershipState.Pending, false) => MembershipOperation.RevokeInvitation,
                (MembershipState.Pending, true) => MembershipOperation.None,
                (MembershipState.Active, false) => MembershipOperation.RevokeAccess,
                (MembershipState.Active, true) => MembershipOperation.None,
                _ => MembershipOperation.None,
            };
        }
    }

    /// <summary>
    /// Follows Operation, so a non-editable row never reports a change.
    /// </summary>
    public bool HasChange => Operation != MembershipOperation.None;

    public string IntentText => Operation switch
    {
        MembershipOperation.Grant => Loc.T("Access_Intent_Invite"),
        MembershipOperation.RevokeInvitation => Loc.T("Access_Intent_RevokeInvitation"),
        MembershipOperation.RevokeAccess => Loc.T("Access_Intent_RevokeAccess"),
        _ => string.Empty,
    };

    [ObservableProperty]
    private bool _isGrantIntended;

    /// <summary>
    /// Operation, HasChange and IntentText are derived from the toggle and raise no events of their
    /// own. Without these notifications the row would keep showing the old intent.
    /// </summary>
    partial void OnIsGrantIntendedChanged(bool value)
    {
        OnPropertyChanged(nameof(Operation));
        OnPropertyChanged(nameof(HasChange));
        OnPropertyChanged(nameof(IntentText));
    }

    /// <summary>
    /// The toggle starts out matching current access, so a freshly built row has no change.
    /// IntentRevision is left unset for the caller to fill in.
    /// </summary>
    public static MembershipPickerRowViewModel Create(
        string targetId,
        string displayName,
        string detail,
        MembershipState state,
        FolderRole role,
        string? email = null,
        bool isPersonRow = false) => new()
        {
            TargetId = targetId,
            TargetDisplayName = displayName,
            TargetDetail = detail,
            TargetEmail = email ?? string.Empty,
            IsPersonRow = isPersonRow,
            CurrentState = state,
            CurrentRole = role,
            IsGrantIntended = state is MembershipState.Pending or MembershipState.Active,
        };

    /// <summary>Rows whose detail is a UI resource key (localized, and
    /// re-resolved on a live language switch).</summary>
    internal static MembershipPickerRowViewModel CreateLocalized(
        string targetId,
        string displayName,
        string detailResourceKey,
        MembershipState state,
        FolderRole role,
        string? email = null,
        bool isPersonRow = false) => new()
        {
            TargetId = targetId,
            TargetDisplayName = displayName,
            TargetDetail = Loc.T(detailResourceKey),
            TargetDetailResourceKey = detailResourceKey,
            TargetEmail = email ?? string.Empty,
            IsPersonRow = isPersonRow,
            CurrentState = state,
            CurrentRole = role,
            IsGrantIntended = state is MembershipState.Pending or MembershipState.Active,
        };
}
