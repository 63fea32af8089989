/*
 * Shows the security code for granting a key to the user's own device, and restarts or starts the
 * folder sync agents after a join or when new folders are discovered. The grant path either opens
 * a code window that does not block, or asks the user to confirm that the codes match, inline or
 * in a modal dialog. Both agent paths read the server URL, poll interval and exclude patterns the
 * same way, then hand the folders to SeedFoldersThenStartAgents. The discovered-folder path first
 * probes each folder path, prepares the folder sessions and then re-checks after each await that
 * the request, user, device and server are unchanged. Either agent path sets the running visuals
 * only when the dispatch is accepted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using Avalonia;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Returns true at once when no confirmation is needed, because the code is only shown.
    /// Otherwise the result is whether the user confirmed that the codes match, either through the
    /// inline overlay or through a modal dialog.
    /// </summary>
    private async Task<bool> CaptureOwnDeviceKeyBeforeAccountGrantAsync(
        string securityCode,
        bool requireConfirmation,
        Guid? closeWhenJoinerCompletes = null,
        string? grantServerUrl = null,
        string? joiningDeviceName = null,
        CancellationToken cancellationToken = default,
        bool approvedExistingDevice = false)
    {
        if (!requireConfirmation)
        {
            // The approver side shows the code in its own window and returns without waiting for
            // it to close.
            var codeWindow = new OwnDeviceKeyCodeWindow(
                this,
                Loc.T("ContactDeviceGrant_SentTitle"),
                Loc.T("ContactDeviceGrant_SentBody"),
                securityCode,
                Loc.T("ContactDeviceGrant_SentHint"),
                Loc.T("ContactDeviceGrant_Done"));
            _ownDeviceKeyGate.ShowCode(codeWindow);
            // The close-on-completion watcher starts only when both a grant id and a non-blank
            // server URL are supplied; otherwise the window stays open until the user dismisses
            // it.
            if (closeWhenJoinerCompletes is { } grantId
                && !string.IsNullOrWhiteSpace(grantServerUrl))
            {
                // Fire-and-forget so the caller gets true right away while the watcher runs.
                _ = CloseGrantCodeWhenJoinerCompletesAsync(
                    codeWindow,
                    grantId,
                    grantServerUrl,
                    joiningDeviceName);
            }
            return true;
        }

        // Any code window the gate is still showing is closed before the comparison UI appears.
        _ownDeviceKeyGate.CloseCode();
        if (WaitingForApprovalOverlay.IsVisible)
        {
            // When the waiting-for-approval overlay is already on screen, the comparison happens
            // there and its result is returned unchanged.
            return await ConfirmJoiningCodeInlineAsync(securityCode, cancellationToken);
        }

        var dialog = new Window
        {
            Title = Loc.T("ContactDeviceGrant_CompareTitle"),
            Width = 470,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        var confirm = new Button
        {
            Name = "ContactDeviceGrantConfirmButton",
            Content = Loc.T("ContactDeviceGrant_CodeMatches"),
        };
        confirm.Classes.Add("primary");

        var cancel = new Button
        {
            Name = "ContactDeviceGrantCancelButton",
            Content = Loc.T(requireConfirmation ? "Main_Cancel" : "Main_Close"),
        };
        // Only the confirm button sets this, so closing through cancel or the window frame leaves
        // it false.
        var accepted = false;
        confirm.Click += (_, _) =>
        {
            accepted = true;
            dialog.Close();
        };
        cancel.Click += (_, _) => dialog.Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
        };
        buttons.Children.Add(cancel);
        if (requireConfirmation)
        {
            buttons.Children.Add(confirm);
        }

        var content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
        };
        content.Children.Add(new TextBlock
        {
            Text = Loc.T(requireConfirmation
                ? "ContactDeviceGrant_JoiningBody"
                : approvedExistingDevice
                    ? "ContactDeviceGrant_ApproverKeyRequestBody"
                    : "ContactDeviceGrant_ApproverBody"),
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(new TextBlock
        {
            Name = "ContactDeviceGrantSecurityCode",
            Text = securityCode,
            FontFamily = new FontFamily("monospace"),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        content.Children.Add(buttons);
        dialog.Content = content;
        // The icon is applied once the dialog has opened.
        dialog.Opened += (_, _) => ApplyWindowIcon(dialog);

        await dialog.ShowDialog(this);
        // For example, if the user closes the dialog with its title-bar button, accepted stays
        // false and the method returns false.
        return !requireConfirmation || accepted;
    }

    /// <summary>
    /// If the device identity is blocked, it is revalidated first. When the session can be read
    /// afterwards, its token replaces the caller's token. When it cannot be read, the original
    /// token is kept, unless the device id changed during revalidation.
    /// </summary>
    private async Task AgentStartAfterJoinAsync(
        string token,
        AgentAuthSessionFile? joinedSession,
        string? serverUrlOverride = null,
        bool allowAccountLinkRehome = false,
        IReadOnlySet<string>? accountLinkRehomeFolderIds = null)
    {
        if (_deviceIdentityBlocked)
        {
            var expectedDeviceId = _deviceId;
            if (await RevalidateDeviceIdentityForJoinAsync())
            {
                // Revalidation may re-key the session, so the joined session is rebuilt from the
                // current one with the new device id. Owner and server fall back to the joined
                // session's values when the current ones are null.
                var current = _auth.ReadAccountSession();
                if (current != null && !string.IsNullOrWhiteSpace(current.AccessToken))
                {
                    // Revalidation may re-key the session, so read it back after.
                    token = current.AccessToken;
                    if (joinedSession is not null)
                    {
                        var owner = current.OwnerUserId ?? joinedSession.OwnerUserId;
                        var server = current.ServerUrl ?? joinedSession.ServerUrl;
                        joinedSession = current with
                        {
                            DeviceId = _deviceId,
                            OwnerUserId = owner,
                            ServerUrl = server,
                        };
                    }
                }
                else if (!string.Equals(
                             expectedDeviceId,
                             _deviceId,
                             StringComparison.Ordinal))
                {
                    DiagLog.Fail(
                        "AGENT",
                        "start-after-join",
                        "the device identity changed during validation but its session is not readable",
                        null);
                    return;
                }
            }
            else
            {
                // A failed revalidation ends the start without logging anything here.
                return;
            }
        }
        // With no folders configured there is nothing to restart.
        if (_folders.Count == 0)
        {
            return;
        }

        // An override goes through the relay resolver. Otherwise the text box is trimmed and
        // stripped of trailing slashes, so "  host/api//  " becomes "host/api".
        var serverUrl = string.IsNullOrWhiteSpace(serverUrlOverride)
            ? (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')
            : RelayEndpointResolver.ResolveApiBaseUrl(serverUrlOverride);
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(token))
        {
            return;
        }
        // A non-numeric, zero or negative poll value falls back to 3 seconds; "0" and "abc" both
        // give 3.
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var pollSeconds) || pollSeconds <= 0)
        {
            pollSeconds = 3;
        }
        var excludes = _settingsView.CommittedExcludePatterns.Trim();

        // The user-stop flag is cleared and running agents are stopped before new ones are seeded,
        // so the old processes are not left running beside the new ones.
        _syncStoppedByUser = false;
        _folderRunner.StopProcesses();
        DiagLog.Step("AGENT", $"restart {_folders.Count} folder(s) after join server={serverUrl}");
        // The default value has Accepted false, and the test hook branch leaves it that way.
        AgentStartDispatchOutcome dispatch = default;
        if (AgentStartAfterJoinForTesting is not null)
        {
            await AgentStartAfterJoinForTesting(token, joinedSession);
        }
        else
        {
            dispatch = await SeedFoldersThenStartAgents(
                serverUrl, token, pollSeconds, excludes,
                joinedSession,
                allowAccountLinkRehome,
                accountLinkRehomeFolderIds,
                "start-after-join",
                null,
                null);
        }
        // Started counts spawned processes and Deferred counts folders still waiting on a lock
        // probe. Either count can be zero while the dispatch is still accepted.
        if (dispatch.Accepted)
        {
            if (dispatch.Started > 0)
            {
                DiagLog.Ok("AGENT", $"spawned {dispatch.Started} agent process(es) after join — handshake continues in agent log");
            }
            if (dispatch.Deferred > 0)
            {
                DiagLog.Step("AGENT", $"start-after-join accepted; {dispatch.Deferred} folder lock probe(s) pending");
            }
            this.StopButton.IsEnabled = true;
            SetRunningVisual(running: true);
            UpdateSyncStatus("pending", "starting");
        }
        else
        {
            // Test AgentStartAfterJoinForTesting stubs cannot observe
            // real spawn success, so accepted defaults false on stub
            // completion.
            DiagLog.Fail(
                "AGENT",
                "start-after-join",
                _deviceIdentityBlocked
                    ? $"device identity blocked: {_deviceIdentityBlockedReason ?? "identity validation did not complete"}"
                    : "no agent process spawned (check folder paths / agent binary)",
                null);
        }
    }

    /// <summary>
    /// Starts agents for discovered folders, or only for OnlyFolderId when it is set. The request
    /// is abandoned if it stops being current, and an exception is logged with the agents left
    /// stopped.
    /// </summary>
    private async Task StartAgentsForDiscoveredFoldersAsync(DiscoveredStartRequest request)
    {
        var token = request.Token;
        var onlyFolderId = request.OnlyFolderId;
        var generation = request.Generation;
        var startEpoch = request.Epoch;
        if (!IsCurrent() || _folders.Count == 0 || UploadLedgerStartup.BlocksFolderAgents)
        {
            return;
        }

        // Unlike the join path, the server URL here always comes from the text box.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(token))
        {
            return;
        }
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var pollSeconds) || pollSeconds <= 0)
        {
            pollSeconds = 3;
        }
        var excludes = _settingsView.CommittedExcludePatterns.Trim();
        // Owner and device are captured up front so IsStillCurrent can tell if either changed
        // across an await.
        var owner = GetConfiguredUserId();
        var device = ResolveAgentLaunchDeviceId();

        try
        {
            // Paths are de-duplicated so folders sharing a path are probed once, in parallel, each
            // with a two-second limit.
            var probeResults = await Task.WhenAll(_folders
                .Where(IsTarget)
                .Select(folder => folder.LocalPath)
                .Distinct()
                .ToArray()
                .Select(async path => (Path: path, Outcome: await FolderPathAccessProbe.Shared.RunAsync<bool>(
                    path,
                    FolderPathAccessProbe.ProbeDirectoryReadability,
                    TimeSpan.FromSeconds(2),
                    true,
                    "dir-readability"))));
            // The request may have been superseded, or the user, device or server changed, while
            // the probes ran.
            if (!IsStillCurrent())
            {
                return;
            }

            var roots = new Dictionary<string, bool>(StringComparer.Ordinal);
            // On Windows and macOS the blocked set matches paths regardless of case; elsewhere the
            // case must match exactly.
            var blockedPaths = new HashSet<string>(
                OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparer.OrdinalIgnoreCase
                    : StringComparer.Ordinal);
            foreach (var probed in probeResults)
            {
                // A stalled or denied probe marks the path blocked. A probe in any other non-value
                // state is neither blocked nor a root, so its folders are not candidates.
                if (probed.Outcome.IsStalledOrDenied)
                {
                    blockedPaths.Add(probed.Path);
                }
                else if (probed.Outcome.State == FolderPathProbeState.Value)
                {
                    // A probe that yields a value clears any earlier permission block for that
                    // path and records whether the path is readable.
                    _tccBlockedFolderPaths.Remove(probed.Path);
                    roots[probed.Path] = probed.Outcome.Value;
                }
            }

            if (blockedPaths.Count > 0)
            {
                foreach (var folder in _folders.Where(IsBlocked))
                {
                    ApplyTccFolderPermissionBlocked(folder);
                }
            }

            // Root flags and session eligibility are refreshed before candidates are chosen, so
            // they reflect these probe results.
            ReconcileRootFlags(roots);
            UpdatePendingFolderSessionEligibility();

            // Candidates are target folders whose path probed as readable.
            var candidates = _folders.Where(IsCandidate).ToArray();
            if (candidates.Length == 0)
            {
                return;
            }

            // Folders already known live on the server are passed to the preparation step as a
            // copy.
            var everSynced = new HashSet<string>(_knownLiveServerFolderIds, StringComparer.Ordinal);
            // The preparation task is stored in a field before it is awaited. It receives
            // IsCurrent and ConfirmedPermissionBlock as callbacks.
            _startupFolderPreparation = StartupFolderSessionPreparation.PrepareAsync(
                candidates,
                everSynced,
                owner,
                device,
                serverUrl,
                IsCurrent,
                ConfirmedPermissionBlock,
                _auth.PrepareStartupFolderSession,
                PrepareStartupFolderKeyHandoffs(generation, owner, device, serverUrl, startEpoch, null),
                null,
                null);
            var prepared = await _startupFolderPreparation;
            // A null session means preparation produced nothing to start with.
            if (!IsStillCurrent() || prepared.Session is null)
            {
                return;
            }

            // Permission blocks found during preparation are applied to the matching candidates.
            if (prepared.PermissionBlocked is { Count: > 0 })
            {
                foreach (var folder in candidates)
                {
                    if (prepared.PermissionBlocked.Contains(folder.LocalPath))
                    {
                        ApplyTccFolderPermissionBlocked(folder);
                    }
                }
            }
            UpdatePendingFolderSessionEligibility();

            // The selected folders are the candidates that preparation did not mark as
            // permission-blocked.
            var selectedFolders = _folders.Where(IsSelected).ToArray();
            foreach (var folder in selectedFolders)
            {
                // A folder whose path is in Rejoin is parked. A folder ready under both its id and
                // its path is unparked.
                if (prepared.Rejoin.Contains(folder.LocalPath))
                {
                    ParkConfirmedGoneFolder(folder.FolderId);
                }
                else if (prepared.Ready.ContainsKey((folder.FolderId, folder.LocalPath)))
                {
                    UnparkRecoveredFolder(folder.FolderId);
                }
            }

            // Captured before dispatch, so the stop button and running visuals are set only when
            // the runner was idle.
            var wasIdle = !_folderRunner.IsRunning;
            var dispatch = await SeedFoldersThenStartAgents(
                serverUrl,
                token,
                pollSeconds,
                excludes,
                prepared.Session,
                false,
                null,
                "start-discovered",
                selectedFolders,
                prepared);
            if (!dispatch.Accepted)
            {
                return;
            }
            if (dispatch.Started > 0)
            {
                DiagLog.Ok("AGENT", $"spawned {dispatch.Started} agent process(es) for newly discovered folder(s)");
            }
            if (dispatch.Deferred > 0)
            {
                DiagLog.Step("AGENT", $"discovered-folder start accepted; {dispatch.Deferred} lock probe(s) pending");
            }
            if (wasIdle)
            {
                this.StopButton.IsEnabled = true;
                SetRunningVisual(running: true);
                UpdateSyncStatus("pending", "starting");
            }

            bool IsBlocked(FolderEntry folder) => blockedPaths.Contains(folder.LocalPath);

            // Readable means the probe returned true; a missing entry or false excludes the
            // folder.
            bool IsCandidate(FolderEntry folder)
                => IsTarget(folder)
                    && roots.TryGetValue(folder.LocalPath, out var readable)
                    && readable;

            // Membership is checked against the candidates array taken before preparation.
            bool IsSelected(FolderEntry folder)
                => candidates.Contains(folder)
                    && (prepared.PermissionBlocked is null
                        || !prepared.PermissionBlocked.Contains(folder.LocalPath));
        }
        catch (Exception ex)
        {
            DiagLog.Fail("AUTH", "prepare-discovered-sessions", "discovered folder preparation failed; agents stay stopped", ex);
        }

        bool IsCurrent() => IsDiscoveredStartCurrent(request);

        // Beyond request currency, the owner, device and normalised server URL must still equal
        // the values captured at the start.
        bool IsStillCurrent()
            => IsCurrent()
                && string.Equals(owner, GetConfiguredUserId(), StringComparison.Ordinal)
                && string.Equals(device, ResolveAgentLaunchDeviceId(), StringComparison.Ordinal)
                && string.Equals(serverUrl, (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), StringComparison.Ordinal);

        // A null OnlyFolderId makes every folder a target.
        bool IsTarget(FolderEntry folder)
            => onlyFolderId is null
                || string.Equals(folder.FolderId, onlyFolderId, StringComparison.Ordinal);

        bool ConfirmedPermissionBlock(string path) => FolderPathMutationGuard.ConfirmedPermissionBlock(path);
    }
}
