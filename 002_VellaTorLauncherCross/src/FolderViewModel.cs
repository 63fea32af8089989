using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

public sealed class FolderViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    // Suspends per-mutation notifications while a snapshot's model mutations run.
    // Inside the scope, RaiseCore(name) only records the property. Scopes nest;
    // the outermost one notifies once per recorded property, and StatusColor is
    // left out when it ends where it started.
    private int _notificationDeferral;
    private HashSet<string>? _deferredNotifications;
    private string? _statusColorBeforeDeferral;

    /// <summary>
    /// Fans a changed name out to the getters derived from it, so callers raise only the primary
    /// name. When a new derived property is added, its source names must be added here.
    /// </summary>
    private void Raise(string name)
    {
        // People-identity getters re-read the mutable People collection, so
        // one raised name implies its siblings: raise them in the same notification.
        if (name is nameof(PeopleSummaryText)
            or nameof(PendingPeopleText)
            or nameof(MyRoleText)
            or nameof(OwnerLabel)
            or nameof(HasMyRole)
            or nameof(HasPendingPeople)
            or nameof(OwnDeviceCountText))
        {
            RaiseCore(name);
            RaiseCore(nameof(WhoLineText));
            RaiseCore(nameof(WhoLineTooltip));
            RaiseCore(nameof(ShowPendingMarker));
            RaiseCore(nameof(DeviceCountBadge));
            RaiseCore(nameof(HasDeviceCountBadge));
            // The early return skips the status and device branches below. None of the names in
            // this group feeds them, apart from the device badge already raised above.
            return;
        }

        RaiseCore(name);

        if (name is nameof(IsPaused) or nameof(IsProjectionOnly))
            RaiseCore(nameof(CanResume));
        if (name is nameof(StatusColor))
            RaiseCore(nameof(StatusBrush));

        if (name is nameof(StatusText) or nameof(ProgressPercent)
            or nameof(ProgressText) or nameof(SyncState))
        {
            RaiseCore(nameof(StatusLineText));
            RaiseCore(nameof(TileStatusText));
        }

        if (name is nameof(StatusTooltip) or nameof(ProgressText))
            RaiseCore(nameof(StatusTileTooltip));

        if (name is nameof(ProgressText) or nameof(ProgressRemainingText))
            RaiseCore(nameof(ProgressSecondLine));

        if (name is nameof(LocalPath) or nameof(DirectionTip)
            or nameof(ExcludedNote) or nameof(IsOutgoing))
            RaiseCore(nameof(TileTooltip));

        // The device badge is a derivative of the device chips and of paging.
        if (name is nameof(DeviceSummary) or nameof(EnabledOwnDeviceCount)
            or nameof(OverflowCount) or nameof(ShowAddDevices))
        {
            RaiseCore(nameof(DeviceCountBadge));
            RaiseCore(nameof(HasDeviceCountBadge));
            RaiseCore(nameof(DeviceChipTooltip));
        }
    }

    private void RaiseCore(string name)
    {
        // Remember what was last announced so RefreshRelativeTime only raises on a real change.
        if (name == nameof(TileStatusText))
            _tileStatusTextAnnounced = TileStatusText;

        if (_notificationDeferral > 0)
        {
            (_deferredNotifications ??= new HashSet<string>(StringComparer.Ordinal)).Add(name);
            return;
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // Defer every notification while the snapshot applies its model mutations.
    // Per-mutation raising makes every drained FolderUpdate repaint the row
    // several times over.
    internal IDisposable DeferNotifications()
    {
        // The baseline colour is captured only on the outermost entry. Nested scopes compare
        // against the colour from before the whole batch.
        if (_notificationDeferral++ == 0)
            _statusColorBeforeDeferral = StatusColor;
        return new NotificationDeferral(this);
    }

    private void EndNotificationDeferral()
    {
        // The depth is decremented before the check, so every inner scope returns here. Only the
        // outermost end flushes. If nothing was recorded, there is nothing to flush.
        if (--_notificationDeferral > 0 || _deferredNotifications is not { } names)
            return;

        // The set is detached before listeners run. Any raise from inside a handler then notifies
        // directly, because the depth is already zero. A later scope also starts with a fresh set.
        _deferredNotifications = null;
        // A tone that ends where it started is not announced.
        if (StatusColor == _statusColorBeforeDeferral)
            names.Remove(nameof(StatusColor));
        foreach (var name in names)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // Query-time state surfaces must follow a live language change explicitly.
    public void RelocalizeDerivedText()
    {
        Raise(nameof(DirectionTip));
        Raise(nameof(OwnerLabel));
        Raise(nameof(MyRoleText));
        Raise(nameof(OwnDeviceCountText));
        Raise(nameof(PeopleSummaryText));
        Raise(nameof(HasPeopleSummary));
        Raise(nameof(PendingPeopleText));
        Raise(nameof(PrimaryAccessActionText));
        Raise(nameof(WhoLineText));
        Raise(nameof(WhoLineTooltip));
        Raise(nameof(StatusText));
        Raise(nameof(StatusTooltip));
        Raise(nameof(StatusAccessibilityText));
        Raise(nameof(ExcludedNoteTooltip));
        Raise(nameof(DeviceChipTooltip));
        // The child view models localize their own text.
        Updates.Relocalize();
        IncomingChange.Relocalize();
    }

    private string _statusText = "Idle";
    private string _statusColor = "#9AA7B4";

    public FolderUpdatesViewModel Updates { get; } = new();

    private string _displayName = "";

    private bool _isShared;
    private bool _canManageSharing;
    /// <summary>
    /// This default counts only once _ownershipKnown is set. IsSharedWithMe, OwnerLabel,
    /// PeopleSummaryText, WhoLineText and DeviceCountBadge check _ownershipKnown first.
    /// </summary>
    private bool _isOwner = true;
    private string _ownerDisplayName = "";
    private bool _ownershipKnown;
    private bool _isProjectionOnly;
    private string? _displayLabel;
    private FolderSyncState _syncState;
    private string? _operationStatusKey;
    private bool _serverUnreachable;
    private string? _attentionReason;
    private FolderStatusDiagnosis? _statusDiagnosis;
    private bool _canManageAccess;
    private bool _pendingInvitationsKnown = true;
    private FolderRole _myRole;
    private bool _accessEnded;
    private int _enabledOwnDeviceCount;
    private int _activePeopleCount;
    private int _pendingPeopleCount;
    private int _pendingInvitationCount;
    private bool _pendingInvitationsStale;
    private string _pendingInviteeDisplayName = "";
    private int _overflowCount;
    private string? _excludedNote;
    private string? _excludedNoteTooltip;
    private bool _showAddDevices;
    private bool _isPaused;
    private bool _isStarterFolder;
    private double _progressPercent;
    /// <summary>The <see cref="TileStatusText"/> value already announced on <see cref="PropertyChanged"/>.</summary>
    private string? _tileStatusTextAnnounced;
    private string _deviceSummary = "";
    private string _progressText = "";
    private string _progressRemainingText = "";
    private string _localPath = "";
    private int _memberCount = 1;
    private bool _isOutgoing = true;
    private System.DateTimeOffset? _lastCleanSyncAt;

    /// <summary>Server-side identity of this folder (UUID).</summary>
    public string FolderId { get; set; } = "";

    public ObservableCollection<FolderStackAvatarViewModel> OwnDeviceAvatars { get; } = new();
    public ObservableCollection<FolderStackAvatarViewModel> PeopleAvatars { get; } = new();
    public ObservableCollection<FolderDeviceChipViewModel> DeviceChips { get; } = new();

    public FolderViewModel()
    {
        // The banner is given a delegate, so it reads the current display name on each call.
        IncomingChange = new IncomingChangeBannerViewModel(() => DisplayName);
        // Collection changes use RaiseCore directly. They are still collected by an open deferral
        // scope, but they skip the fan-out in Raise.
        PeopleAvatars.CollectionChanged += (_, _) =>
        {
            RaiseCore(nameof(WhoLineText));
            RaiseCore(nameof(WhoLineTooltip));
        };
        DeviceChips.CollectionChanged += (_, _) =>
        {
            // The badge falls back to the chip count, so chip changes must re-announce it.
            RaiseCore(nameof(DeviceCountBadge));
            RaiseCore(nameof(HasDeviceCountBadge));
        };
    }

    public IncomingChangeBannerViewModel IncomingChange { get; }
    /// <summary>A Syncthing folder known but not yet bound to this peer's vault.</summary>
    internal bool IsProjectionOnly
    {
        get => _isProjectionOnly;
        set
        {
            if (_isProjectionOnly == value) return;
            _isProjectionOnly = value;
            Raise(nameof(IsProjectionOnly));
            Raise(nameof(ShowPauseAction));
            Raise(nameof(ShowUseExistingLocalCopyAction));
        }
    }

    public bool ShowUseExistingLocalCopyAction => !IsProjectionOnly;

    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (_displayName == value) return;
            _displayName = value;
            Raise(nameof(DisplayName));
            Raise(nameof(DisplayLabel));
            Raise(nameof(Name));
        }
    }

    public string DisplayLabel
    {
        // Only null falls back to DisplayName, so the DisplayName setter also raises DisplayLabel.
        // An empty label stays empty.
        get => _displayLabel ?? DisplayName;
        set
        {
            if (_displayLabel == value) return;
            _displayLabel = value;
            Raise(nameof(DisplayLabel));
            Raise(nameof(Name));
        }
    }

    /// <summary>The row's title in the Folders list: the shown label.</summary>
    public string Name => DisplayLabel;

    public string LocalPath
    {
        get => _localPath;
        set
        {
            if (_localPath == value) return;
            _localPath = value;
            Raise(nameof(LocalPath));
            Raise(nameof(LocalPathDisplay));
        }
    }

    public string LocalPathDisplay => FolderPathDisplay.Shorten(_localPath, 46);

    public FolderSyncState SyncState
    {
        get => _syncState;
        set
        {
            if (_syncState == value) return;
            _syncState = value;
            Raise(nameof(ShowPauseAction));
            Raise(nameof(SyncState));
            // The Offline override depends on the sync state.
            if (_serverUnreachable)
            {
                Raise(nameof(StatusText));
                Raise(nameof(StatusColor));
                Raise(nameof(StatusTooltip));
                Raise(nameof(StatusAccessibilityText));
            }
        }
    }

    /// <summary>Pause/Resume needs a local binding to toggle.</summary>
    public bool ShowPauseAction
        => IsActive && !IsProjectionOnly && SyncState
            is not FolderSyncState.UpdatingKey
            and not FolderSyncState.RequestingKey;

    public bool IsRootOverlapBlocked { get; set; }

    /// <summary>
    /// Destructive local work owns the overview row too; a status from
    /// another tab is not allowed to make a deletion progress task look idle.
    /// Stored as a key, not final text: changing the language must re-localize
    /// even though the operation outlives the foreground status callback.
    /// </summary>
    public string? OperationStatusKey
    {
        get => _operationStatusKey;
        set
        {
            if (_operationStatusKey == value) return;
            _operationStatusKey = value;
            // CanInteract is a second-order derivative: raise it directly
            // rather than relying on every setter to repeat it.
            foreach (var name in new[]
            {
                nameof(OperationStatusKey), nameof(IsOperationBusy),
                nameof(ShowOperationProgress), nameof(CanInteract),
                nameof(StatusText), nameof(StatusColor),
                nameof(StatusTooltip), nameof(StatusAccessibilityText)
            }) Raise(name);
        }
    }

    public bool IsOperationBusy => _operationStatusKey is not null;
    public bool ShowOperationProgress
        => IsOperationBusy && _operationStatusKey != "FolderOperation_RecoveryBlocked";
    public bool CanInteract => !IsOperationBusy;

    /// <summary>
    /// The hub server is unreachable. The per-folder status word must not
    /// keep claiming "Synced" next to the hub's server-down indicator.
    /// </summary>
    internal bool ServerUnreachable
    {
        get => _serverUnreachable;
        set
        {
            if (_serverUnreachable == value) return;
            _serverUnreachable = value;
            Raise(nameof(StatusText));
            Raise(nameof(StatusColor));
            Raise(nameof(StatusTooltip));
            Raise(nameof(StatusAccessibilityText));
        }
    }

    /// <summary>
    /// An operation or a non-healthy diagnosis keeps its own status while the server is down. Only
    /// a plain in-sync row, or one with a healthy or missing diagnosis, reads as offline.
    /// </summary>
    internal bool ShowsOfflineInsteadOfInSync
        => _serverUnreachable
           && !IsOperationBusy
           && _syncState == FolderSyncState.InSync
           && StatusDiagnosis?.Tone is null or FolderStatusTone.Healthy;

    /// <summary>
    /// The running operation's key localized in the current language,
    /// otherwise the assigned status text.
    /// </summary>
    internal string UnflattenedStatusText
        => _operationStatusKey is { } key ? Loc.T(key) : _statusText;

    /// <summary>
    /// Assigned status prose. The per-folder Offline override outranks
    /// everything else; otherwise an active operation's canned key wins
    /// over the assigned text.
    /// </summary>
    public string StatusText
    {
        // There is no equality guard, so every assignment raises. The assigned text survives an
        // operation or offline override underneath it.
        get => ShowsOfflineInsteadOfInSync ? Loc.T("Dash_State_Offline") : UnflattenedStatusText;
        set
        {
            _statusText = value;
            Raise(nameof(StatusText));
            Raise(nameof(StatusAccessibilityText));
        }
    }

    /// <summary>Any running operation reads blue.</summary>
    public string StatusColor
    {
        // Precedence is: running operation, then the offline override, then the assigned colour.
        // The assigned colour is stored even while it is overridden and reappears once the
        // override lifts.
        get => IsOperationBusy ? "#2E8BC0"
            : ShowsOfflineInsteadOfInSync ? "#8A94A6"
            : _statusColor;
        set
        {
            _statusColor = value;
            Raise(nameof(StatusColor));
        }
    }

    public string? AttentionReason
    {
        get => _attentionReason;
        set { _attentionReason = value; Raise(nameof(AttentionReason)); Raise(nameof(StatusTooltip)); Raise(nameof(StatusAccessibilityText)); }
    }

    public FolderStatusDiagnosis? StatusDiagnosis
    {
        get => _statusDiagnosis;
        private set
        {
            // There is no equality guard. Each assignment re-raises the diagnosis and its
            // dependants.
            _statusDiagnosis = value;
            Raise(nameof(StatusDiagnosis));
            if (_serverUnreachable)
            {
                Raise(nameof(StatusText));
                Raise(nameof(StatusColor));
            }
            Raise(nameof(StatusTooltip));
            Raise(nameof(StatusAccessibilityText));
            Raise(nameof(ShowEnableHereAction));
            Raise(nameof(ShowReselectFolderAction));
            Raise(nameof(ShowReviewLocalChangesAction));
        }
    }

    public bool ShowEnableHereAction => StatusDiagnosis?.Code == "folder.not_synced_here";
    public bool ShowReselectFolderAction => StatusDiagnosis?.Code == "folder.root_missing";
    public bool ShowReviewLocalChangesAction
        => StatusDiagnosis?.PrimaryAction is { Id: FolderStatusActionId.ReviewLocalChanges, IsEnabled: true }
            || StatusDiagnosis?.SecondaryIssues.Any(issue =>
                issue.Action is { Id: FolderStatusActionId.ReviewLocalChanges, IsEnabled: true }) == true;

    public string? StatusTooltip
    {
        // While an operation runs, the tooltip repeats the operation's localized status. Otherwise
        // the order is offline text, then the diagnosis tooltip, then the attention reason.
        get => IsOperationBusy ? StatusText
            : ShowsOfflineInsteadOfInSync ? Loc.T("Devices_Coherence_ServerUnreachable")
            : StatusDiagnosis?.Tooltip ?? AttentionReason;
    }

    public string StatusAccessibilityText
    {
        get => IsOperationBusy || ShowsOfflineInsteadOfInSync ? StatusText
            : StatusDiagnosis?.AccessibilityText
                ?? string.Join(". ", new[] { StatusText, AttentionReason }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    internal void ApplyStatusDiagnosis(FolderStatusDiagnosis diagnosis)
    {
        // StatusDiagnosis is assigned first, because the tooltip and accessibility getters raised
        // below read it.
        StatusDiagnosis = diagnosis;
        StatusColor = diagnosis.Tone switch
        {
            FolderStatusTone.Healthy => "#16835B",
            FolderStatusTone.Progress => "#2E8BC0",
            FolderStatusTone.Info or FolderStatusTone.Waiting or FolderStatusTone.Unknown => "#7B8490",
            FolderStatusTone.Action or FolderStatusTone.Choice => "#C78616",
            FolderStatusTone.Critical => "#C24B4B",
            _ => StatusColor
        };
        // The backing fields are written directly and raised afterwards. Row text and tooltip then
        // come from the same diagnosis when listeners read them.
        _statusText = diagnosis.RowText;
        _attentionReason = diagnosis.Tooltip;
        Raise(nameof(StatusText));
        Raise(nameof(AttentionReason));
        Raise(nameof(StatusTooltip));
        Raise(nameof(StatusAccessibilityText));
    }

    public bool AttentionIsSticky { get; set; }

    public bool IsShared
    {
        get => _isShared;
        // There is no equality guard, so every assignment raises.
        set { _isShared = value; Raise(nameof(IsShared)); }
    }

    /// <summary>The member roster counts an active person besides the owner: the folder is shared.</summary>
    public bool HasActiveCollaborator
    {
        get => IsShared;
        set => IsShared = value;
    }

    public bool CanManageSharing
    {
        get => _canManageSharing;
        set
        {
            if (_canManageSharing == value) return;
            _canManageSharing = value;
            Raise(nameof(CanManageSharing));
        }
    }

    public bool CanManageAccess
    {
        get => _canManageAccess;
        set
        {
            if (_canManageAccess == value) return;
            _canManageAccess = value;
            Raise(nameof(CanManageAccess));
            Raise(nameof(CanRename));
        }
    }

    public int MemberCount
    {
        get => _memberCount;
        set
        {
            // There is no equality guard, so every assignment raises.
            _memberCount = value;
            Raise(nameof(MemberCount));
            Raise(nameof(MemberCountText));
        }
    }

    public string MemberCountText => $"{MemberCount} members";

    public bool IsOwner
    {
        get => _isOwner;
        set
        {
            // The first assignment marks ownership as known even when the value equals the
            // default. The derived names must then be raised, but IsOwner itself is not. Once
            // ownership is known, a same-value assignment raises nothing.
            bool knownChanged = !_ownershipKnown;
            _ownershipKnown = true;
            if (_isOwner == value)
            {
                if (knownChanged)
                {
                    Raise(nameof(OwnershipKnown));
                    Raise(nameof(CanRename));
                    Raise(nameof(IsSharedWithMe));
                    Raise(nameof(HasMyRole));
                    Raise(nameof(OwnerLabel));
                    Raise(nameof(OwnDeviceCountText));
                    Raise(nameof(DirectionTip));
                    Raise(nameof(PeopleSummaryText));
                    Raise(nameof(HasPeopleSummary));
                    Raise(nameof(HasPendingPeople));
                    Raise(nameof(PendingPeopleText));
                    Raise(nameof(PrimaryAccessActionText));
                }
                return;
            }
            _isOwner = value;
            Raise(nameof(IsOwner));
            Raise(nameof(CanRename));
            Raise(nameof(OwnershipKnown));
            Raise(nameof(IsSharedWithMe));
            Raise(nameof(HasMyRole));
            Raise(nameof(OwnerLabel));
            Raise(nameof(DirectionTip));
            Raise(nameof(OwnDeviceCountText));
            Raise(nameof(PeopleSummaryText));
            Raise(nameof(HasPeopleSummary));
            Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText));
            Raise(nameof(PrimaryAccessActionText));
        }
    }

    /// <summary>Ownership is known only after a verified describe response.</summary>
    public bool OwnershipKnown => _ownershipKnown;
    /// <summary>Rename authority: only an owner may rename, never an acceptor.</summary>
    public bool CanRename => OwnershipKnown && IsOwner && CanManageAccess;
    /// <summary>True only for a <b>verified</b> non-owner; unproven never reads as owned.</summary>
    public bool IsSharedWithMe => _ownershipKnown && !_isOwner;
    /// <summary>
    /// The signed-in account's own role. <see cref="AccessEnded"/> supersedes it.
    /// </summary>
    public FolderRole MyRole
    {
        get => _myRole;
        set
        {
            if (_myRole == value) return;
            _myRole = value;
            Raise(nameof(MyRole));
            Raise(nameof(HasMyRole));
            Raise(nameof(MyRoleText));
        }
    }

    /// <summary>
    /// True only for a verified non-owner whose access has not ended and whose role
    /// is Editor or Reader. Owners, ended access, and any other role read false.
    /// </summary>
    public bool HasMyRole
        => _ownershipKnown && !_isOwner && !_accessEnded
            && _myRole is FolderRole.Editor or FolderRole.Reader;

    /// <summary>
    /// The server no longer grants the caller access. Kept separate from the
    /// projection role.
    /// </summary>
    public bool AccessEnded
    {
        get => _accessEnded;
        set
        {
            if (_accessEnded == value) return;
            _accessEnded = value;
            Raise(nameof(AccessEnded));
            Raise(nameof(HasMyRole));
        }
    }

    /// <summary>
    /// This does not check HasMyRole. Callers such as WhoLineTooltip gate on it.
    /// </summary>
    public string MyRoleText => Loc.TF(
        "Folders_YourRole", Loc.T(ContactFolderVocabulary.RoleResourceKey(_myRole)));

    public string OwnerDisplayName
    {
        get => _ownerDisplayName;
        set
        {
            if (_ownerDisplayName == value) return;
            _ownerDisplayName = value;
            Raise(nameof(OwnerDisplayName));
            Raise(nameof(OwnerLabel));
            Raise(nameof(PeopleSummaryText));
        }
    }

    /// <summary>"Owned by you" / "Owned by &lt;name&gt;" / unknown owner; empty while ownership is unknown.</summary>
    public string OwnerLabel
    {
        get
        {
            if (!_ownershipKnown) return string.Empty;
            if (!_isOwner)
                return string.IsNullOrWhiteSpace(_ownerDisplayName)
                    ? Loc.T("Folders_OwnerIsUnknown")
                    : Loc.TF("Folders_Owner_Other", _ownerDisplayName);
            return Loc.T("Folders_Owner_You");
        }
    }

    public int EnabledOwnDeviceCount
    {
        get => _enabledOwnDeviceCount;
        set
        {
            if (_enabledOwnDeviceCount == value) return;
            _enabledOwnDeviceCount = value;
            Raise(nameof(EnabledOwnDeviceCount));
            Raise(nameof(OwnDeviceCountText));
        }
    }

    /// <summary>"2 devices" (pluralised per language).</summary>
    public string OwnDeviceCountText
    {
        get
        {
            if (!_ownershipKnown) return string.Empty;
            return Loc.TP("Folders_DeviceCount", _enabledOwnDeviceCount);
        }
    }

    public int ActivePeopleCount
    {
        get => _activePeopleCount;
        set
        {
            if (_activePeopleCount == value) return;
            _activePeopleCount = value;
            Raise(nameof(ActivePeopleCount));
            Raise(nameof(GrantedPeopleCount));
            Raise(nameof(PeopleSummaryText));
            Raise(nameof(HasPeopleSummary));
            Raise(nameof(PrimaryAccessActionText));
        }
    }

    public int PendingPeopleCount
    {
        get => _pendingPeopleCount;
        set
        {
            if (_pendingPeopleCount == value) return;
            _pendingPeopleCount = value;
            Raise(nameof(PendingPeopleCount));
            Raise(nameof(GrantedPeopleCount));
            Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText));
            Raise(nameof(PeopleSummaryText));
            Raise(nameof(HasPeopleSummary));
            Raise(nameof(PrimaryAccessActionText));
        }
    }

    public int PendingInvitationCount
    {
        get => _pendingInvitationCount;
        set
        {
            if (_pendingInvitationCount == value) return;
            _pendingInvitationCount = value;
            Raise(nameof(PendingInvitationCount));
            Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText));
            Raise(nameof(PrimaryAccessActionText));
        }
    }

    /// <summary>Unknown means the invitation count is not available yet; the count must then be absent.</summary>
    public bool PendingInvitationsKnown
    {
        get => _pendingInvitationsKnown;
        set
        {
            if (_pendingInvitationsKnown == value) return;
            _pendingInvitationsKnown = value;
            Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText));
            Raise(nameof(PeopleSummaryText));
            Raise(nameof(HasPeopleSummary));
            Raise(nameof(PrimaryAccessActionText));
        }
    }

    /// <summary>Last-known invitation summary after a bounded inbox request failed; folder membership and pending devices mutate independently of it.</summary>
    public bool PendingInvitationsStale
    {
        get => _pendingInvitationsStale;
        set
        {
            if (_pendingInvitationsStale == value) return;
            _pendingInvitationsStale = value;
            Raise(nameof(PeopleSummaryText));
            Raise(nameof(HasPeopleSummary));
            Raise(nameof(PrimaryAccessActionText));
            Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText));
        }
    }

    /// <summary>Identifies a singular pending membership so a person cannot be confused with a sent invitation.</summary>
    public string PendingInviteeDisplayName
    {
        get => _pendingInviteeDisplayName;
        set
        {
            if (_pendingInviteeDisplayName == value) return;
            _pendingInviteeDisplayName = value;
            Raise(nameof(PendingInviteeDisplayName));
            Raise(nameof(PendingPeopleText));
        }
    }

    /// <summary>
    /// With 2 active people and 1 pending, this is 3.
    /// </summary>
    public int GrantedPeopleCount => _activePeopleCount + _pendingPeopleCount;

    /// <summary>
    /// Returns a tile to local-only projection state: ownership, people, invitations
    /// and devices are cleared.
    /// </summary>
    public void ClearAccountProjection()
    {
        // The constructor defaults _isOwner to true, so a first clear on a fresh tile still raises
        // the ownership names. After a clear, IsOwner reads false, not the constructor default.
        bool hadOwnership = _isOwner || _ownershipKnown;
        _isOwner = false;
        // Ownership is dropped before the setters below run, so every derived getter they trigger
        // already reads the unknown-owner state.
        _ownershipKnown = false;
        if (hadOwnership)
        {
            Raise(nameof(IsOwner));
            Raise(nameof(OwnershipKnown));
            Raise(nameof(IsSharedWithMe));
            Raise(nameof(HasMyRole));
            Raise(nameof(OwnerLabel));
            Raise(nameof(DirectionTip));
            Raise(nameof(OwnDeviceCountText));
            Raise(nameof(PeopleSummaryText));
            Raise(nameof(HasPeopleSummary));
            Raise(nameof(HasPendingPeople));
            Raise(nameof(PendingPeopleText));
            Raise(nameof(PrimaryAccessActionText));
        }
        // The rest go through the equality-guarded setters. Only values that actually change are
        // raised, each with its own fan-out.
        MyRole = FolderRole.Unknown;
        OwnerDisplayName = string.Empty;
        EnabledOwnDeviceCount = 0;
        ActivePeopleCount = 0;
        PendingPeopleCount = 0;
        PendingInvitationCount = 0;
        // After a clear, the invitation count becomes unknown rather than a known zero.
        PendingInvitationsKnown = false;
        PendingInvitationsStale = false;
        PendingInviteeDisplayName = string.Empty;
        IsShared = false;
        CanManageAccess = false;
        CanManageSharing = false;
        MemberCount = 0;
        DeviceChips.Clear();
        OverflowCount = 0;
        ShowAddDevices = false;
        // A paused tile keeps its paused-here summary; otherwise the summary empties.
        DeviceSummary = IsPaused ? Loc.T("Dash_DeviceSummary_PausedHere") : string.Empty;
        OwnDeviceAvatars.Clear();
        PeopleAvatars.Clear();
    }

    /// <summary>
    /// The owner's people summary, or the non-owner's disclosed owner. Empty while
    /// ownership is unknown (the host shows a verifying state).
    /// </summary>
    public string PeopleSummaryText
    {
        get
        {
            if (!_ownershipKnown) return string.Empty;
            if (!_isOwner)
                return string.IsNullOrWhiteSpace(_ownerDisplayName)
                    ? Loc.T("Folders_OwnerIsUnknown")
                    : Loc.TF("Folders_OwnerIs", _ownerDisplayName);
            if (_activePeopleCount > 0)
                return Loc.TP("Folders_PeopleCount", _activePeopleCount);
            // An owner with no active people but pending approvals or invitations, or an unknown
            // or stale summary, gets no summary at all. In that case "Only you" would be false or
            // unproven.
            if (_pendingPeopleCount > 0 || _pendingInvitationCount > 0
                || !_pendingInvitationsKnown || _pendingInvitationsStale)
                return string.Empty;
            return Loc.T("Folders_OnlyYou");
        }
    }

    public bool HasPeopleSummary => !string.IsNullOrEmpty(PeopleSummaryText);

    /// <summary>
    /// Detail-panel sentence: names the owner for a non-owner, the people for an owner.
    /// </summary>
    public string WhoLineText
    {
        get
        {
            if (!_ownershipKnown) return string.Empty;
            if (!_isOwner)
            {
                string fromWhom = string.IsNullOrWhiteSpace(_ownerDisplayName)
                    ? Loc.T("Folders_OwnerIsUnknown")
                    : Loc.TF("Folders_Who_From", _ownerDisplayName);
                // Without a displayable role, the sentence names only the owner.
                if (!HasMyRole) return fromWhom;
                return fromWhom + " · " + (_myRole == FolderRole.Reader
                    ? Loc.T("Folders_Who_ReadOnly")
                    : Loc.T("Folders_Who_CanEdit"));
            }

            string prefix = Loc.T("Folders_Who_Yours");
            if (_activePeopleCount > 0)
            {
                // Picks the first active person whose name is not blank, not equal to their id,
                // and not a placeholder label.
                string? named = PeopleAvatars
                    .Where(a => a.IsActive && !string.IsNullOrWhiteSpace(a.FullName)
                        && !string.Equals(a.FullName, a.Id, StringComparison.OrdinalIgnoreCase)
                        && !ContactDisplayLabel.IsPlaceholder(a.FullName))
                    .Select(a => a.FullName)
                    .FirstOrDefault();
                if (named is null)
                    return prefix + " · " + Loc.TF("Folders_Who_SharedWith", Loc.TP("Folders_PeopleCount", _activePeopleCount));
                // The named person counts as one. With 3 active people, the sentence names one and
                // appends " +2".
                int extra = _activePeopleCount - 1;
                return prefix + " · " + Loc.TF("Folders_Who_SharedWith", named)
                    + (extra > 0 ? $" +{extra}" : "");
            }

            int pending = _pendingPeopleCount + _pendingInvitationCount;
            if (pending > 0) return prefix + " · " + Loc.TP("Folders_Who_PendingInvites", pending);
            // Reaching here with HasPendingPeople true means the invitation summary is unknown or
            // stale. The bare prefix avoids claiming the folder is not shared.
            if (HasPendingPeople) return prefix;
            return prefix + " · " + Loc.T("Folders_Who_NotShared");
        }
    }

    /// <summary>Every people detail the <see cref="WhoLineText"/> sentence has to shorten.</summary>
    public string WhoLineTooltip
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(OwnDeviceCountText)) parts.Add(OwnDeviceCountText);
            if (HasPeopleSummary) parts.Add(PeopleSummaryText);
            if (HasMyRole) parts.Add(MyRoleText);
            var names = PeopleAvatars.Select(a => a.FullName).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            if (names.Count > 0) parts.Add(string.Join(", ", names));
            if (HasPendingPeople && !ShowPendingMarker && !string.IsNullOrEmpty(PendingPeopleText))
                parts.Add(PendingPeopleText);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// For an owner with no active people and a positive pending count, the who line already states
    /// the pending count, so the marker is hidden. WhoLineTooltip then carries PendingPeopleText
    /// instead.
    /// </summary>
    public bool ShowPendingMarker => HasPendingPeople && (!_isOwner
        || _activePeopleCount != 0 || (_pendingPeopleCount + _pendingInvitationCount) <= 0);

    /// <summary>True for outstanding approval or unknown/stale invitation summary.</summary>
    public bool HasPendingPeople
        => _ownershipKnown && (_pendingPeopleCount > 0
            || (_isOwner && (_pendingInvitationCount > 0 || !_pendingInvitationsKnown || _pendingInvitationsStale)));

    public string PendingPeopleText
    {
        get
        {
            if (!_isOwner)
                return _pendingPeopleCount > 0 ? Loc.TP("Folders_PendingCount", _pendingPeopleCount) : string.Empty;
            return OwnerPendingSummary(
                _pendingPeopleCount, _pendingInviteeDisplayName,
                _pendingInvitationCount, _pendingInvitationsKnown, _pendingInvitationsStale);
        }
    }

    /// <summary>
    /// The owner's combined pending line: approvals and sent invitations are
    /// distinct things that can legitimately both exist. Unknown and stale
    /// invitation counts never become a zero badge.
    /// </summary>
    internal static string OwnerPendingSummary(
        int pendingPeople, string? inviteeDisplayName,
        int invitations, bool invitationsKnown, bool invitationsStale)
    {
        // This is static and reads only its arguments. For example, 2 pending memberships and 3
        // known, fresh invitations join as two parts with " · ". A single membership with an
        // invitee name uses the named sentence instead of the count.
        var parts = new List<string>();
        if (pendingPeople > 0)
        {
            parts.Add(pendingPeople == 1 && !string.IsNullOrWhiteSpace(inviteeDisplayName)
                ? Loc.TF("Folders_PendingWaitingFor", inviteeDisplayName)
                : Loc.TF("Folders_PendingMembershipCount", pendingPeople));
        }

        // Only the invitation sentence may go missing; the membership fact that
        // actually needs the owner's attention above is fully formed, never a "+0".
        if (!invitationsKnown)
            parts.Add(Loc.T(invitationsStale ? "Invitations_CountUnavailable" : "Invitations_Loading"));
        else if (invitationsStale)
        {
            // A stale count of zero adds nothing, so a last-known zero never appears as a badge.
            if (invitations > 0)
                parts.Add(Loc.TF("Invitations_LastKnownFmt", Loc.TP("Folders_PendingSentCount", invitations)));
        }
        else if (invitations > 0)
        {
            parts.Add(Loc.TP("Folders_PendingSentCount", invitations));
        }

        return string.Join(" · ", parts);
    }

    public string PrimaryAccessActionText
    {
        get
        {
            if (!_ownershipKnown) return string.Empty;
            // Only an unknown result suppresses sharing; empty/unavailable refreshes
            // are still known and leave this folder genuinely unshared.
            bool canShareNow = _isOwner && _pendingInvitationsKnown && !_pendingInvitationsStale
                && GrantedPeopleCount == 0 && _pendingInvitationCount == 0;
            return canShareNow ? Loc.T("Folders_Action_Share") : Loc.T("Folders_Action_Access");
        }
    }

    public bool IsOutgoing
    {
        get => _isOutgoing;
        set
        {
            if (_isOutgoing == value) return;
            _isOutgoing = value;
            Raise(nameof(IsOutgoing));
            Raise(nameof(IsIncoming));
            Raise(nameof(DirectionTip));
        }
    }

    public bool IsIncoming => !_isOutgoing;

    public string DirectionTip
    {
        get
        {
            // Incoming folders distinguish owned from shared only once ownership is verified;
            // until then the generic incoming tip is used.
            if (!_isOutgoing)
            {
                if (_ownershipKnown)
                    return _isOwner ? Loc.T("Dash_InTip_Owned") : Loc.T("Dash_InTip_Shared");
                return Loc.T("Dash_InTip");
            }
            return Loc.T("Dash_OutTip");
        }
    }

    public int OverflowCount
    {
        get => _overflowCount;
        set
        {
            if (_overflowCount == value) return;
            _overflowCount = value;
            Raise(nameof(OverflowCount));
            Raise(nameof(OverflowText));
            Raise(nameof(HasOverflow));
        }
    }
    public string OverflowText => $"+{_overflowCount}";
    public bool HasOverflow => _overflowCount > 0;

    public string DeviceSummary
    {
        get => _deviceSummary;
        set
        {
            if (_deviceSummary == value) return;
            _deviceSummary = value;
            Raise(nameof(DeviceSummary));
            Raise(nameof(HasDeviceSummary));
        }
    }
    public bool HasDeviceSummary => !string.IsNullOrWhiteSpace(_deviceSummary);

    public string? ExcludedNote
    {
        get => _excludedNote;
        set { if (_excludedNote == value) return; _excludedNote = value; Raise(nameof(ExcludedNote)); Raise(nameof(HasExcludedNote)); }
    }
    public bool HasExcludedNote => !string.IsNullOrWhiteSpace(_excludedNote);
    public string ExcludedNoteTooltip
    {
        // Only null falls back to the default localized tip. An empty string is kept.
        get => _excludedNoteTooltip ?? Loc.T("Dash_Excluded_Tip");
        set { if (_excludedNoteTooltip == value) return; _excludedNoteTooltip = value; Raise(nameof(ExcludedNoteTooltip)); }
    }

    public bool ShowAddDevices
    {
        get => _showAddDevices;
        set { if (_showAddDevices == value) return; _showAddDevices = value; Raise(nameof(ShowAddDevices)); Raise(nameof(ShowDeviceChips)); }
    }

    public bool ShowDeviceChips => !_showAddDevices;

    /// <summary>
    /// Local-only pause: this installation stops reconciling the folder.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        set { if (_isPaused == value) return; _isPaused = value; Raise(nameof(IsPaused)); Raise(nameof(IsActive)); Raise(nameof(ShowPauseAction)); }
    }

    /// <summary>
    /// The first folder this installation and profile bootstrapped.
    /// </summary>
    public bool IsStarterFolder
    {
        get => _isStarterFolder;
        set { if (_isStarterFolder == value) return; _isStarterFolder = value; Raise(nameof(IsStarterFolder)); }
    }

    public bool IsActive => !_isPaused;

    /// <summary>Resume shows only on a paused folder with a local binding.</summary>
    public bool CanResume => _isPaused && !IsProjectionOnly;

    public Avalonia.Media.IBrush StatusBrush => Avalonia.Media.Brush.Parse(StatusColor);

    // Changes smaller than 0.05 points are not announced.
    public double ProgressPercent { get => _progressPercent; set { if (Math.Abs(_progressPercent - value) < 0.05) return; _progressPercent = value; Raise(nameof(ProgressPercent)); } }

    public string ProgressText
    {
        get => _progressText;
        set { if (_progressText == value) return; _progressText = value; Raise(nameof(ProgressText)); Raise(nameof(HasProgress)); }
    }
    public bool HasProgress => !string.IsNullOrEmpty(_progressText);

    /// <summary>
    /// Second line of the Syncing strip — the remaining volume and a rough
    /// total estimate, derived from the same paired reading as ProgressText
    /// (&quot;12 MB remaining. 12 GB total, about 10 minutes remaining.&quot;):
    /// the estimate needs the remaining volume for its speed, so the record
    /// cannot carry it independently. Empty with no reading, or when the
    /// reading degraded to whole-folder remaining alone.
    /// </summary>
    public string ProgressRemainingText
    {
        get => _progressRemainingText;
        // Null is stored as an empty string, so the getter never returns null.
        set { if (_progressRemainingText == value) return; _progressRemainingText = value ?? ""; Raise(nameof(ProgressRemainingText)); }
    }

    /// <summary>Second line of the Syncing strip: remaining volume when there is one, otherwise the full reading.</summary>
    public string ProgressSecondLine
        => !string.IsNullOrEmpty(_progressRemainingText) && HasProgress
            ? _progressRemainingText
            : _progressText;

    /// <summary>
    /// While syncing with a progress reading and no running operation, the status
    /// line shows the rounded percentage; otherwise it is the status text.
    /// </summary>
    public string StatusLineText
    {
        get
        {
            if (!HasProgress || IsOperationBusy || _syncState != FolderSyncState.Syncing)
                return StatusText;
            // Math.Round rounds halves to even by default. So 41.6 shows 42, and 42.5 shows 42.
            return Loc.TF("Folders_Status_SyncingPercent",
                (int)Math.Round(_progressPercent));
        }
    }

    public string TileStatusText
    {
        get
        {
            string text = StatusLineText;
            // Only a clean, healthy in-sync row gets the time since its last clean sync.
            bool cleanSync = _syncState == FolderSyncState.InSync
                && _lastCleanSyncAt is not null && !IsOperationBusy
                && !ShowsOfflineInsteadOfInSync
                && StatusDiagnosis?.Tone is null or FolderStatusTone.Healthy;
            // A status line that already carries a " · " suffix gets no second one appended.
            if (!cleanSync || text.Contains(" · ", StringComparison.Ordinal))
                return text;
            return text + " · " + LauncherHelpers.FormatTimeAgo(_lastCleanSyncAt);
        }
    }

    /// <summary>
    /// Re-announces <see cref="TileStatusText"/> when the relative timestamp inside it
    /// ticks over. Called from the dashboard's clock; a row whose text does not change
    /// is not announced.
    /// </summary>
    internal void RefreshRelativeTime()
    {
        // RaiseCore records the announced value, so repeated clock ticks stay silent until the
        // formatted text differs. Under a deferral scope, the raise is only recorded.
        if (!string.Equals(TileStatusText, _tileStatusTextAnnounced, StringComparison.Ordinal))
            RaiseCore(nameof(TileStatusText));
    }

    /// <summary>
    /// The status tooltip, followed by the progress reading when there is one.
    /// </summary>
    public string? StatusTileTooltip
    {
        get
        {
            string? tooltip = StatusTooltip;
            if (!HasProgress) return tooltip;
            // A blank tooltip gives just the progress reading; otherwise the progress reading
            // follows on a new line.
            return string.IsNullOrWhiteSpace(tooltip) ? _progressText : tooltip + "\n" + _progressText;
        }
    }

    /// <summary>
    /// Hover explanation for the whole tile: where the folder lives, which way it
    /// syncs, and the excluded-devices note when present.
    /// </summary>
    public string TileTooltip
    {
        get
        {
            var parts = new List<string>();
            // A blank path is left out. The direction tip is always present.
            if (!string.IsNullOrWhiteSpace(_localPath)) parts.Add(_localPath);
            parts.Add(DirectionTip);
            if (HasExcludedNote) parts.Add(_excludedNote!);
            return string.Join("\n", parts);
        }
    }

    /// <summary>
    /// The owner's enabled device count when known; otherwise the number of
    /// <see cref="DeviceChips"/> plus overflow. Empty when there is nothing to count.
    /// </summary>
    public string DeviceCountBadge
    {
        get
        {
            // A verified owner's enabled device count takes priority over the chip count.
            // Otherwise 3 chips plus an overflow of 2 reads "5". Invariant culture keeps the
            // digits unlocalized.
            if (_ownershipKnown && _enabledOwnDeviceCount > 0)
                return _enabledOwnDeviceCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            int n = DeviceChips.Count + _overflowCount;
            return n > 0 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }
    }
    /// <summary>
    /// The badge is hidden while the add-devices prompt replaces the chips.
    /// </summary>
    public bool HasDeviceCountBadge => !_showAddDevices && !string.IsNullOrEmpty(DeviceCountBadge);

    /// <summary>"Devices" followed by the device summary, or the own device count when there is none.</summary>
    public string DeviceChipTooltip
    {
        get
        {
            var lines = new List<string> { Loc.T("Dash_DevicesTip") };
            if (HasDeviceSummary) lines.Add(_deviceSummary);
            else if (!string.IsNullOrEmpty(OwnDeviceCountText)) lines.Add(OwnDeviceCountText);
            return string.Join("\n", lines);
        }
    }


    public System.DateTimeOffset? LastCleanSyncAt
    {
        get => _lastCleanSyncAt;
        set
        {
            if (_lastCleanSyncAt == value) return;
            _lastCleanSyncAt = value;
            // Only the tile status text reads this.
            RaiseCore(nameof(TileStatusText));
        }
    }

    /// <summary>
    /// The scope returned by <see cref="FolderViewModel.DeferNotifications"/>:
    /// disposing it ends the scope once; a second Dispose does nothing.
    /// </summary>
    private sealed class NotificationDeferral(FolderViewModel owner) : IDisposable
    {
        /// <summary>
        /// Clearing the owner before ending the scope makes Dispose idempotent. A second Dispose on
        /// the same handle would otherwise decrement the depth again and close an enclosing scope
        /// early.
        /// </summary>
        private FolderViewModel? _owner = owner;

        public void Dispose()
        {
            var owner = _owner;
            _owner = null;
            owner?.EndNotificationDeferral();
        }
    }
}
