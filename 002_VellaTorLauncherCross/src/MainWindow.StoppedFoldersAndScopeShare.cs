using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Data;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Animation;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using Cross = VellaTor.Launcher.Cross;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
	private void RefreshProjectionOnlyFolderRows()
	{
		if (_qaVisualFixtureActive)
		{
			// A QA visual fixture owns the projection rows being proven, and the
			// fixture promises to drive no relay: the store has no snapshot to
			// overlay this pass, so rebuilding here wipes the rows it rendered.
			return;
		}
		using var _ = FolderStateRefresh.Begin();
		// Centralised admission: the same rule the touch branch and tests use,
		// so the two cannot diverge again.
		var scopedFolders = _contactStore.Current.Folders
			.Where(FolderProjectionRowPolicy.ShouldInclude)
			.ToArray();
		var scopedIds = scopedFolders.Select(folder => folder.FolderId)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Projection rows whose folder left the scoped set are dropped. ToArray snapshots them so
		// removal does not disturb the enumeration.
		foreach (var row in _folderViewModels.Where(row => row.IsProjectionOnly && !scopedIds.Contains(row.FolderId)).ToArray())
			_folderViewModels.Remove(row);
		foreach (var folder in scopedFolders)
		{
			// A folder with a local record is shown by its local row, never as a projection row.
			if (_folders.Any(local => string.Equals(local.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase)))
				continue;
			var row = _folderViewModels.FirstOrDefault(candidate => string.Equals(candidate.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase));
			var stopped = StoppedBindingForCurrentAccount(folder.FolderId);
			var outgoing = stopped is not null && IsOutgoingOrigin(stopped.Folder);
			if (row is null)
			{
				row = new FolderViewModel
				{
					FolderId = folder.FolderId,
					IsProjectionOnly = true,
					IsOutgoing = outgoing
				};
				_folderViewModels.Add(row);
			}
			else if (!row.IsProjectionOnly)
			{
				// Converting a local row into a projection row clears every local-only field, so
				// no stale pause, note, device or progress text survives.
				row.IsProjectionOnly = true;
				row.IsOutgoing = outgoing;
				row.IsPaused = false;
				row.ExcludedNote = null;
				row.ExcludedNoteTooltip = string.Empty;
				row.DeviceSummary = string.Empty;
				row.IsRootOverlapBlocked = false;
				row.ProgressText = string.Empty;
			}
			row.DisplayName = folder.DisplayName;
			row.LocalPath = string.Empty;
			var policy = ResolveCurrentFolderActionPolicy(folder.FolderId);
			row.CanManageAccess = policy.CanManageOwnDevices || policy.CanManagePeople;
			ApplyFolderState(row, FolderSyncState.NotSyncedHere);
			// Set after ApplyFolderState, so this text is the one shown for a projection row.
			row.StatusText = Loc.T("Dash_State_NotSyncedHere");
			ApplyCanonicalFolderDiagnosis(row, FolderRowKind.RestingUnchanged, null, null);
		}
		// Runs once over the whole collection after all rows are settled.
		FolderRowIdentityPresentation.Apply(_folderViewModels);
	}

	/// <summary>Whether a local record is the folder this device owns to share away.</summary>
	private static bool IsOutgoingOrigin(FolderEntry folder) => folder.StarterFolder
		|| (!folder.Received && !folder.AutoDiscovered);

	private StoppedFolderBinding? StoppedBindingForCurrentAccount(string folderId)
	{
		var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
		var userId = GetConfiguredUserId();
		// Later settings rows override earlier stopped/re-access/remove history.
		// Only the newest matching row can bring a folder back as a stopped row.
		return _stoppedFolderBindings.LastOrDefault(binding =>
			binding.UserId == userId
			&& binding.ServerUrl == serverUrl
			&& string.Equals(binding.Folder.FolderId, folderId, StringComparison.Ordinal));
	}

	/// <summary>
	/// The Folders affordance for "folder <paramref name="folderId"/> is not synced on this
	/// device": opens the enable-on-this-device overlay when a stopped binding or a
	/// projection row knows the folder, and refuses with a toast otherwise.
	/// </summary>
	private async Task HandleRebindOfFolderNotOnThisDeviceAsync(string folderId)
	{
		// The queued pick is dequeued up front, so it is consumed even when the request is
		// refused.
		var queuedPick = QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.Folder, out var queuedFolder);
		// A stopped/removed folder with a remembered path, or a folder shown as a
		// projection row, is rebound by Enable on this device; any other folder
		// is refused.
		if (folderId.Length > 0 && (StoppedBindingForCurrentAccount(folderId) is not null
			|| _folderViewModels.Any(row => row.IsProjectionOnly
				&& string.Equals(row.FolderId, folderId, StringComparison.OrdinalIgnoreCase))))
		{
			DiagLog.Step("REBIND", $"folder={folderId} is not synced on this device; opening enable-on-this-device");
			await OpenScopeOverlayToEnableThisDeviceCoreAsync(folderId, queuedPick ? queuedFolder : null, proceedOnCancel: false);
			return;
		}

		DiagLog.Warn("REBIND", $"folder={folderId} is not in this device's folder list; nothing to rebind");
		// The operator explicitly asked to rebind a folder and no surface can show
		// them anything — a refusal tell, never a quiet no-op.
		Telemetry.CaptureNotice("Use existing local copy was asked for a folder that is not in this device's folder list.",
			FolderUpdatesRoute, "folder-rebind-target-missing");
		ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RebindFolderNotHere"));
	}

	/// <summary>
	/// Null counts as empty, and surrounding whitespace or a trailing slash does not make two
	/// relays differ. The comparison ignores case.
	/// </summary>
	private static bool SameRelay(string? a, string? b) => string.Equals(
		RelayEndpointResolver.ResolveApiBaseUrl((a ?? string.Empty).Trim().TrimEnd('/')),
		RelayEndpointResolver.ResolveApiBaseUrl((b ?? string.Empty).Trim().TrimEnd('/')),
		StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Asks for a new local path for a stopped folder whose stored path is gone, and
	/// stores it once it is a readable folder that overlaps no other sync root.
	/// </summary>
	private async Task<StoppedFolderRepoint> RepointStoppedFolderAsync(StoppedFolderBinding stopped, string? queuedPick)
	{
		var previousPath = stopped.Folder.LocalPath;
		// The account generation is captured before the picker opens. Every later await is
		// followed by a recheck, so an account switch or window close during the flow refuses
		// instead of storing into another account.
		var selectedAccount = _accountGeneration.Capture();
		Telemetry.CaptureNotice("Enable on this device was asked for a stopped folder whose original path no longer exists.",
			FolderUpdatesRoute, "folder-rebind-stopped-path-missing");
		ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_RebindStoppedPathMissing", previousPath));
		var selectedPath = queuedPick ?? (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
		{
			Title = Loc.T("Dash_UseExistingLocalCopy"),
			SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(LauncherHelpers.GetDefaultFolder())
		})).FirstOrDefault()?.TryGetLocalPath() ?? string.Empty;
		// A cancelled picker, a null local path and a whitespace-only queued pick all reduce to
		// empty and count as Cancelled.
		selectedPath = selectedPath.Trim();
		if (selectedPath.Length == 0)
			return StoppedFolderRepoint.Cancelled;
		if (_isClosing || !_accountGeneration.IsCurrent(selectedAccount))
			return StoppedFolderRepoint.Refused;

		// Candidate overlaps are the active roots plus the same account's and relay's other
		// stopped folders. This folder's own binding is left out so its old path is not counted
		// against it.
		var overlapRoots = ActiveRootPaths(stopped.Folder.FolderId)
			.Concat(_stoppedFolderBindings.Where(b => b.UserId == stopped.UserId && b.ServerUrl == stopped.ServerUrl
				&& !string.Equals(b.Folder.FolderId, stopped.Folder.FolderId, StringComparison.Ordinal)).Select(b => b.Folder.LocalPath))
			.ToList();
		var selectProbe = await FolderPathAccessProbe.Shared.RunAsync(selectedPath, path =>
		{
			var exists = Directory.Exists(path);
			SyncRootConflict? overlap = null;
			// Existence alone is not enough: the path must be a folder this
			// device can read before Enable may commit it.
			if (exists)
			{
				var probe = SyncRootOverlapPolicy.ProbeAccess(path);
				// A selected copy nesting or nested in another sync root is not
				// an independent local copy until the nesting clears.
				exists = probe == SyncRootAccess.Present;
				if (exists)
					overlap = SyncRootOverlapPolicy.FindOverlapping(path, overlapRoots);
			}
			// Item1 is true when the path is missing or not readable; Item2 is set only for a
			// readable folder.
			return (!exists, overlap);
		}, TimeSpan.FromSeconds(2), true, "repoint-stopped-folder", true, true);
		if (_isClosing || !_accountGeneration.IsCurrent(selectedAccount))
			return StoppedFolderRepoint.Refused;
		// A stalled mount or denied access is a refusal naming the folder;
		// retry must not touch it, let alone move it.
		if (selectProbe.IsStalledOrDenied)
		{
			ShowToast(Loc.T("Main_ToastTitle_Folders"), OperatingSystem.IsMacOS()
				? Loc.T("Settings_Browse_AccessDeniedMac")
				: Loc.T("Dash_Attention_LocalFolderUnreadable"));
			return StoppedFolderRepoint.Refused;
		}
		// A probe that did not complete, or a path that is missing or unreadable, gets the generic
		// failure toast.
		if (selectProbe.State != FolderPathProbeState.Completed || selectProbe.Value.Item1)
		{
			ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RebindFailed"));
			return StoppedFolderRepoint.Refused;
		}
		if (selectProbe.Value.Item2 is { } overlap)
		{
			ShowToast(Loc.T("Main_ToastTitle_Folders"), SyncRootOverlapPolicy.Describe(overlap));
			return StoppedFolderRepoint.Refused;
		}
		if (!await ConfirmPickNearPreviousAccountsFolderAsync("FOLDER-REBIND", selectedPath, stopped.Folder.FolderId,
				() => !_isClosing && _accountGeneration.IsCurrent(selectedAccount)))
			return StoppedFolderRepoint.Refused;
		if (_isClosing || !_accountGeneration.IsCurrent(selectedAccount))
			return StoppedFolderRepoint.Refused;
		// The list may have changed across the awaits above. IndexOf matches by record value, and
		// a binding that was removed or changed meanwhile refuses rather than overwriting.
		var index = _stoppedFolderBindings.IndexOf(stopped);
		if (index < 0)
			return StoppedFolderRepoint.Refused;
		// Bindings are replaced through with-copies, never mutated in place.
		_stoppedFolderBindings[index] = stopped with { Folder = stopped.Folder with { LocalPath = selectedPath } };
		SaveSettings();
		return StoppedFolderRepoint.Repointed;
	}

	private async Task<bool> EnsureStoppedFolderPathExistsAsync(string folderId, string? queuedPick, bool proceedOnCancel = false)
	{
		var stopped = StoppedBindingForCurrentAccount(folderId);
		// With no stopped binding, or one whose root was never established, there is no stored
		// path to check.
		if (stopped is null || !stopped.Folder.RootEstablished)
			return true;
		var path = stopped.Folder.LocalPath;
		// Stat cannot be cancelled once launched; the probe budget keeps a stalled
		// network mount from holding this flow, and an unanswered probe must not
		// fall through to completion or repointing.
		var presence = await ProbeStoppedPathAsync(() => StoppedPathExists(path), StoppedPathProbeBudget);
		if (presence == StoppedPathPresence.Unknown)
		{
			DiagLog.Warn("FOLDERS", "stopped folder path probe did not answer in time; refusing to enable");
			Telemetry.CaptureNotice("Enabling a stopped folder was refused: its stored path did not answer within the probe budget.",
				FolderUpdatesRoute, "stopped-folder-path-probe-timeout");
			ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("FolderOperation_PathUnreachable"));
			return false;
		}
		if (presence == StoppedPathPresence.Present)
			return true;
		var repoint = await RepointStoppedFolderAsync(stopped, queuedPick);
		// Cancelled counts as success only when the caller opted in; Refused never does.
		return repoint == StoppedFolderRepoint.Repointed
			|| (proceedOnCancel && repoint == StoppedFolderRepoint.Cancelled);
	}

	/// <summary>Runs the existence check in the background; no answer within the budget is Unknown.</summary>
	internal static async Task<StoppedPathPresence> ProbeStoppedPathAsync(Func<bool> exists, TimeSpan budget)
	{
		var probe = Task.Run(exists);
		// The delay does not cancel the probe. A stat that answers late keeps running in the
		// background, and its result is ignored.
		if (await Task.WhenAny(probe, Task.Delay(budget)) != probe)
			return StoppedPathPresence.Unknown;
		// probe has completed here, so Result does not block.
		return probe.Result ? StoppedPathPresence.Present : StoppedPathPresence.Missing;
	}

	/// <summary>
	/// Whether a folder can take member changes from the share dialog. The dialog is the
	/// share surface in both modes, so a create-before-first-tick picker qualifies on the
	/// row's own role: a fresh local-path choice IS the actor's seed path (owner case), a
	/// row under the actor's own Accounts namespace is the folder they opened from a
	/// contact. Received or adopted folders carry another user's seed and stay excluded.
	/// </summary>
	private bool CanShareFolderFromScope(string folderId, bool addMode)
	{
		if (!FeatureFlags.Contacts || _membershipMutations is null)
			return false;
		// Add mode qualifies whenever contacts and the mutation service are available.
		if (addMode)
			return true;
		// Grant = manager: the roster row mirrors the signed ACL, so a reader
		// knows now that the relay would refuse their grant.
		var row = _contactStore.Current.Folders.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
		// A roster row decides on its own; local ownership is consulted only when no roster row
		// exists.
		if (row is not null)
			return row.CanGrantAccess;
		// No roster row yet: a folder this device still seeds is manager-or-recovery
		// either way, so a picker whose first tick has not come back stays usable.
		var folder = _folderViewModels.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
		return folder is not null && folder.OwnershipKnown && folder.IsOwner;
	}

	/// <summary>Rebuild the device dialog's "share with a contact" checklist for this folder.</summary>
	private void PopulateScopeContacts(string? folderId, bool addMode)
	{
		if (!_scopeContactsBound)
		{
			FolderScopeContactList.ItemsSource = _scopeContacts;
			_scopeContactsBound = true;
		}
		_scopeContacts.Clear();
		// Each rebuild resets the role to the first item and refreshes its hint.
		FolderScopeRoleCombo.SelectedIndex = 0;
		UpdateFolderScopeRoleHint();
		var canShare = CanShareFolderFromScope(folderId!, addMode);
		FolderScopeSharePanel.IsVisible = canShare;
		FolderScopeShareDivider.IsVisible = canShare;
		// The card widens only when the share panel is shown.
		FolderScopeCard.Width = canShare ? FolderScopeCardWidthWithShare : FolderScopeCardWidth;
		// The last drawer's no-contacts text and role box go; a shown share panel sets them below.
		FolderScopeNoContactsText.IsVisible = false;
		FolderScopeRolePanel.IsVisible = false;
		if (!canShare)
			return;
		foreach (var row in BuildScopeContactRows(_contactStore.Current.Contacts.Select(c => c.ForFolder(folderId!)).ToList(), folderId!))
			_scopeContacts.Add(row);
		FolderScopeNoContactsText.IsVisible = _scopeContacts.Count == 0;
		// No share action without a grantable contact; the panel vanishes rather than
		// sitting inert.
		FolderScopeRolePanel.IsVisible = _scopeContacts.Any(c => c.CanToggle);
	}

	/// <summary>
	/// Pure roster-to-row projection, with named seats: an account whose
	/// assignment is rejected (the row's only member) still owns a seat, so it stays a
	/// visible "Removed from folder" row instead of vanishing from the dialog; rows with
	/// no relationship to the folder stay hidden, and the Share command only submits
	/// operations for rows the operator actually changed.
	/// </summary>
	internal static IReadOnlyList<FolderScopeContactViewModel> BuildScopeContactRows(
		IReadOnlyList<ContactListItem> contacts, string folderId)
		=> contacts
			.Where(c => c.AccessStanding is FolderAccessStanding.Member
				or FolderAccessStanding.Rejected
				or FolderAccessStanding.NotShared)
			.Select(c =>
			{
				var r = new FolderScopeContactViewModel
				{
					ContactUserId = c.UserId,
					Initial = c.Initial,
					Tint = c.Tint,
					DisplayName = string.IsNullOrWhiteSpace(c.DisplayName) ? c.UserId : c.DisplayName,
					Handle = string.IsNullOrWhiteSpace(c.ContactCode) ? string.Empty : c.ContactCode,
					Avatar = AccountAvatarDisplayState.Resolve(c.Avatar),
					// A member (granted or pending) already has access: its row is ticked and locked.
					ExistingState = c.AccessStanding == FolderAccessStanding.Member ? MembershipState.Active : MembershipState.None,
					// A member's row names its role on the folder.
					Detail = c.AccessStanding == FolderAccessStanding.Member
						? Loc.T(ContactFolderVocabulary.RoleResourceKey(VellaTor.Launcher.Cross.Models.FolderRoles.IsEditorGrant(c.IsWriter, c.IsAdmin) ? FolderRole.Editor : FolderRole.Reader))
						: string.Empty
				};
				if (c.AccessStanding == FolderAccessStanding.Rejected)
				{
					r.IsRemovedFromFolder = true;
					r.StatusBrush = new SolidColorBrush(Color.Parse("#F0B0C0")); // rose = ended, like a removed device
				}
				else if (c.AccessStanding != FolderAccessStanding.Member)
				{
					// Never shared: on by default, greyed-out
					// "Not shared" label until Save or share grants it; the status
					// line above carries the actor's reachability context.
					r.AssignmentAction = MemberAssignmentAction.Share;
				}
				else
				{
					// The one canonical standing → action vocabulary;
					// a remove outcome carries out the row's own access role, keeping
					// the row's role label and the grant actor's role in agreement.
					r.AssignmentAction = MemberAssignmentStanding.ActionFor(c.IsAdmin, c.IsWriter);
					var assignmentRole = VellaTor.Launcher.Cross.Models.FolderRoles.IsEditorGrant(c.IsWriter, c.IsAdmin)
						? FolderRole.Editor
						: FolderRole.Reader;
					r.RemoveOperation = MembershipChangeOperation.For(
						folderId, c.UserId, MembershipOperation.RevokeAccess, assignmentRole);
				}
				return r;
			})
			.OrderBy(c => c.IsNewGrant)
			.ThenBy(c => c.DisplayName, StringComparer.CurrentCultureIgnoreCase)
			.ToList();

	/// <summary>
	/// Pure scope: the share operations the checklist commits for one folder. Only a
	/// newly ticked row (never an existing member, never a rejected one) becomes a grant
	/// with the chosen role; toggling, role changes, and the Remove actions below stay in
	/// the dialog until its Share commits (Save vs Share).
	/// </summary>
	internal static IReadOnlyList<MembershipChangeOperation> BuildScopeShareOperations(
		string folderId, IEnumerable<FolderScopeContactViewModel> rows, FolderRole role)
		=> rows.Where(r => r.IsNewGrant)
			.Select(r => MembershipChangeOperation.For(folderId, r.ContactUserId, MembershipOperation.Grant, role))
			.ToList();

	/// <summary>
	/// Only an item tagged "viewer" picks Reader. Any other item, or no selection, gives Editor.
	/// </summary>
	private FolderRole SelectedScopeShareRole => FolderScopeRoleCombo.SelectedItem is ComboBoxItem { Tag: "viewer" }
		? FolderRole.Reader : FolderRole.Editor;

	private void FolderScopeRoleChanged(object? sender, SelectionChangedEventArgs e) => UpdateFolderScopeRoleHint();

	private void UpdateFolderScopeRoleHint()
	{
		// The handler can fire before the hint text exists.
		if (FolderScopeRoleHintText is null)
			return;
		// Rebinding replaces the previous binding, so the hint follows the selected role.
		FolderScopeRoleHintText.Bind(TextBlock.TextProperty,
			TrExtension.Binding(SelectedScopeShareRole == FolderRole.Reader ? "Share_Picker_ReaderHint" : "Share_Picker_EditorHint"));
	}

	/// <summary>The share half of the dialog's commit, or null when nothing is ticked.</summary>
	private MembershipChangeRequest? TakeScopeShareRequest(string folderId)
	{
		// A hidden panel never yields a request, even if rows were ticked before it was hidden.
		if (!FolderScopeSharePanel.IsVisible)
			return null;
		var operations = BuildScopeShareOperations(folderId, _scopeContacts, SelectedScopeShareRole);
		// Nothing ticked means no request, not an empty one.
		return operations.Count > 0 ? new MembershipChangeRequest(operations) : null;
	}

	/// <summary>
	/// Submit one coalesced change through the same unified seam the Share dialog uses.
	/// When no membership picker is open, the current snapshot revision is captured for
	/// the quiet refresh that follows.
	/// </summary>
	private void SubmitScopeShareRequest(MembershipChangeRequest request)
	{
		if (_membershipMutations is null)
			return;
		// The revision is captured only when no picker is open; an open picker keeps the revision
		// it already holds.
		if (MembershipPickerHost?.IsVisible != true)
			_openPickerRevision = _contactStore.Current.SnapshotRevision;
		DiagLog.Step("SCOPE", $"share from devices dialog: {request.Operations.Count} grant(s)");
		SubmitMembershipChange(request);
	}

	internal static string? FolderUpdatesPathOverride { get; set; }
	private static string FolderUpdatesPath => FolderUpdatesPathOverride
		?? LauncherRuntimeOptions.GetVellaTorPath(FolderUpdatesFileName);

	private void InitializeFolderUpdates()
	{
		EnsureFolderUpdatesAccount(fresh: true);
		// One server-owned roster snapshot can prune and replace many rows;
		// collection events invalidate the paired idempotent UI refresh.
		_folderViewModels.CollectionChanged += OnFolderViewModelsChangedForUpdates;
		// Order matters: the account is bound first, so baselining, refreshing and saving never
		// act on another account's ledger.
		_folderUpdatesTimer.Tick += (_, _) =>
		{
			if (!EnsureFolderUpdatesAccount())
				return;
			BaselineInSyncFolders();
			RefreshFolderUpdates();
			SaveFolderUpdatesIfDirty();
		};
		Opened += (_, _) => _folderUpdatesTimer.Start();
		// Pending edits are flushed once more after the timer stops.
		Closed += (_, _) =>
		{
			_folderUpdatesTimer.Stop();
			SaveFolderUpdatesIfDirty();
		};
	}

	private bool ObserveInboundFile(AgentUiEvent item, bool liveSource)
	{
		if (item.Kind != AgentUiEventKind.Output
			|| !InboundFileNotice.TryParse(item.Line, out var name, out var sizeBytes, out var fileId))
			return false;
		// Replayed history is still recognised as an inbound file notice; only a
		// live event is recorded into the ledger.
		if (liveSource && EnsureFolderUpdatesAccount() &&
			_folderUpdates.Record(item.FolderId, name, sizeBytes, item.ObservedUtc, fileId))
		{
			_folderUpdatesDirty = true;
			QueueFolderUpdatesRefresh(item.FolderId);
		}
		// A live arrival also reaches the transfer telemetry (the received-files card, the counters).
		if (liveSource) _telemetry.ProcessAgentLogLineAt(item.Line, item.FolderId, item.ObservedUtc, true);
		return true;
	}

	/// <summary>
	/// Bind the seen-state to the currently-logged-in account. A second account on
	/// this machine must neither inherit the previous account's seen-state nor
	/// destroy it: different account → flush the old one and load that account's.
	/// Account switch is last-wins — a pending write for the outgoing account is
	/// flushed first, and any edits made after that are not transferred, so the
	/// outgoing account keeps pre-switch seen-state. Failure returns false with the
	/// previous bound state intact (no overwritable placeholder bound), so a
	/// transient read error can never cause a later save to wipe the real file.
	/// </summary>
	private bool EnsureFolderUpdatesAccount(bool fresh = false)
	{
		var tick = Environment.TickCount64;
		// Throttle: within 1000 ms of the last check the cached answer is returned without
		// touching disk. long.MinValue means never checked, and the unchecked subtraction stays
		// correct across a tick-counter wrap. fresh always forces a full check.
		if (!fresh && _folderUpdatesOwnerCheckedTick != long.MinValue
			&& unchecked(tick - _folderUpdatesOwnerCheckedTick) < 1000)
			return _folderUpdatesOwnerSettled;
		// The tick is stamped before any disk access, so a pending switch or an IO failure below
		// is also not retried for another second.
		_folderUpdatesOwnerCheckedTick = tick;

		var tetherPath = LauncherRuntimeOptions.GetVellaTorPath();
		string? owner;
		try
		{
			// While a switch's Pending marker is unresolved the disk owner and
			// the active path disagree by design: skip everything, as the next
			// tick needs none of it (stat failures stay on the throttle).
			if (AccountLocalStoreCustody.HasPendingSwitch(tetherPath))
			{
				// A pending switch is reported as unsettled. The tick stamped above keeps this
				// stat from repeating for a second.
				_folderUpdatesOwnerSettled = false;
				return false;
			}
			owner = AccountLocalStoreCustody.ReadCurrentOwner(tetherPath);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Transient failure: keep the previous state and owner, try again later.
			return _folderUpdatesOwnerSettled = false;
		}
		_folderUpdatesOwnerSettled = true;
		// Same owner and already loaded: nothing to rebind.
		if (_folderUpdatesLoaded && string.Equals(owner, _folderUpdatesOwner, StringComparison.Ordinal))
			return true;
		// A different owner: the shared LastAccountUserId no longer points at
		// the account this process bound, so its updates.json must not be saved
		// here — a delayed write could land in another account's folder.
		if (!TryReadFolderUpdatesFile(out var newContent))
			return _folderUpdatesOwnerSettled = false;
		// The custody marker only appears after the locked handoff's own path
		// decision for this process: reuse the bound content on the first
		// resolution rather than re-reading the same file straight back.
		var alreadyBound = _folderUpdatesOwner;
		_folderUpdatesOwner = owner;
		// alreadyBound is null only on the first resolution of an owner. If the file holds exactly
		// the content already bound, the live ledger and its dirty flag are kept instead of being
		// reloaded.
		if (_folderUpdatesLoaded && alreadyBound is null
			&& string.Equals(newContent, _folderUpdatesDiskContent, StringComparison.Ordinal))
			return true; // our own binding wrote exactly this content; keep live state
		_folderUpdatesLoaded = true;
		_folderUpdatesDiskContent = newContent;
		_folderUpdates = FolderUpdateLedger.FromJson(newContent);
		_folderUpdatesDirty = false;
		RefreshFolderUpdates();
		return true;
	}

	private void OnFolderViewModelsChangedForUpdates(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// The removed ids are copied now, because the handler body runs later on a posted
		// callback.
		var removed = e.OldItems?.OfType<FolderViewModel>().Select(vm => vm.FolderId).ToList() ?? [];
		Dispatcher.UIThread.Post(() =>
		{
			if (_isClosing)
				return;
			if (!EnsureFolderUpdatesAccount())
			{
				// Account/file state is unavailable: keep updates.json untouched (never pruned
				// or bound here) but still refresh, otherwise the overlay would freeze on
				// whatever was last displayed.
				RefreshFolderUpdates();
				return;
			}
			foreach (var folderId in removed)
			{
				// An id still present, for example a row removed and re-added in the same
				// snapshot, keeps its updates.
				if (_folderViewModels.Any(vm => string.Equals(vm.FolderId, folderId, StringComparison.OrdinalIgnoreCase)))
					continue;
				if (_folderUpdates.Forget(folderId))
					_folderUpdatesDirty = true;
			}
			BaselineInSyncFolders();
			RefreshFolderUpdates();
		});
	}

	private void BaselineInSyncFolders()
	{
		foreach (var vm in _folderViewModels)
			if (vm.SyncState == FolderSyncState.InSync && _folderUpdates.MarkBaseline(vm.FolderId))
				_folderUpdatesDirty = true;
	}

	private void QueueFolderUpdatesRefresh(string folderId)
	{
		// Ids accumulate while one refresh is posted. The flag is cleared before the pending set
		// is read, so an id added during the refresh posts a new pass.
		_folderUpdatesPending.Add(folderId);
		if (_folderUpdatesRefreshPosted)
			return;
		_folderUpdatesRefreshPosted = true;
		// Background priority lets a burst of inbound notices collapse into one refresh.
		Dispatcher.UIThread.Post(() =>
		{
			_folderUpdatesRefreshPosted = false;
			var ids = _folderUpdatesPending.ToList();
			_folderUpdatesPending.Clear();
			RefreshFolderUpdates(ids);
		}, DispatcherPriority.Background);
	}
}
