/*
 * Finishes folder setup after sign-in, restores folder bindings archived at sign-out, runs a
 * cancellable manual relay health check, and re-renders localized settings labels. The sign-in
 * path runs its stages in a fixed order: restore bindings, materialize enabled folders, ensure the
 * default folder, then hydrate seeds. After each await it re-checks the account generation and the
 * owned session, and abandons the run if either changed. The manual check shares
 * _serverCheckCancel and _serverCheckStartedAtMs with later clicks. It feeds the relay status
 * display only when the tested URL matches the committed one for the same account generation.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using ILoc = VellaTor.Core.Localization.Loc;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only when every stage finished while the same account stayed signed in and the
    /// window stayed open. False means a close, sign-out or account switch superseded this run part
    /// way, so callers must not treat the folders as ready. boundKeyWait is passed straight through
    /// to folder materialization.
    /// </summary>
    private async Task<bool> InitializeFoldersForSignedInSessionAsync(AgentAuthSessionFile session, bool boundKeyWait = false)
    {
        // Snapshot taken before any await; StillCurrent compares against it so work started for
        // one account never carries on after another account takes over.
        var generation = _accountGeneration.Capture();
        bool StillCurrent() => !_isClosing && _accountGeneration.IsCurrent(generation);
        if (!StillCurrent())
        {
            return false;
        }

        var current = CurrentOwnedSessionOrNull();
        if (current is null)
        {
            return false;
        }

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Runs before materialization so bindings restored from the archive are already in
        // _folders when that step runs.
        RestoreSignedOutFolderBindingsForCurrentAccount();
        // After a bound key wait the relay was already consulted, so the empty-evidence
        // wait is skipped.
        await MaterializeEnabledFoldersAfterSignInAsync(
            current.AccessToken,
            current.ServerUrl,
            pollingLease: null,
            boundKeyWait: boundKeyWait);
        DiagLog.Step("AUTH",
            $"sign-in finish: account folders + folder keys took {clock.ElapsedMilliseconds} ms");
        if (!StillCurrent())
        {
            return false;
        }

        // The session is re-read after each await rather than reused, so each stage uses the
        // current token and server URL; null means no owned session remains.
        current = CurrentOwnedSessionOrNull();
        if (current is null)
        {
            return false;
        }

        clock.Restart();
        await EnsureDefaultFolderAfterSignInAsync(current.AccessToken, current.ServerUrl);
        DiagLog.Step("AUTH",
            $"sign-in finish: default folder took {clock.ElapsedMilliseconds} ms");
        if (!StillCurrent())
        {
            return false;
        }

        current = CurrentOwnedSessionOrNull();
        if (current is null)
        {
            return false;
        }

        // Seed inputs and the device id are captured here before switching to the thread pool, so
        // the background hydration works on a fixed snapshot rather than on window fields.
        var signInSeedInputs = CaptureSessionSeedInputs();
        var signInDeviceId = _deviceId;
        // ConfigureAwait(true) resumes on the captured context, so the final generation and
        // session checks run back there.
        await Task.Run(() => TryHydrateSeeds(signInSeedInputs, signInDeviceId)).ConfigureAwait(true);
        if (!StillCurrent() || CurrentOwnedSessionOrNull() is null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Moves bindings archived for _verifiedUserId back into _folders, skipping any folder id
    /// already present (ordinal comparison, blank ids ignored). Example: the archive holds A and B
    /// and _folders already has A, so only B is added, restored is 1, and settings are saved once.
    /// When the archive is non-empty but nothing is added, no log is written and settings are not
    /// saved.
    /// </summary>
    private void RestoreSignedOutFolderBindingsForCurrentAccount()
    {
        var archived = AccountFolderBindingStore.RestoreForAccount(_signedOutFolderBindings, _verifiedUserId);
        if (archived.Count == 0)
        {
            return;
        }

        var existing = _folders.Select(folder => folder.FolderId)
            .Where(folderId => !string.IsNullOrWhiteSpace(folderId))
            .ToHashSet(StringComparer.Ordinal);
        var restored = 0;
        foreach (var binding in archived)
        {
            // Add returns false for an id already in the set, which also drops a second archived
            // binding carrying the same id.
            if (!existing.Add(binding.FolderId))
            {
                continue;
            }

            _folders.Add(binding);
            restored++;
        }

        // Runs whenever the archive was non-empty, even if every binding was a duplicate.
        PreviousAccountFolderIds();
        if (restored == 0)
        {
            return;
        }

        DiagLog.Ok("AUTH", $"restored {restored} folder binding(s) for account {_verifiedUserId}");
        AppendUserLog($"Restored {restored} folder mapping(s) from this account so syncing can resume.");
        SaveSettings();
    }

    /// <summary>
    /// A click either starts a health check or, while one is running, acts on the existing
    /// TaskCompletionSource that represents that check.
    /// </summary>
    private async void TestClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var inFlight = _serverCheckCancel;
        if (inFlight is not null)
        {
            // A second click during a running check cancels it, unless it arrives within
            // the double-click window.
            if (Environment.TickCount64 - _serverCheckStartedAtMs
                >= (long)ServerCheckDoubleClickWindow.TotalMilliseconds)
            {
                inFlight.TrySetResult();
            }

            return;
        }

        // Trimmed and stripped of trailing slashes so it can be compared with the committed URL
        // normalized the same way further down.
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            DiagLog.Fail("SERVER", "health-check", "invalid server url");
            AppendUserLog("Server URL is invalid.");
            return;
        }

        DiagLog.Step("SERVER", "health-check " + rawServerUrl);

        // RunContinuationsAsynchronously stops the cancelling click's TrySetResult from running
        // this handler's continuation inline within that click.
        var cancel = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _serverCheckCancel = cancel;
        // TickCount64 milliseconds; the double-click window test at the top of this handler
        // measures elapsed time from this value.
        _serverCheckStartedAtMs = Environment.TickCount64;
        SetTestingVisual(true);
        var testStartedUtc = DateTimeOffset.UtcNow;
        // Captured so the verdict reaches the relay display only if no account switch happened
        // while the probe ran.
        var testGeneration = _accountGeneration.Capture();
        try
        {
            // The probe gets an 8 second timeout and is raced against the cancel task, so a click
            // can end the wait before the probe settles.
            var check = HealthCheckAsync(rawServerUrl, TimeSpan.FromSeconds(8));
            var firstToSettle = await Task.WhenAny(check, cancel.Task);
            if (!ReferenceEquals(firstToSettle, check))
            {
                // Observe a probe fault that arrives AFTER the cancel, so a failing HttpClient
                // on the abandoned probe never becomes an unobserved task exception.
                _ = check.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                DiagLog.Step("SERVER", "health-check cancelled by the user");
                AppendUserLog(ILoc.T("Main_ServerCheckCancelled"));
                return;
            }

            var result = await check;
            // Requires a settings view, an unchanged account generation, and the tested URL equal
            // to the committed URL. A test of an edited but uncommitted URL still logs and toasts
            // its result, but leaves relay state, failure counters and the remote listener
            // untouched.
            var presentManualVerdict = _settingsView is not null &&
                                       _accountGeneration.IsCurrent(testGeneration) &&
                                       string.Equals(rawServerUrl, _settingsView.CommittedServerUrl.Trim().TrimEnd('/'), StringComparison.Ordinal);
            if (presentManualVerdict)
            {
                PresentManualRelayTestVerdict(result, testStartedUtc);
            }

            if (result.IsHealthy)
            {
                // A passing manual test of the committed relay resets the failure count and
                // restarts the remote access listener.
                DiagLog.Ok("SERVER", "health-check (" + result.Path + ")");
                AppendUserLog("Server health check: OK (" + result.Path + ")");
                ShowServerCheckResult(ServerCheckOutcome.Reachable);
                if (presentManualVerdict)
                {
                    _consecutiveRelayConnectivityFailures = 0;
                    _nextRelayHealthProbeUtc = DateTimeOffset.MinValue;
                    WakeIdentityRevalidation();
                    _remoteAccessSupervisor.Forget("remote-listen");
                    SuperviseRemoteAccessListener();
                }
                return;
            }

            // Transient results are shown as unreachable. Any other unhealthy result falls through
            // and is reported as a failed check.
            if (result.IsTransient)
            {
                DiagLog.Warn("SERVER", "health-check could not reach the server: " + result.Message);
                AppendUserLog("Could not reach the server: " + result.Message);
                ShowServerCheckResult(ServerCheckOutcome.Unreachable);
                return;
            }

            DiagLog.Fail("SERVER", "health-check", result.Message);
            AppendUserLog("Server health check failed: " + result.Message);
            ShowServerCheckResult(ServerCheckOutcome.Unhealthy);
        }
        finally
        {
            // Cleared only while it still holds this run's source, so a source stored by a later
            // check is not dropped.
            if (ReferenceEquals(_serverCheckCancel, cancel))
            {
                _serverCheckCancel = null;
            }

            SetTestingVisual(false);
        }
    }

    /// <summary>
    /// Maps the probe result and the last presence read time to a three-way reachability (true,
    /// false, null) plus a localized detail key, then updates the shell. A null verdict whose key
    /// presents the relay as unreachable records testStartedUtc as the probe start. Every other
    /// applied verdict clears that start time.
    /// </summary>
    private void PresentManualRelayTestVerdict(
        ServerHealthCheckResult healthCheck,
        DateTimeOffset testStartedUtc)
    {
        var (reachable, detailKey) = ResolveRelayPresentationWithRoster(
            healthCheck,
            testStartedUtc,
            _lastPresenceReadUtc,
            DateTimeOffset.UtcNow);

        // A manual check must never erase established relay-down evidence.
        if (reachable is null && !PresentsRelayUnreachable(detailKey) && RelayDownVerdictStands())
        {
            return;
        }

        _lastRelayPathStatus = healthCheck.NetworkStatus;
        if (reachable == true)
        {
            // The degraded flag is raised only for a healthy result that reports a degraded direct
            // stream.
            Shell.SetRelayHealthStatus(
                reachable,
                () => ILoc.T(detailKey),
                healthCheck.IsHealthy && healthCheck.IsDegradedDirectStream,
                supportStatus: null);
            _relayUnreachableProbeStartedUtc = null;
        }
        else if (reachable is null)
        {
            Shell.SetRelayHealthStatus(null, () => ILoc.T(detailKey), false, supportStatus: null);
            _relayUnreachableProbeStartedUtc =
                PresentsRelayUnreachable(detailKey) ? testStartedUtc : null;
        }
        else
        {
            // A false verdict is shown with no detail text and no degraded flag.
            Shell.SetRelayHealthStatus(false, null, false, supportStatus: null);
            _relayUnreachableProbeStartedUtc = null;
        }

        // Reached after every applied verdict; the early return above skips the coherence update
        // as well as the status change.
        UpdateThisDeviceCoherence();
    }

    /// <summary>
    /// Relay-down evidence is either a recorded unreachable probe start or the last path status
    /// being RelayUnhealthy; either one makes this true.
    /// </summary>
    private bool RelayDownVerdictStands()
    {
        return _relayUnreachableProbeStartedUtc is not null ||
               _lastRelayPathStatus == NetworkPathStatus.RelayUnhealthy;
    }

    /// <summary>
    /// Any outcome other than Reachable or Unreachable gets the unhealthy title and body.
    /// </summary>
    internal static (string Title, string Body) ServerCheckResultText(ServerCheckOutcome outcome)
    {
        return outcome switch
        {
            ServerCheckOutcome.Reachable => (ILoc.T("ServerCheck_Ok_Title"), ILoc.T("ServerCheck_Ok_Body")),
            ServerCheckOutcome.Unreachable => (ILoc.T("ServerCheck_Unreachable_Title"), ILoc.T("ServerCheck_Unreachable_Body")),
            _ => (ILoc.T("ServerCheck_Unhealthy_Title"), ILoc.T("ServerCheck_Unhealthy_Body")),
        };
    }

    /// <summary>
    /// Only Reachable uses the normal toast; every other outcome uses the failure toast.
    /// </summary>
    private void ShowServerCheckResult(ServerCheckOutcome outcome)
    {
        var (title, body) = ServerCheckResultText(outcome);
        if (outcome == ServerCheckOutcome.Reachable)
        {
            ShowToast(title, body);
        }
        else
        {
            ShowFailureToast(title, body);
        }
    }

    private void SetRunningVisual(bool running)
    {
        _syncRunningVisual = running;
        if (running)
        {
            StartButton.Classes.Add("running");
        }
        else
        {
            StartButton.Classes.Remove("running");
        }

        // The label also depends on IsDeviceIdentityBlocked, so it is recomputed on every call,
        // not only when running changes.
        StartButtonText.Text = ResolveStartButtonText(running, IsDeviceIdentityBlocked);
    }

    /// <summary>
    /// Running takes priority over a blocked identity. Running gives Stop whether blocked or not,
    /// stopped and blocked gives Retry, and stopped and unblocked gives Start.
    /// </summary>
    internal static string ResolveStartButtonText(bool running, bool identityBlocked)
    {
        return running
            ? ILoc.T("Dash_Stop")
            : identityBlocked
                ? ILoc.T("Main_Retry")
                : ILoc.T("Dash_Start");
    }

    private void SetTestingVisual(bool testing)
    {
        _testingVisual = testing;
        if (testing)
        {
            TestButton.Classes.Add("testing");
        }
        else
        {
            TestButton.Classes.Remove("testing");
        }

        // While testing, the label switches to the cancel text, matching how TestClicked treats a
        // click during a running check.
        TestButtonText.Text = testing ? ILoc.T("Dash_TestCancel") : ILoc.T("Dash_Test");
    }

    // Re-runs the Settings-panel label pass against the current locale, deferred via
    // the dispatcher. Called on language change and relay switch.
    private void RelocalizeSettingsPanels()
    {
        // Posted to the UI dispatcher rather than run inline, so the refresh happens on the UI
        // thread after the current work item finishes.
        Dispatcher.UIThread.Post(() =>
        {
            RefreshAccountStatus();
            // RefreshAccountStatus does not know the plan; re-render the plan label too.
            if (_planState is not null)
            {
                RenderSettingsPlanCard(_planState);
            }
        });
    }

    /// <summary>
    /// A null, empty or whitespace label gives the unnamed scope title; otherwise the name is
    /// formatted into the named title.
    /// </summary>
    internal static string FormatFolderScopeTitle(string folderLabel)
    {
        return string.IsNullOrWhiteSpace(folderLabel)
            ? ILoc.T("Main_FolderScopeTitle")
            : ILoc.TF("Main_FolderScopeTitleNamed", folderLabel);
    }

    /// <summary>
    /// Tries, in order: the view model's DisplayLabel, the view model's DisplayName, the folder's
    /// DisplayName, the fallback, and finally the raw folder id. Ids match case-insensitively here,
    /// unlike the ordinal set used when restoring bindings. A blank folder id returns the fallback,
    /// or an empty string when there is none.
    /// </summary>
    private string ResolveFolderDisplayLabel(string folderId, string fallbackDisplayName = null)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return fallbackDisplayName ?? string.Empty;
        }

        // Applied to the view models before the lookup, so the DisplayLabel read below comes after
        // that pass.
        FolderRowIdentityPresentation.Apply(_folderViewModels);
        var vm = _folderViewModels.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (vm is not null &&
            !string.IsNullOrWhiteSpace(vm.DisplayLabel))
        {
            return vm.DisplayLabel;
        }

        if (vm is not null && !string.IsNullOrWhiteSpace(vm.DisplayName))
        {
            return vm.DisplayName;
        }

        var fv = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (fv is not null && !string.IsNullOrWhiteSpace(fv.DisplayName))
        {
            return fv.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(fallbackDisplayName))
        {
            return fallbackDisplayName;
        }

        return folderId;
    }

    private void RenderFolderScopeTitle()
    {
        if (!string.IsNullOrWhiteSpace(_scopeFolderId))
        {
            // The previous title name is the fallback, so if the folder can no longer be found,
            // the last shown name stays in place of the raw id.
            _folderScopeTitleName = ResolveFolderDisplayLabel(_scopeFolderId, _folderScopeTitleName);
        }

        FolderScopeTitleText.Text = FormatFolderScopeTitle(_folderScopeTitleName);
    }

    private void RelocalizeFolderScopeTitle()
    {
        Dispatcher.UIThread.Post(() =>
        {
            RenderFolderScopeTitle();

            // The add-mode hint is fixed text, so a plain re-resolve is enough. Other
            // status lines are not swapped on locale switch.
            if (_folderScopeStatusIsAddModeHint && FolderScopeOverlay.IsVisible)
            {
                FolderScopeStatusText.Text = ILoc.T("Main_FolderScopeAddModeHint");
            }
        });
    }

    /// <summary>
    /// True only when reportReplayed is false and the state is one of the eleven listed ones; any
    /// replayed report or any other state gives false.
    /// </summary>
    internal static bool FolderStateChipNeedsRelocalize(FolderSyncState state, bool reportReplayed) =>
        !reportReplayed && state is
            FolderSyncState.Idle or
            FolderSyncState.Connected or
            FolderSyncState.InitialSyncStalled or
            FolderSyncState.InSync or
            FolderSyncState.NoDevices or
            FolderSyncState.NotSyncedHere or
            FolderSyncState.NoLongerShared or
            FolderSyncState.AgentNotRunning or
            FolderSyncState.Paused or
            FolderSyncState.Offline;
}
