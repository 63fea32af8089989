/*
 * Keeps per-account attention for transfers and invitations. A durable ledger, opened for each
 * account scope from a JSON journal, is the source of truth, and SyncAttentionProjection copies
 * its unseen items and invitations into the in-memory counters behind the shell and native badges.
 * Window events and a view timer mark visible transfers as seen and retry failed saves.
 * Notifications become native announcements when the window is in the background, or in-app cards
 * otherwise. Coalescing categories are batched into one card after a quiet period, and notices are
 * held back while a modal or recovery banner is visible.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// The Attention contract is deliberately small: durable counters, native
/// announcement on hidden transitions, and in-app cards while the app is in the
/// foreground.  Transfer UI owns fine-grained seen/read state.
partial class MainWindow
{
    /// <summary>
    /// The native notifier and overlay hooks are attached regardless of the feature flag. Counters,
    /// the view timer and the activation observers are attached only when the attention model is
    /// on. Closing stops the timer, drops pending bursts and detaches from the native notifier.
    /// </summary>
    void InitializeAttentionModel()
    {
        NativeNotifier.AttachWindow(this);
        NativeNotifier.Activated += OnNativeNotificationActivated;
        Closed += (_, _) =>
        {
            _attentionViewTimer.Stop();
            _notificationBursts.Clear();
            NativeNotifier.Activated -= OnNativeNotificationActivated;
            NativeNotifier.DetachWindow(this);
        };
        LayoutUpdated += (_, _) => UpdateTransientOverlayVisibility();
        Shell.RouteChanged += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(UpdateTransientOverlayVisibility);

        if (!FeatureFlags.AttentionModel) return;
        // Count changes may arrive off the UI thread, so the badge update is posted and re-reads
        // the route's count instead of using the event argument.
        _attention.CountChanged += (route, count) =>
            Dispatcher.UIThread.Post(() =>
            {
                if (_isClosing) return;
                Shell.SetAttentionCount(route, _attention.CountFor(route));
                NativeNotifier.SetAttentionCount(_attention.TotalCount);
            });
        _attentionViewTimer.Tick += (_, _) =>
        {
            ObserveVisibleTransferAttention();
            UpdateAttentionViewTimer();
        };
        Opened += (_, _) =>
        {
            RestoreAttentionFromDisk();
            UpdateAttentionViewTimer();
        };
        Activated += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            ObserveVisibleTransferAttention();
            UpdateAttentionViewTimer();
        });
        Deactivated += (_, _) => Dispatcher.UIThread.Post(UpdateAttentionViewTimer);
        Shell.RouteChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            ObserveVisibleTransferAttention();
            UpdateAttentionViewTimer();
        });
        ApplyQaAttentionSeed();
    }

    /// <summary>
    /// Returns null while a QA seed is active, while closing or tearing down, or when there is no
    /// owner account or relay. A change of scope resets all attention state first. It then opens
    /// the new scope's journal, seeded and reconciled with the owner's materialized receipts, and
    /// projects the result into the counters.
    /// </summary>
    AccountAttentionLedger? CurrentAttentionLedger()
    {
        if (_qaAttentionSeedActive) return null;
        var context = CaptureTransferContext();
        if (_isClosing || _accountTeardownInProgress || context.OwnerAccountId is null || context.OwnerRelay is null) return null;
        string scope = AccountStateScope.From(context);
        if (_attentionLedger is not null && _attentionScope == scope) return _attentionLedger;
        // Never observe the incoming account's journal through a signed-out
        // owner.
        ResetAccountAttention();
        _attentionScope = scope;
        _attentionLedger = AccountAttentionLedger.OpenCurrentScope(
            scope,
            new AttentionJournal(LauncherRuntimeOptions.GetVellaTorPath("attention-v1", scope + ".json")),
            _receivedStore.ForOwner(context).Where(IsMaterializedReceipt).Select(row => row.Id));
        _attentionLedger.ReconcileMaterialized(
            _receivedStore.ForOwner(context).Where(IsMaterializedReceipt).Select(row => row.Id),
            DateTimeOffset.UtcNow);
        SyncAttentionProjection();
        return _attentionLedger;
    }

    /// <summary>
    /// The current context reuses the live ledger. Any other account gets a background-scope ledger
    /// on its own journal file, which is neither stored in a field nor projected.
    /// </summary>
    AccountAttentionLedger? AttentionLedgerForContext(TransferOperationContext context)
    {
        if (_qaAttentionSeedActive || context.OwnerAccountId is null || context.OwnerRelay is null) return null;
        if (IsCurrentTransferContext(context)) return CurrentAttentionLedger();
        string scope = AccountStateScope.From(context);
        return AccountAttentionLedger.OpenBackgroundScope(
            scope,
            new AttentionJournal(LauncherRuntimeOptions.GetVellaTorPath("attention-v1", scope + ".json")));
    }

    /// <summary>
    /// The in-app card is hidden unless it came from a deferred notice drained under the current
    /// account generation. A notice drained for the current account therefore survives the reset.
    /// </summary>
    void ResetAccountAttention()
    {
        _attentionLedger = null;
        _attentionScope = null;
        _attentionStorageWarningReported = false;
        _notificationBursts.Clear();
        if (_inAppCardDrainedGeneration is not { } generation || !_accountGeneration.IsCurrent(generation))
        {
            _notificationDismissal?.Cancel();
            if (InAppNotificationCard is not null) InAppNotificationCard.IsVisible = false;
        }
        NativeNotifier.ResetNotificationScope();
        _attention.Reset();
        Shell.SetAttentionCount(TransfersRoute, 0);
        Shell.SetAttentionCount(ContactsRoute, 0);
        NativeNotifier.SetAttentionCount(0);
    }

    /// <summary>
    /// Unseen transfer counters that are missing from the ledger are marked seen, each ledger entry
    /// is re-noted with its time, and invitations become action-required on Contacts. A failed save
    /// is reported once per scope, because the flag is cleared only by ResetAccountAttention. The
    /// timer is re-evaluated so it keeps retrying.
    /// </summary>
    void SyncAttentionProjection()
    {
        if (!FeatureFlags.AttentionModel || _attentionLedger is null) return;
        var unseen = _attentionLedger.Unseen;
        _attention.MarkSeen(TransfersRoute, _attention.UnseenInformational(TransfersRoute).Except(unseen.Keys));
        foreach (var (id, time) in unseen)
            _attention.NoteInformational(TransfersRoute, new AttentionKey<string>(id), time);
        _attention.SetActionRequired(ContactsRoute, _attentionLedger.Invitations);
        if (!_attentionLedger.LastSaveSucceeded && !_attentionStorageWarningReported)
        {
            _attentionStorageWarningReported = true;
            UpdateAttentionViewTimer();
            AppendLog("[attention] local journal unavailable; in-memory counts retained, durable announcements suppressed");
            ShowInAppNotificationCard(
                NotificationCategory.Attention,
                Loc.T("Notify_Label_Warning"),
                Loc.T("Notify_AttentionStorageUnavailable"));
        }
    }

    /// <summary>
    /// The &amp;&amp; binds before the ||, so a background window with a failing save still runs
    /// the timer to retry. The Transfers route only matters when the window is in the foreground.
    /// </summary>
    internal static bool ShouldRunAttentionViewTimer(bool attentionModel, bool closing, string route, bool foreground, bool saveFailing)
        => attentionModel && !closing && (route == TransfersRoute && foreground || saveFailing);

    void UpdateAttentionViewTimer()
    {
        bool run = ShouldRunAttentionViewTimer(
            FeatureFlags.AttentionModel,
            _isClosing,
            Shell.CurrentRoute,
            IsWindowInForeground(),
            _attentionLedger?.LastSaveSucceeded == false);
        if (run && !_attentionViewTimer.IsEnabled) _attentionViewTimer.Start();
        else if (!run && _attentionViewTimer.IsEnabled) _attentionViewTimer.Stop();
    }

    void ObserveVisibleTransferAttention()
    {
        if (!FeatureFlags.AttentionModel) return;
        var ledger = CurrentAttentionLedger();
        // Save retries are throttled to one every five seconds, whatever the timer's tick rate.
        if (ledger is not null && !ledger.LastSaveSucceeded && DateTimeOffset.UtcNow - _lastAttentionFlushAttempt >= TimeSpan.FromSeconds(5))
        {
            _lastAttentionFlushAttempt = DateTimeOffset.UtcNow;
            ledger.RetrySave();
        }
        // Items count as seen only on the foreground Transfers route with no visible, hit-testable
        // child at Z-index 20 or above. Unlike HasVisibleModalOverlay, this check excludes neither
        // the card nor the upload pill.
        if (ledger is null || !IsWindowInForeground() || Shell.CurrentRoute != TransfersRoute) return;
        if (Content is Panel hostForModal &&
            hostForModal.Children.Any(c => c.ZIndex >= 20 && c.IsVisible && c.IsHitTestVisible))
            return;
        ledger.MarkSeen(_transfersView.ActuallyVisibleItemIds());
        SyncAttentionProjection();
    }

    /// <summary>
    /// Runs only in an isolated profile. It parses comma-separated name:count pairs, so x:3 marks
    /// qa-x-0 to qa-x-2 as action-required for route x. Malformed pairs are skipped, and negative
    /// counts give no ids. Any valid pair sets the seed flag, which stops CurrentAttentionLedger
    /// from opening the real ledger.
    /// </summary>
    void ApplyQaAttentionSeed()
    {
        if (!LauncherRuntimeOptions.IsIsolatedProfile) return;
        string? raw = Environment.GetEnvironmentVariable("VELLATOR_QA_ATTENTION");
        if (string.IsNullOrWhiteSpace(raw)) return;
        foreach (string part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = part.Split(':', 2);
            if (pair.Length != 2 || !int.TryParse(pair[1], out int count)) continue;
            IEnumerable<string> ids = Enumerable.Range(0, Math.Max(0, count))
                .Select(i => $"qa-{pair[0]}-{i}");
            _qaAttentionSeedActive = true;
            _attention.SetActionRequired(pair[0], ids);
        }
    }

    void RestoreAttentionFromDisk()
    {
        if (!FeatureFlags.AttentionModel) return;
        _ = CurrentAttentionLedger();
    }

    /// <summary>
    /// Takes the union of all four sources, dropping null or empty ids and ordinal duplicates.
    /// </summary>
    internal static IReadOnlyCollection<string> TransfersPresentIds(
        IEnumerable<string> sentIds,
        IEnumerable<string> incomingIds,
        IEnumerable<string> contactOfferIds,
        IEnumerable<string> receivedIds)
        => sentIds.Concat(incomingIds).Concat(contactOfferIds).Concat(receivedIds)
            .Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();

    void ApplyInvitationAttention(IEnumerable<string> unresolvedFolderIds)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.SetInvitations(unresolvedFolderIds);
        SyncAttentionProjection();
    }

    /// <summary>
    /// Returns true only when a ledger exists and accepts the claim. With no ledger, for example
    /// while signed out, nothing is announced.
    /// </summary>
    bool ClaimAttentionAnnouncement(string stage, string id)
    {
        bool accepted = CurrentAttentionLedger()?.ClaimAnnouncement(stage, id) == true;
        SyncAttentionProjection();
        return accepted;
    }

    void NoteTransferAttention(params string[] transferIds)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.Note(transferIds, DateTimeOffset.UtcNow);
        SyncAttentionProjection();
    }

    void RetireHandledTransferAttention(string transferId)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.Retire(new AttentionKey<string>(transferId));
        SyncAttentionProjection();
    }

    void ReopenFailedTransferAttention(string transferId)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.Reopen(new AttentionKey<string>(transferId), DateTimeOffset.UtcNow);
        SyncAttentionProjection();
    }

    /// <summary>
    /// The transfer is noted first, so it is counted as unseen even when the announcement claim is
    /// refused.
    /// </summary>
    void AnnounceTransferStage(string transferId, NotificationCategory stage, string title, string body)
    {
        NoteTransferAttention(transferId);
        if (ClaimAttentionAnnouncement(stage.ToString(), transferId))
            ShowNotificationCard(stage, title, body);
    }

    /// <summary>
    /// Retiring needs incoming complete and every source either succeeded or not supported. With no
    /// sources, incoming completion alone decides.
    /// </summary>
    internal static bool CanRetireTransferAttention(bool incomingComplete, params TransferSourceRefreshState[] sources)
        => incomingComplete && sources.All(state => state == TransferSourceRefreshState.Success
            || state == TransferSourceRefreshState.NotSupported);

    void RetireVanishedTransferAttention(IEnumerable<string> presentIds, DateTimeOffset snapshotStartedUtc)
    {
        if (!FeatureFlags.AttentionModel) return;
        CurrentAttentionLedger()?.RetireVanished(presentIds, snapshotStartedUtc);
        SyncAttentionProjection();
    }

    /// <summary>
    /// Runs on the UI thread. A refused send whose original is still current gets the dedicated
    /// refused view, with Retire as its callback. Otherwise a toast shows and, after CardDuration,
    /// clears the pending copy if the original is still current. For refused sends, Caption clears
    /// the pending copy and picks its wording by whether anything was cleared.
    /// </summary>
    void ShowClipboardStatusToast(NotificationCategory category, string title, string message, Func<bool> originalCurrent)
    {
        if (Dispatcher.UIThread.CheckAccess()) ShowLifecycleToast();
        else Dispatcher.UIThread.Post(ShowLifecycleToast);

        void ShowLifecycleToast()
        {
            VellaTor.Launcher.Cross.ViewModels.SettingsPaneViewModel? ClipboardSettings() => _incomingViewModel?.Clipboard;
            string Caption() => category == NotificationCategory.ClipboardSendRefused
                ? ClipboardSettings()?.ClearPendingCopy() == true
                    ? Loc.T("Main_ClipboardSendRefusedCopyCleared")
                    : Loc.T("Main_ClipboardSendRefusedPreviousKept")
                : message;
            void Retire()
            {
                var pending = ClipboardSettings();
                if (originalCurrent() && pending is not null) pending.ClearPendingCopy();
            }
            if (category == NotificationCategory.ClipboardSendRefused && originalCurrent())
            {
                ShowClipboardRefused(Caption(), Retire);
                return;
            }
            ShowToast(title, Caption());
            _ = Task.Delay(CardDuration).ContinueWith(
                _ => Dispatcher.UIThread.Post(() => { if (originalCurrent()) Retire(); }),
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// In the background, with the model on and the category allowed to leave the app, the notice
    /// is sent at once. Otherwise it is deferred while a modal or the recovery banner would hide
    /// the card.
    /// </summary>
    internal void ShowClipboardSendRefused(string title, string message)
    {
        if (!IsWindowInForeground() && FeatureFlags.AttentionModel && MayLeaveTheApp(NotificationCategory.ClipboardSendRefused))
        {
            ShowNotificationCard(NotificationCategory.ClipboardSendRefused, title, message);
            AppendLog(message);
        }
        else if (ShouldSuppressInAppNotificationCard())
            DeferNotice(title, message, accountSpecific: true, key: "clipboard-send-refused", ownerUserId: null);
        else
        {
            ShowNotificationCard(NotificationCategory.ClipboardSendRefused, title, message);
            AppendLog(message);
        }
    }

    /// <summary>
    /// Rooted paths shrink to their last segment after trailing separators are trimmed, so
    /// /data/Docs/ gives Docs. A bare root such as / yields an empty leaf and is kept whole.
    /// </summary>
    static string NotificationDisplayText(string value)
    {
        if (!Path.IsPathRooted(value)) return value;
        string leaf = Path.GetFileName(value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(leaf) ? value : leaf;
    }

    void ShowNotificationCard(
        NotificationCategory category,
        string title,
        string body,
        int eventCount = 1)
    {
        title = NotificationDisplayText(title);
        body = NotificationDisplayText(body);
        // Each coalescing category has at most one pending burst. The first event schedules
        // delivery, and later events during the wait only add to it.
        if (!Coalesces(category))
        {
            DeliverNotificationCard(category, title, body);
            return;
        }

        if (_notificationBursts.TryGetValue(category, out var burst))
        {
            burst.Add(title, body, eventCount);
            return;
        }
        burst = new NotificationBurst();
        burst.Add(title, body, eventCount);
        _notificationBursts.Add(category, burst);
        DeliverNotificationBurstAsync(category, burst, CaptureTransferContext());
    }

    async Task DeliverNotificationBurstAsync(NotificationCategory category, NotificationBurst burst, TransferOperationContext context)
    {
        // One transfer can fan out to several small events.  Deliver a single
        // aggregate card after a short quiet period instead of stacking many.
        await Task.Delay(TimeSpan.FromMilliseconds(450));
        // The burst is dropped if the window is closing, the account changed, or the burst was
        // replaced or cleared meanwhile, for example by ResetAccountAttention.
        if (_isClosing || !IsCurrentTransferContext(context)
            || !_notificationBursts.TryGetValue(category, out var current)
            || !ReferenceEquals(current, burst)) return;
        _notificationBursts.Remove(category);
        string body = burst.Count == 1 ? burst.Body
            : category == NotificationCategory.Attention ? burst.AttentionBody()
            : Loc.TF(category switch
            {
                NotificationCategory.FolderInvitation => "Contacts_Invitations_Toast_Many",
                NotificationCategory.FileIncoming => "Notify_FileIncoming_Many",
                NotificationCategory.FileReceived => "Notify_FileReceived_Many",
                _ => "Notify_Events_Many"
            }, burst.Count);
        // Several file events get a pluralized title. Attention bursts keep their first title, and
        // other bursts use Title.
        string title = burst.Count > 1 && category is NotificationCategory.FileIncoming or NotificationCategory.FileReceived
            ? Loc.TP("Notify_FilesReceived", burst.Count)
            : category == NotificationCategory.Attention ? burst.FirstTitle : burst.Title;
        DeliverNotificationCard(category, title, body);
    }

    void DeliverNotificationCard(
        NotificationCategory category,
        string title,
        string body,
        bool userAction = false,
        Action<CancellationTokenSource>? onShown = null)
    {
        // Foreground windows, a disabled model and categories that may not leave the app get an
        // in-app card. Anything else goes native, and a native failure is only logged.
        if (IsWindowInForeground() || !FeatureFlags.AttentionModel || !MayLeaveTheApp(category))
        {
            ShowInAppNotificationCardFor(category, title, body, userAction, onShown);
            return;
        }
        if (!NativeNotifier.TryNotify(title, body, RouteFor(category), category == NotificationCategory.ShellActionWorking))
            // A native notification failure is not a product failure.  The
            // durable attention ledger and notifications preference still own
            // the action; no remote id, body or path belongs in this log.
            AppendLog("[notify] native announcement unavailable; attention retained");
    }

    /// <summary>
    /// Resolves the token on the UI thread, then shows, restores and activates the window before
    /// navigating to the resolved route.
    /// </summary>
    void OnNativeNotificationActivated(string activationToken)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || !NativeNotifier.TryResolveActivation(activationToken, out string route)) return;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Shell.NavigateTo(route);
        });
    }

    bool HasVisibleModalOverlay() =>
        Content is Panel host && host.Children.Any(child => child.ZIndex >= 20 && child.IsVisible && child.IsHitTestVisible
            && !ReferenceEquals(child, InAppNotificationCard) && !ReferenceEquals(child, UploadPill));

    bool ShouldSuppressInAppNotificationCard() =>
        HasVisibleModalOverlay()
        || (Shell.CurrentRoute is SendRoute or TransfersRoute
            && Shell.GetRouteView<Control>(Shell.CurrentRoute)?.FindControl<Controls.StateBannerView>("EncryptionRecoveryBanner") is { IsVisible: true });

    /// <summary>
    /// Runs on every layout pass and route change. While cards are suppressed the card is hidden.
    /// Otherwise one deferred notice is drained, unless clipboard notices are held for a new
    /// account. The account generation at drain time is recorded once the card shows, so
    /// ResetAccountAttention keeps the card.
    /// </summary>
    void UpdateTransientOverlayVisibility()
    {
        if (ShouldSuppressInAppNotificationCard())
        {
            InAppNotificationCard.IsVisible = false;
        }
        else if (!_holdClipboardNoticeForNewAccount)
        {
            if (_noticeDeferredPastModals.Drain() is { } deferred)
            {
                long drainedIn = _accountGeneration.Capture();
                DeliverNotificationCard(NotificationCategory.Info, deferred.title, deferred.body,
                    onShown: _ => _inAppCardDrainedGeneration = drainedIn);
            }
        }
        UpdateUploadPillVisibility();
    }

    internal void ShowToastAfterModals(string title, string message, bool accountSpecific = true,
        string? key = null, string? ownerUserId = null)
    {
        if (!ShouldSuppressInAppNotificationCard())
        {
            ShowToast(title, message);
            return;
        }
        DeferNotice(title, message, accountSpecific, key, ownerUserId);
    }

    /// <summary>
    /// The message is logged immediately. Owner-bound notices stay valid only while that user is
    /// verified, and other account-specific notices only within the captured account generation.
    /// </summary>
    void DeferNotice(string title, string message, bool accountSpecific, string? key, string? ownerUserId)
    {
        AppendUserLog(message);
        Func<bool>? valid = null;
        if (accountSpecific)
        {
            if (!string.IsNullOrEmpty(ownerUserId))
            {
                valid = () => string.Equals(_verifiedUserId, ownerUserId, StringComparison.Ordinal);
            }
            else
            {
                long generation = _accountGeneration.Capture();
                valid = () => _accountGeneration.IsCurrent(generation);
            }
        }
        _noticeDeferredPastModals.Add(title, message, valid, key);
    }
}
