using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QRCoder;
using SkiaSharp;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Crypto;
using VellaTor.Core.Contacts;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Sync;
using VellaTor.Launcher.Cross.ViewModels;
using System.Collections.ObjectModel;



namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// How far the in-app notification card floats above the bottom edge:
    /// normally a small content inset, lifted above the upload pill when the pill
    /// is showing so the cards stack (toast above pill, both clear of the corner).
    /// </summary>
    internal static double ToastBottomMargin(bool pillVisible, double hostHeight, double pillTop)
    {
        // A hidden pill, an unmeasured pill (NaN) or a host not yet laid out (height 0) all fall
        // back to the 24 inset.
        if (!pillVisible || double.IsNaN(pillTop) || hostHeight <= 0)
            return 24;
        // Distance from the host's bottom to the pill's top, plus a 12 gap: host 800 with pill top
        // 740 gives 72. The floor keeps the card at least 24 up.
        return Math.Max(24, hostHeight - pillTop + 12);
    }

    /// <summary>
    /// Where the in-app card sits: bottom-left on the Send route or while the upload pill
    /// shows, bottom-right otherwise; lifted above the pill and clear of Settings' Save bar.
    /// </summary>
    internal static (HorizontalAlignment Align, Thickness Margin) ResolveInAppNotificationPlacement(
        string currentRoute, bool pillVisible, double hostHeight, double pillTop,
        double saveBarTop = double.NaN)
    {
        // The Save bar lift uses the same arithmetic and the larger result wins: host 800 with
        // Save bar top 700 gives 112.
        double bottom = ToastBottomMargin(pillVisible, hostHeight, pillTop);
        // Keep the card clear of Settings' Save bar.
        if (!double.IsNaN(saveBarTop) && hostHeight > 0)
            bottom = Math.Max(bottom, hostHeight - saveBarTop + 12);
        // The card goes left whenever the pill shows, whatever the route.
        if (currentRoute == SendRoute || pillVisible)
            return (HorizontalAlignment.Left, new Thickness(232, 0, 0, bottom));
        return (HorizontalAlignment.Right, new Thickness(0, 0, 24, bottom));
    }

    /// <summary>
    /// Places the in-app card for the current route, clear of the upload pill and of
    /// Settings' Save bar.
    /// </summary>
    private void PositionInAppNotificationAboveUploadPill()
    {
        var root = InAppNotificationCard.Parent as Visual;
        // With no parent visual or a hidden pill, the top is unknown and becomes NaN below, which
        // yields the base inset.
        var pillTop = UploadPill.IsVisible && root != null
            ? UploadPill.TranslatePoint(default, root)
            : null;
        double hostHeight = root is Control rootControl ? rootControl.Bounds.Height : 0;
        // The Save bar is measured only on the settings route; elsewhere NaN makes it ignored.
        double saveBarTop = root != null && Shell?.CurrentRoute == "settings"
            ? _settingsView.SaveBarTop(root)
            : double.NaN;
        var (align, margin) = ResolveInAppNotificationPlacement(
            Shell?.CurrentRoute, UploadPill.IsVisible, hostHeight, pillTop?.Y ?? double.NaN, saveBarTop);
        InAppNotificationCard.HorizontalAlignment = align;
        InAppNotificationCard.Margin = margin;
    }

    private void UpdateUploadPillVisibility()
    {
        var linkReady = _uploadPillState == UploadPillState.Done
                        && _uploadPillAdvertisesLink
                        && !string.IsNullOrWhiteSpace(_uploadPillLinkId);
        // The pill shows for Copying, for Failed, or for Done with an advertised non-blank link
        // id. It never shows on the Send route or under a modal overlay.
        UploadPill.IsVisible = (_uploadPillState is UploadPillState.Copying or UploadPillState.Failed || linkReady)
                               && Shell.CurrentRoute != SendRoute && !HasVisibleModalOverlay();
        // A visible card is placed again because the pill's visibility moves it between corners
        // and heights.
        if (InAppNotificationCard.IsVisible)
            PositionInAppNotificationAboveUploadPill();
    }

    /// <summary>
    /// How long an incoming card waits before it may replace the visible one. A visible
    /// Info card, or one the user asked for, stays up for its minimum time; a card the
    /// user asked for never waits.
    /// </summary>
    internal static TimeSpan InAppCardReplaceDelay(
        NotificationCategory? visibleCategory, bool visible, DateTime shownUtc, DateTime nowUtc,
        NotificationCategory incoming, bool incomingIsUserAction = false, bool visibleIsUserAction = false)
    {
        // A card the user asked for is never delayed, and with nothing visible there is nothing to
        // wait for.
        if (incomingIsUserAction || !visible)
            return TimeSpan.Zero;
        // Only a visible user-action card, or a visible Info card facing a non-Info one, is
        // protected. Any other pair is replaced at once, including Info over Info.
        if (!visibleIsUserAction
            && (visibleCategory != NotificationCategory.Info || incoming == NotificationCategory.Info))
            return TimeSpan.Zero;
        // Waits out the rest of the minimum. With a 4 s minimum and 1.5 s already shown, the delay
        // is 2.5 s; past the minimum it is zero.
        var remaining = InfoCardMinimumVisible - (nowUtc - shownUtc);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    // Cards that belong to the signed-in account; a held one is dropped if the account changed.
    internal static bool IsAccountScopedCard(NotificationCategory category) =>
        category is not (NotificationCategory.Info
            or NotificationCategory.ShellActionWorking
            or NotificationCategory.ShellActionDone);

    private async Task ShowInAppNotificationCardLaterAsync(
        TimeSpan delay, NotificationCategory category, string title, string body,
        Action<CancellationTokenSource>? onShown = null)
    {
        // The latest hold per category wins; an earlier hold finds its token replaced.
        long token;
        // Each hold gets a fresh sequence number. A later hold or an immediate show of the same
        // category replaces or removes it, and the older delay then finds a mismatch and drops its
        // card.
        lock (_heldCardTokens)
            _heldCardTokens[category] = token = ++_heldCardSeq;
        var generation = _accountGeneration.Capture();
        var accountScoped = IsAccountScopedCard(category);
        await Task.Delay(delay);
        // No card is shown once the window is closing.
        if (_isClosing) return;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            lock (_heldCardTokens)
            {
                if (!_heldCardTokens.TryGetValue(category, out var current) || current != token)
                    return;
                _heldCardTokens.Remove(category);
            }
            // The generation was captured when the card was held, so an account-scoped card from a
            // previous account is dropped rather than shown to the new one.
            if (accountScoped && !_accountGeneration.IsCurrent(generation))
                return;
            // This goes through the normal show path again, so the replace delay is checked anew.
            // The card can be held a second time if another card took the slot meanwhile.
            ShowInAppNotificationCardFor(category, title, body, false, onShown);
        });
    }

    private void ShowInAppNotificationCard(NotificationCategory category, string title, string body) =>
        ShowInAppNotificationCardFor(category, title, body, false);

    private void ShowInAppNotificationCardFor(
        NotificationCategory category, string title, string body, bool userAction,
        Action<CancellationTokenSource>? onShown = null)
    {
        if (ShouldSuppressInAppNotificationCard())
            return;

        var delay = InAppCardReplaceDelay(
            _inAppCardCategory, InAppNotificationCard.IsVisible, _inAppCardShownUtc, DateTime.UtcNow,
            category, userAction, _inAppCardIsUserAction);
        if (delay > TimeSpan.Zero)
        {
            _ = ShowInAppNotificationCardLaterAsync(delay, category, title, body, onShown);
            return;
        }

        // Showing a category now cancels any hold still pending for it, so an older held card
        // cannot replace this one later.
        lock (_heldCardTokens)
            _heldCardTokens.Remove(category);
        _inAppCardCategory = category;
        _inAppCardDrainedGeneration = null;
        _inAppCardShownUtc = DateTime.UtcNow;
        _inAppCardIsUserAction = userAction;
        // The previous card's timer is cancelled before the new source replaces it, so it cannot
        // hide this card early.
        _notificationDismissal?.Cancel();
        _notificationDismissal?.Dispose();
        var dismissal = _notificationDismissal = new CancellationTokenSource();

        title = NotificationDisplayText(title);
        body = NotificationDisplayText(body);
        var (brushKey, glyph, labelKey, _) = NotificationPresentation(category);
        // A missing brush resource leaves the accent without a background instead of failing.
        InAppNotificationAccent.Background = this.TryFindResource(brushKey, ActualThemeVariant, out var accent)
            ? accent as IBrush
            : null;
        InAppNotificationIcon.Text = glyph;
        InAppNotificationTitle.Text = title;
        InAppNotificationBody.Text = body;
        AutomationProperties.SetName(InAppNotificationCard, $"{Loc.T(labelKey)}: {title}. {body}");
        // Placement is set before the card becomes visible, so it never appears in the old spot.
        PositionInAppNotificationAboveUploadPill();
        InAppNotificationCard.IsVisible = true;
        // The callback gets this card's dismissal source. Cancelling it stops the timed hide but
        // leaves the card up.
        onShown?.Invoke(dismissal);
        _ = DismissInAppNotificationCardAsync(dismissal);
    }

    private void InAppNotificationDismissClicked(object? sender, RoutedEventArgs e)
    {
        // Cancelling first keeps the pending timer from acting after the user dismissed the card.
        _notificationDismissal?.Cancel();
        InAppNotificationCard.IsVisible = false;
    }

    private async Task DismissInAppNotificationCardAsync(CancellationTokenSource dismissal)
    {
        try
        {
            // Cancellation makes Task.Delay throw, which the catch below treats as a normal
            // outcome.
            await Task.Delay(CardDuration, dismissal.Token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Only the card this timer belongs to is hidden.
                if (ReferenceEquals(_notificationDismissal, dismissal) && !dismissal.IsCancellationRequested)
                    InAppNotificationCard.IsVisible = false;
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The default arm covers Info, ClipboardReceived, ShellActionWorking and any other unlisted
    /// category.
    /// </summary>
    internal static (string BrushKey, string Glyph, string LabelKey, NotificationType Type) NotificationPresentation(
        NotificationCategory category) => category switch
    {
        NotificationCategory.FolderInvitation
            => ("TetherBrush", "↗", "Notify_FolderInvitation_Title", NotificationType.Information),
        NotificationCategory.FileIncoming
            => ("SignalBrush", "↓", "Notify_Label_Information", NotificationType.Information),
        NotificationCategory.FileReceived or NotificationCategory.SyncDownload or NotificationCategory.ShellActionDone
            => ("TetherBrush", "✓", "Notify_Label_Success", NotificationType.Success),
        NotificationCategory.ClipboardSendRefused or NotificationCategory.Attention or NotificationCategory.ShellActionFailed
            => ("WaitingBrush", "⚠", "Notify_Label_Warning", NotificationType.Warning),
        _ => ("SignalBrush", "ℹ", "Notify_Label_Information", NotificationType.Information),
    };

    /// <summary>
    /// Info, Attention and SyncDownload are among those that return false.
    /// </summary>
    internal static bool MayLeaveTheApp(NotificationCategory category) =>
        category is NotificationCategory.FolderInvitation
            or NotificationCategory.FileIncoming
            or NotificationCategory.FileReceived
            or NotificationCategory.ClipboardReceived
            or NotificationCategory.ClipboardSendRefused
            or NotificationCategory.ShellActionWorking
            or NotificationCategory.ShellActionDone
            or NotificationCategory.ShellActionFailed;

    /// <summary>
    /// Every category not named here, including Info, Attention and the file categories, opens
    /// Transfers.
    /// </summary>
    internal static string RouteFor(NotificationCategory category) => category switch
    {
        NotificationCategory.FolderInvitation => ContactsRoute,
        NotificationCategory.ClipboardReceived or NotificationCategory.ClipboardSendRefused => HomeRoute,
        NotificationCategory.ShellActionWorking
            or NotificationCategory.ShellActionDone
            or NotificationCategory.ShellActionFailed => SendRoute,
        _ => TransfersRoute,
    };

    /// <summary>
    /// True for FolderInvitation, FileIncoming, FileReceived, SyncDownload, Attention and any
    /// category not listed below.
    /// </summary>
    internal static bool Coalesces(NotificationCategory category) =>
        category is not (NotificationCategory.Info
            or NotificationCategory.ClipboardReceived
            or NotificationCategory.ClipboardSendRefused
            or NotificationCategory.ShellActionWorking
            or NotificationCategory.ShellActionDone
            or NotificationCategory.ShellActionFailed);

    private bool IsWindowInForeground() => IsActive && WindowState != WindowState.Minimized && IsVisible;

    // The one seam that swaps the probe's network leg. Production: CheckServerHealthAsync.
    // Tests: a canned result standing in for the relay.
    internal Func<string, TimeSpan, Task<ServerHealthCheckResult>> HealthCheckAsync { get; }

    // --- One transfers refresh at a time, and a rerun for whatever asked mid-pass. ---
    //
    // A request that arrives while a pass holds the gate is recorded as a rerun and served
    // by the pass that holds it, instead of being lost.
    //
    // Test-only seams: how long a busy gate is waited on before the request is recorded as
    // a rerun, and a budget for one whole pass.
    internal TimeSpan TransfersGateWaitForQa { get; set; }
    internal TimeSpan TransfersPassBudgetForQa { get; set; }

    // Claim the pass, or record that one is wanted and let the pass that holds the gate
    // serve it. Either way this returns without waiting on whoever did win the claim.
    private async Task RunUnderTransfersGateAsync(int level, Func<int, Task> pass)
    {
        // Losing the bounded wait does not run the pass here; the level is recorded so the current
        // holder picks it up.
        if (!await TryEnterTransfersGateAsync())
        {
            _transfersRerun.Request(level);
            return;
        }
        // Each pass releases the gate before looking for a rerun, so a caller waiting in
        // TryEnterTransfersGateAsync can take it in that gap. When WaitAsync(0) then fails, the
        // new holder's own loop serves the pending rerun after its pass.
        while (true)
        {
            // The gate is released even when the pass throws, but the exception then leaves the
            // loop and any recorded rerun stays pending for the next holder.
            try { await pass(level); }
            finally { _transfersRefreshGate.Release(); }

            if (_isClosing || _transfersRerun.Peek() == 0
                || !await _transfersRefreshGate.WaitAsync(0))
                return;
            level = _transfersRerun.Take();
            // Peek and Take are separate steps, so another holder may have taken the rerun in
            // between. A zero here means nothing is left, and the gate just re-acquired must be
            // given back.
            if (level == 0)
            {
                _transfersRefreshGate.Release();
                return;
            }
        }
    }

    private async Task<bool> TryEnterTransfersGateAsync()
    {
        // A bounded wait, not `WaitAsync(0)`: the caller's change is being offered
        // a pass, and refusing instantly would lose it to the next unrelated pass instead.
        if (await _transfersRefreshGate.WaitAsync(TransfersGateWaitForQa))
            return true;
        ReportTransfersGateBusy();
        return false;
    }

    /// <summary>
    /// A pass that gave up must leave a recorded notice. Returns whether it DID record one.
    /// </summary>
    internal static bool ReportTransfersGateBusy()
    {
        // When TryEnter refuses this key, nothing is recorded and the caller gets false.
        if (!TransferNoticeGate.TryEnter("transfers-refresh-gate-busy")) return false;
        Telemetry.CaptureNotice(
            "transfers refresh skipped: the previous pass still holds the gate",
            "launcher", new[] { "transfers-refresh-gate-busy" });
        return true;
    }

    // Hand the freed gate straight to the waiter a request left behind, so it cannot
    // strand for the next quiet poll. Fired WITHOUT being awaited: the caller is a finally
    // block that cannot unwind until its own pass has done the releasing.
    private void ReleaseTransfersGateServingRerun()
    {
        // Zero means no request was left behind; the gate is released either way.
        var rerun = _transfersRerun.ReleaseAndTake(_transfersRefreshGate);
        if (rerun == 0 || _isClosing) return;
        // Fire-and-forget: the serve records its own failure.
        _ = ServeTransfersRerunAsync(rerun);
    }

    private async Task ServeTransfersRerunAsync(int level)
    {
        // Nothing awaits this task, so failures are caught here instead of going unobserved.
        try
        {
            await RunUnderTransfersGateAsync(level, RefreshTransferSourcesPassAsync);
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("transfers rerun after a contact clipboard poll failed", ex);
        }
    }

    // Replace a bound collection's contents in place. Never reassigns the reference
    // on a collection the window is iterating.
    private static void ReplaceAll<T>(ObservableCollection<T> target, IEnumerable<T> fresh)
    {
        // The incoming items are copied before Clear, so a lazy sequence built over the target
        // still sees its old contents.
        var all = fresh as IList<T> ?? fresh.ToList();
        target.Clear();
        foreach (var item in all)
            target.Add(item);
    }

    private void ApplyPlatformWindowIcon()
    {
        // Every platform other than Windows gets the macOS asset.
        var asset = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "AppIcon-windows.png" : "AppIcon-macos.png";
        try
        {
            // A failed load is only logged; the window keeps whatever icon it had.
            using var stream = AssetLoader.Open(new Uri($"avares://Pelverel/Assets/Brand/{asset}"));
            Icon = new WindowIcon(new Bitmap(stream));
        }
        catch (Exception ex) { Console.Error.WriteLine($"[VellaTor] window icon load failed: {ex.Message}"); }
    }

    // Enter submits the focused Settings-dialog editor (join / rename / invite / share-link /
    // delete-account).
    private void WireEnterSubmit()
    {
        EnterSubmit.BindAll(JoinConfirmButton, JoinLinkTextBox, JoinFolderPathTextBox);
        EnterSubmit.Bind(RenameDeviceTextBox, RenameDeviceSaveButton);
        EnterSubmit.Bind(RenameFolderTextBox, RenameFolderSaveButton);
        EnterSubmit.Bind(InviteEmailTextBox, InviteCreateButton);
        EnterSubmit.Bind(ShareLinkRecipientEmailTextBox, ShareLinkCreateButton);
        EnterSubmit.Bind(DeleteAccountEmailTextBox, DeleteAccountSendCodeButton);
    }

    public MainWindow()
        : this(
            CheckServerHealthAsync,
            null)
    {
    }

    private async Task LoadUiStateAsync()
    {
        // Without a registered service a fresh one is used, so startup still restores state.
        var uiState = ServiceLocator.GetOptional<IUiStateService>()
            ?? new UiStateService();
        await uiState.LoadAsync();
        Shell.InitializeFromUiState(uiState);
        _uiState = uiState;
        RestoreAttentionFromDisk();
        // A saved "hidden" matches the Home view's start and raises no change, so the panel is
        // shown here as saved.
        _dashboard.ApplyLogsExpanded(uiState.LogsExpanded);
        ShowLogsExpanded(uiState.LogsExpanded);
        RawLogsButton.Content = Loc.T(_rawLogView ? "Dash_LogPretty" : "Dash_LogRaw");
        if (LogBodyBorder.IsVisible && !_rawLogView) ApplyLogFilter();
        // Attached after the stored state is applied, so applying it cannot echo a save back to
        // disk.
        _dashboard.LogsExpandedChanged += (_, expanded) =>
        {
            ShowLogsExpanded(expanded);
            // User opens the log → fetch the current log.
            if (expanded) _logRefreshRequestedByUser = true;
            if (expanded && !_rawLogView) ApplyLogFilter();
            // Only a real change is written, and the save is not awaited.
            if (_uiState == null || _uiState.LogsExpanded == expanded) return;
            _uiState.LogsExpanded = expanded;
            _ = _uiState.SaveAsync();
        };
    }

    private void StartUpdateChecker(bool relayChanged = false)
    {
        // Whitespace and trailing slashes are stripped first; a blank or non-absolute value falls
        // back to DefaultServerUrl.
        var requested = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(requested) || !Uri.TryCreate(requested, UriKind.Absolute, out _))
            requested = DefaultServerUrl;

        // The old checker is disposed before its replacement is made.
        _updateChecker?.Dispose();
        var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl(requested);
        // The relay is registered as active before the checker starts. Its host is trusted only
        // when the resolved URL parses.
        ClientBlockState.Instance.SetActiveRelay(baseUrl);
        if (Uri.TryCreate(baseUrl, UriKind.Absolute, out var relayUri))
            ExternalUrlPolicy.TrustHost(relayUri.Host);
        _updateChecker = new UpdateChecker(baseUrl);
        // Bound to the element so a re-created checker (relay URL changed in Settings)
        // rebinds instead of ratcheting up the handler count.
        UpdateBannerControl.BindToChecker(_updateChecker);
        _updateChecker.Start(relayChanged);
    }

    // Bind the wall to the client-block state. The window's close is what releases the
    // subscription.
    private void SubscribeToClientBlock()
    {
        // The flag is set before subscribing, so a Closed arriving at any point finds something to
        // undo.
        _clientBlockSubscribed = true;
        // The adapter (not the window) subscribes, so `Closed` can drop it by instance.
        _clientBlockHandler = new EventHandler(new ClientBlockForwarder(this).Handle);
        ClientBlockState.Instance.BlockedChanged += _clientBlockHandler;
        Closed += OnClientBlockWindowClosed;
        // Applies a block that was already present before the subscription existed.
        ShowClientBlockWall();
    }

    private void OnClientBlockWindowClosed(object? sender, EventArgs e)
    {
        // The handler must not outlive this window.
        if (!_clientBlockSubscribed) return;
        _clientBlockSubscribed = false;
        ClientBlockState.Instance.BlockedChanged -= _clientBlockHandler!;
        _clientBlockHandler = null;
    }

    private void OnClientBlockChanged(object? sender, EventArgs e)
    {
        // This event also fires when the block CLEARS; only a raised block counts as an episode.
        if (ClientBlockState.Instance.IsBlocked)
            Interlocked.Increment(ref _clientBlockRaisedEpisodes);
        // Counting uses Interlocked and the wall is posted to the UI thread, so this handler can
        // run off the UI thread.
        Dispatcher.UIThread.Post(ShowClientBlockWallIfSubscribed);
    }

    private void ShowClientBlockWallIfSubscribed()
    {
        // A decision transferred just as the window was closing must not resurrect an overlay
        // nobody will ever dismiss.
        if (_clientBlockSubscribed) ShowClientBlockWall();
    }

    private void RelocalizeClientBlockOverlay()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Only a wall already on screen is rebuilt for the new language.
            if (!_isClosing && ClientBlockOverlay.IsVisible) ShowClientBlockWall();
        });
    }

    private void ShowClientBlockWall()
    {
        var snapshot = ClientBlockState.Instance.GetBlockSnapshot();
        if (snapshot == null)
        {
            // A null snapshot means no block.
            ClientBlockOverlay.IsVisible = false;
            // The wall that refused the first device identity has lifted: complete that join
            // automatically instead of leaving the app unregistered.
            if (ApplyWallLiftToFirstRunRefusal(
                    ref _firstRunMintRefusedAsTooOld, OnboardingSignInView, IsSignedIn, _isClosing))
            {
                _ = RetryFirstRunMintAfterWallLiftedAsync();
            }
            return;
        }
        // Fall back to the localized message when the server sent none.
        ClientBlockMessage.Text = string.IsNullOrWhiteSpace(snapshot.Message)
            ? Loc.T(TooOldStatusResource)
            : snapshot.Message;
        // The minimum-version line is hidden when the server gave none.
        ClientBlockMinVersion.IsVisible = !string.IsNullOrWhiteSpace(snapshot.MinVersion);
        ClientBlockMinVersion.Text = Loc.TF("ClientBlock_MinVersion", snapshot.MinVersion);
        // Focus and the notice happen only when the wall first appears, so rebuilding it for a
        // language change repeats neither.
        if (!ClientBlockOverlay.IsVisible)
        {
            ClientBlockOverlay.IsVisible = true;
            // A modal wall must own keyboard focus immediately, or the user can Tab past it.
            ClientBlockDownloadButton.Focus();
            Telemetry.CaptureNotice(
                "client blocked: this build is below the server's minimum supported version " +
                $"(min={snapshot.MinVersion})",
                "client-version-block", new[] { "client-too-old-426" });
        }
    }

    /// <summary>
    /// A first-run identity mint refused as too old is retried once the wall lifts, unless
    /// the user signed in meanwhile or the window is closing.
    /// </summary>
    internal static bool ShouldRetryFirstRunMintAfterWallLifted(bool refusedAsTooOld, bool signedIn, bool closing) =>
        refusedAsTooOld && !signedIn && !closing;

    /// <summary>
    /// The predicate's REASON for refusing, or null when it would pass.
    /// </summary>
    internal static string? FirstRunMintRefusal(
        bool signedIn, bool closing, bool pendingJoin, bool signInFinishing,
        bool signedOutDeliberately, bool userInSignInFlow, bool afterWallLift)
    {
        // Checks run in this order and the first match is the reported reason.
        if (signedIn) return "signed in by another path";
        if (closing) return "window closing";
        if (pendingJoin) return "a pending account join owns this device's identity";
        if (signInFinishing) return "a sign-in is finishing";
        if (signedOutDeliberately) return "the user signed out deliberately";
        // Without this the auto-retry would complete what the user is doing by hand.
        if (afterWallLift && userInSignInFlow) return "the user is in the email flow";
        return null;
    }

    /// <summary>
    /// A pending join counts whether it is held in memory or stored.
    /// </summary>
    private string? CurrentFirstRunMintRefusal(bool afterWallLift) => FirstRunMintRefusal(
        IsSignedIn, _isClosing,
        pendingJoin: _volatilePendingJoin != null || PendingJoinStore.Load() != null,
        signInFinishing: _signInFinishesInFlight > 0,
        _signedOutDeliberately, UserStartedSignInFlow(), afterWallLift);

    // A visible email sign-in sheet, either in onboarding or in the sign-in dialog. Read from
    // the host each time so a dialog the user has open right now cannot be clobbered by the
    // background pass.
    private bool UserStartedSignInFlow() =>
        (OnboardingOverlay.IsVisible && OnboardingSignInView.IsUserInFlowForClose)
        || (SignInDialogOverlay.IsVisible && SignInDialogView.IsUserInFlowForClose);

    /// <summary>
    /// Clear the first-run refusal flag AND the UI status it left behind, so the deferred
    /// resume can both re-run and end with the honest Ready message. Returns false (nothing
    /// to do) when no refusal is pending or a retry must not happen.
    /// </summary>
    internal static bool ApplyWallLiftToFirstRunRefusal(
        ref bool refusedAsTooOld, EmailSignInView view, bool signedIn, bool closing)
    {
        if (!ShouldRetryFirstRunMintAfterWallLifted(refusedAsTooOld, signedIn, closing))
            return false;
        // The flag is cleared before the retry starts, so a second lift cannot start another.
        refusedAsTooOld = false;
        // Without this the wall's status line survives the retry, which then completes in silence.
        view.ClearLocalizedStatus(TooOldStatusResource);
        return true;
    }

    /// <summary>
    /// Remember a first-run refusal. Returns true when the refusal came as too old but the
    /// wall is no longer up: its lift has passed and cannot retry this refusal, so the caller
    /// retries now -- once per wall episode.
    /// </summary>
    internal static bool RecordFirstRunRefusal(
        ref bool refusedAsTooOld, ref long immediateLiftEpisode,
        long wallEpisode, bool tooOld, bool wallStillUp)
    {
        // The flag always takes the latest result, so a later refusal that is not too old clears
        // it. Example: wall episode 3 with immediateLiftEpisode 2, too old and wall down, returns
        // true and stores 3; a second refusal in episode 3 returns false.
        refusedAsTooOld = tooOld;
        if (!tooOld || wallStillUp || immediateLiftEpisode == wallEpisode) return false;
        immediateLiftEpisode = wallEpisode;
        return true;
    }

    private async Task RetryFirstRunMintAfterWallLiftedAsync()
    {
        // Nothing awaits this, so a failure is logged, not thrown.
        try { await BootstrapFirstRunAnonymouslyAsync(true); }
        catch (Exception ex) { DiagLog.Fail("ONBOARD", "anon-first-run", $"retry after the update wall lifted failed: {ex.Message}"); }
    }

    // Modal containment for the wall: while it is up, keyboard input from outside it is
    // swallowed and focus goes back to its Download button.
    private void ContainClientBlockKeyboardFocus(object? sender, KeyEventArgs e)
    {
        // Keys raised inside the wall pass through; any other key is swallowed and focus returns
        // to Download.
        if (!ClientBlockOverlay.IsVisible
            || (e.Source is Visual source
                && ClientBlockOverlay.IsVisualAncestorOf(source)))
        {
            return;
        }

        ClientBlockDownloadButton.Focus();
        e.Handled = true;
    }

    private void ClientBlockDownloadClicked(object? sender, RoutedEventArgs e)
    {
        var snapshot = ClientBlockState.Instance.GetBlockSnapshot();
        // The block may have lifted since the wall was drawn; then nothing opens.
        if (snapshot == null) return;
        // Prefer the update offer, then the block's own URL, then the server's /download page.
        var macApple = snapshot.DownloadUrl;
        var url = UpdateDownloadUrlResolver.ForBlockWall(
            _updateChecker?.Offer, snapshot.MinVersion,
            string.IsNullOrWhiteSpace(macApple)
                ? DefaultServerUrl.TrimEnd('/') + "/download"
                : macApple);
        // The resolver may yield nothing; then no link opens.
        if (string.IsNullOrWhiteSpace(url)) return;
        // Through the same allow-list every help link uses (ExternalUrlPolicy).
        ExternalUrlPolicy.TryOpen(url, "client-block-link");
    }

    private void ShowOnboardingIfFirstRun()
    {
        // Automation mode only shows onboarding and never starts the anonymous bootstrap.
        if (LauncherRuntimeOptions.UiAutomationMode)
        {
            if (!IsSignedIn)
            {
                if (!File.Exists(_settingsPath))
                    Funnel.Event("app_first_run");
                SyncSignInViewProps(OnboardingSignInView);
                OnboardingOverlay.IsVisible = true;
            }
            return;
        }

        // A pending account join OWNS this device's identity; minting a second anonymous
        // account here would compete with it.
        if (PendingJoinBootstrapPolicy.ShouldDeferAnonymousBootstrap(IsSignedIn, PendingJoinStore.Load() != null))
        {
            DiagLog.Step("ONBOARD", "pending account join owns device identity — deferring anonymous bootstrap");
            return;
        }

        // This runs only after the pending-join check, so even a missing settings file does not
        // mint while a join is pending.
        if (!File.Exists(_settingsPath))
        {
            Funnel.Event("app_first_run");
            ProductAnalytics.Capture("app_first_launch");
            _ = BootstrapFirstRunAnonymouslyAsync(false);
            return;
        }

        // The settings file exists, but its identity may be gone -- hand-edited,
        // stripped by a privacy tool, or written by a build that crashed mid-migration.
        if (!IsSignedIn && !_signedOutDeliberately)
        {
            DiagLog.Step("ONBOARD", "no identity and not a deliberate sign-out — (re)minting anonymous session");
            _ = BootstrapFirstRunAnonymouslyAsync(false);
        }
        // If the user deliberately signed out, leave them logged out — never mint silently
        // behind their back.
    }

    private async Task EnsureDefaultFolderAfterSignInAsync(string accessToken, string verifiedServerUrl)
    {
        // The window can CLOSE, or the account change, during any of these awaits; bailing
        // out here turns that into a quiet exit.
        var generation = _accountGeneration.Capture();
        var lifecycleCancellationToken = CaptureFolderE2eLifecycleToken();
        bool IsStillCurrentAccount() => IsCurrentAccountBootstrap(
            _accountGeneration.IsCurrent(generation), _isClosing, lifecycleCancellationToken.IsCancellationRequested);

        // Account and lifecycle are checked before any await. The folder count lets an account
        // that already has folders skip the gate.
        if (!IsStillCurrentAccount()) return;
        if (_folders.Count > 0) return;

        bool enteredGate = false;
        // Only cancellation from the lifecycle token is swallowed below; other
        // OperationCanceledExceptions propagate.
        try
        {
            // A cancelled wait never sets enteredGate, so finally releases only a gate this call
            // holds.
            await _ensureDefaultFolderGate.WaitAsync(lifecycleCancellationToken);
            enteredGate = true;
            // The lock is owned here; bail before creating a folder another owner already made.
            if (!IsStillCurrentAccount() || _folders.Count > 0) return;
            await EnsureDefaultFolderCoreAsync(accessToken, verifiedServerUrl, lifecycleCancellationToken, IsStillCurrentAccount);
        }
        catch (OperationCanceledException) when (lifecycleCancellationToken.IsCancellationRequested)
        {
            // Closing or cancelled isn't a folder failure.
        }
        finally
        {
            if (enteredGate) _ensureDefaultFolderGate.Release();
        }
    }
}
