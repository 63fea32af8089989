/*
 * Saves the device choices made in a folder's scope overlay. It resolves the relay API base and an
 * access token, sends each changed device subscription to the server in parallel, and then reads
 * the subscriptions back to confirm them. After every await it compares the transfer context, the
 * scope scenario generation and the open folder id with copies taken at the start. If any differ,
 * it returns without updating the overlay. A folder operation is held for the whole save, and any
 * share request taken from the scope is submitted only after that operation is released.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using VellaTor.Core;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Screen = Avalonia.Platform.Screen;
using System.Threading.Tasks;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using QRCoder;

using Microsoft.Data.Sqlite;


namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Runs as an async void UI handler, so exceptions from the save are caught below instead of
    /// escaping. The folder id, transfer context and scenario generation are copied up front
    /// because those fields can change while awaits are pending.
    /// </summary>
    private async void OnFolderScopeActivated()
    {
        if (string.IsNullOrWhiteSpace(_scopeFolderId))
        {
            return;
        }
        var syncFolderId = _scopeFolderId;
        var context = CaptureTransferContext();
        var scenarioGeneration = _scopeScenarioGeneration;
        // When no operation can be begun for this folder, nothing is saved and no status is shown.
        using var operation = BeginFolderOperation(context, [syncFolderId], "FolderOperation_Saving");
        if (operation is null)
        {
            return;
        }
        // Set only on the paths that close the overlay after success. It is submitted in the outer
        // finally, once the folder operation has been released.
        MembershipChangeRequest? pendingShareRequest = null;
        try
        {
            try
            {
                // Whitespace and trailing slashes are trimmed from the typed server URL before the
                // API base is resolved. An empty text box is passed on as an empty string.
                var serverBase = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
                var accessToken = await ResolveFolderAccessTokenAsync(syncFolderId, serverBase);
                // This staleness check is repeated after every await. A different transfer
                // context, a bumped scenario generation or another folder in the overlay makes
                // this save exit silently.
                if (!IsCurrentTransferContext(context)
                    || scenarioGeneration != _scopeScenarioGeneration
                    || _scopeFolderId != syncFolderId)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    SetFolderScopeStatus(Loc.T("Main_SessionExpiredSignInAgain"), isError: true);
                    return;
                }
                // When the folder requires a source, source devices are forced on and their toggle
                // permission is recomputed before the diff is taken. That way the changes reflect
                // sources as enabled.
                if (_scopeRequiresSource)
                {
                    foreach (var device in _scopeDevices.Where(static item => item.IsSource))
                    {
                        device.Enabled = true;
                        device.CanToggle = NewFolderScopePolicy.CanToggle(_scopeRequiresSource, device.IsSource);
                    }
                }

                // The changes are the difference between the draft and the current device rows. An
                // empty list means no subscription request is sent.
                var changes = _scopeDraft.GetChanges(_scopeDevices);
                if (changes.Count == 0)
                {
                    // With no changes, a local device that is still off is reported as an error
                    // and the overlay stays open.
                    if (_scopeDevices.Any(static device => device.IsThisDevice && !device.Enabled))
                    {
                        SetFolderScopeStatus(Loc.T("Main_ScopeThisDeviceStillOff"), isError: true);
                        return;
                    }
                    // This device stays on: its agent runs for the folder (a new folder's first Done).
                    // A folder another device turned on here has no local binding yet: it is set up first.
                    if (!_folders.Any(f => string.Equals(f.FolderId, syncFolderId, StringComparison.Ordinal)))
                    {
                        await SynchronizeEnabledServerFoldersAsync(serverBase, accessToken, new HashSet<string>([syncFolderId], StringComparer.Ordinal));
                        if (!IsCurrentTransferContext(context) || scenarioGeneration != _scopeScenarioGeneration)
                        {
                            return;
                        }
                    }
                    // Starts agents for this folder only and closes the overlay, skipping the
                    // server round trips below.
                    StartAgentsForDiscoveredFolders(accessToken, syncFolderId);
                    pendingShareRequest = TakeScopeShareRequest(syncFolderId);
                    CloseFolderScopeOverlay();
                    return;
                }

                // All three buttons stay disabled while requests run. The inner finally re-enables
                // them.
                FolderScopeDoneButton.IsEnabled = false;
                FolderScopeCloseButton.IsEnabled = false;
                FolderScopeSyncAllButton.IsEnabled = false;
                SetFolderScopeStatus(Loc.T("Main_ScopeSaving"), isBusy: true);
                try
                {
                    var client = new FolderSubscriptionClient(serverBase);
                    // Every change is sent concurrently with its own 15-second timeout. Each
                    // outcome is paired with the change it came from, so logs and errors can name
                    // the device id; Task.WhenAll keeps results in the order of the changes.
                    var results = await Task.WhenAll(changes.Select(async change => new
                    {
                        Change = change,
                        Outcome = await client.ApplyAsync(
                            accessToken,
                            syncFolderId,
                            change,
                            TimeSpan.FromSeconds(15)),
                    }));
                    if (!IsCurrentTransferContext(context)
                        || scenarioGeneration != _scopeScenarioGeneration
                        || _scopeFolderId != syncFolderId)
                    {
                        return;
                    }
                    foreach (var result in results.Where(static result => result.Outcome == SubscriptionOutcome.Ok))
                    {
                        DiagLog.Ok("SCOPE", $"folder={_scopeFolderId} device={result.Change.DeviceId} enabled={result.Change.Enabled}");
                    }
                    // A device that cannot do full-folder sync takes priority over other failures.
                    // The scope is reloaded from the server so the overlay shows the current
                    // server state, and then this specific error is shown.
                    var cannot = results.FirstOrDefault(result =>
                        result.Outcome == SubscriptionOutcome.DeviceCannotFullFolderSync);
                    if (cannot is not null)
                    {
                        DiagLog.Fail("SCOPE", "subscribe", $"folder={_scopeFolderId} device={cannot.Change.DeviceId} cannot do full-folder sync");
                        await PopulateScopeAsync(serverBase, accessToken, syncFolderId);
                        if (!IsCurrentTransferContext(context)
                            || scenarioGeneration != _scopeScenarioGeneration
                            || _scopeFolderId != syncFolderId)
                        {
                            return;
                        }
                        SetFolderScopeStatus(Loc.T("Main_ScopeDeviceNoFolderSync"), isError: true);
                        return;
                    }
                    // Any other non-Ok outcome leaves the overlay open with a generic error. This
                    // handler sends no request to undo changes that did succeed.
                    if (results.Any(static result => result.Outcome != SubscriptionOutcome.Ok))
                    {
                        SetFolderScopeStatus(Loc.T("Main_CouldNotUpdateDevice"), isError: true);
                        return;
                    }
                    var folderId = syncFolderId;
                    // If a snapshot is already cached, the changes are applied to it locally
                    // first, so the folder card updates before the read-back returns. Without a
                    // cached snapshot, the card waits for the server copy.
                    if (_folderSubscriptionSnapshots.TryGetValue(folderId, out var previous))
                    {
                        var local = FolderSubscriptionSnapshot.Apply(previous, changes);
                        StoreFolderSubscriptionSnapshot(folderId, local);
                        ApplyFolderSubscriptionSnapshotToCard(folderId, local);
                    }
                    // The read-back replaces the local snapshot and is compared with the requested
                    // changes. A change the server answered Ok for but did not store is therefore
                    // reported instead of assumed.
                    var (outcome, snapshot) = await client.GetSubscriptionsAsync(
                        accessToken,
                        folderId,
                        TimeSpan.FromSeconds(15));
                    if (!IsCurrentTransferContext(context)
                        || scenarioGeneration != _scopeScenarioGeneration
                        || _scopeFolderId != syncFolderId)
                    {
                        return;
                    }
                    if (outcome != SubscriptionOutcome.Ok || snapshot is null)
                    {
                        SetFolderScopeStatus(Loc.T("Main_CouldNotLoadSubscriptions"), isError: true);
                        return;
                    }
                    StoreFolderSubscriptionSnapshot(folderId, snapshot);
                    ApplyFolderSubscriptionSnapshotToCard(folderId, snapshot);
                    var unapplied = FolderScopeReadBack.FindUnapplied(changes, snapshot);
                    if (unapplied.Count > 0)
                    {
                        await ReportUnappliedScopeChangesAsync(folderId, unapplied, serverBase, accessToken);
                        return;
                    }
                    // The local device is matched by public key, ignoring case. Its confirmed
                    // Enabled flag sets the folder's resting state: Idle when enabled, Inactive
                    // when not.
                    var ourScope = snapshot.Devices.FirstOrDefault(device =>
                        string.Equals(
                            device.PublicKeyHex,
                            _localIdentity.PublicKeyHex,
                            StringComparison.OrdinalIgnoreCase));
                    if (ourScope is not null)
                    {
                        PersistFolderRestingStateIfChanged(
                            folderId,
                            ourScope.Enabled ? FolderSyncState.Idle : FolderSyncState.Inactive);
                    }

                    // When NewFolderScopePolicy.IsTurningOff holds for any device in the
                    // read-back, the local opt-out for the folder is cleared first. A failed clear
                    // stops the save with an error before any sync. After that, the folder is
                    // resynchronized, folders are seeded from the account session, and agents
                    // start.
                    if (snapshot.Devices.Any(device => NewFolderScopePolicy.IsTurningOff(
                            device.PublicKeyHex,
                            _localIdentity.PublicKeyHex,
                            changes, snapshot.Devices)))
                    {
                        if (!_deviceFolderOptOuts.Forget(folderId))
                        {
                            SetFolderScopeStatus(Loc.T("Main_CouldNotUpdateDevice"), isError: true);
                            return;
                        }
                        await SynchronizeEnabledServerFoldersAsync(
                            serverBase,
                            accessToken,
                            new HashSet<string>(
                                [folderId],
                                StringComparer.Ordinal));
                        if (!IsCurrentTransferContext(context)
                            || scenarioGeneration != _scopeScenarioGeneration)
                        {
                            return;
                        }
                        var session = _auth.ReadAccountSession();
                        if (session is not null)
                        {
                            var scopeSeedInputs = CaptureSessionSeedInputs();
                            if (scopeSeedInputs is not null)
                            {
                                // Seeding runs through Task.Run so it stays off the UI thread. It
                                // is skipped when there is no session or no seed inputs can be
                                // captured.
                                await Task.Run(() => SeedFoldersWithSession(session, scopeSeedInputs));
                            }
                        }
                        // No folder id is passed here, unlike the no-change path, so agents start
                        // for every discovered folder.
                        StartAgentsForDiscoveredFolders(accessToken);
                    }
                    RefreshFolderViewModels();
                    pendingShareRequest = TakeScopeShareRequest(syncFolderId);
                    CloseFolderScopeOverlay();
                }
                finally
                {
                    // A null folder id is also accepted whatever the generation (closing bumps it),
                    // so the buttons are restored after this save closed the overlay.
                    if (IsCurrentTransferContext(context)
                        && (_scopeFolderId is null
                            || (scenarioGeneration == _scopeScenarioGeneration && _scopeFolderId == syncFolderId)))
                    {
                        FolderScopeDoneButton.IsEnabled = true;
                        FolderScopeCloseButton.IsEnabled = true;
                        FolderScopeSyncAllButton.IsEnabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged. The failure status is shown only while
                // the overlay still belongs to this save.
                DiagLog.Warn("SCOPE", $"Scope save interrupted ({ex.GetType().Name}).");
                if (IsCurrentTransferContext(context)
                    && scenarioGeneration == _scopeScenarioGeneration
                    && _scopeFolderId == syncFolderId)
                {
                    SetFolderScopeStatus(Loc.T("FolderOperation_Failed"), isError: true);
                }
            }
        }
        finally
        {
            // The operation is released before operation states are reapplied, so the folder cards
            // reflect that the save has ended.
            operation.Dispose();
            if (IsCurrentTransferContext(context))
            {
                ApplyFolderOperationStates();
            }
            // A share request is submitted only after the operation is released and only while the
            // context is still current. Otherwise it is dropped.
            if (pendingShareRequest is not null && IsCurrentTransferContext(context))
            {
                SubmitScopeShareRequest(pendingShareRequest);
            }
        }
    }
}
