/*
 * Drives three window flows: folder incoming-change banners, the invite join flow, and macOS
 * own-key custody. The join flow runs from a preview card, through an inline security-code prompt,
 * to finishing a join whose cancellation lost the approval race. The fields
 * _joinPreviewAwaitingJoin, _joinInFlight and _joinStatusIsError decide when the join status line
 * may be repainted after a language switch. Custody rebinding must pause settings, auth, clipboard
 * and folder agents in that order. It then stages a key generation under a profile epoch guard,
 * writes a handoff, and starts a helper before the window closes. The flags
 * _macCustodyTransitionStarted, _macCustodyPendingRestart, _macCustodyRestartUnresolved and
 * _macCustodyExitApproved carry custody state between these methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using QRCoder;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Models;
using Avalonia.Rendering.SceneGraph;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private void ApplyIncomingChangeNotices(FolderViewModel vm, SyncStatusReport report)
    {
        var notices = report.IncomingChangeNotices;
        // A null or empty notice list clears the banner through Apply(null) and skips creating the
        // dismissals store.
        if (notices is not { Count: > 0 })
        {
            vm.IncomingChange.Apply(null);
            return;
        }

        // The dismissals store is created once, on the first report that carries notices, and is
        // then shared by every folder's banner. The override path wins over the default file under
        // the VellaTor directory.
        _incomingChangeDismissals ??= new IncomingChangeDismissals(
            IncomingChangeDismissalsPathOverride ?? LauncherRuntimeOptions.GetVellaTorPath(IncomingChangeDismissalsFileName));
        var banner = vm.IncomingChange;
        banner.FolderId = vm.FolderId;
        // The banner calls back into this window through IIncomingChangeActions, so the window
        // must stay alive while the banner is shown.
        banner.Actions = this;
        banner.Dismissals = _incomingChangeDismissals;
        banner.Apply(notices);
    }

    /// <summary>
    /// Only the folder id is passed on, so the recover-deleted dialog opens for the whole folder.
    /// </summary>
    void IIncomingChangeActions.ShowIncomingChangeFiles(string folderId, IReadOnlyList<string> relativePaths)
        => OpenIncomingChangeFiles(folderId);

    private void OpenIncomingChangeFiles(string folderId)
        => OpenRecoverDeletedDialogAsync(folderId);

    /// <summary>
    /// Shown when a join cancellation arrives after approval was already decided. It sets
    /// _joinCancellationApprovalWon, offers Complete join, and turns the cancel button into an
    /// enabled Close.
    /// </summary>
    private void ShowCancelledJoinApprovalWinner()
    {
        _joinCancellationApprovalWon = true;
        WaitingForApprovalTitleText.Text = Loc.T("Main_CompleteJoin");
        WaitingForApprovalBodyText.IsVisible = false;
        ClearWaitingForApprovalHint();
        WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelAlreadyDecided");
        WaitingForApprovalCompleteJoinButton.IsVisible = true;
        WaitingForApprovalCancelButton.Content = Loc.T("Main_Close");
        WaitingForApprovalCancelButton.IsEnabled = true;
    }

    private async void CompleteCancelledJoinClicked(object? sender, RoutedEventArgs e)
    {
        // Provisions the realm device under the stored operation id. A null result means no device
        // could be obtained.
        var provisioned = await TryProvisionAuthenticatedRealmDeviceAsync(_waitingForApprovalDeviceProvisioningOperationId);
        if (provisioned is null)
        {
            // Resetting the attempt state lets a later click start provisioning afresh instead of
            // reusing the failed attempt.
            ResetWaitingForApprovalDeviceProvisioningAttemptState();
            WaitingForApprovalStatusText.Text = JoinDeviceUnavailableMessage;
            return;
        }

        var claim = provisioned.Value;
        // Takes the stored polling proof. Without it the join cannot be verified, so the flow
        // stops with a missing-proof message.
        var proof = PopWaitingForApprovalPollingProof();
        if (!proof.HasProof)
        {
            WaitingForApprovalStatusText.Text = Loc.T("JoinApproval_MissingProof");
            // Only a device this attempt newly created is cancelled. A realm device that already
            // existed is left in place.
            if (!claim.RealmDeviceExisted)
            {
                CancelUnadoptedWaitingForApprovalDeviceAsync(claim.DeviceId, claim.OwnerUserId);
            }
            return;
        }

        // The proof fields are non-null here because HasProof was true. The provisioned claim is
        // passed along so the completion step can act on that same device.
        await CompleteCancelledJoinWhenVerifiedAsync(
            proof.RequestId!,
            proof.PollingToken!,
            proof.SenderEphemeralPublicKey!,
            proof.SecurityCode!,
            cleanupUnadoptedDeviceOnFailure: true,
            provisionedDevice: claim);
    }

    /// <summary>
    /// Each call supersedes any pending prompt, which resolves false. The returned task completes
    /// true on the match click, false on reset or supersession, and canceled when the token fires.
    /// </summary>
    internal Task<bool> ConfirmJoiningCodeInlineAsync(string securityCode, CancellationToken cancellationToken)
    {
        var confirmation = new TaskCompletionSource<bool>();
        _joiningCodeConfirmation?.TrySetResult(false);
        _joiningCodeConfirmation = confirmation;
        JoiningCodeConfirmationText.Text = Loc.T("Main_JoiningConfirmCodePrompt", securityCode);
        JoiningCodeConfirmationPanel.IsVisible = true;

        CancellationTokenRegistration registration = cancellationToken.Register(() =>
        {
            confirmation.TrySetCanceled(cancellationToken);
            // The reference check makes sure a cancelled prompt hides the panel only if no newer
            // prompt has replaced it.
            if (ReferenceEquals(_joiningCodeConfirmation, confirmation))
            {
                _joiningCodeConfirmation = null;
                JoiningCodeConfirmationPanel.IsVisible = false;
            }
        });
        // Disposes the token registration once the task completes by any path, so a long-lived
        // token does not keep the callback. ExecuteSynchronously runs the disposal inline with
        // completion.
        _ = confirmation.Task.ContinueWith(
            _ => registration.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Current);
        return confirmation.Task;
    }

    private void JoiningCodeMatchesClicked(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no prompt is pending, so stray clicks after a reset are harmless.
        _joiningCodeConfirmation?.TrySetResult(true);
    }

    private void ResetJoiningCodeConfirmation()
    {
        // Resolving false before dropping the reference lets an awaiting caller continue instead
        // of waiting forever.
        _joiningCodeConfirmation?.TrySetResult(false);
        _joiningCodeConfirmation = null;
        JoiningCodeConfirmationPanel.IsVisible = false;
        JoiningCodeConfirmationText.Text = string.Empty;
    }

    /// <summary>
    /// Stores the preview pair so RenderJoinPreview can redraw it later. The invite id is recorded
    /// as the one the user previewed, and the Join button waits for an explicit click.
    /// </summary>
    private void ShowJoinPreview(string inviteId, InvitePreviewResponse preview, ResolveInviteResponse resolved)
    {
        _joinPreviewShown = (preview, resolved);
        RenderJoinPreview();
        JoinStatusTextBlock.Text = Loc.T("Main_JoinPreviewCheck");
        _joinPreviewAwaitingJoin = true;
        JoinPreviewCard.IsVisible = true;
        JoinConfirmButton.IsEnabled = true;
        _joinPreviewConfirmedInviteId = inviteId;
        // Subscribes to culture changes at most once per window and unsubscribes when the window
        // closes. Repeated previews therefore never stack handlers.
        if (!_joinPreviewRelocalizes)
        {
            _joinPreviewRelocalizes = true;
            Loc.Instance.CultureChanged += RelocalizeJoinPreview;
            Closed += (_, _) => Loc.Instance.CultureChanged -= RelocalizeJoinPreview;
        }

        DiagLog.Step("JOIN", $"previewed invite={inviteId}; waiting for an explicit Join");
    }

    private void RenderJoinPreview()
    {
        // Returns early when no preview is stored, for example after ResetJoinPreview set
        // _joinPreviewShown to null.
        if (_joinPreviewShown is not var (preview, resolved)) return;
        // The existing role comes from the folders already loaded for resolved.FolderId. A null
        // role hides the role line rather than showing an empty one.
        var role = JoinPreviewPresentation.ExistingRole(_folderViewModels, resolved.FolderId);
        var view = JoinPreviewPresentation.For(preview, resolved, role);
        JoinPreviewFolderText.Text = view.Folder;
        JoinPreviewFromText.Text = view.From;
        JoinPreviewRoleText.Text = view.Role ?? string.Empty;
        JoinPreviewRoleText.IsVisible = view.Role is not null;
        // Only repaint a state that is itself the preview prompt: success/error
        // strings must survive a live language switch.
        if (_joinPreviewAwaitingJoin && !_joinInFlight && !_joinStatusIsError)
        {
            JoinStatusTextBlock.Text = Loc.T("Main_JoinPreviewCheck");
        }
    }

    /// <summary>
    /// Posting keeps the control updates on the UI thread whatever thread raises CultureChanged. A
    /// hidden card is not re-rendered.
    /// </summary>
    private void RelocalizeJoinPreview()
        => Dispatcher.UIThread.Post(() => { if (JoinPreviewCard.IsVisible) RenderJoinPreview(); });

    private void ResetJoinPreview()
    {
        // The culture handler stays subscribed. The null _joinPreviewShown and the hidden card
        // make it a no-op.
        _joinPreviewConfirmedInviteId = null;
        _joinPreviewShown = null;
        _joinPreviewAwaitingJoin = false;
        JoinPreviewCard.IsVisible = false;
    }

    private string JoinPreviewFolderLabel(InvitePreviewResponse? preview)
    {
        // Fallback order is the preview's folder name, then _folderDisplayName, then the localized
        // default. Whitespace-only names count as missing.
        if (!string.IsNullOrWhiteSpace(preview?.FolderDisplayName))
        {
            return preview.FolderDisplayName;
        }

        if (!string.IsNullOrWhiteSpace(_folderDisplayName))
        {
            return _folderDisplayName;
        }

        return Loc.T("Main_SharedFolderDefault");
    }

    private void SetJoinStatusError(string message, bool canRetry)
    {
        JoinStatusTextBlock.Text = message;
        ApplyJoinStatusTone(error: true);
        // canRetry decides whether the user can press Join again without first editing the link.
        JoinConfirmButton.IsEnabled = canRetry;
    }

    private void ApplyJoinStatusTone(bool error)
    {
        _joinStatusIsError = error;
        // Any tone change ends the awaiting-join state, so RenderJoinPreview will no longer
        // overwrite this status text.
        _joinPreviewAwaitingJoin = false;
        JoinStatusTextBlock.Classes.Set("muted", !error);
        JoinStatusTextBlock.FontSize = error ? 13 : 12;
        JoinStatusTextBlock.FontWeight = error ? FontWeight.SemiBold : FontWeight.Normal;
        // When the danger brush resource is missing, the foreground falls back to the default
        // rather than staying at an old colour.
        if (error && this.TryFindResource("DangerTextBrush", ActualThemeVariant, out var dangerText)
            && dangerText is IBrush danger)
        {
            JoinStatusTextBlock.Foreground = danger;
        }
        else
        {
            JoinStatusTextBlock.ClearValue(TextBlock.ForegroundProperty);
        }

        JoinStatusBorder.Background =
            error && this.TryFindResource("DangerSurfaceBrush", ActualThemeVariant, out var dangerSurface)
            && dangerSurface is IBrush surface
                ? surface
                : null;
        // Error state pads the border 12 by 8. The normal state has zero padding and no
        // background, so the text sits flush.
        JoinStatusBorder.Padding = error ? new Thickness(12, 8) : new Thickness(0);
    }

    private void JoinLinkTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Edits are ignored while a join runs, so the in-flight preview and status are not torn
        // down.
        if (_joinInFlight) return;
        // Any edit invalidates a shown preview, because the previewed invite may no longer match
        // the link text.
        if (_joinPreviewConfirmedInviteId is not null || JoinPreviewCard.IsVisible)
        {
            ResetJoinPreview();
        }
        if (_joinStatusIsError)
        {
            JoinStatusTextBlock.Text = string.Empty;
            ApplyJoinStatusTone(error: false);
        }

        // Join is re-enabled on every edit, including after an error that disallowed retry.
        JoinConfirmButton.IsEnabled = true;
    }

    private T RunOwnKeyOperation<T>(string slot, Func<T> operation) where T : class
    {
        // The read monitor is created once in a thread-safe way and shared by every own-key
        // operation.
        SecureStoreReadMonitor reads = LazyInitializer.EnsureInitialized(ref _ownKeyOperationReads,
            () => new SecureStoreReadMonitor());
        SecureStoreRead<T> read;
        try
        {
            read = reads.Read(slot, () => SecureStoreRead<T>.From(operation));
        }
        catch (SecureStoreOperationBug bug)
        {
            // Rethrows the wrapped exception with its own stack trace, so callers see the
            // operation's real failure rather than the wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(bug.InnerException).Throw();
            throw;
        }

        // When no slot is unreadable, the recovery banner is hidden on the UI thread, directly or
        // by posting.
        if (!reads.HasUnreadableSlots)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                ShowMacCustodyRecoveryNavigation(needed: false);
            }
            else
            {
                Dispatcher.UIThread.Post(() => ShowMacCustodyRecoveryNavigation(needed: false));
            }
        }

        // Any state other than Found becomes an exception. NotFound is reported as Unavailable;
        // for example, a missing slot throws SecureStoreException(Unavailable), while other states
        // pass through unchanged.
        if (read.State != SecureStoreState.Found)
        {
            throw new SecureStoreException(read.State == SecureStoreState.NotFound
                ? SecureStoreState.Unavailable
                : read.State);
        }

        return read.Value!;
    }

    private void MacCustodyRecoveryNavigateClicked(object? _, RoutedEventArgs args)
    {
        // Navigates first so the settings view is active before the key-recovery section is
        // revealed.
        Shell.NavigateTo("settings");
        _settingsView.RevealMacKeyRecovery();
    }

    /// <summary>
    /// Both checks are false where the recovery process is unsupported. This one is true only for a
    /// read failure, while the next one is also true when the keypair slot is simply absent.
    /// </summary>
    internal static bool IsMacOwnDeviceE2eKeyUnreadable()
        => MacKeyAccessRecoveryProcess.IsSupported
           && SecureTokenStore.Create().ReadSecretState("device-e2e-keypair").IsFailure;

    internal static bool IsMacOwnDeviceE2eKeyMissingOrUnreadable()
        => MacKeyAccessRecoveryProcess.IsSupported
           && SecureTokenStore.Create().ReadSecretState("device-e2e-keypair").State != SecureStoreState.Found;

    internal bool CanRequestCrossDeviceAccountKeysFromSettings()
        => !_isClosing
           && !_macCustodyTransitionStarted
           && !string.IsNullOrWhiteSpace(_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId)
           && _settingsService.Raw?.SignedOutDeliberately != true;

    internal bool NeedsCrossDeviceAccountKeyApprovalFromSettings()
        => IsMacOwnDeviceE2eKeyUnreadable()
           || HasEncryptionRecoveryNeed;

    internal void OpenCrossDeviceAccountKeyRecoveryFromSettings()
    {
        // An unreadable Mac key takes the Windows-approved replacement path. Otherwise account
        // keys are recovered the normal way.
        if (!CanRequestCrossDeviceAccountKeysFromSettings()) return;
        if (IsMacOwnDeviceE2eKeyUnreadable())
        {
            _ = BeginWindowsApprovedMacReplacementAsync(CancellationToken.None);
            return;
        }

        RecoverOwnAccountKeysAsync(false);
    }

    private void ShowMacCustodyRecoveryNavigation(bool needed)
    {
        // The banner may be absent from the layout, and it is shown only on supported platforms
        // when needed.
        if (this.FindControl<Border>("MacCustodyRecoveryBanner") is { } banner)
        {
            banner.IsVisible = MacKeyAccessRecoveryProcess.IsSupported && needed;
        }
    }

    internal MacKeyRecoveryResult? ReadMacCustodyReadiness()
    {
        // Checks run in priority order: an unsupported platform, then an unresolved restart, then
        // a started transition, then whether activated-process custody is in use.
        if (!MacKeyAccessRecoveryProcess.IsSupported) return null;
        if (_macCustodyRestartUnresolved) return MacKeyRecoveryResult.ActivationUnresolved;
        if (_macCustodyTransitionStarted) return MacKeyRecoveryResult.PausedForRestart;
        if (!MacOwnKeyCustody.UsesActivatedProcessCustody()) return null;

        var inspection = SecureTokenStore.Create().ReadSecretState("device-e2e-keypair");
        // Reports Restarting only when the keypair is readable and the current process holds
        // custody. Otherwise it returns the enum's default value.
        return inspection.State == SecureStoreState.Found && MacOwnKeyCustody.IsCurrentProcessCustody()
            ? MacKeyRecoveryResult.Restarting
            : default(MacKeyRecoveryResult);
    }

    internal async Task<MacKeyRecoveryResult> BeginWindowsApprovedMacReplacementAsync(CancellationToken cancellationToken)
        => await RecoverMacKeyAccessAsync(cancellationToken).ConfigureAwait(true)
            is var result && _macCustodyTransitionStarted && result is not MacKeyRecoveryResult.Restarting and not MacKeyRecoveryResult.ActivationUnresolved
                ? MacKeyRecoveryResult.PausedForRestart
                : result;

    internal async Task<MacKeyRecoveryResult> RestartAfterMacCustodyPauseAsync(CancellationToken cancellationToken)
    {
        // An approved exit means the restart already succeeded, so repeated calls keep reporting
        // Restarting.
        if (_macCustodyExitApproved) return MacKeyRecoveryResult.Restarting;
        if (!_macCustodyTransitionStarted || _isClosing) return MacKeyRecoveryResult.Unavailable;
        // The in-flight flag rejects overlapping restarts. It is always cleared in finally.
        if (_macCustodyRestartInFlight) return MacKeyRecoveryResult.ActivationUnresolved;
        _macCustodyRestartInFlight = true;
        try
        {
            // Leftover custody and restart state must both be disarmed before a new restart is
            // prepared. If either fails, the state stays unresolved.
            if (!await TryDisarmPendingMacCustodyAsync().ConfigureAwait(true)
                || !await TryDisarmPendingMacRestartAsync().ConfigureAwait(true))
            {
                return MacKeyRecoveryResult.ActivationUnresolved;
            }
            _macCustodyPendingRestart = await MacOwnKeyActivation
                .PrepareRestartAsync(LauncherRuntimeOptions.GetVellaTorPath(), cancellationToken)
                .ConfigureAwait(true);
            // A null prepared restart leaves the app paused rather than failing.
            if (_macCustodyPendingRestart is null) return MacKeyRecoveryResult.PausedForRestart;
            if (!await MacOwnKeyActivation.StartRestartAndAwaitReadyAsync(_macCustodyPendingRestart, cancellationToken)
                    .ConfigureAwait(true))
            {
                // When the restart never signals ready, it is aborted. Success keeps the pause,
                // and a failed abort leaves activation unresolved.
                return await TryDisarmPendingMacRestartAsync().ConfigureAwait(true)
                    ? MacKeyRecoveryResult.PausedForRestart
                    : MacKeyRecoveryResult.ActivationUnresolved;
            }
            // Cancellation after the restart is ready falls into the catch, which tries to abort
            // that restart.
            cancellationToken.ThrowIfCancellationRequested();
            _macCustodyExitApproved = true;
            // _macCustodyExitApproved is set before the posted Close, so closing can tell an
            // approved exit from an ordinary one.
            Dispatcher.UIThread.Post(Close);
            return MacKeyRecoveryResult.Restarting;
        }
        catch
        {
            return await TryDisarmPendingMacRestartAsync().ConfigureAwait(true)
                ? MacKeyRecoveryResult.PausedForRestart
                : MacKeyRecoveryResult.ActivationUnresolved;
        }
        finally
        {
            _macCustodyRestartInFlight = false;
        }
    }

    private async Task<bool> TryDisarmPendingMacRestartAsync()
    {
        try
        {
            // Reuses a known pending restart, or else looks up one left for the current parent
            // process.
            _macCustodyPendingRestart ??= await MacOwnKeyActivation
                .FindCurrentParentRestartAsync(LauncherRuntimeOptions.GetVellaTorPath())
                .ConfigureAwait(true);
            var restart = _macCustodyPendingRestart;
            if (restart is null)
            {
                // Having no restart to abort counts as resolved.
                _macCustodyRestartUnresolved = false;
                return true;
            }

            await MacOwnKeyActivation.AbortRestartWithIndependentBudgetAsync(restart).ConfigureAwait(true);
            _macCustodyPendingRestart = null;
            _macCustodyRestartUnresolved = false;
            return true;
        }
        catch
        {
            // A failed lookup or abort marks the restart unresolved. ReadMacCustodyReadiness then
            // reports ActivationUnresolved, and RestartAfterMacCustodyPauseAsync refuses to
            // proceed.
            _macCustodyRestartUnresolved = true;
            return false;
        }
    }

    internal async Task<MacKeyRecoveryResult> RecoverMacKeyAccessAsync(CancellationToken cancellationToken,
        Action<int, int>? progress = null)
    {
        // Maps results the same way as BeginWindowsApprovedMacReplacementAsync, so a started
        // transition never reports a plain failure.
        var result = await ImportAndActivateMacOwnKeysAsync(cancellationToken, progress).ConfigureAwait(true);
        return _macCustodyTransitionStarted
               && result is not MacKeyRecoveryResult.Restarting
                   and not MacKeyRecoveryResult.ActivationUnresolved
            ? MacKeyRecoveryResult.PausedForRestart
            : result;
    }

    internal Func<bool>? AutoKeylessMacCustodyApplies { get; set; }
    internal Func<bool>? AutoKeylessMacOwnKeyUnreadable { get; set; }
    internal Func<bool>? AutoReadableMacOwnKeyPresent { get; set; }
    internal Func<MacOwnKeyBinding, CancellationToken, Task<bool?>>? AutoKeylessMacDeviceRelayProbeOverride { get; set; }
    internal Func<MacOwnKeyBinding, CancellationToken, Task<MacKeyRecoveryResult>>? KeylessMacCustodyEnrollOverride { get; set; }

    private static Task AbortMacCustodyWithIndependentBudgetAsync(MacOwnKeyPreparedGeneration prepared)
        => MacOwnKeyActivation.AbortWithIndependentBudgetAsync(prepared);

    private async Task<MacKeyRecoveryResult> RebindMacOwnKeysAsync(string profile, MacOwnKeyBinding binding,
        Func<bool> current, CancellationToken cancellationToken)
    {
        using (var validation = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken).ConfigureAwait(true))
        {
            // First guarded check: if the binding's partition is already active and its enrollment
            // is not retired, file custody is already in place and nothing is paused.
            var activeSnapshot = MacOwnKeyCustody.CaptureActiveGeneration(validation, binding.DeviceId).Item1;
            if (activeSnapshot.ActivePartition == binding.PartitionId
                && activeSnapshot.Partitions.TryGetValue(binding.PartitionId, out var matchingPartition)
                && !activeSnapshot.RetiredEnrollments.Contains(matchingPartition.Enrollment))
            {
                return MacKeyRecoveryResult.FileCustodyActive;
            }
        }
        // current() is checked again after each await that can take time. A false result returns
        // Changed or Unavailable before any key state is staged.
        if (!current()) return MacKeyRecoveryResult.Changed;
        // From here callers map failures to PausedForRestart, because services are being paused
        // and agent UI admission is closed.
        _macCustodyTransitionStarted = true;
        CloseAgentUiAdmission();

        // Settings, auth, clipboard and folder agents are paused in that order, and any failure
        // stops the flow. The auth lease is kept in a field so it is held until the process
        // restarts or is released elsewhere.
        if (_settingsService is not SettingsService settings
            || !await settings.QuiesceForCustodyAsync(cancellationToken).ConfigureAwait(true))
        {
            return MacKeyRecoveryResult.Unavailable;
        }
        _macCustodyAuthPauseLease = await _auth.QuiesceForCustodyAsync(cancellationToken).ConfigureAwait(true);
        if (_macCustodyAuthPauseLease is null
            || !await _clipboardSync.QuiesceForCustodyAsync(cancellationToken).ConfigureAwait(true))
        {
            return MacKeyRecoveryResult.Unavailable;
        }
        // Only unparked folders whose directory exists are passed to the runner, with duplicate
        // paths removed by ordinal comparison.
        var folders = (_settingsService.Raw?.Folders ?? [])
            .Where(folder => !folder.RootMissingParked && Directory.Exists(folder.LocalPath))
            .Select(folder => folder.LocalPath)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Agent processes are captured before quiescing. The folder list is then replaced with the
        // paths the runner actually paused.
        var agents = _folderRunner.CaptureCustodyProcesses();
        if (!await _folderRunner.QuiesceForCustodyAsync(cancellationToken, folders).ConfigureAwait(true)
            || !current())
        {
            return MacKeyRecoveryResult.Unavailable;
        }
        folders = _folderRunner.CaptureQuiescedCustodyFolderPaths();

        MacCustodyActivationHandoff handoff;
        string allowedPartition;
        string[] allowedFingerprints;
        // A second epoch guard covers capture, verification, staging and the handoff write, so all
        // of them see one profile epoch.
        using (var validation = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken).ConfigureAwait(true))
        {
            var (active, replacementBindingDigest) =
                MacOwnKeyCustody.CaptureActiveGeneration(validation, binding.DeviceId);
            allowedPartition = await MacOwnKeyOwnership.VerifyRebindAsync(binding,
                    active.DeviceSlots["device-e2e-keypair"].Value, profile, cancellationToken).ConfigureAwait(true);
            if (!current()) return MacKeyRecoveryResult.Changed;
            // A missing retire-owed record gives an empty fingerprint list and an empty slot map.
            allowedFingerprints = MacPartitionRetireOwedRecord.ReadAt(MacPartitionRetireOwedRecord.DefaultPath)?
                .Select(entry => entry.Fingerprint).Distinct(StringComparer.Ordinal).ToArray()
                ?? Array.Empty<string>();
            var listed = MacPartitionRetireOwedRecord.ReadSlotsAt(MacPartitionRetireOwedRecord.DefaultPath)
                         ?? new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);
            var replacement = MacOwnKeyCustody.PrepareVerifiedRebind(active, binding, allowedPartition,
                allowedFingerprints,
                allowedFingerprints.ToDictionary(fingerprint => fingerprint, fingerprint => MacPartitionRetireOwedRecord.SlotsOf(listed, fingerprint)!, StringComparer.Ordinal));
            // The staged generation is kept in a field until it is activated or aborted.
            var prepared = MacOwnKeyCustody.StageGeneration(validation, binding.DeviceId, replacement, cancellationToken);
            _macCustodyPendingGeneration = prepared;
            using var process = Process.GetCurrentProcess();
            var helperPath = Environment.ProcessPath ?? throw new IOException("The apphost is unavailable.");
            // The handoff carries format version 1 and a fresh id. It records the helper path with
            // its digest and the digests of the settings and session files. It allows moving to
            // the verified partition and expires five minutes from now.
            handoff = new MacCustodyActivationHandoff(
                1,
                Guid.NewGuid(),
                ClientVersionInfo.GitSha,
                MacOwnKeyActivation.CaptureProcess(process),
                helperPath,
                MacOwnKeyActivation.FileDigest(helperPath),
                prepared,
                binding,
                "file-rebind",
                replacementBindingDigest,
                MacOwnKeyActivation.FileDigest(System.IO.Path.Combine(profile, "launcher-settings.json")),
                MacOwnKeyActivation.FileDigest(System.IO.Path.Combine(profile, "account-session.json")),
                AllowedFromPartition: null,
                AllowedToPartition: allowedPartition,
                DateTimeOffset.UtcNow.AddMinutes(5),
                FolderPaths: folders,
                Agents: agents,
                Recovery: null);
            MacOwnKeyActivation.WriteHandoff(validation, handoff);
        }
        // If the helper never reports ready, the staged generation is aborted and the pending
        // field is cleared.
        if (!await MacOwnKeyActivation.StartHelperAndAwaitReadyAsync(handoff, cancellationToken).ConfigureAwait(true))
        {
            await AbortMacCustodyWithIndependentBudgetAsync(handoff.Prepared).ConfigureAwait(true);
            _macCustodyPendingGeneration = null;
            return MacKeyRecoveryResult.Unavailable;
        }
        // Cancellation is honoured only up to this point. After it, the exit is approved and the
        // window closes so the helper can take over.
        if (cancellationToken.IsCancellationRequested)
        {
            await AbortMacCustodyWithIndependentBudgetAsync(handoff.Prepared).ConfigureAwait(true);
            _macCustodyPendingGeneration = null;
            return MacKeyRecoveryResult.Cancelled;
        }
        _macCustodyExitApproved = true;
        Dispatcher.UIThread.Post(Close);
        return MacKeyRecoveryResult.Restarting;
    }
}
