/*
 * Drives several overlays of the main window: the add-device link overlay, the folder scope
 * drawer, the per-folder file-events timeline and the contacts actions (remove member, change
 * role, cancel invite, leave folder). The scope drawer is filled by PopulateScopeAsync from the
 * server's subscription list and edited only as a local draft, with _scopeSuppressEvents muting
 * toggle handlers while rows are rebuilt. Async paths capture the transfer context and
 * _scopeScenarioGeneration before awaiting. They drop their result if either changed, which
 * CloseFolderScopeOverlay forces by bumping the generation. The leave paths hold a
 * folder-operation lease while leaving and reapply operation states afterwards.
 */
using System;
using VellaTor.Launcher.Cross.Diagnostics;

using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Security.Principal;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Automation;
using QRCoder;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Controls.Shapes;
using Avalonia.Media.Transformation;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Avalonia.Media.Immutable;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Utilities;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Button handler for the add-device overlay's close control; all clearing lives in
        /// CloseAddDeviceOverlay.
        /// </summary>
        private void CloseAddDeviceOverlayClicked(object? sender, RoutedEventArgs e)
        {
            CloseAddDeviceOverlay();
        }

        /// <summary>
        /// Hides the overlay and blanks the QR image, link and code text. Unlike
        /// MarkAddDeviceLinkConsumed, it leaves _lastDeviceLinkMint and _lastAccountLinkInvite set,
        /// so DecidedRequestWasMadeWithShownLink can still match a request decided after the
        /// overlay was closed.
        /// </summary>
        private void CloseAddDeviceOverlay()
        {
            ResetAddDeviceCopyFeedback();
            AddDeviceOverlay.IsVisible = false;
            AddDeviceQrImage.Source = null;
            _deviceLinkUrl = string.Empty;
            AddDeviceCodeText.Text  = string.Empty;
            AddDeviceLinkTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Whether a decided join request was made with the add-device link
        /// shown here: its invite id matches the id in the account link that
        /// was minted last. A request without an invite id counts as made
        /// with the shown link; without a parsable minted link it does not.
        /// </summary>
        private bool DecidedRequestWasMadeWithShownLink(PendingJoinRequest? request)
        {
            // A null request also lands here, because request?.InviteId is then null, so it counts
            // as made with the shown link.
            if (string.IsNullOrWhiteSpace(request?.InviteId))
            {
                return true;
            }
            // All three steps must succeed: a minted invite is cached, its link string (Item1)
            // parses, and the parsed link carries an invite id. Otherwise the method falls through
            // to false.
            if (_lastAccountLinkInvite is { } minted
                && InviteService.TryParseInviteLink(minted.Item1, out var mintedLink) && mintedLink?.InviteId is { } mintedId)
            {
                // Ordinal comparison is case-sensitive and only the request side is trimmed.
                // Minted "abc" matches a request id " abc ", but not "ABC".
                return string.Equals(mintedId, request.InviteId.Trim(), StringComparison.Ordinal);
            }
            // Either nothing has been minted since the last retirement, or the cached link does
            // not parse.
            return false;
        }

        /// <summary>
        /// Retires the shown link once a join request made with it has been approved or declined.
        /// `declined` picks which status message replaces the link.
        /// </summary>
        private void MarkAddDeviceLinkConsumed(bool declined = false)
        {
            // No link is shown, so there is nothing to retire. A second call after retirement is a
            // no-op and does not overwrite the status line again.
            if (string.IsNullOrWhiteSpace(_deviceLinkUrl))
            {
                return;
            }
            DiagLog.Ok("AUTH", "add-device link consumed by a decided join request — retiring it");
            ResetAddDeviceCopyFeedback();
            _deviceLinkUrl = string.Empty;
            // Dropping both mint caches means the next add-device request must mint a fresh link,
            // and later decided requests no longer match this one.
            _lastDeviceLinkMint = null;
            _lastAccountLinkInvite = null;
            AddDeviceQrImage.Source = null;
            AddDeviceLinkTextBox.Text = string.Empty;
            // The accessible name is cleared together with the text so assistive tools do not keep
            // announcing the retired link.
            AutomationProperties.SetName(AddDeviceLinkTextBox, string.Empty);
            AddDeviceCopyLinkButton.IsEnabled = false;
            AddDeviceLinkRow.IsVisible = false;
            AddDeviceCodeSection.IsVisible = false;
            AddDeviceCodeTtlText.Text = string.Empty;
            // The status stays visible in place of the hidden link and code sections, telling the
            // user why the link disappeared.
            SetAddDeviceStatus(declined ? Loc.T("Main_LinkDeviceDeclined") : Loc.T("Main_LinkDeviceAlreadyUsed"), true);
        }

        /// <summary>
        /// Ends a failed mint: the loading text goes away and the error text is shown as the
        /// overlay's status.
        /// </summary>
        private void FailAddDeviceMint(string text)
        {
            AddDeviceQrLoadingText.IsVisible = false;
            SetAddDeviceStatus(text, true);
        }

        private void SetAddDeviceStatus(string text, bool visible = true)
        {
            AddDeviceStatusText.Text = text;
            // A blank text always hides the status, whatever `visible` says, so
            // SetAddDeviceStatus(string.Empty) works as a reset.
            AddDeviceStatusText.IsVisible = visible && !string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// Opens the folder's scope drawer and switches this device on in it.
        /// `queuedPick` hands over a folder path that was already picked, so
        /// the path check can use it instead of prompting again.
        /// </summary>
        private Task OpenScopeOverlayToEnableThisDeviceAsync(string folderId, string? queuedPick = null)
            => OpenScopeOverlayToEnableThisDeviceCoreAsync(folderId, queuedPick, proceedOnCancel: true);

        /// <summary>
        /// Makes sure the folder path exists, opens the scope drawer and
        /// switches this device's row on when it can be toggled.
        /// </summary>
        private async Task OpenScopeOverlayToEnableThisDeviceCoreAsync(string folderId, string? queuedPick, bool proceedOnCancel)
        {
            // Another operation is running on this folder, so the drawer is not opened at all.
            if (RefuseWhileFolderOperationBusy(folderId))
            {
                return;
            }
            // May prompt for or recreate the folder path. A false result ends the flow before the
            // drawer opens; the public wrapper passes proceedOnCancel: true.
            if (!await EnsureStoppedFolderPathExistsAsync(folderId, queuedPick, proceedOnCancel))
            {
                return;
            }

            // The drawer opening awaits, and meanwhile it may have been closed or switched to
            // another folder, so this device is toggled only if it still shows this folder.
            await OpenScopeOverlayAsync(folderId);
            if (_scopeFolderId != folderId || !FolderScopeOverlay.IsVisible)
            {
                return;
            }

            // Rows are matched by the IsThisDevice flag set during population, not by comparing
            // ids again here.
            var thisDevice = _scopeDevices.FirstOrDefault(d => d.IsThisDevice);
            // Only an existing, switched-off, togglable row is flipped. A row that is already on
            // leaves the drawer unchanged and shows no message.
            if (thisDevice is not null && !thisDevice.Enabled && thisDevice.CanToggle)
            {
                thisDevice.Enabled = true;
            }
            else if (thisDevice is null || !thisDevice.CanToggle)
            {
                // This device could not be switched on (absent or locked
                // row). Say so in the drawer and record which case it was.
                SetFolderScopeStatus(Loc.T(thisDevice is null ? "Main_ScopeThisDeviceNotListed" : "Main_ScopeDeviceNoFolderSync"), true, true);
                // The fingerprint separates "not listed" from "locked", so the two cases are
                // grouped apart in telemetry.
                Telemetry.CaptureNotice(
                    "Enable on this device found no switchable row for this device in the folder's device list.",
                    category: "folder-scope",
                    fingerprint: new[]
                    {
                        thisDevice is null ? "enable-here-device-not-listed" : "enable-here-device-locked"
                    });
            }
        }

        /// <summary>
        /// Runs a folder row menu action and reports a failure as a toast
        /// instead of letting the exception escape the fire-and-forget call.
        /// </summary>
        private async Task RunRowMenuActionAsync(string action, Func<Task> run)
        {
            // Every exception is caught here, cancellations included, so callers may start this
            // without awaiting it.
            try
            {
                await run();
            }
            catch (Exception ex)
            {
                // The action name goes into the telemetry text while the user sees only a generic
                // folders toast.
                Telemetry.CaptureError($"Folder row menu action '{action}' failed.", ex);
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("FolderOperation_Failed"));
            }
        }

        // -----------------------------------------------------------------------
        // Populate + events
        // -----------------------------------------------------------------------
        private async Task PopulateScopeAsync(string serverUrl, string accessToken, string folderId)
        {
            // Both values are taken before the network call so a result arriving after the drawer
            // was closed, reopened or the session changed can be recognised and discarded.
            var context = CaptureTransferContext();
            var scenario = _scopeScenarioGeneration;

            // The subscription request is bounded to 15 seconds.
            var (outcome, subscriptions) = await new FolderSubscriptionClient(serverUrl).GetSubscriptionsAsync(accessToken, folderId, TimeSpan.FromSeconds(15));

            // Any of the three changing means this response belongs to an outdated drawer, and
            // applying it would overwrite newer rows.
            if (!IsCurrentTransferContext(context) || scenario != _scopeScenarioGeneration || _scopeFolderId != folderId)
            {
                return;
            }

            // An Ok outcome with a null list also lands here and falls through to the switch's
            // default "could not load" message.
            if (outcome != SubscriptionOutcome.Ok || subscriptions is null)
            {
                FolderScopeLoadingText.IsVisible = false;
                var error = outcome switch
                {
                    SubscriptionOutcome.Denied => Loc.T("Main_NoFolderAccess"),
                    SubscriptionOutcome.NotFound => Loc.T("Main_FolderNoLongerExists"),
                    SubscriptionOutcome.Unauthorized  => Loc.T("Main_SessionExpiredSignInAgain"),
                    SubscriptionOutcome.ServerUnreachable => Loc.T("Main_CannotReachServer"),
                    _ => Loc.T("Main_CouldNotLoadSubscriptions")
                };
                SetFolderScopeStatus(error, true, false);
                return;
            }

            // The snapshot is stored and pushed to the folder's card before the drawer is rebuilt,
            // so card and drawer show the same server data.
            StoreFolderSubscriptionSnapshot(folderId, subscriptions);
            ApplyFolderSubscriptionSnapshotToCard(folderId, subscriptions);

            // Suppress the toggle events while the device list is rebuilt.
            _scopeSuppressEvents = true;
            // The finally block guarantees the suppression flag is cleared even if building a row
            // throws; otherwise all later toggle clicks would be ignored.
            try
            {
                _scopeDevices.Clear();
                // Puts this device first, so it heads the drawer list.
                var deviceView = FolderScopeOrdering.OrderSelfFirst(subscriptions.Devices, _deviceId);
                // These names label the source and device switches; when two
                // devices report the same name the UI must distinguish them,
                // not silently show the same name twice.
                var displayNames = DeviceViewModel.ResolveDistinctNames(deviceView, d => d.DeviceId, d => d.DeviceName);

                var rebuilt = new List<FolderDeviceSubViewModel>();
                foreach (var device in deviceView)
                {
                    // Device ids are compared case-insensitively here and in the online map below.
                    var isThisDevice = string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase);
                    var vm = new FolderDeviceSubViewModel
                    {
                        DeviceId = device.DeviceId,
                        DisplayName = displayNames.TryGetValue(device.DeviceId, out var resolved) ? resolved : device.DeviceId,
                        Platform = device.Platform,
                        IsThisDevice = isThisDevice,
                        IsSource = FolderScopeSourceBadge.ShouldShow(subscriptions, device.DeviceId),
                        SupportsFullFolderSync = device.SupportsFullFolderSync
                    };
                    // Seed the server state without firing the Changed
                    // event (which would mark the draft dirty).
                    vm.SetEnabledSilently(device.Enabled);
                    rebuilt.Add(vm);
                }

                // The draft is given the rows before the New Folder source rows are forced on and
                // locked below.
                _scopeDraft.Capture(rebuilt);
                // The New Folder creator's source switch is locked on.
                if (_scopeRequiresSource)
                {
                    // Only source rows are touched; each is switched on silently and its CanToggle
                    // comes from NewFolderScopePolicy.
                    foreach (var d in rebuilt.Where(device => device.IsSource))
                    {
                        d.SetEnabledSilently(true);
                        d.CanToggle = NewFolderScopePolicy.CanToggle(_scopeRequiresSource, d.IsSource);
                    }
                }
                // Rows enter the bound collection only after they are fully set up, so the view
                // never shows a half-configured row.
                foreach (var vm in rebuilt)
                {
                    _scopeDevices.Add(vm);
                }
            }
            finally
            {
                // Toggle handlers become active again only after every row has its final state.
                _scopeSuppressEvents = false;
            }

            FolderScopeLoadingText.IsVisible = false;
            // An empty server device list shows the "no devices" text instead of an empty drawer.
            FolderScopeNoDevicesText.IsVisible = _scopeDevices.Count == 0;
            // A successful load clears any earlier status, including errors from a previous
            // attempt.
            SetFolderScopeStatus(string.Empty, false, false);
        }

        // -----------------------------------------------------------------------
        // Drawer-local devices controls
        // -----------------------------------------------------------------------
        private void SyncAllDevicesClicked(object? sender, RoutedEventArgs e)
        {
            // Draft-only: enable every device in the draft. Nothing is saved
            // here; saving stays with the drawer's own save action.
            _scopeDraft.EnableAll(_scopeDevices);
            // Tells the user the selection still has to be saved with the drawer's Done action.
            SetFolderScopeStatus(Loc.T("Main_ScopeAllSelectedPressDone"), true, false);
        }

        private void ScopeDeviceToggleClicked(object? sender, RoutedEventArgs e)
        {
            // The draft tracks the change, so this handler only drops a stale
            // status line once the user adjusts the list again.
            if (_scopeSuppressEvents)
            {
                return;
            }
            // Ignores senders that are not a checkbox bound to a device row.
            if (sender is not CheckBox { DataContext: FolderDeviceSubViewModel })
            {
                return;
            }
            SetFolderScopeStatus(string.Empty, false, false);
        }

        private async Task ReportUnappliedScopeChangesAsync(
            string folderId,
            IReadOnlyList<FolderScopeUnappliedChange> unapplied,
            string serverUrl,
            string accessToken)
        {
            // Captured before the awaited repopulation, so a drawer closed or replaced in the
            // meantime gets no stale message.
            var context = CaptureTransferContext();
            var scenario = _scopeScenarioGeneration;
            // Device names joined for the message, e.g. "Laptop, Phone".
            var deviceNames = string.Join(", ", unapplied.Select(u => u.DeviceName));
            // All() is true on an empty list, so an empty `unapplied` also gets the "device has no
            // folder sync" message. It is true too when every listed device lacks full folder
            // sync.
            var onlyMissingFullSyncSource = unapplied.All(u => !u.SupportsFullFolderSync);
            var message = onlyMissingFullSyncSource
                ? Loc.T("Main_ScopeDeviceNoFolderSync")
                : Loc.TF("Main_ScopeChangeDidNotStick", deviceNames);
            // The diagnostic log lists each device with the requested state, e.g. "dev1->True,
            // dev2->False".
            DiagLog.Fail(
                "SCOPE", "read-back",
                "folder=" + folderId + " server did not apply: " + string.Join(", ", unapplied.Select(u => $"{u.DeviceId}->{u.RequestedEnabled}")),
                null);

            // Telemetry is sent only when at least one affected device does support full folder
            // sync.
            if (!onlyMissingFullSyncSource)
            {
                // The server accepted the change but the follow-up read still
                // shows the old state; record which devices were affected.
                Telemetry.CaptureNotice(
                    "Folder scope change was accepted by the server but the follow-up read reported the old state for: " + string.Join(", ", unapplied.Select(u => u.DeviceId)),
                    category: "folder-scope",
                    fingerprint: new[] { "folder-scope-change-not-applied" });
            }

            // Reloads the drawer so it shows what the server actually holds rather than the
            // rejected draft.
            await PopulateScopeAsync(serverUrl, accessToken, folderId).ConfigureAwait(true);
            // PopulateScopeAsync awaited the server, so the drawer may no longer show this folder.
            if (!IsCurrentTransferContext(context) || scenario != _scopeScenarioGeneration || _scopeFolderId != folderId)
            {
                return;
            }
            // Set after repopulating because a successful PopulateScopeAsync clears the status
            // line at its end.
            SetFolderScopeStatus(message, true, true);
            RefreshFolderViewModels();
        }

        private void ApplyFolderSubscriptionSnapshotToCard(string folderId, FolderSubscriptions subscriptions)
        {
            // No card for this folder means nothing to update; the id match is case-insensitive.
            var folder = _folderViewModels.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            if (folder is null)
            {
                return;
            }

            // Online state is merged from two sources: catalog entries are written first and
            // _devices entries overwrite them. A device offline in the catalog but online in
            // _devices ends up online. Both lists are copied with ToList before iterating.
            var onlineDevices = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var device in _deviceCatalog.Devices.ToList())
            {
                if (!string.IsNullOrWhiteSpace(device.DeviceId))
                {
                    onlineDevices[device.DeviceId] = device.IsOnline;
                }
            }
            foreach (var device in _devices.ToList())
            {
                if (!string.IsNullOrWhiteSpace(device.DeviceId))
                {
                    onlineDevices[device.DeviceId] = device.IsOnline;
                }
            }

            // The snapshot came from a successful load, so the card is updated with the Ok
            // outcome.
            ApplyFolderSubscriptionState(folder, SubscriptionOutcome.Ok, subscriptions, onlineDevices, folder.IsShared);
        }

        // -----------------------------------------------------------------------
        // Cancel — closes the overlay, discarding any unsaved toggle changes
        // -----------------------------------------------------------------------
        private void CloseFolderScopeOverlayClicked(object? sender, RoutedEventArgs e)
        {
            CloseFolderScopeOverlay();
        }

        private void CloseFolderScopeOverlay()
        {
            // Bumping the generation makes any in-flight PopulateScopeAsync or
            // ReportUnappliedScopeChangesAsync drop its result when it resumes.
            _scopeScenarioGeneration++;
            FolderScopeOverlay.IsVisible = false;
            _scopeDevices.Clear();
            _scopeContacts.Clear();
            _scopeDraft.Clear();
            _scopeFolderId = null;
            // Cleared so the next drawer opened for another folder does not inherit the New Folder
            // source lock.
            _scopeRequiresSource = false;
        }

        private void SetFolderScopeStatus(string text, bool visible = true, bool isError = false, bool isBusy = false)
        {
            // Any status write ends the add-mode hint state.
            _folderScopeStatusIsAddModeHint = false;
            FolderScopeStatusText.Text = text;
            FolderScopeStatusText.IsVisible = visible && !string.IsNullOrWhiteSpace(text);
            // The danger brush is used only when it exists as a resource. Otherwise the local
            // foreground is cleared so the styled color applies, even for errors.
            if (isError &&
                this.TryFindResource("DangerTextBrush", out var obj) &&
                obj is IBrush brush)
            {
                FolderScopeStatusText.Foreground = brush;
            }
            else
            {
                FolderScopeStatusText.ClearValue(TextBlock.ForegroundProperty);
            }
            // Non-error text gets the muted class, and the busy class follows isBusy.
            FolderScopeStatusText.Classes.Set("muted", !isError);
            FolderScopeStatusText.Classes.Set("busy", isBusy);
        }

        // -----------------------------------------------------------------------
        // File-events overlay (per-folder timeline from /folders/{id}/file-events)
        // -----------------------------------------------------------------------
        private async Task OpenFileEventsOverlayAsync(string folderId)
        {
            // The folder id is stored so the refresh button reloads the same folder. The list is
            // reset before the overlay appears, so no other folder's events flash.
            _fileEventsFolderId = folderId;
            FileEventsFolderNameText.Text = ResolveFolderDisplayLabel(folderId, null);
            FileEventsLoadingText.IsVisible = true;
            FileEventsList.ItemsSource = null;
            FileEventsEmptyText.IsVisible = false;
            FileEventsOverlay.IsVisible = true;

            await LoadFileEventsAsync(folderId);
        }

        private async Task LoadFileEventsAsync(string folderId)
        {
            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            // The token is looked up for the resolved API base, not the raw server URL.
            var token = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));

            // Client messages are routed into the window's log.
            var events = await Services.FolderFileEventsClient.GetAsync(
                serverUrl,
                token,
                folderId,
                message => AppendLog(message));

            // Each event becomes a display row; the device falls back to its id when no name is
            // given, and time is shown in local time.
            var items = events.Select(ev => new FolderFileEventViewModel
            {
                TypeText = State.FolderFileEventText.Type(ev.Type),
                DeviceText = ev.DeviceName ?? ev.DeviceId,
                RelativePath = State.FolderFileEventText.Detail(ev),
                TimeText = LauncherHelpers.FormatLocalDateTime(ev.AtUtc)
            }).ToList();
            FileEventsLoadingText.IsVisible = false;
            FileEventsList.ItemsSource = items;
            // An empty result shows the empty text instead of a blank list.
            FileEventsEmptyText.IsVisible = items.Count == 0;
        }

        private async void FileEventsRefreshClicked(object? sender, RoutedEventArgs e)
        {
            // Reads the folder the overlay is open for; after close this is null and the refresh
            // does nothing.
            var folderId = _fileEventsFolderId;
            if (string.IsNullOrWhiteSpace(folderId))
            {
                return;
            }
            FileEventsLoadingText.IsVisible = true;
            FileEventsEmptyText.IsVisible = false;
            await LoadFileEventsAsync(folderId);
        }

        private void CloseFileEventsOverlayClicked(object? sender, RoutedEventArgs e)
        {
            FileEventsOverlay.IsVisible = false;
            // Clearing the id makes a later refresh click a no-op.
            _fileEventsFolderId = null;
            FileEventsList.ItemsSource = null;
        }

        // -----------------------------------------------------------------------
        // Contacts overlay actions — invite to the folder, change a member's
        // role, remove a member or cancel a pending invite, all against the
        // folder the overlay is currently open for. Server rules enforce who
        // may do what.
        // -----------------------------------------------------------------------
        private void InviteRequestedFromContactsView(object? sender, EventArgs e)
        {
            // Targets whatever folder the contacts overlay is currently open for.
            OpenInviteOverlayForFolder(_contactsFolderId, false);
        }

        private void ManageMembersRequestedFromFolderMembersView(object? sender, string folderId)
        {
            // With the contacts feature off, the user only gets a toast saying member management
            // is deferred.
            if (FeatureFlags.Contacts)
            {
                _ = OpenFolderAccessDrawerAsync(folderId, null, null, true);
                return;
            }
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_MemberManagementDeferred"));
        }

        private async void RemoveMemberRequestedFromContactsView(object? sender, string userId)
        {
            var folderId = _contactsFolderId;
            if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(userId))
            {
                return;
            }

            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            // The server URL must be non-blank and absolute before any request is built.
            if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
                return;
            }
            try
            {
                // The folder-scoped client is disposed when the try block ends.
                using var http = await _auth.BuildFolderScopedClientAsync(serverUrl, CancellationToken.None, ConfiguredFolderPaths());
                // Needs either an X-Api-Token header or an Authorization header. Without both, the
                // method returns here and skips the contacts refresh below.
                if (!http.DefaultRequestHeaders.Contains("X-Api-Token") && http.DefaultRequestHeaders.Authorization is null)
                {
                    AppendUserLog("Cannot remove member: no API token or device access token is configured.");
                    return;
                }
                // Both ids are escaped so characters such as '/' cannot change the request path.
                var url = $"{serverUrl}/folders/{Uri.EscapeDataString(folderId)}/members/{Uri.EscapeDataString(userId)}";
                var response = await http.DeleteAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    AppendUserLog($"Removed member '{userId}' from folder '{folderId}'.");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_MemberRemoved"));
                }
                else
                {
                    AppendUserLog($"Could not remove member '{userId}': HTTP {(int)response.StatusCode}");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_MemberRemoveFailed", (int)response.StatusCode));
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged only, with no toast, and execution still continues to the
                // refresh below.
                AppendUserLog($"Could not remove member '{userId}': {ex.Message}");
            }

            // Reloads the member list after success, HTTP failure or exception, so the view
            // reflects the server.
            await RefreshContactsAsync(folderId);
        }

        /// <summary>
        /// request.Item1 identifies the member and is passed with Item2 to
        /// UpdateFolderMemberRoleAsync.
        /// </summary>
        private async void ChangeRoleRequestedFromContactsView(object? sender, (string, string) request)
        {
            var folderId = _contactsFolderId;
            if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(request.Item1))
            {
                return;
            }

            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            // A blank token means no usable account session; a toast is shown and nothing is sent.
            var token = await _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl, BuildSessionCandidateFolders());
            if (string.IsNullOrWhiteSpace(token))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
                return;
            }

            var invites = new InviteService(apiServerUrl, string.Empty, AppendLog);
            var result = await invites.UpdateFolderMemberRoleAsync(
                folderId, request.Item1, request.Item2, token, CancellationToken.None);
            if (!result.IsSuccess)
            {
                // Failures are logged with the server's error message, or the failure reason when
                // none is given.
                AppendUserLog($"Could not change role for '{request.Item1}': {result.ErrorMessage ?? result.FailureReason.ToString()}");
            }

            // The list is refreshed whether the role change succeeded or not.
            await RefreshContactsAsync(folderId);
        }

        private async void CancelInviteRequestedFromContactsView(object? sender, string inviteId)
        {
            var folderId = _contactsFolderId;
            if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(inviteId))
            {
                return;
            }
            // Captured here and rechecked after each await, so a session change mid-request stops
            // the flow.
            var context = CaptureTransferContext();

            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            var token = await _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl, BuildSessionCandidateFolders());
            if (!IsCurrentTransferContext(context)) return;
            if (string.IsNullOrWhiteSpace(token))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
                return;
            }

            var invites = new InviteService(apiServerUrl, string.Empty, AppendLog);
            var result = await invites.RevokeInviteAsync(
                inviteId, "Cancelled from People", token, CancellationToken.None);
            if (!IsCurrentTransferContext(context)) return;
            if (result.IsSuccess)
            {
                // The invite is dropped from the local outgoing list and the pending surfaces are
                // redrawn right away, before the contacts refresh.
                _outgoingInvitations.Remove(folderId, inviteId);
                RenderPendingInvitationSurfaces();
            }
            else
            {
                AppendUserLog($"Could not cancel invite '{inviteId}': {result.ErrorMessage ?? result.FailureReason.ToString()}");
            }

            await RefreshContactsAsync(folderId);
        }

        private async void LeaveFolderRequestedFromContactsView(object? sender, EventArgs e)
        {
            var folderId = _contactsFolderId;
            if (string.IsNullOrWhiteSpace(folderId))
            {
                return;
            }
            var context = CaptureTransferContext();
            // Policy includes running operations. If leaving is not allowed, the action controls
            // are refreshed to reflect that and nothing happens.
            if (!ResolveCurrentFolderActionPolicy(folderId, includeOperationState: true).CanLeave)
            {
                UpdateContactsFolderActionControls(folderId);
                return;
            }
            // A declined confirmation ends the flow with no lease taken.
            if (!await ConfirmLeaveFolderAsync(folderId).ConfigureAwait(true))
            {
                return;
            }
            // The confirmation dialog awaited the user, so the context is checked again before
            // starting.
            if (!IsCurrentTransferContext(context))
            {
                return;
            }

            // A null lease means the operation could not begin for this folder, so the leave is
            // skipped.
            using var operationLease = BeginFolderOperation(
                context,
                [folderId],
                "FolderOperation_Leaving");
            if (operationLease is null)
            {
                return;
            }

            try
            {
                await LeaveFolderAsync(folderId, context).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
            {
                return;
            }
            finally
            {
                // The lease is released before operation states are reapplied, so the folder no
                // longer shows the "leaving" state.
                operationLease.Dispose();
                // States are reapplied only if the context is still current.
                if (IsCurrentTransferContext(context))
                {
                    ApplyFolderOperationStates();
                }
            }
        }

        /// <summary>
        /// Leaves the folder from the folder access drawer (the red Leave
        /// button in the Actions section): confirm, close the drawer, then
        /// leave.
        /// </summary>
        private async void FolderAccessLeaveFolderRequested(object? sender, string folderId)
        {
            if (string.IsNullOrWhiteSpace(folderId))
            {
                return;
            }
            var context = CaptureTransferContext();
            // Same policy gate as the contacts-view leave path.
            if (!ResolveCurrentFolderActionPolicy(folderId, includeOperationState: true).CanLeave)
            {
                UpdateContactsFolderActionControls(folderId);
                return;
            }
            // The drawer stays open if the user declines.
            if (!await ConfirmLeaveFolderAsync(folderId).ConfigureAwait(true))
            {
                return;
            }
            if (!IsCurrentTransferContext(context))
            {
                return;
            }

            // As in the contacts path, a null lease stops the leave.
            using var operationLease = BeginFolderOperation(
                context,
                [folderId],
                "FolderOperation_Leaving");
            if (operationLease is null)
            {
                return;
            }

            // The drawer closes only after confirmation and a granted lease, so a refused leave
            // leaves it open.
            CloseFolderAccessDrawer();

            try
            {
                // Cancellation is tolerated only if the context changed meanwhile, as in
                // LeaveFolderRequestedFromContactsView.
                await LeaveFolderAsync(folderId, context).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (!IsCurrentTransferContext(context))
            {
                return;
            }
            finally
            {
                operationLease.Dispose();
                if (IsCurrentTransferContext(context))
                {
                    ApplyFolderOperationStates();
                }
            }
        }
    }
}
