/*
 * Drives the share-link sheet, the floating upload pill, a link's activity timeline and the
 * Join-with-link overlay for the main window. A share starts in the confirm handler, which
 * validates the file, server URL and optional email, picks an expiry and hands off to either the
 * inline send-flow upload or a fresh upload; results come back through the created, revoked and
 * pill methods. Window fields such as _shareLinkId, _uploadPillLinkId and _uploadInProgress tie
 * the sheet, the pill and the timeline loader to the same link. HTTP clients are built per request
 * with a bearer token and device id, or a folder-scoped client when no token is available. The
 * Join entry points share the _joinInFlight flag as a single-flight gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Cancel also stops a running upload before closing; the plain Close path below leaves any
    /// upload running.
    /// </summary>
    private void CancelShareLinkOverlayClicked(object? sender, RoutedEventArgs e)
    {
        if (_uploadInProgress)
        {
            _shareLinkCoordinator.CancelUpload();
        }
        CloseShareLinkOverlayClicked(sender, e);
    }

    private void CloseShareLinkOverlayClicked(object? sender, RoutedEventArgs e)
    {
        ShareLinkOverlay.IsVisible = false;
        // The list refresh is fire-and-forget, so the overlay hides at once and does not wait for
        // the network.
        _ = RefreshShareLinksAsync();
    }

    /// <summary>
    /// Renders a created link into the share sheet.
    /// </summary>
    internal void ApplyShareLinkCreatedUi(ShareLinkResponse link, string serverUrl, string emailFeedback)
    {
        // The stored id is what the timeline loader and the pill's Open button compare against to
        // decide whether they still show this link.
        _shareLinkId = link.Id;
        var shareUrl = PublicShareLinkUrl.Format(serverUrl, link.Token, link.E2eFragment);
        ShareLinkUrlTextBox.Text = shareUrl;
        ShareLinkResultPanel.IsVisible = true;
        // emailFeedback is appended with no separator, so any spacing must already be part of the
        // string passed in.
        ShareLinkStatusText.Text = Loc.TF("Main_LinkCreatedValidUntil", LauncherHelpers.FormatLocalDateTime(link.ExpiresAtUtc)) + emailFeedback;
        ShareLinkStatusText.IsVisible = true;
        SetShareLinkStage(true);
    }

    /// <summary>
    /// The share-sheet body of a revoked link.
    /// </summary>
    internal void ApplyShareLinkRevokedUi()
    {
        // Only the result, events and revoke controls are hidden; Done, Cancel and Create keep
        // whatever visibility SetShareLinkStage last gave them.
        ShareLinkResultPanel.IsVisible = false;
        ShareLinkEventsPanel.IsVisible = false;
        ShareLinkRevokeButton.IsVisible = false;
        ShareLinkStatusText.Text = Loc.T("Main_LinkRevoked");
        ShareLinkStatusText.IsVisible = true;
    }

    /// <summary>
    /// Toggles between the pre-create stage (Cancel and Create shown) and the created stage (Revoke
    /// and Done shown). Revoke is re-enabled only on entering the created stage, since it is hidden
    /// in the other one.
    /// </summary>
    private void SetShareLinkStage(bool created)
    {
        ShareLinkCancelButton.IsVisible = !created;
        ShareLinkCreateButton.IsVisible = !created;
        ShareLinkRevokeButton.IsVisible = created;
        if (created)
        {
            ShareLinkRevokeButton.IsEnabled = true;
        }
        ShareLinkDoneButton.IsVisible = created;
    }

    private void ShareLinkDoneClicked(object? sender, RoutedEventArgs e)
    {
        // Unlike Close, Done does not refresh the share-link list.
        ShareLinkOverlay.IsVisible = false;
    }

    /// <summary>
    /// Paths are returned as stored, blank entries included; the candidate builder below filters
    /// those out.
    /// </summary>
    private string[] ConfiguredFolderPaths()
        => _folders.Select(folder => folder.LocalPath).ToArray();

    /// <summary>
    /// Collects the folders scanned for a recoverable session from the window's state.
    /// </summary>
    private IReadOnlyList<string> BuildSessionCandidateFolders()
        => BuildSessionCandidateFolders(_folders.Select(folder => folder.LocalPath).ToArray(), _auth.ActiveFolderPath);

    /// <summary>
    /// Builds the folders in priority order: the active folder, then each non-blank configured
    /// folder, then the default and default-received folders, then every immediate subdirectory of
    /// the default folder's "incoming" directory. Duplicates are not removed, so the active folder
    /// usually appears twice. Blank entries are skipped, but the two defaults are always added. If
    /// enumerating "incoming" throws, the failure is logged and the list built so far is returned.
    /// </summary>
    private static IReadOnlyList<string> BuildSessionCandidateFolders(
        IEnumerable<string> folderPaths,
        string? active)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(active))
        {
            candidates.Add(active);
        }

        foreach (var path in folderPaths)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                candidates.Add(path);
            }
        }

        candidates.Add(LauncherHelpers.GetDefaultFolder());
        candidates.Add(LauncherHelpers.GetDefaultReceivedFolder());
        try
        {
            var defaultFolder = LauncherHelpers.GetDefaultFolder();
            // Only direct children of this root are added; deeper nested folders are not scanned.
            var incomingRoot = Path.Combine(defaultFolder, "incoming");
            if (Directory.Exists(incomingRoot))
            {
                candidates.AddRange(Directory.GetDirectories(incomingRoot));
            }
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHARELINK", "scan-incoming", "could not enumerate incoming folders", ex);
        }

        return candidates;
    }

    /// <summary>
    /// The API base comes from the stored server URL snapshot, not the live text box, so edits in
    /// progress do not redirect the request.
    /// </summary>
    private HttpClient BuildAccountBearerClient(string accessToken, TimeSpan timeout)
        => BuildAccountBearerClient(
            accessToken,
            timeout,
            VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl(_serverUrlSnapshot));

    /// <summary>
    /// A blank token falls back to the ordinary account client, passing the idle timeout as its
    /// overall timeout. Otherwise a pooled relay transfer client is used and given the bearer token
    /// and device id headers directly.
    /// </summary>
    private HttpClient BuildTransferAccountBearerClient(string accessToken, TimeSpan idleTimeout)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return BuildAccountBearerClient(accessToken, idleTimeout);
        }
        var http = ClientVersionInfo.CreateStrictPooledRelayTransferClient(idleTimeout);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        http.DefaultRequestHeaders.Add("X-Device-Id", _deviceId);
        return http;
    }

    /// <summary>
    /// Trims surrounding whitespace and then every trailing slash, so " host// " becomes "host";
    /// null yields an empty string.
    /// </summary>
    private static string NormalizeServerUrlSnapshot(string? text) => (text ?? string.Empty).Trim().TrimEnd('/');

    /// <summary>
    /// With no token, the folder-scoped client is bound to requestUrl; only that branch uses
    /// requestUrl. With a token, a relay client is built from it and tagged with this device's id.
    /// </summary>
    private HttpClient BuildAccountBearerClient(string accessToken, TimeSpan timeout, string requestUrl)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return _auth.BuildFolderScopedClient(requestUrl, timeout);
        }

        var http = CreateRelayClient(accessToken, timeout);
        http.DefaultRequestHeaders.Add("X-Device-Id", _deviceId);
        return http;
    }

    /// <summary>
    /// Create is re-enabled so the user can try again after signing in, and the session-expired
    /// banner is shown alongside the message.
    /// </summary>
    private void PromptSignInForShareLink(string message)
    {
        ShareLinkStatusText.Text = message;
        ShareLinkStatusText.IsVisible = true;
        ShareLinkCreateButton.IsEnabled = true;
        SetSessionExpiredBannerVisible(true);
    }

    /// <summary>
    /// Checks run in order: the file path stored on the Create button's Tag must exist, the server
    /// URL must be absolute, and the email must normalize. The first failure shows its message and
    /// returns without starting any upload.
    /// </summary>
    private void ShareLinkConfirmCreateClicked(object? sender, RoutedEventArgs e)
    {
        var filePath = ShareLinkCreateButton.Tag as string ?? string.Empty;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            ShareLinkStatusText.Text = Loc.T("Main_FileNotFoundChooseAgain");
            ShareLinkStatusText.IsVisible = true;
            return;
        }

        // Same normalization as NormalizeServerUrlSnapshot: whitespace and trailing slashes are
        // removed before the absolute-URI check.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            ShareLinkStatusText.Text = Loc.T("Main_ServerUrlInvalid");
            ShareLinkStatusText.IsVisible = true;
            return;
        }

        // Only the normalized value is passed on; a rejected address stops the flow here.
        if (!ShareLinkCoordinator.TryNormalizeOptionalEmail((ShareLinkRecipientEmailTextBox.Text ?? string.Empty).Trim(), out var recipientEmail))
        {
            ShareLinkStatusText.Text = Loc.T("SignIn_Status_InvalidEmail");
            ShareLinkStatusText.IsVisible = true;
            return;
        }

        var expiresInHours = GetSelectedShareLinkExpiryHours();
        // A pending send-flow request for the same file is reused through a record copy, so every
        // other field is kept and only email and expiry are replaced. Any other case starts a
        // fresh upload from the text-box URL.
        if (_shareUploadRequest is { FromSend: true } pendingRequest
            && pendingRequest.FilePath == filePath)
        {
            _ = StartInlineShareLinkUploadAsync(pendingRequest with
            {
                RecipientEmail = recipientEmail,
                ExpiryHours = expiresInHours
            });
            return;
        }

        _ = StartShareLinkUploadAsync(serverUrl, filePath, recipientEmail, expiresInHours);
    }

    /// <summary>
    /// The selected item's Tag is parsed and accepted only if it is one of the allowed options. For
    /// example, a Tag of "24" gives 24 when 24 is an option; no selection, a non-numeric Tag or a
    /// value outside the options gives the default.
    /// </summary>
    private int GetSelectedShareLinkExpiryHours()
    {
        var selectedItem = ShareLinkExpiryComboBox.SelectedItem as ComboBoxItem;
        return int.TryParse(selectedItem?.Tag?.ToString(), out var expiresInHours) && ShareLinkExpiryHourOptions.Contains(expiresInHours)
            ? expiresInHours
            : ShareLinkDefaultExpiryHours;
    }

    /// <summary>
    /// Every call records state and retry ability and resets _uploadPillAdvertisesLink to false.
    /// Done and Failed dock the pill inline in row 3; Uploading floats it across rows 0 to 2 at the
    /// bottom-right margin. Open is enabled only when Done, pct is at least 100 and a link id is
    /// recorded.
    /// </summary>
    internal void ShowUploadPill(UploadPillState state, int pct, bool canRetry = true, string? failureText = null)
    {
        _uploadPillState = state;
        _uploadPillCanRetry = canRetry;
        _uploadPillAdvertisesLink = false;
        UploadPillStopButton.IsVisible = state == UploadPillState.Uploading;
        var usesInlineDock = state is UploadPillState.Done or UploadPillState.Failed;
        Grid.SetRow(UploadPill, usesInlineDock ? 3 : 0);
        Grid.SetRowSpan(UploadPill, usesInlineDock ? 1 : 3);
        UploadPill.Margin = usesInlineDock
            ? new Thickness(12, 8, 12, 8)
            : new Thickness(0, 0, 20, 20);
        UploadPillOpenButton.IsVisible = state != UploadPillState.Failed;
        UploadPillOpenButton.IsEnabled = state == UploadPillState.Done
            && pct >= 100
            && !string.IsNullOrWhiteSpace(_uploadPillLinkId);
        UploadPillTitle.Text = _uploadFileName ?? string.Empty;
        // The tooltip is cleared on every call so an earlier failure's text does not carry over
        // into a later state.
        ToolTip.SetTip(UploadPillLabel, null);
        switch (state)
        {
            case UploadPillState.Uploading:
                // Clearing the link id here keeps Open disabled for the whole upload, even after a
                // later Done call, until a new id is recorded.
                _uploadPillLinkId = null;
                UploadPillLabel.Text = Loc.TF("Main_UploadingPercent", pct);
                UploadPillProgress.IsVisible = true;
                UploadPillProgress.Value = pct;
                UploadPillRetryButton.IsVisible = false;
                break;
            case UploadPillState.Done:
                UploadPillLabel.Text = Loc.T("Main_UploadPillLinkReady");
                UploadPillProgress.IsVisible = false;
                UploadPillRetryButton.IsVisible = false;
                break;
            case UploadPillState.Failed:
                UploadPillLabel.Text = failureText ?? Loc.T("Main_UploadPillFailed");
                ToolTip.SetTip(UploadPillLabel, failureText);
                UploadPillProgress.IsVisible = false;
                // Retry appears only for failures the caller marks retryable.
                UploadPillRetryButton.IsVisible = canRetry;
                break;
        }
        UpdateUploadPillVisibility();
    }

    /// <summary>
    /// Only the bar and label change; state, docking and buttons stay as the last ShowUploadPill
    /// call set them.
    /// </summary>
    internal void UpdateUploadPillProgress(int pct)
    {
        UploadPillProgress.IsVisible = true;
        UploadPillProgress.Value = pct;
        UploadPillLabel.Text = Loc.TF("Main_UploadingPercent", pct);
    }

    /// <summary>
    /// Clears state and the advertised link, then moves a visible in-app notification because it is
    /// positioned relative to the pill.
    /// </summary>
    internal void HideUploadPill()
    {
        _uploadPillState = null;
        _uploadPillLinkId = null;
        _uploadPillAdvertisesLink = false;
        UploadPill.IsVisible = false;
        if (InAppNotificationCard.IsVisible)
        {
            PositionInAppNotificationAboveUploadPill();
        }
    }

    /// <summary>
    /// The pill hides only when both ids are present and match ignoring case; revoking any other
    /// link leaves it in place.
    /// </summary>
    private void RetractUploadPillIfLinkRevoked(string? revokedLinkId)
    {
        if (string.IsNullOrWhiteSpace(revokedLinkId)
            || string.IsNullOrWhiteSpace(_uploadPillLinkId))
        {
            return;
        }
        if (!string.Equals(_uploadPillLinkId, revokedLinkId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        HideUploadPill();
    }

    private void UploadPillCancelClicked(object? sender, RoutedEventArgs e)
    {
        HideUploadPill();
    }

    /// <summary>
    /// Stop only asks the coordinator to cancel; the pill itself stays until a later state change
    /// or Cancel.
    /// </summary>
    private void UploadPillStopClicked(object? sender, RoutedEventArgs e)
    {
        if (_uploadInProgress)
        {
            _shareLinkCoordinator.CancelUpload();
        }
    }

    private void UploadPillOpenClicked(object? sender, RoutedEventArgs e)
    {
        // The sync step does nothing unless an upload is running, so a finished pill opens the
        // sheet in whatever state it last showed.
        SyncShareLinkOverlayToCurrentState(_uploadInProgress, _uploadLastPct);
        ShareLinkOverlay.IsVisible = true;
        // A finished pill reloads the activity timeline of the link it advertises.
        if (_uploadInProgress
            || string.IsNullOrWhiteSpace(_shareLinkId)
            || !string.Equals(_shareLinkId, _uploadPillLinkId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Old rows are cleared and the panel hidden first, so the previous timeline does not show
        // while the new one loads.
        ShareLinkEventsList.ItemsSource = null;
        ShareLinkEventsPanel.IsVisible = false;
        // The upload's own server URL takes precedence over the text box, so the timeline comes
        // from the server the link was created on.
        var serverUrl = (_uploadServerUrl ?? ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // When set, the override hook replaces the real loader.
        Func<string, string, Task> loader = ShareLinkEventsLoaderOverride ?? LoadShareLinkEventsAsync;
        _ = loader(serverUrl, _shareLinkId);
    }

    internal Func<string, string, Task>? ShareLinkEventsLoaderOverride { get; set; }

    /// <summary>
    /// For example, 404 or 410 gives false (expected outcome), while 401 or 500 gives true.
    /// </summary>
    internal static bool ShareLinkEventsFailureIsDefect(int status)
        => status is not (404 or 410);

    /// <summary>
    /// An email draft message wins outright; otherwise a pill advertising the link gets the short
    /// ready text, and the sheet gets the expiry text. When local recovery was not saved, a notice
    /// is appended after a space.
    /// </summary>
    internal static string ShareLinkReadyToast(string? emailDraftMessage, ShareLinkResponse link, bool localRecoverySaved, bool pillAdvertisesLink)
    {
        var message = emailDraftMessage
            ?? (pillAdvertisesLink
                ? Loc.T("Main_UploadPillLinkReady")
                : Loc.TF("Main_LinkCreatedValidUntil", LauncherHelpers.FormatLocalDateTime(link.ExpiresAtUtc)));
        return localRecoverySaved
            ? message
            : message + " " + Loc.T("Main_ShareLinkRecoveryNotSaved");
    }

    /// <summary>
    /// Shows the running upload's progress in the share sheet. No-op when no upload is running.
    /// </summary>
    internal void SyncShareLinkOverlayToCurrentState(bool uploadInProgress, int lastPct)
    {
        if (!uploadInProgress)
        {
            return;
        }

        // The sheet goes back to the pre-create stage with Create disabled, so a second upload
        // cannot start from it while this one runs.
        ShareLinkResultPanel.IsVisible = false;
        ShareLinkStatusText.Text = Loc.TF("Main_UploadingPercent", lastPct);
        ShareLinkStatusText.IsVisible = true;
        ShareLinkCreateButton.IsEnabled = false;
        SetShareLinkStage(false);
    }

    /// <summary>
    /// Retry is ignored while uploading or when the last attempt recorded no server URL or file
    /// path. A send-flow request is rerun unchanged; otherwise the stored email and expiry repeat
    /// the plain upload.
    /// </summary>
    private void UploadPillRetryClicked(object? sender, RoutedEventArgs e)
    {
        if (_uploadInProgress)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(_uploadServerUrl) || string.IsNullOrWhiteSpace(_uploadFilePath))
        {
            return;
        }
        if (_shareUploadRequest is { FromSend: true } pendingRequest)
        {
            _ = StartInlineShareLinkUploadAsync(pendingRequest);
            return;
        }
        _ = StartShareLinkUploadAsync(_uploadServerUrl, _uploadFilePath, _uploadRecipientEmail, _uploadExpiryHours);
    }

    /// <summary>
    /// The URL is copied as shown; a window with no TopLevel passes a null clipboard to the helper,
    /// and the toast reports success or failure.
    /// </summary>
    private async void ShareLinkCopyUrlClicked(object? sender, RoutedEventArgs e)
    {
        var text = ShareLinkUrlTextBox.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var copied = await VellaTor.Launcher.Cross.Services.ClipboardCopy.TrySetTextAsync(TopLevel.GetTopLevel(this)?.Clipboard, text);
        ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T(copied ? "Main_UrlCopied" : "Main_CopyFailed"));
    }

    private async void ShareLinkRefreshEventsClicked(object? sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_shareLinkId))
        {
            return;
        }

        // Uses the text-box URL, unlike the pill's Open path; events load first and the list
        // refresh follows once they finish.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        await LoadShareLinkEventsAsync(serverUrl, _shareLinkId);
        await RefreshShareLinksAsync();
    }

    /// <summary>
    /// Every await is followed by IsStillCurrent, so results are dropped if the transfer context
    /// changed or the sheet moved to another link meanwhile. A failure at any step leaves the
    /// events panel as the caller set it.
    /// </summary>
    private async Task LoadShareLinkEventsAsync(string serverUrl, string linkId)
    {
        if (string.IsNullOrWhiteSpace(serverUrl) || _isClosing)
        {
            return;
        }

        // The context is captured before the first await so the later checks compare against the
        // state this call started in.
        var context = CaptureTransferContext();
        if (!IsStillCurrent())
        {
            return;
        }

        try
        {
            var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            // The token is resolved against the session candidate folders; a blank result makes
            // the client builder fall back to the folder-scoped client.
            var token = await _auth.ResolveFreshAccountAccessTokenAsync(apiBaseUrl, BuildSessionCandidateFolders());
            if (!IsStillCurrent())
            {
                return;
            }

            using var http = BuildAccountBearerClient(token, TimeSpan.FromSeconds(10), apiBaseUrl);
            // The link id is URI-escaped because it forms a path segment.
            using var resp = await http.GetAsync(apiBaseUrl + "/share-links/" + Uri.EscapeDataString(linkId) + "/events");
            if (!IsStillCurrent())
            {
                return;
            }

            if (!resp.IsSuccessStatusCode)
            {
                AppendLog($"[sharelink] events HTTP {(int)resp.StatusCode}");
                // 404/410 is the benign "no timeline / link gone" outcome; everything else
                // is a genuine failure, so forward it as a notice.
                if (ShareLinkEventsFailureIsDefect((int)resp.StatusCode))
                {
                    // The status code is part of the notice key, so each distinct failing status
                    // is grouped separately.
                    Telemetry.CaptureNotice(
                        $"Share-link events timeline did not load: HTTP {(int)resp.StatusCode}",
                        "sharelink",
                        $"sharelink-events-http-{(int)resp.StatusCode}");
                }
                return;
            }

            // Case-insensitive matching lets JSON properties bind regardless of the server's
            // casing.
            var data = await resp.Content.ReadFromJsonAsync<ShareLinkEventsResponse>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            if (data is null || !IsStillCurrent())
            {
                return;
            }

            // Each row prefixes a non-blank client IP with " from ", turns blank metadata into
            // null, and marks only "link_viewed" events (any case) as opening the recipient
            // dialog.
            var rows = data.Events.Select(ev => new ShareLinkEventViewModel
            {
                EventType = ev.EventType,
                TypeLocal = (Loc.T(ev.EventType) ?? ev.EventType),
                CreatedText = LauncherHelpers.FormatLocalDateTime(ev.CreatedAtUtc),
                ClientIp = string.IsNullOrWhiteSpace(ev.ClientIp) ? string.Empty : " from " + ev.ClientIp,
                MetadataJson = string.IsNullOrWhiteSpace(ev.MetadataJson) ? null : ev.MetadataJson,
                OpensRecipientDialog = string.Equals(ev.EventType, "link_viewed", StringComparison.OrdinalIgnoreCase)
            }).ToList();
            ShareLinkEventsList.ItemsSource = rows;
            ShareLinkEventsPanel.IsVisible = true;
        }
        catch (Exception ex)
        {
            // Errors that arrive after the view has moved on are dropped rather than logged.
            if (!IsStillCurrent())
            {
                return;
            }
            AppendLog("[sharelink] events error: " + ex.Message);
        }

        // Link ids are compared ignoring case, matching the other link-id checks here.
        bool IsStillCurrent()
            => IsCurrentTransferContext(context)
               && string.Equals(_shareLinkId, linkId, StringComparison.OrdinalIgnoreCase);
    }

    private void JoinWithLinkClicked(object? sender, RoutedEventArgs e)
    {
        OpenSignInDialog(preferLink: true);
    }

    /// <summary>
    /// Marks the status as a destination verdict so that editing the folder path clears it, and
    /// shows the folder row so the path can be fixed.
    /// </summary>
    private void ShowJoinDestinationError(string message)
    {
        JoinStatusTextBlock.Text = message;
        _joinStatusIsDestinationVerdict = true;
        JoinFolderRow.IsVisible = true;
    }

    private void JoinFolderPathChanged(object? sender, TextChangedEventArgs e)
    {
        // Other status messages, such as "resolving invite", stay while the user types.
        if (!_joinStatusIsDestinationVerdict)
        {
            return;
        }
        JoinStatusTextBlock.Text = string.Empty;
        _joinStatusIsDestinationVerdict = false;
    }

    /// <summary>
    /// With discardExisting false and the overlay open, only a non-null link replaces the text;
    /// status, folder path and preview are kept. Otherwise the overlay is fully reset, and the
    /// folder row is hidden for account-link attempts.
    /// </summary>
    private void OpenJoinFolderOverlay(string? prefilledUrl = null, bool isAccountLinkAttempt = false, bool discardExisting = true)
    {
        // Without discarding, an overlay already open keeps its state; only the link is filled in.
        if (!discardExisting && JoinFolderOverlay.IsVisible)
        {
            if (prefilledUrl is not null) JoinLinkTextBox.Text = prefilledUrl;
            return;
        }
        JoinWithLinkTitleText.Text = Loc.T(isAccountLinkAttempt ? "Main_JoinThisDevice" : "Main_JoinWithLinkTitle");
        JoinWithLinkSubtitleText.Text = Loc.T(isAccountLinkAttempt ? "Main_LinkDeviceSubtitle" : "Main_JoinWithLinkSubtitle");
        JoinLinkTextBox.Text = prefilledUrl ?? string.Empty;
        // An account-link attempt shows that the invite is being resolved instead of
        // staying blank.
        JoinStatusTextBlock.Text = isAccountLinkAttempt ? Loc.T("Main_ResolvingInvite") : string.Empty;
        _joinStatusIsDestinationVerdict = false;
        // Two different things, kept apart on purpose:
        //   _joinEntryPointDeclaredAccountLink - what the entry point assumed.
        //   _joinIsAccountLinkAttempt - what the panel actually shows and does. The
        //                  preflight can revise this (see ApplyJoinLinkScope); until it
        //                  does, it follows the entry point.
        _joinEntryPointDeclaredAccountLink = isAccountLinkAttempt;
        _joinIsAccountLinkAttempt = isAccountLinkAttempt;
        JoinFolderPathTextBox.Text = string.Empty;
        JoinFolderRow.IsVisible = !isAccountLinkAttempt;
        ResetJoinPreview();
        ApplyJoinStatusTone(error: false);
        JoinConfirmButton.IsEnabled = true;
        JoinFolderOverlay.IsVisible = true;
    }

    /// <summary>
    /// Reconciles the panel with the scope the server reports for the pasted link.
    /// </summary>
    private void ApplyJoinLinkScope(string? serverScope)
    {
        // The entry point's assumption is combined with the server-reported scope; if the
        // resulting flow matches what the panel shows, nothing changes and nothing is logged.
        var useAccountLinkFlow =
            InviteScopePolicy.IsAccountLinkJoin(_joinEntryPointDeclaredAccountLink, serverScope);
        if (useAccountLinkFlow == _joinIsAccountLinkAttempt)
        {
            return;
        }

        const string tag = "JOIN";
        DiagLog.Step(
            tag,
            $"server says this link is scope={serverScope}; " +
            $"treating it as {(useAccountLinkFlow ? "an account link" : "a folder invite")} " +
            $"(the entry point assumed {(_joinEntryPointDeclaredAccountLink ? "an account link" : "a folder invite")})");

        // Only the displayed flow changes; _joinEntryPointDeclaredAccountLink keeps the entry
        // point's assumption, so later scope reports are judged against the same starting point.
        _joinIsAccountLinkAttempt = useAccountLinkFlow;
        JoinWithLinkTitleText.Text = Loc.T(useAccountLinkFlow ? "Main_JoinThisDevice" : "Main_JoinWithLinkTitle");
        JoinWithLinkSubtitleText.Text = Loc.T(useAccountLinkFlow ? "Main_LinkDeviceSubtitle" : "Main_JoinWithLinkSubtitle");
        JoinFolderRow.IsVisible = !useAccountLinkFlow;
    }

    private void CloseJoinFolderOverlayClicked(object? sender, RoutedEventArgs e)
    {
        CloseJoinFolderOverlay();
        UpdateEmailReminderBanner();
    }

    /// <summary>
    /// Status, preview, tone, folder row and Confirm are reset, but the link and folder text are
    /// left; a discarding open clears those.
    /// </summary>
    private void CloseJoinFolderOverlay()
    {
        JoinStatusTextBlock.Text = string.Empty;
        ResetJoinPreview();
        ApplyJoinStatusTone(error: false);
        JoinFolderRow.IsVisible = true;
        JoinConfirmButton.IsEnabled = true;
        JoinFolderOverlay.IsVisible = false;
    }

    private async void JoinBrowseFolderClicked(object? sender, RoutedEventArgs e)
    {
        var current = JoinFolderPathTextBox.Text ?? string.Empty;
        // The picker starts at the typed folder if it exists, otherwise at the default folder.
        var startPath = Directory.Exists(current) ? current : LauncherHelpers.GetDefaultFolder();
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("Main_Picker_SelectLocalFolderForShared"),
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(startPath)
        });

        var folder = folders.FirstOrDefault();
        // A cancelled picker returns no folders, and nothing changes.
        if (folder is null)
        {
            return;
        }

        // Items without a local filesystem path are rejected with a log entry, a telemetry notice
        // and a toast, and the text box keeps its value.
        var localPath = folder.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(localPath))
        {
            DiagLog.Warn("JOIN", "folder picker returned no local path for '" + folder.Name + "'");
            Telemetry.CaptureNotice(
                "The folder picker returned an item with no usable local path, so Join had no destination to fill in.",
                FolderUpdatesRoute,
                "folder-picker-no-local-path-join");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Send_Reject_NoLocalPath", folder.Name));
            return;
        }

        JoinFolderPathTextBox.Text = localPath;
    }

    private async void JoinConfirmClicked(object? sender, RoutedEventArgs e)
    {
        // Single-flight guard for the Join attempt.
        if (_joinInFlight)
        {
            DiagLog.Step("JOIN", "ignored a second Join while one was still in flight");
            return;
        }
        _joinInFlight = true;
        _joinQaNonInteractive = false;
        try
        {
            await RunJoinConfirmAsync(sender, e);
        }
        finally
        {
            _joinInFlight = false;
        }
    }

    /// <summary>
    /// Runs the Join pass without taking the single-flight gate.
    /// </summary>
    private Task RunNestedJoinConfirmAsync()
    {
        // Neither checks nor sets _joinInFlight, so the gate stays with whichever run already
        // holds it.
        return RunJoinConfirmAsync(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Runs the Join pass while holding the single-flight gate, and clears the
    /// non-interactive switch when it ends.
    /// </summary>
    private async void StartQaJoinConfirmRun()
    {
        // Takes the gate without checking it and keeps the caller's non-interactive setting for
        // the run, clearing both when it ends.
        _joinInFlight = true;
        try
        {
            await RunJoinConfirmAsync(this, new RoutedEventArgs());
        }
        finally
        {
            _joinInFlight = false;
            _joinQaNonInteractive = false;
        }
    }

    /// <summary>
    /// Starts the guarded Join pass from an outside trigger; ignored while a Join is
    /// already in flight.
    /// </summary>
    private async void StartGuardedJoinConfirmRun()
    {
        // Same guard as the Confirm click, with the window as sender and the non-interactive
        // switch cleared before the run.
        if (_joinInFlight)
        {
            DiagLog.Step("JOIN", "ignored a second join start while one was still in flight");
            return;
        }

        _joinInFlight = true;
        _joinQaNonInteractive = false;
        try
        {
            await RunJoinConfirmAsync(this, new RoutedEventArgs());
        }
        finally
        {
            _joinInFlight = false;
        }
    }

    /// <summary>
    /// True only for a deliberate sign-out with no live session on a folder join; for example
    /// (true, false, false) gives true, while any live session or an account-link attempt gives
    /// false.
    /// </summary>
    internal static bool ShouldRecoverAccountBeforeFolderJoin(
        bool signedOutDeliberately, bool hasLiveAccountSession, bool isAccountLinkAttempt)
        => signedOutDeliberately && !hasLiveAccountSession && !isAccountLinkAttempt;

    internal static bool ShouldAutoSubmitRecoveredInvite(
        string? parkedOwnerUserId, string? restoredOwnerUserId)
    {
        // Both ids are trimmed and must be non-empty and match exactly, case included: " u1 " and
        // "u1" give true, "U1" and "u1" give false, and a null on either side gives false.
        var parked = parkedOwnerUserId?.Trim();
        var restored = restoredOwnerUserId?.Trim();
        return !string.IsNullOrEmpty(parked)
            && !string.IsNullOrEmpty(restored)
            && string.Equals(parked, restored, StringComparison.Ordinal);
    }
}
