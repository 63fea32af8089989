using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private void InitializeEncryptionRecoveryStatus()
    {
        foreach (var root in new Control[] { _dashboard, _manualSendView, _transfersView })
        {
            var banner = root.FindControl<StateBannerView>("EncryptionRecoveryBanner");
            if (banner is null) continue;
            banner.ActionClicked += async (_, _) => await RecoverOwnAccountKeysAsync(false);
        }
        Loc.Instance.CultureChanged += RefreshEncryptionRecoveryStatus;
        // The localization singleton outlives this window; unsubscribing on Closed stops it from
        // keeping the window alive and redrawing closed views.
        Closed += (_, _) => Loc.Instance.CultureChanged -= RefreshEncryptionRecoveryStatus;
    }

    /// Signing in replays a relay refusal that names this device's missing E2E key. A local,
    /// signed-in recovery state must outlive any one pairing operation. This is not product
    /// failure — it says the identity is intact and can be restored by its owner.
    private void SetEncryptionRecoveryRequired(string code, TransferOperationContext owner)
    {
        // Codes that do not call for local key recovery are ignored, and any recovery state
        // already set stays as it was.
        if (!ManualTransferE2eRefusal.NeedsLocalKeyRecovery(code))
            return;
        Dispatcher.UIThread.Post(() =>
        {
            // The guard runs inside the posted action because close, sign-out or a context switch
            // can happen between the Post call and its execution.
            if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(owner)) return;
            _encryptionRecoveryOwner = owner;
            _encryptionRecoveryCode = code;
            RefreshEncryptionRecoveryStatus();
        });
    }

    /// Signed-in, local-state only: the E2E credential could not be opened, so every
    /// blocking path that reads or recovers it must wait for the operating system. Distinct
    /// from missing key material — the vault exists and may hold the right key.
    private void SetKeyStoreUnavailable(string source, TransferOperationContext owner)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(owner)) return;
            // A different owner (account, device or generation) starts a fresh set, so sources
            // recorded under an earlier context cannot keep the unavailable state alive.
            if (_keyStoreUnavailableOwner is not { } previous || !previous.Matches(owner))
                _keyStoreUnavailableSources.Clear();
            _keyStoreUnavailableOwner = owner;
            // HashSet.Add returns false for a source already recorded, so a repeat report skips
            // the redraw but still reaches the status reporter.
            if (_keyStoreUnavailableSources.Add(source))
                RefreshEncryptionRecoveryStatus();
            ReportKeyStoreStatus(owner);
        });
    }

    private void ClearKeyStoreUnavailable(string source, TransferOperationContext owner)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Only the owner that recorded the condition can clear it. Removing a source that is
            // not in the set returns false and triggers no redraw.
            if (_keyStoreUnavailableOwner is { } unavailableOwner && unavailableOwner.Matches(owner)
                && _keyStoreUnavailableSources.Remove(source))
                RefreshEncryptionRecoveryStatus();
            ReportKeyStoreStatus(owner);
        });
    }

    private void ReportKeyStoreStatus(TransferOperationContext owner)
    {
        // Reporting needs both a relay URL and a device id; without either, nothing is sent or
        // observed.
        if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(owner)
            || string.IsNullOrWhiteSpace(owner.RelayBaseUrl) || string.IsNullOrWhiteSpace(owner.DeviceId))
            return;
        // The reporter is created once and reused for every owner; the store key below is what
        // separates them.
        _keyStoreStatusReporter ??= new KeyStoreStatusReporter(
            SendKeyStoreStatusAsync,
            (message, fingerprint) => Telemetry.CaptureNotice(message, "transfers-refresh", fingerprint));
        // Fields are joined with '|'. For example, relay "R", account "A", device "D" and
        // generation 2 give "R|A|D|2", so a new account generation gets its own key.
        var storeKey = string.Join('|', owner.RelayBaseUrl, owner.AccountId, owner.DeviceId, owner.AccountGeneration);
        _keyStoreStatusReporter.ObserveAsync(
            storeKey, owner.RelayBaseUrl, KeyStoreUnavailableShown, isCurrent: () =>
                !_isClosing && !_signOutInProgress && IsCurrentTransferContext(owner));
    }

    /// One pairing observation is enough: the credential opened, so the store is reachable.
    /// The sender may have led or followed the exchange; key-store availability is not
    /// sender-specific.
    private void ManualPollHealthy(
        TransferOperationContext context,
        ManualTransferPollSource source)
    {
        // The episode tracker is updated before the unavailable source is cleared, and the clear
        // is posted, so it runs on a later UI turn.
        _manualPollEpisodes.Healthy(context, source);
        ClearKeyStoreUnavailable(source.ToString(), context);
    }

    /// The Keychain is locked now and the identity has decoded before. Shown
    /// separately from <see cref="HasEncryptionRecoveryNeed"/>: there is no
    /// recovery escrow problem, and the remedies are fixing the OS, restoring a
    /// copy that is proven to decode, or resetting this account deliberately.
    internal bool KeyStoreUnavailableShown =>
        _keyStoreUnavailableSources.Count > 0
        && _keyStoreUnavailableOwner is { } owner
        && !_signOutInProgress
        && IsCurrentTransferContext(owner);

    /// True while a signed-in profile needs its signed E2E key adopted by this device. It
    /// does NOT clear when the activity banner is dismissed — the signal is still live.
    internal bool HasEncryptionRecoveryNeed =>
        _encryptionRecoveryCode is not null
        && _encryptionRecoveryOwner is { } owner
        && !_signOutInProgress
        && IsCurrentTransferContext(owner);

    private void ClearEncryptionRecoveryRequired()
    {
        _encryptionRecoveryOwner = null;
        _encryptionRecoveryCode = null;
        RefreshEncryptionRecoveryStatus();
    }

    /// Keeps every surface that can name or repair the condition in step with the signal. The
    /// Files-adjacent banner is never removed outright; Transfers shows the retry action only
    /// while the account is actually still in recovery.
    private void RefreshEncryptionRecoveryStatus()
    {
        // This can be called from any thread (for example the culture-change event), so it
        // re-posts itself to the UI thread before touching controls.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshEncryptionRecoveryStatus);
            return;
        }
        if (_isClosing) return;
        var need = HasEncryptionRecoveryNeed;
        // The Keychain is locked right now AND the identity is proven to have
        // decoded before. This is NOT missing key material: it is the
        // operating system's vault refusing until it is unlocked, or until a
        // proven-valid copy is restored. A separate state with a truthful
        // remedy — never the lost-key wording and never the key-change warning.
        var keyStoreUnavailable = !need && KeyStoreUnavailableShown;
        foreach (var root in new Control[] { _dashboard, _manualSendView, _transfersView })
        {
            var banner = root.FindControl<StateBannerView>("EncryptionRecoveryBanner");
            if (banner is null) continue;
            banner.Title = Loc.T(keyStoreUnavailable
                ? "EncryptionKeyStore_UnavailableTitle"
                : "EncryptionRecovery_PausedTitle");
            banner.Subtitle = Loc.T(keyStoreUnavailable
                ? "ManualE2e_PollKeyStoreUnavailable"
                : "ManualE2e_PollKeyRecovery");
            // A null action text is used for the key-store state, whose remedy lies with the
            // operating system rather than a recovery check.
            banner.ActionText = keyStoreUnavailable ? null : Loc.T("KeyRecovery_Check");
            banner.BannerKind = need || keyStoreUnavailable ? "paused" : null;
        }
        var devicesNotice = need
            ? Loc.T("ManualE2e_PollKeyRecovery")
            : keyStoreUnavailable
                ? Loc.T("ManualE2e_PollKeyStoreUnavailable")
                : null;
        // With nothing to report, only a notice put here is taken back: a key check's result stays.
        if (devicesNotice is not null || _devicesRecoveryNoticeShown)
            _devicesView.SetKeyRecoveryStatus(devicesNotice, DevicesView.KeyStatusKind.Attention, false);
        _devicesRecoveryNoticeShown = devicesNotice is not null;
        _settingsView?.RefreshMacKeyRecoveryProbe();
        UpdateThisDeviceCoherence();
    }

    /// <summary>
    /// Adapts a click handler for Escape, passing a null sender and a fresh event args object.
    /// </summary>
    private Action Dismisses(Action<object?, RoutedEventArgs> clickHandler)
        => () => clickHandler(null, new RoutedEventArgs());

    /// Moves keyboard focus onto a modal once it is actually in the visual tree.
    /// Calling Focus on a control that is mounted but not yet attached is a
    /// no-op; the dialog would then sit with focus still outside it, which on
    /// the keyboard-first product means a stray Return can act on something
    /// behind it. Re-asserting one dispatcher turn later keeps the target if
    /// the tab or an animation stole focus in between, but only when this
    /// overlay is still the topmost layer — it must never pull focus back
    /// after the user, or a newer modal, has moved on.
    private void FocusModalInitialControl(Control overlay, Control target)
    {
        if (target is null) return;
        // A target that is not yet attached is laid out first, because Focus on an unattached
        // control has no effect.
        if (!target.IsAttachedToVisualTree())
            UpdateLayout();
        target.Focus(NavigationMethod.Unspecified);
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || !overlay.IsVisible) return;
            // The re-focus happens only while this overlay is still the topmost visible layer, so
            // a newer modal keeps its focus.
            if (TopmostVisibleLayer() is { Host: var host } && ReferenceEquals(host, overlay))
            {
                if (!target.IsAttachedToVisualTree())
                    UpdateLayout();
                target.Focus(NavigationMethod.Unspecified);
            }
        }, DispatcherPriority.Input);
    }

    /// Escape always goes back to the previous safe screen: every interactive modal
    /// closes, and when no modal is open it falls through to the inline menus on screen.
    private void WireEscapeDismiss()
    {
        // The topmost layer is chosen by ZIndex alone. With equal ZIndex, the earlier entry in
        // this array wins, because the comparison is strict. A null dismiss action means Escape
        // leaves that layer open.
        _escapeLayers = new[]
        {
            new EscapeLayer(ClientBlockOverlay, null),
            new EscapeLayer(AccountActionDoneOverlay, null),
            new EscapeLayer(OnboardingOverlay, null),
            new EscapeLayer(RevokeAccessConfirmOverlay, Dismisses(CancelRevokeAccessConfirmClicked)),
            new EscapeLayer(MembershipPickerHost, CloseMembershipPicker),
            new EscapeLayer(SkipEmailWarnOverlay, Dismisses(CloseSkipEmailWarnOverlayClicked)),
            new EscapeLayer(SignOutWarnOverlay, Dismisses(CloseSignOutWarnOverlayClicked)),
            new EscapeLayer(StartOverOverlay, Dismisses(CloseStartOverOverlayClicked)),
            new EscapeLayer(DeleteAccountOverlay, Dismisses(CloseDeleteAccountOverlayClicked)),
            new EscapeLayer(RemoteAccessGuideOverlay, Dismisses(CloseRemoteAccessGuideClicked)),
            new EscapeLayer(FolderAccessDrawerHost, CloseFolderAccessDrawer),
            new EscapeLayer(ApproveJoinOverlay, Dismisses(ApproveJoinLaterClicked)),
            new EscapeLayer(WaitingForApprovalOverlay, Dismisses(CancelWaitingForApprovalClicked)),
            new EscapeLayer(SignInDialogOverlay, Dismisses(CloseSignInDialogClicked)),
            new EscapeLayer(InviteEmailOverlay, Dismisses(CloseInviteEmailOverlayClicked)),
            new EscapeLayer(ShareLinkOverlay, Dismisses(CloseShareLinkOverlayClicked)),
            new EscapeLayer(RemoveFolderConfirmDeleteOverlay, Dismisses(RemoveFolderCancelDeleteClicked)),
            new EscapeLayer(ManageRelayOverlay, Dismisses(CloseManageRelayOverlayClicked)),
            new EscapeLayer(RemoveFolderOverlay, Dismisses(CloseRemoveFolderOverlayClicked)),
            new EscapeLayer(RenameFolderOverlay, Dismisses(CloseRenameFolderOverlayClicked)),
            new EscapeLayer(RenameDeviceOverlay, Dismisses(CloseRenameDeviceOverlayClicked)),
            new EscapeLayer(AddDeviceOverlay, Dismisses(CloseAddDeviceOverlayClicked)),
            new EscapeLayer(FolderScopeOverlay, Dismisses(CloseFolderScopeOverlayClicked)),
            new EscapeLayer(FileEventsOverlay, Dismisses(CloseFileEventsOverlayClicked)),
            new EscapeLayer(RevokeDeviceOverlay, Dismisses(CloseRevokeDeviceOverlayClicked)),
            new EscapeLayer(RemoveContactOverlay, Dismisses(CloseRemoveContactOverlayClicked)),
            new EscapeLayer(JoinFolderOverlay, Dismisses(CloseJoinFolderOverlayClicked)),
            new EscapeLayer(FolderDetailOverlay, Dismisses(CloseFolderDetailClicked)),
            new EscapeLayer(ConflictsReportOverlay, Dismisses(CloseConflictsReportClicked)),
            new EscapeLayer(UnsyncedReportOverlay, Dismisses(CloseUnsyncedReportClicked)),
            new EscapeLayer(PlansOverlay, Dismisses(ClosePlansClicked)),
        };
        WireBackdropDismiss();
        // Escape is handled on bubble, so a focused control or popup that handles Escape itself
        // gets it first. The containment handlers tunnel, so focus is moved before the key reaches
        // the control behind.
        AddHandler(InputElement.KeyDownEvent, EscapeKeyDown, RoutingStrategies.Bubble);
        AddHandler(InputElement.KeyDownEvent, ContainFolderAccessDrawerKeyboardFocus, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, ContainFolderDetailKeyboardFocus, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, ContainSignInDialogKeyboardFocus, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, ContainRemoveFolderKeyboardFocus, RoutingStrategies.Tunnel);
        // handledEventsToo: inline menus still close when the pressed control has already marked
        // the press handled.
        AddHandler(InputElement.PointerPressedEvent, CloseInlineActionsOnWindowPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void CloseInlineActionsOnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // While any modal layer is visible, pointer presses leave the inline menus alone.
        if (_escapeLayers?.Any(layer => layer.Host.IsVisible) == true) return;
        _folderMembersView?.CloseInlineActionsOnPointerPressed(e.Source);
        _dashboard?.CloseInlineActionsOnPointerPressed(e.Source);
    }

    /// A key press while the sign-in dialog is the topmost layer, but with focus
    /// drifted outside it, pulls focus back to the dialog's initial control.
    /// Escape is left to the dismiss handler. Only while the dialog is actually
    /// up, only when focus has already left it, and never while a child popup
    /// owns focus.
    internal void ContainSignInDialogKeyboardFocus(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape || !SignInDialogOverlay.IsVisible
            || TopmostVisibleLayer()?.Host is not { } host
            || !ReferenceEquals(host, SignInDialogOverlay))
            return;

        var focused = FocusManager?.GetFocusedElement() as Visual;
        // Focus inside a popup belongs to a child menu, which lives in its own visual root, so it
        // is not pulled back.
        if (focused?.GetVisualRoot() is PopupRoot) return;
        for (var node = focused; node is not null; node = node.GetVisualParent())
            if (ReferenceEquals(node, SignInDialogOverlay)) return;

        SignInDialogView.FocusInitialControl();
        e.Handled = true;
    }

    /// The drawer is a non-modal tray over its host. A key press can therefore reach the page
    /// behind it after focus drifts outside (drag-and-drop, a dismissed popup, pointer
    /// interaction elsewhere). While the drawer still owns the path, pull focus back to
    /// its close control. But never while focus is inside one of the drawer's own popup menus
    /// — those are parented to the main window, so a plain FocusManager check misreads a live
    /// selection menu as "focus is elsewhere". Never when another topmost modal owns Escape.
    internal void ContainFolderAccessDrawerKeyboardFocus(object? sender, KeyEventArgs e)
    {
        var focused = FocusManager?.GetFocusedElement() as Visual;
        var focusInDrawer = focused is not null && IsInFolderAccessDrawer(focused);
        var focusInPopup = focused?.GetVisualRoot() is PopupRoot;
        if (!ShouldContainFolderAccessDrawerKeyboardFocus(
                e.Key, FolderAccessDrawerHost?.IsVisible == true, focusInDrawer,
                focusInPopup, DrawerIsTopmostLayer()))
            return;

        FolderAccessDrawerHost.FocusInitialControl();
        e.Handled = true;
    }

    internal static bool ShouldContainFolderAccessDrawerKeyboardFocus(
        Key key, bool drawerIsOpen, bool focusIsInDrawer, bool focusIsInPopup, bool drawerIsTopmostLayer)
        => key != Key.Escape && drawerIsOpen && drawerIsTopmostLayer
            && !focusIsInDrawer && !focusIsInPopup;

    private bool DrawerIsTopmostLayer()
        => TopmostVisibleLayer() is { Host: var host } && ReferenceEquals(host, FolderAccessDrawerHost);

    private bool IsInFolderAccessDrawer(Visual? visual)
    {
        for (var current = visual; current is not null; current = current.GetVisualParent())
            if (ReferenceEquals(current, FolderAccessDrawerHost)) return true;
        return false;
    }

    /// The detail is a non-modal tray like the access drawer: a key press can reach the
    /// window behind it once focus has left its own controls. While the detail owns the
    /// path, pull focus back to its close control. Never from one of its own popup menus
    /// (parented to the main window) and never while another topmost modal owns Escape.
    internal void ContainFolderDetailKeyboardFocus(object? sender, KeyEventArgs e)
    {
        var focused = FocusManager?.GetFocusedElement() as Visual;
        var detailFocused = focused is not null && IsInFolderDetail(focused);
        var focusInPopup = focused?.GetVisualRoot() is PopupRoot;
        if (!ShouldContainFolderDetailKeyboardFocus(
                e.Key, FolderDetailOverlay?.IsVisible == true, detailFocused,
                focusInPopup, FolderDetailIsTopmostLayer()))
            return;

        FolderDetailCloseButton.Focus(NavigationMethod.Unspecified);
        e.Handled = true;
    }

    internal static bool ShouldContainFolderDetailKeyboardFocus(
        Key key, bool detailIsOpen, bool focusIsInDetail, bool focusIsInPopup, bool detailIsTopmostLayer)
        => key != Key.Escape && detailIsOpen && detailIsTopmostLayer
            && !focusIsInDetail && !focusIsInPopup;

    private bool FolderDetailIsTopmostLayer()
        => TopmostVisibleLayer() is { Host: var host } && ReferenceEquals(host, FolderDetailOverlay);

    private bool IsInFolderDetail(Visual? visual)
    {
        for (var current = visual; current is not null; current = current.GetVisualParent())
            if (ReferenceEquals(current, FolderDetailOverlay)) return true;
        return false;
    }

    private void EscapeKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        if (TryDismissTopmostLayer())
            e.Handled = true;
    }

    private EscapeLayer? TopmostVisibleLayer()
    {
        EscapeLayer? top = null;
        if (_escapeLayers is not null)
            foreach (var layer in _escapeLayers)
            {
                if (!layer.Host.IsVisible) continue;
                if (top is null || layer.Host.ZIndex > top.Value.Host.ZIndex)
                    top = layer;
            }
        return top;
    }

    internal bool TryDismissTopmostLayer()
    {
        if (TopmostVisibleLayer() is { } top)
        {
            // Returning false leaves the key unhandled and also stops it from falling through to
            // the inline menus below a blocking layer.
            if (top.Dismiss is null) return false; // no close control: leave it open
            top.Dismiss();
            return true;
        }
        // No modal layer: Escape retracts an open inline menu — a dropdown or a
        // focus-actions row — instead of leaving it behind, one kind per press.
        if (OverflowMenuGuard.AnyOpen)
        {
            OverflowMenuGuard.CloseAll();
            return true;
        }
        if (_folderMembersView != null && _folderMembersView.CloseInlineActions()) return true;
        if (_dashboard != null && _dashboard.CloseInlineActions()) return true;
        return false;
    }

    /// The registered layers whose window must never be moved by a press inside them — a
    /// drag there lands on the dialog rather than on its content.
    internal IReadOnlyList<Control> EscapeLayerHosts
        => _escapeLayers is null
            ? Array.Empty<Control>()
            : _escapeLayers.Select(static l => l.Host).ToList();

    private bool TryPaintExcludedFolder(FolderViewModel vm)
    {
        // Root-overlap blocking and the no-longer-shared state take precedence over the device
        // exclusion; in those cases this returns false and paints nothing.
        if (!vm.IsRootOverlapBlocked && vm.SyncState != FolderSyncState.NoLongerShared
            && IsFolderExcludedFromThisDevice(vm.FolderId))
        {
            ApplyFolderState(vm, FolderSyncState.NotSyncedHere);
            return true;
        }
        return false;
    }

    private void InitializeWindowFileDrop()
    {
        DragDrop.SetAllowDrop(Shell, true);
        Shell.AddHandler(DragDrop.DragOverEvent, OnShellDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Shell.AddHandler(DragDrop.DropEvent, OnShellDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Started on Opened, when a platform handle exists. The null check in StartLinuxFileDrop
        // keeps it to one drop target per window.
        Opened += (_, _) => StartLinuxFileDrop();
        Closed += (_, _) =>
        {
            _linuxFileDrop?.Dispose();
            _linuxFileDrop = null;
        };
    }

    private void StartLinuxFileDrop()
    {
        // Only Linux uses this path, and only one drop target is kept per window.
        if (!OperatingSystem.IsLinux() || _linuxFileDrop is not null) return;
        // The drop target works on the X11 window handle only; without one there is
        // nothing to register.
        var handle = TryGetPlatformHandle();
        // Only an X11 window id ("XID") can register; any other handle type leaves Linux drops to
        // the Avalonia events.
        if (handle?.HandleDescriptor != "XID") return;
        _linuxFileDrop = LinuxXdndDropTarget.TryStart(handle.Handle,
            (x, y) =>
            {
                _linuxFileDropPoint = new PixelPoint(x, y);
                try
                {
                    // A short bounded wait for the UI decision: never waiting
                    // indefinitely keeps a busy UI thread from holding the X event loop.
                    var acceptance = Dispatcher.UIThread.InvokeAsync(
                        () => WouldAcceptFileDropAt(new PixelPoint(x, y)));
                    // The X callback runs off the UI thread, so it waits at most 250 ms for the UI
                    // answer. On timeout it keeps the previous answer rather than stalling the X
                    // event loop, and Result is read only after the wait has succeeded.
                    if (acceptance.GetTask().Wait(250))
                        _linuxFileDropAccepts = acceptance.Result;
                }
                catch (Exception)
                {
                    // The window is going away; keep the last answer so the status reply
                    // stays valid for the rest of this drag.
                }
                return _linuxFileDropAccepts;
            },
            files => Dispatcher.UIThread.Post(() =>
            {
                // This checks again at drop time against the last reported point, because sign-in,
                // enablement or the Send view's state may have changed since the last position
                // update.
                if (WouldAcceptFileDropAt(_linuxFileDropPoint))
                    _ = HandleExternalFileDropSafelyAsync(() => files);
            }),
            active => Dispatcher.UIThread.Post(() =>
            {
                // When a drag ends, the cached answer is reset, so the next drag starts as "not
                // accepted" until its first position update says otherwise.
                if (!active) _linuxFileDropAccepts = false;
                _manualSendView.SetExternalDragActive(active && _linuxFileDropAccepts);
            }));
    }

    private bool WouldAcceptFileDropAt(PixelPoint screen)
    {
        // Never advertise "Copy here" while locked, relocating, or relay-pending: the
        // drop this route can offer ends in the same AcceptDroppedFilesAsync refusal the
        // Avalonia DragOver path already respects.
        if (!IsSignedIn || !IsEnabled || !_manualSendView.WouldAcceptDroppedFiles) return false;
        // The screen pixel is converted to client coordinates, and the drop is accepted only if
        // the hit lands inside the AppShell.
        return this.InputHitTest(this.PointToClient(screen)) is Visual visual
            && visual.FindAncestorOfType<AppShell>(includeSelf: true) is { };
    }

    private async Task HandleExternalFileDropAsync(
        IReadOnlyList<(string Path, string Name)> files)
    {
        // An empty file list is ignored, and the view switches to Send before the files are handed
        // over.
        if (!IsSignedIn || files.Count == 0) return;
        if (Shell.CurrentRoute != SendRoute) Shell.NavigateTo(SendRoute);
        await _manualSendView.AcceptDroppedFilesAsync(files);
    }

    private async Task HandleExternalFileDropSafelyAsync(
        Func<IReadOnlyList<(string Path, string Name)>> readFiles)
    {
        try
        {
            // readFiles is invoked inside the try, so a failure while producing the list is
            // captured too.
            await HandleExternalFileDropAsync(readFiles());
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("Dropped files could not be handed to Send", ex);
        }
    }
}
