using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.ViewModels
{
    /// <summary>
    /// One outgoing pending-invitation row for a single Folder.
    /// </summary>
    public sealed record OutgoingFolderInvitationViewModel(
        string FolderId,
        string FolderDisplayName,
        int Count,
        bool Known,
        bool Stale)
    {
        /// <summary>
        /// Four outcomes. Known and fresh shows the bare count. Known and stale uses the last-known
        /// format. Unknown and stale says the count is unavailable. Unknown and not stale shows
        /// loading.
        /// </summary>
        public string CountText => Known
            ? (Stale
                ? Loc.TF("Invitations_LastKnownFmt", Count)
                : Count.ToString())
            : Loc.T(Stale
                ? "Invitations_CountUnavailable"
                : "Invitations_Loading");

        /// <summary>The names the sent-invitation row template binds: the folder's name, and the folder id the row's actions carry.</summary>
        public string FolderName => FolderDisplayName;

        public string InvitationId => FolderId;

        /// <summary>The distinct people with pending invitations for this Folder.</summary>
        public int PendingPeopleCount { get; init; }

        /// <summary>True when the pending rows were correlated to this Folder.</summary>
        public bool CorrelationKnown { get; init; } = true;

        /// <summary>Raw pending rows summed over this Folder.</summary>
        public int InvitationCount { get; init; }

        /// <summary>Shared invitee name across those rows, or blank.</summary>
        public string InviteeDisplayName { get; init; } = string.Empty;

        public string SummaryText
        {
            get
            {
                var summary = FolderViewModel.OwnerPendingSummary(
                    PendingPeopleCount, InviteeDisplayName, InvitationCount, Known, Stale);
                // A null or empty owner summary falls back to the plain count text.
                return string.IsNullOrEmpty(summary) ? CountText : summary;
            }
        }

        /// <summary>Seat refusals observed for this Folder's invitations.</summary>
        public int SeatRefusedCount { get; init; }
        public bool HasSeatRefusals => SeatRefusedCount > 0;
        /// <summary>
        /// Empty when there are no refusals, so the page can bind to it without checking
        /// HasSeatRefusals.
        /// </summary>
        public string SeatRefusedText => HasSeatRefusals
            ? Loc.TP("Contacts_SentInvitations_SeatRefused", SeatRefusedCount)
            : string.Empty;
    }

    /// <summary>
    /// Notice shown when a role chosen for a person in a Folder was not
    /// applied. <c>CanOpenRoleEditor</c> tells the page whether it may offer
    /// to open the role editor for that Folder.
    /// </summary>
    public sealed record RoleNotAppliedNotice(
        string FolderId,
        string ContactUserId,
        string PersonName,
        string FolderName,
        FolderRole CurrentRole,
        FolderRole ChosenRole,
        bool CanOpenRoleEditor)
    {
        /// <summary>Identity of the Folder/person row this notice belongs to.</summary>
        public string RowKey => FolderId + ":" + ContactUserId;

        /// <summary>Localized copy with the person name, Folder name, current
        /// and chosen role substituted.</summary>
        public string Message => Loc.TF("Access_RoleNotApplied",
            PersonName,
            Loc.T(ContactFolderVocabulary.RoleResourceKey(CurrentRole)),
            FolderName,
            Loc.T(ContactFolderVocabulary.RoleResourceKey(ChosenRole)));

        /// <summary>Whether the notice applies to an editable, intended and
        /// active picker row whose role differs from the chosen one.</summary>
        /// <param name="effectiveRole">The role to compare; when absent, the
        /// row's <see cref="MembershipPickerRowViewModel.CurrentRole"/> is used.</param>
        public static bool Applies(
            MembershipPickerRowViewModel row,
            FolderRole chosenRole,
            FolderRole? effectiveRole = null)
        {
            var flowedRole = effectiveRole ?? row.CurrentRole;
            // Only Applicant or Member roles qualify, so a row in any other role never gets this
            // notice.
            return row.IsEditable
                && row.IsGrantIntended
                && row.CurrentState == MembershipState.Active
                && flowedRole is FolderRole.Applicant or FolderRole.Member
                && flowedRole != chosenRole;
        }
    }

    /// <summary>
    /// Mutable Send-screen draft/progress state. It owns no authorization,
    /// transfer, lifecycle or native-process behavior.
    /// </summary>
    public sealed class SendComposerViewModel : ObservableObject
    {
        private readonly SendDraftState _draft = new();
        private SendResultState? _activeOperation;

        /// <summary>
        /// Returns the owned instance itself. Changes made through this reference skip
        /// EnsureEditable and raise no change notifications.
        /// </summary>
        public SendDraftState Draft => _draft;

        /// <summary>Foreground operation, or null.</summary>
        public SendResultState? ActiveOperation
        {
            get => _activeOperation;
            private set => SetProperty(ref _activeOperation, value);
        }
        public bool CanSubmit => CanEdit && _draft.CanSubmit;

        /// <summary>The draft holds picked files (rows with a file name), so a new pick can add to them.</summary>
        public bool HasNamedFiles => _draft.Files.Items.Any(item => item.FileName.Length > 0);

        /// <summary>False only while a foreground operation exists and has
        /// not yet reached a terminal state.</summary>
        public bool CanEdit => _activeOperation is null || _activeOperation.IsTerminal;

        public void SetFile(SendFileIdentity file)
        {
            EnsureEditable();
            _draft.SetFile(file);
            NotifyDraftChanged();
        }

        public void SetFileDraft(SendFileDraft file)
        {
            EnsureEditable();
            _draft.SetFileDraft(file);
            NotifyDraftChanged();
        }

        public void SetFiles(IEnumerable<SendFileDraftItem> files, bool append = false)
        {
            EnsureEditable();
            _draft.SetFiles(files, append);
            NotifyDraftChanged();
        }

        public void FinalizeFiles(IReadOnlyList<SendFileIdentity> files)
        {
            EnsureEditable();
            _draft.FinalizeFiles(files);
            NotifyDraftChanged();
        }

        /// <summary>
        /// Unlike the other mutators, this skips EnsureEditable. It drops the foreground operation
        /// even when that operation has not reached a terminal state.
        /// </summary>
        public void ResetForOwnerChange()
        {
            ActiveOperation = null;
            _draft.Clear();
            NotifyDraftChanged();
        }

        /// <summary>
        /// Releases the foreground operation whose client operation id matches
        /// <paramref name="operationId"/> and returns it, or returns null when
        /// there is no matching operation. The draft is cleared unless
        /// <paramref name="keepDraft"/> is set. Never cancels, fails, or
        /// otherwise commits an unfinished operation.
        /// </summary>
        public SendResultState? ReleaseForeground(string operationId, bool keepDraft = false)
        {
            // Compares the active operation's client id with ordinal string equality. A differing
            // id returns null and leaves both the operation and the draft untouched.
            if (_activeOperation?.Snapshot.ClientOperationId != operationId)
            {
                return null;
            }
            var released = _activeOperation;
            ActiveOperation = null;
            if (!keepDraft) _draft.Clear();
            NotifyDraftChanged();
            return released;
        }

        public void SelectMode(SendContentMode mode)
        {
            EnsureEditable();
            _draft.SelectMode(mode);
            NotifyDraftChanged();
        }

        public void ClearContent()
        {
            EnsureEditable();
            _draft.ClearContent();
            NotifyDraftChanged();
        }

        public void ClearDestination()
        {
            EnsureEditable();
            _draft.ClearDestination();
            NotifyDraftChanged();
        }

        public void SetNote(string? noteText)
        {
            // The note editor stays bound while a submit is in progress, so
            // edits are ignored here instead of throwing.
            if (!CanEdit)
            {
                return;
            }
            _draft.SetNote(noteText);
            NotifyDraftChanged();
        }

        public void SetClipboard(SendClipboardIdentity clipboard)
        {
            EnsureEditable();
            _draft.SetClipboard(clipboard);
            NotifyDraftChanged();
        }

        public void SetDestination(SendDestination destination)
        {
            EnsureEditable();
            _draft.SetDestination(destination);
            NotifyDraftChanged();
        }

        /// <summary>No destination yet, one the draft cannot be sent to as it stands, or ready to send.</summary>
        public SendValidityState State => _draft.Destination is null
            ? SendValidityState.NoDestinationSelected
            : _draft.CanSubmit ? SendValidityState.Ready : SendValidityState.Incomplete;

        /// <summary>The draft's destination when it can take the draft's kind of content (a share link takes files only), else null.</summary>
        public SendDestination? MatchingDestination =>
            _draft.Destination is SendDestination.ShareLink && _draft.Mode != SendContentMode.File ? null : _draft.Destination;

        /// <summary>Points the draft at <paramref name="destination"/>, or at none when it is null.</summary>
        public void SwitchDestination(SendDestination? destination)
        {
            EnsureEditable();
            if (destination is null) _draft.ClearDestination();
            else _draft.SetDestination(destination);
            NotifyDraftChanged();
        }

        /// <summary>
        /// While no send is running, drops a destination clipboard content cannot go to: a share
        /// link, or a contact while contact clipboard sends are off. File drafts keep theirs.
        /// </summary>
        public void ValidateIfDrafting(bool contactClipboardAvailable)
        {
            if (!CanEdit || _draft.Mode == SendContentMode.File) return;
            if (_draft.Destination is SendDestination.ShareLink || (_draft.Destination is SendDestination.Contact && !contactClipboardAvailable))
            {
                _draft.ClearDestination();
                NotifyDraftChanged();
            }
        }

        public void ClearDraft()
        {
            EnsureEditable();
            _draft.Clear();
            NotifyDraftChanged();
        }

        public SendOperationSnapshot BeginSubmit(
            string userId, string deviceId, long sessionGeneration, string? clientOperationId = null, SendShareLinkLookupRoute? shareLinkRoute = null)
        {
            if (!CanSubmit)
            {
                throw new InvalidOperationException("The Send draft cannot be submitted.");
            }
            // The "N" format gives 32 hex digits with no hyphens. An id supplied by the caller is
            // used as given.
            clientOperationId ??= Guid.NewGuid().ToString("N");
            var snapshot = SendOperationSnapshot.Create(
                clientOperationId, new SendOperationPrincipal(userId, deviceId, sessionGeneration), _draft.BuildOperation(), null, shareLinkRoute);
            ActiveOperation = SendResultState.Uploading(snapshot);
            // Raised manually because the new operation is not yet terminal, which flips both
            // CanEdit and CanSubmit to false.
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(CanEdit));
            return snapshot;
        }

        public SendResultState ApplyObservation(SendObservation observation)
        {
            if (_activeOperation is null)
            {
                throw new InvalidOperationException("No Send operation is active.");
            }
            ActiveOperation = SendOperationReducer.Reduce(_activeOperation, observation);
            // Only these statuses clear the draft. Any other status the reducer returns keeps the
            // draft, so its content is still there once the operation ends.
            if (ActiveOperation.Status is SendResultStatus.Submitted or SendResultStatus.Pending or SendResultStatus.Expired or SendResultStatus.Accepted
                or SendResultStatus.Declined or SendResultStatus.Failed or SendResultStatus.Cancelled)
            {
                _draft.Clear();
            }
            // The ActiveOperation setter raises a change only for ActiveOperation. The derived
            // CanSubmit and CanEdit must be raised here by hand.
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(Draft));
            return ActiveOperation;
        }

        public void ClearCompletedOperation()
        {
            // With no operation at all, this succeeds and only re-raises the derived properties.
            if (_activeOperation is not null && !_activeOperation.IsTerminal)
            {
                throw new InvalidOperationException("Only a terminal operation can be cleared.");
            }
            ActiveOperation = null;
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(CanEdit));
        }

        /// <summary>
        /// Every draft mutator except SetNote calls this first, so while an unfinished operation
        /// exists they throw instead of changing the draft.
        /// </summary>
        private void EnsureEditable()
        {
            if (!CanEdit)
            {
                throw new InvalidOperationException("An operation is already in progress.");
            }
        }

        /// <summary>
        /// CanSubmit depends on the draft's content. Draft is raised even though the instance is
        /// unchanged so that bindings re-read it.
        /// </summary>
        private void NotifyDraftChanged()
        {
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(Draft));
        }
    }

    /// <summary>
    /// A selection of Send targets. A capacity of one is the ordinary single
    /// selection; a larger capacity allows several targets. Intake order is
    /// retained.
    /// </summary>
    public sealed class SendRecipientSelection
    {
        /// <summary>The most recipients one send takes (the "up to 10" of Send_RecipientLimit).</summary>
        public const int RecordedMaxCapacity = 10;

        private readonly List<ManualSendTarget> _members = [];

        public SendRecipientSelection(int capacity = 1)
        {
            // Zero or a negative capacity is rejected. One is the smallest valid value.
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            Capacity = capacity;
        }

        public int Capacity { get; }
        public int Count => _members.Count;
        public bool IsEmpty => _members.Count == 0;
        /// <summary>
        /// Returns a fresh array on each access. Callers cannot change the selection through it,
        /// and their copy does not follow later changes.
        /// </summary>
        public IReadOnlyList<ManualSendTarget> Members => _members.ToArray();

        /// <summary>The one target when exactly one is selected; otherwise none.</summary>
        public ManualSendTarget Single => _members.Count == 1 ? _members[0] : ManualSendTarget.None;

        public bool Contains(ManualSendTarget target) => IndexOf(target.Kind, target.Id) >= 0;
        public bool ContainsDevice(string deviceId) => IndexOf(ManualSendTargetKind.Device, deviceId) >= 0;
        public bool ContainsContact(string contactUserId) => IndexOf(ManualSendTargetKind.Contact, contactUserId) >= 0;

        /// <summary>
        /// Ordinary selection clears others, while a multi-select toggles
        /// membership. A multi-select addition is rejected at capacity.
        /// </summary>
        public bool Toggle(ManualSendTarget target)
        {
            if (target.Kind == ManualSendTargetKind.None)
            {
                return false;
            }
            // With capacity one, toggling the already selected target re-selects it rather than
            // clearing it, and always reports true.
            if (Capacity == 1)
            {
                Select(target);
                return true;
            }

            int index = IndexOf(target.Kind, target.Id);
            if (index >= 0)
            {
                _members.RemoveAt(index);
                return true;
            }
            // At capacity a new target is refused, and the selection is left as it was. Removing a
            // present target is still allowed.
            if (_members.Count >= Capacity)
            {
                return false;
            }
            _members.Add(target);
            return true;
        }

        public void Select(ManualSendTarget target)
        {
            _members.Clear();
            if (target.Kind != ManualSendTargetKind.None)
            {
                _members.Add(target);
            }
        }

        /// <summary>
        /// Selects the given distinct targets up to capacity.
        /// </summary>
        public void SelectAll(IEnumerable<ManualSendTarget> targets)
        {
            ArgumentNullException.ThrowIfNull(targets);
            // Clears first, so an empty sequence leaves nothing selected.
            _members.Clear();
            foreach (var target in targets)
            {
                // Targets past capacity are ignored. Duplicates and None are skipped without using
                // a slot. Example: capacity 2 with [A, A, None, B, C] yields [A, B].
                if (_members.Count >= Capacity)
                {
                    return;
                }
                if (target.Kind != ManualSendTargetKind.None && IndexOf(target.Kind, target.Id) < 0)
                {
                    _members.Add(target);
                }
            }
        }

        /// <summary>Updates a retained member's display facts in place.</summary>
        public bool Refresh(ManualSendTarget target)
        {
            // Matches on kind and id only, then swaps in the new value at the same position, so
            // order is kept.
            int index = IndexOf(target.Kind, target.Id);
            if (index < 0)
            {
                return false;
            }
            _members[index] = target;
            return true;
        }

        public void Clear() => _members.Clear();

        /// <summary>
        /// Removes the matching members and returns how many were removed.
        /// </summary>
        public int RemoveWhere(Func<ManualSendTarget, bool> predicate)
        {
            ArgumentNullException.ThrowIfNull(predicate);
            return _members.RemoveAll(member => predicate(member));
        }

        private int IndexOf(ManualSendTargetKind kind, string? id)
        {
            if (kind == ManualSendTargetKind.None)
            {
                return -1;
            }
            for (int index = 0; index < _members.Count; index++)
            {
                // Identity is kind plus ordinal id. The same id as a Device and as a Contact
                // counts as two members. None never matches, so Contains(None) is false.
                if (_members[index].Kind == kind && string.Equals(_members[index].Id, id, StringComparison.Ordinal))
                {
                    return index;
                }
            }
            return -1;
        }
    }
}
