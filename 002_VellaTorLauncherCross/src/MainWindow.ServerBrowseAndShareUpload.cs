/*
 * Builds the shell commands that install and enroll a relay server, keeps the server-folder
 * bindings, reports and restates the shared-folder browsing mode to the relay, and drives the
 * share-link upload UI. Share uploads are keyed by a generation number: BeginShareUpload
 * increments _shareUploadGeneration and returns it, and each later progress, finish, failure or
 * cancel call must bring that number back along with an unchanged account generation, or it is
 * ignored. Whether browsing is served comes from SharedFoldersServedNow, which reads the cached
 * FolderBrowsePlainState; that state's refreshes fetch each folder's e2e policy through
 * FetchFolderIsE2eAsync. Shell-menu requests are posted onto the UI thread and sent by verb to the
 * matching share or send routine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.FolderSharing;
using ShellActionRequest = VellaTor.Launcher.Cross.Services.ShellActions.ShellActionRequest;
using SettingsService = VellaTor.Launcher.Cross.Services.SettingsService;
using RelayEndpointResolver = VellaTor.Launcher.Cross.Services.RelayEndpointResolver;
using ShellActions = VellaTor.Launcher.Cross.Services.ShellActions;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    internal static (string Linux, string Windows) BuildServerInstallCommands(string rawServerUrl)
    {
        // The trailing slash is stripped so that appending "/downloads/..." does not produce a
        // double slash. Null becomes an empty string and falls through to the check, which rejects
        // it.
        var trimmed = (rawServerUrl ?? string.Empty).Trim().TrimEnd('/');
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var asked) &&
            asked.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            asked.IsDefaultPort &&
            (string.Equals(asked.IdnHost, "pelverel.example", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(asked.IdnHost, "www.pelverel.example", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(asked.IdnHost, "vellator.example", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(asked.IdnHost, "www.vellator.example", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(asked.IdnHost, "origin.pelverel.example", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(asked.IdnHost, "origin.vellator.example", StringComparison.OrdinalIgnoreCase)))
        {
            // Hosts are compared case-insensitively by IdnHost, so an internationalized spelling
            // of a listed host matches too.
            return ("curl -fsSL https://pelverel.example/downloads/install.sh | sudo sh",
                    "irm https://pelverel.example/downloads/install.ps1 | iex");
        }

        // The URL is placed inside single quotes in both commands and in the environment variable,
        // so it has to pass the pattern check first.
        var relayUrl = RequireSafeRelayUrl(trimmed);
        return (
            $"curl -fsSL '{relayUrl}/downloads/install.sh' | sudo VELLATOR_SERVER_URL='{relayUrl}' sh",
            $"$env:VELLATOR_SERVER_URL='{relayUrl}'; irm '{relayUrl}/downloads/install.ps1' | iex"
        );
    }

    /// <summary>
    /// The URL is trimmed but, unlike in BuildServerInstallCommands, its trailing slash is kept, so
    /// the pattern sees it as given. A URL that fails the check throws ArgumentException.
    /// </summary>
    internal static string BuildServerEnrollCommand(string inviteId, string secret, string rawServerUrl)
    {
        var relayUrl = RequireSafeRelayUrl((rawServerUrl ?? string.Empty).Trim());
        return $"vellator enroll {inviteId} {secret} '{relayUrl}'";
    }

    /// <summary>
    /// Null and empty are rejected before SafeRelayUrlPattern runs.
    /// </summary>
    internal static bool IsSafeRelayUrl(string url)
        => !string.IsNullOrEmpty(url) && SafeRelayUrlPattern.IsMatch(url);

    private static string RequireSafeRelayUrl(string url)
        => IsSafeRelayUrl(url)
            ? url
            : throw new ArgumentException("Relay URL is not safe to place in a command.", nameof(url));

    /// <summary>
    /// Trims whitespace, then slashes at both ends: " /team/docs/ " becomes "team/docs", and null
    /// becomes "".
    /// </summary>
    internal static string NormalizeServerPath(string path)
        => (path ?? string.Empty).Trim().Trim('/');

    /// <summary>
    /// Returns the first binding whose device id matches ordinally and whose normalized path equals
    /// the normalized input, so "a/b/" finds a binding stored as "/a/b". Null bindings, or a blank
    /// device id or path, give null.
    /// </summary>
    internal static ServerFolderBinding? MatchServerBinding(
        IEnumerable<ServerFolderBinding> bindings, string deviceId, string virtualPath)
    {
        if (bindings is null || string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(virtualPath))
        {
            return null;
        }

        var path = NormalizeServerPath(virtualPath);
        return bindings.FirstOrDefault(b =>
            string.Equals(b.DeviceId, deviceId, StringComparison.Ordinal) &&
            string.Equals(NormalizeServerPath(b.VirtualPath), path, StringComparison.Ordinal));
    }

    private ServerFolderBinding? FindServerBinding(string deviceId, string virtualPath)
        => MatchServerBinding(_serverBindings, deviceId, virtualPath);

    /// <summary>
    /// Upserts one binding and moves it to the front of the list, then persists settings and
    /// records analytics. A blank device id, path or folder id returns without saving anything.
    /// </summary>
    private void RecordServerBinding(string deviceId, string virtualPath, string folderId, string displayName)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(virtualPath) ||
            string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        var path = NormalizeServerPath(virtualPath);
        // Any earlier entry for the same device and normalized path is removed first, so bindings
        // recorded here stay unique per device and path.
        _serverBindings.RemoveAll(b =>
            string.Equals(b.DeviceId, deviceId, StringComparison.Ordinal) &&
            string.Equals(NormalizeServerPath(b.VirtualPath), path, StringComparison.Ordinal));
        // The path is stored already normalized, and the newest binding goes to index 0.
        _serverBindings.Insert(0, new ServerFolderBinding(deviceId, path, folderId, displayName));
        SaveSettings();
        ProductAnalytics.Capture("feature_used", new Dictionary<string, object?>
        {
            ["feature"] = "server_folder",
            ["action"] = "bound"
        });
    }

    /// <summary>
    /// Uses the last path segment as a display name. "team/docs/" gives "docs", while a blank or
    /// numeric last segment, as in "projects/42", falls back to "Server folder".
    /// </summary>
    private static string DeriveServerFolderName(string virtualPath)
    {
        var last = (virtualPath ?? string.Empty).Trim().Trim('/').Split('/').LastOrDefault();
        return !string.IsNullOrWhiteSpace(last) && !int.TryParse(last, out _) ? last! : "Server folder";
    }

    /// <summary>
    /// The secret half of an invite URL, parsed out of the fragment.
    /// </summary>
    private static string? ExtractInviteSecret(string? joinUrl)
    {
        if (string.IsNullOrWhiteSpace(joinUrl))
        {
            return null;
        }

        const string marker = "#secret=";
        var index = joinUrl.IndexOf(marker, StringComparison.Ordinal);
        if (index < 0)
        {
            return null;
        }

        // Takes everything after the marker up to the first '&'. "...#secret=abc&x=1" gives "abc".
        // A marker with nothing after it gives an empty string, not null.
        var secret = joinUrl[(index + marker.Length)..].Trim();
        var ampersand = secret.IndexOf('&');
        return ampersand < 0 ? secret : secret[..ampersand];
    }

    /// <summary>
    /// Created on first use and then reused, with FetchFolderIsE2eAsync as the function it uses to
    /// read each folder's flag.
    /// </summary>
    private FolderBrowsePlainState FolderBrowsePlain =>
        _folderBrowsePlainState ??= new FolderBrowsePlainState(FetchFolderIsE2eAsync, null);

    /// <summary>
    /// A folder counts only if it has an id, is not paused, its missing root is not parked, and no
    /// access-removal reason is set.
    /// </summary>
    private List<string> BrowseEligibleFolderIds() =>
        _folders
            .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderId) &&
                             !folder.Paused &&
                             !folder.RootMissingParked &&
                             folder.AccessRemovalReason == FolderAccessRemovalReason.None)
            .Select(folder => folder.FolderId)
            .ToList();

    /// <summary>
    /// Reads ServerUrlTextBox, an Avalonia control, so callers must be on the UI thread. The text
    /// is trimmed before it is resolved to an API base.
    /// </summary>
    private string CurrentRelayApiBase() =>
        RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim());

    /// <summary>
    /// Whether the shared-folder browse agent is serving right now: browsing is
    /// allowed, the device is signed in, there is at least one eligible folder
    /// (<see cref="BrowseEligibleFolderIds"/>) and the serving agent runs.
    /// Null while the answer cannot be settled yet.
    /// </summary>
    private bool? SharedFoldersServedNow()
    {
        // Checks run in order: the user's switch and window or session state first, then folder
        // eligibility, then which agent is meant to serve.
        if (!_allowSharedFolderBrowse || _isClosing || _signOutInProgress || !IsSignedIn)
        {
            return false;
        }
        var bound = BrowseEligibleFolderIds();
        if (bound.Count == 0)
        {
            return false;
        }

        // With remote access enabled, the answer is only whether that service runs. The browse
        // agent and the plain-state check are skipped.
        if (_remoteAccessEnabled)
        {
            return _remoteAccess.IsRunning;
        }

        if (_syncStoppedByUser || UploadLedgerStartup.BlocksFolderAgents || !_sharedFolderBrowse.IsRunning)
        {
            return false;
        }

        // The cached state decides and may give null until its facts for this relay and these
        // folders have been fetched.
        return FolderBrowsePlain.Plain(CurrentRelayApiBase(), bound);
    }

    /// <summary>
    /// Refreshes the folder facts the browse readout uses when due; repaints
    /// the Settings readout once a fetch lands.
    /// </summary>
    private void RefreshFolderBrowsePlainIfDue()
    {
        // Only one refresh is kept in flight. A pending _folderBrowsePlainRefresh makes this call
        // return at once.
        if (!_folderBrowsePlainRefresh.IsCompleted || _isClosing || _signOutInProgress || !IsSignedIn)
        {
            return;
        }

        var bound = BrowseEligibleFolderIds();
        var relay = CurrentRelayApiBase();
        if (bound.Count == 0 || relay.Length == 0)
        {
            return;
        }

        // The returned task is kept as the new gate whether or not it has already finished.
        var refresh = FolderBrowsePlain.RefreshIfDue(relay, bound, CaptureFolderE2eLifecycleToken());
        _folderBrowsePlainRefresh = refresh;
        if (!refresh.IsCompleted)
        {
            // The continuation runs on the thread pool after any outcome, including a fault, and
            // posts the Settings repaint back to the UI thread. It checks _isClosing again there
            // because the window may close in between.
            _ = refresh.ContinueWith(_ => Dispatcher.UIThread.Post(
                    () => { if (!_isClosing) { _settingsView.RefreshBrowseStatusReadout(); } }),
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// One folder's end-to-end encryption flag, read from the relay with the
    /// account bearer. Null when the relay could not settle the question.
    /// </summary>
    private async Task<bool?> FetchFolderIsE2eAsync(string relay, string folderId, CancellationToken cancellationToken)
    {
        // With no account token, the question is unanswered (null) rather than answered false.
        var claimToken = _auth.GetAccountAccessTokenForRelay(relay);
        if (string.IsNullOrWhiteSpace(claimToken))
        {
            return null;
        }

        try
        {
            using var http = _auth.BuildBearerClient(claimToken, TimeSpan.FromSeconds(10));
            using var response = await http.GetAsync(
                relay + "/folders/" + Uri.EscapeDataString(folderId) + "/e2e-policy", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The Exchange makes only the call that finds the flag at 0 send the notice. Later
                // failed reads return null quietly.
                if (Interlocked.Exchange(ref _folderBrowsePlainHttpReported, 1) == 0)
                {
                    Telemetry.CaptureNotice(
                        $"Shared-folder browse readout could not read a folder's e2e-policy (HTTP {(int)response.StatusCode}).",
                        "remote-browse",
                        "folder-browse-readout-e2e-policy-failed");
                }

                return null;
            }

            // Property names are matched case-insensitively. A null body gives null.
            var dto = await response.Content.ReadFromJsonAsync<FolderE2ePolicyDto>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                cancellationToken);
            return dto?.E2eEnabled;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Saves the chosen shared-folder browsing switch with a read-back. A
    /// failed save is announced to no one and reports false.
    /// </summary>
    private async Task<bool> ApplySharedFolderBrowseAsync(bool allowed)
    {
        if (_isClosing || _accountTeardownInProgress)
        {
            return false;
        }

        // SharedFolderBrowseChange gets three callbacks: a verified save of the new value, an
        // in-memory apply, and an async off-announcement to the relay. A false result means the
        // choice was not kept.
        if (!await SharedFolderBrowseChange.ApplyAsync(
                allowed,
                value => _receivedFolderSaveCoordinator.EnqueueVerifiedSave(() =>
                {
                    // Starts from the raw settings, or a fresh seed when there are none, and
                    // changes only AllowSharedFolderBrowse in a record copy.
                    var next = (_settingsService.Raw ?? ImmediateSettingsSeed()) with
                    {
                        AllowSharedFolderBrowse = value
                    };
                    // The concrete SettingsService saves through its own TrySaveRawAsync. Any
                    // other implementation goes through SaveWithReadbackAsync.
                    return _settingsService is SettingsService verified
                        ? verified.TrySaveRawAsync(next)
                        : SaveWithReadbackAsync(_settingsService, next);
                }),
                value =>
                {
                    _allowSharedFolderBrowse = value;
                    LogRemoteAccess(value
                        ? "Shared-folder browsing ON — folder members can browse this computer's shared folders."
                        : "Shared-folder browsing OFF — this computer serves no shared-folder browse.");
                    // The field is set before supervision runs, so the supervisor sees the new
                    // choice.
                    SuperviseSharedFolderBrowse();
                },
                async () =>
                {
                    // This is logged only when the relay accepted the statement.
                    if (await AnnounceSharedFolderBrowseOffAsync())
                    {
                        LogRemoteAccess("Shared-folder browsing OFF — the relay now refuses phones' folder requests for this computer.");
                    }
                }))
        {
            // While closing or tearing down the account, a failed save is expected and sends no
            // error.
            if (!_isClosing && !_accountTeardownInProgress)
            {
                Telemetry.CaptureError("Shared folder browsing choice was not saved; the switch was put back.");
            }

            return false;
        }

        var title = Loc.T("Main_ToastTitle_SharedFolderBrowse");
        // The toast has four cases: off; on and served (true); on but not served (false); and on
        // with the answer not yet known (null).
        var body = !allowed
            ? Loc.T("Main_SharedFolderBrowseOff")
            : (SharedFoldersServedNow() switch
            {
                true => Loc.T("Main_SharedFolderBrowseOn"),
                false => Loc.T("Main_SharedFolderBrowseOnIdle"),
                _ => Loc.T("Main_SharedFolderBrowseOnChecking")
            });
        ShowToast(title, body);
        return true;
    }

    /// <summary>
    /// True while this device has an account and the shared-folder browsing
    /// switch resolves to off: there is a decision to state to the relay and
    /// its phone sessions.
    /// </summary>
    private bool ShouldStateFoldersOff =>
        !_allowSharedFolderBrowse && !_isClosing && !_signOutInProgress && IsSignedIn &&
        !string.IsNullOrWhiteSpace(_deviceId);

    /// <summary>
    /// Keeps the relay told about a resting-off mode: fires a new off
    /// statement once the restatement interval has passed.
    /// </summary>
    private void RestateFoldersOffIfDue()
    {
        // Resetting the stamp to MinValue means that when the conditions next hold, the first
        // reconcile states off at once instead of waiting an interval.
        if (!ShouldStateFoldersOff)
        {
            _foldersOffStatedAtUtc = DateTimeOffset.MinValue;
            return;
        }

        // A new statement starts only when none is in flight and at least FoldersOffRestateEvery
        // has passed since the last stamp.
        if (_foldersOffStatement.IsCompleted &&
            DateTimeOffset.UtcNow - _foldersOffStatedAtUtc >= FoldersOffRestateEvery)
        {
            _foldersOffStatement = StateFoldersOffAsync();
        }
    }

    /// <summary>
    /// Starts an off statement unless one is already in flight, and returns it.
    /// </summary>
    private Task<bool> AnnounceSharedFolderBrowseOffAsync()
    {
        // An in-flight statement is shared, so a user toggle and a reconcile running together send
        // one request.
        if (!_foldersOffStatement.IsCompleted)
        {
            return _foldersOffStatement;
        }

        _foldersOffStatement = StateFoldersOffAsync();
        return _foldersOffStatement;
    }

    /// <summary>
    /// One statement attempt. True when the relay accepted it. A missing
    /// answer or a failure resets the restatement clock so the next reconcile
    /// retries; a 404 leaves the clock in place.
    /// </summary>
    private async Task<bool> StateFoldersOffAsync()
    {
        if (!ShouldStateFoldersOff)
        {
            return false;
        }

        var relay = CurrentRelayApiBase();
        var token = _auth.GetAccountAccessTokenForRelay(relay);
        if (relay.Length == 0 || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        // The stamp is set before the request, so the interval counts from the attempt. The
        // failure paths below set it back to MinValue to retry on the next reconcile.
        _foldersOffStatedAtUtc = DateTimeOffset.UtcNow;
        string failure;
        try
        {
            // The client is created once and reused for later statements.
            _foldersOffHttp ??= NewFoldersOffClient();
            var status = await SharedFolderBrowseListener.StateFoldersOffAsync(
                _foldersOffHttp,
                relay,
                _deviceId,
                token,
                CancellationToken.None);
            // Any 2xx counts as accepted and clears the consecutive-failure count.
            if (status is >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices)
            {
                _foldersOffFailures = 0;
                return true;
            }

            // A 404 keeps the stamp and is not counted as a failure, so the next try waits a full
            // interval.
            if (status == HttpStatusCode.NotFound)
            {
                return false;
            }

            // A null status clears the stamp but is not counted as a failure.
            if (status is null)
            {
                _foldersOffStatedAtUtc = DateTimeOffset.MinValue;
                return false;
            }

            failure = $"HTTP {(int)status}";
        }
        catch (Exception ex)
        {
            // Only the first throw in a run of failures is reported as an error. Later throws
            // count toward the notice below.
            if (_foldersOffFailures == 0)
            {
                Telemetry.CaptureError("Shared-folder browsing off: stating it to the relay threw.", ex);
            }

            failure = ex.GetType().Name;
        }

        _foldersOffStatedAtUtc = DateTimeOffset.MinValue;
        // The notice fires once, exactly when the fifth failure in a row is counted. A sixth does
        // not repeat it, and a success resets the count.
        if (++_foldersOffFailures == 5)
        {
            Telemetry.CaptureNotice(
                $"Shared-folder browsing is off, but the relay has not taken that statement 5 times in a row ({failure}); phones may still be offered this computer.",
                "remote-browse",
                "folder-browse-off-statement-failed");
        }

        return false;
    }

    /// <summary>
    /// A strict pooled relay client with a 10-second timeout.
    /// </summary>
    private static HttpClient NewFoldersOffClient()
    {
        var client = ClientVersionInfo.CreateStrictPooledRelayClient();
        client.Timeout = TimeSpan.FromSeconds(10);
        return client;
    }

    internal void ApplyConfirmedShareLinkRevocation(string linkId)
    {
        ApplyConfirmedShareLinkUnavailable(linkId, revoked: true);
    }

    /// <summary>
    /// The upload pill is retracted for this link even when it is not the link on the overlay. The
    /// overlay is cleared only when the ids match, compared case-insensitively.
    /// </summary>
    internal void ApplyConfirmedShareLinkUnavailable(string linkId, bool revoked)
    {
        if (_isClosing || string.IsNullOrWhiteSpace(linkId))
        {
            return;
        }

        var statusMessage = Loc.T(revoked ? "Main_LinkRevoked" : "Main_ShareLinkExpired");
        RetractUploadPillIfLinkRevoked(linkId);
        if (string.Equals(_shareLinkId, linkId, StringComparison.OrdinalIgnoreCase))
        {
            ApplyShareLinkRevokedUi();
            _shareLinkId = null;
            ShareLinkUrlTextBox.Text = string.Empty;
            ShareLinkEventsList.ItemsSource = null;
            ShareLinkStatusText.Text = statusMessage;
        }

        // The toast appears only when the Send view was actually showing this link's result.
        if (_manualSendView.RetireShareLinkResult(linkId))
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), statusMessage);
        }
    }

    /// <summary>
    /// The attempt and text are remembered so that RelocalizeShareUpload can redraw the warning in
    /// a new language.
    /// </summary>
    internal void ShowShareLinkRecoveryWarning(long attempt)
    {
        if (!IsCurrentShareUpload(attempt))
        {
            return;
        }

        _shareRecoveryWarningAttempt = attempt;
        _shareRecoveryWarningText = Loc.T("Main_ShareLinkRecoveryNotSaved");
        ShareLinkStatusText.Text = _shareRecoveryWarningText;
        ShareLinkStatusText.IsVisible = true;
    }

    /// <summary>
    /// True only when the composer is idle, set to a link destination, and its file, email, expiry
    /// and note all equal the request exactly.
    /// </summary>
    private bool MatchesShareUploadDraft(ShareUploadRequest request) =>
        !_manualSendView.IsSendInFlight &&
        _manualSendView.IsLinkDestination &&
        string.Equals(request.FilePath, _manualSendView.SelectedFilePath, StringComparison.Ordinal) &&
        string.Equals(request.RecipientEmail, _manualSendView.SelectedLinkEmail, StringComparison.Ordinal) &&
        request.ExpiryHours == _manualSendView.SelectedLinkExpiryHours &&
        string.Equals(request.NoteText, _manualSendView.Draft.Note.Text, StringComparison.Ordinal);

    /// <summary>
    /// Returns the new upload generation, which later UI callbacks must pass back. Zero means the
    /// upload was refused, either because the window is closing or because an upload is already
    /// running.
    /// </summary>
    internal long BeginShareUpload(ShareUploadRequest request, bool paintComposer)
    {
        if (_isClosing)
        {
            return 0;
        }
        if (_uploadInProgress || (paintComposer && _manualSendView.IsSendInFlight))
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Send_UploadAlreadyRunning"));
            return 0;
        }

        // Pre-increment, so a started upload never gets 0, the value IsCurrentShareUpload always
        // rejects.
        var generation = ++_shareUploadGeneration;
        _shareRecoveryWarningAttempt = 0;
        _shareRecoveryWarningText = null;
        // Capturing the account generation makes callbacks from this upload stale after the
        // account changes.
        _shareUploadAccountGeneration = _accountGeneration.Capture();
        _shareUploadRequest = request;
        _shareUploadOwnsComposer = paintComposer;
        _uploadFilePath = request.FilePath;
        _uploadFileName = Path.GetFileName(request.FilePath);
        _uploadServerUrl = request.ServerUrl;
        _uploadRecipientEmail = request.RecipientEmail;
        _uploadExpiryHours = request.ExpiryHours;
        ShareLinkFileNameText.Text = _uploadFileName;
        ShareLinkRecipientEmailTextBox.Text = request.RecipientEmail ?? string.Empty;
        // An expiry that is not in ShareLinkExpiryHourOptions makes IndexOf return -1, which
        // Math.Max turns into the first option.
        ShareLinkExpiryComboBox.SelectedIndex = Math.Max(0, Array.IndexOf(ShareLinkExpiryHourOptions, request.ExpiryHours));
        ShareLinkCreateButton.Tag = request.FilePath;
        _uploadInProgress = true;
        _uploadLastPct = 0;
        _shareLinkId = null;
        ShareLinkUrlTextBox.Text = string.Empty;
        ShareLinkEventsPanel.IsVisible = false;
        SyncShareLinkOverlayToCurrentState(keepCurrentUrl: true);
        if (paintComposer)
        {
            // Only a caller that owns the composer claims the inline retry and paints progress
            // there. Otherwise the pill alone shows it.
            OwnInlineShareRetry(request);
            _manualSendView.SetLinkUploadPending(Loc.TF("Main_UploadingPercent", 0));
            _manualSendView.SetLinkUploadProgress(0);
        }
        ShowUploadPill(UploadPillState.Uploading, 0);
        return generation;
    }

    private void OwnInlineShareRetry(ShareUploadRequest request)
    {
        _sendPanelTransferId = null;
        _inlineShareRetryRequest = request;
        _manualSendOperation = ManualSendOperation.ShareLink;
    }

    /// <summary>
    /// The failure is shown inline only when the composer is idle and the caller paints it.
    /// Otherwise it becomes a toast.
    /// </summary>
    internal void ReportShareLinkPreflightFailure(ShareUploadRequest request, bool paintComposer, string message)
    {
        if (!_manualSendView.IsSendInFlight && paintComposer)
        {
            OwnInlineShareRetry(request);
            _manualSendView.SetLinkResultError(message);
        }
        else
        {
            ShowToast(Loc.T("Main_ToastTitle_Link"), message);
        }
    }

    /// <summary>
    /// Zero is never current, and a newer upload, a closing window or a changed account all make an
    /// attempt stale.
    /// </summary>
    private bool IsCurrentShareUpload(long attempt) =>
        attempt != 0 &&
        attempt == _shareUploadGeneration &&
        !_isClosing &&
        _accountGeneration.IsCurrent(_shareUploadAccountGeneration);

    /// <summary>
    /// The sink carries the attempt number, so reports from a superseded upload are dropped by
    /// ApplyShareUploadProgress.
    /// </summary>
    private IProgress<int> ShareUploadProgress(long attempt) => new ShareUploadProgressSink(this, attempt);

    /// <summary>
    /// Tells the user that the current link upload is starting over.
    /// </summary>
    private void ShowShareUploadStartingOver(long attempt)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress)
        {
            return;
        }

        ShowLocalizedToast("Main_ToastTitle_Link", "Main_ShareLinkStartingOver");
    }

    /// <summary>
    /// Reports of 40, 30 and then 100 display as 40, 40 and 99. Returns false when the attempt is
    /// stale or no upload is running.
    /// </summary>
    internal bool ApplyShareUploadProgress(long attempt, int percent)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress)
        {
            return false;
        }

        // Progress never goes backwards and stays below 100 until completion.
        _uploadLastPct = Math.Max(_uploadLastPct, Math.Clamp(percent, 0, 99));
        ShareLinkStatusText.Text = Loc.TF("Main_UploadingPercent", _uploadLastPct);
        if (_shareUploadOwnsComposer)
        {
            _manualSendView.SetLinkUploadProgress(_uploadLastPct);
        }
        UpdateUploadPillProgress(_uploadLastPct);
        return true;
    }

    /// <summary>
    /// Sets 100 only here. The link id is kept on the pill so that AdvertiseFinishedLinkOnPill can
    /// offer it later.
    /// </summary>
    internal void CompleteShareUploadUi(long attempt, string linkId)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress)
        {
            return;
        }

        _uploadInProgress = false;
        _uploadLastPct = 100;
        // The finished link travels with the pill.
        _uploadPillLinkId = linkId;
        ShowUploadPill(UploadPillState.Done, 100);
    }

    /// <summary>
    /// The Send page showing a result is enough to hide the result's own
    /// advertisement. When the finish happens off that route, the pill
    /// advertises the finished link.
    /// </summary>
    internal bool AdvertiseFinishedLinkOnPill()
    {
        // Advertises only a finished pill that has a link, and not while the Send route is
        // showing.
        if (_uploadPillState != UploadPillState.Done || string.IsNullOrWhiteSpace(_uploadPillLinkId) ||
            Shell.CurrentRoute == SendRoute) // policy-exempt: comparing Shell.CurrentRoute, not navigating it
        {
            return false;
        }

        _uploadPillAdvertisesLink = true;
        UpdateUploadPillVisibility();
        return true;
    }

    /// <summary>
    /// The retry flag is kept in _uploadPillCanRetry so that relocalizing redraws the same choice.
    /// </summary>
    internal void FailShareUploadUi(long attempt, string message, bool showRetry = true, string? pillFailureText = null)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress)
        {
            return;
        }

        _uploadInProgress = false;
        _uploadPillCanRetry = showRetry;
        ShareLinkStatusText.Text = message;
        ShareLinkStatusText.IsVisible = true;
        ShareLinkCreateButton.IsEnabled = true;
        if (_shareUploadOwnsComposer)
        {
            _manualSendView.SetLinkUploadFailed(message, showRetry);
        }
        ShowUploadPill(UploadPillState.Failed, 0, showRetry, pillFailureText);
    }

    /// <summary>
    /// Cancelling hides the pill instead of showing it as failed. The composer still offers a
    /// retry.
    /// </summary>
    internal void CancelShareUploadUi(long attempt)
    {
        if (!IsCurrentShareUpload(attempt) || !_uploadInProgress)
        {
            return;
        }

        _uploadInProgress = false;
        HideUploadPill();
        ShareLinkStatusText.Text = Loc.T("Main_UploadCancelled");
        ShareLinkStatusText.IsVisible = true;
        ShareLinkCreateButton.IsEnabled = true;
        if (_shareUploadOwnsComposer)
        {
            _manualSendView.SetLinkUploadFailed(Loc.T("Main_UploadCancelled"), canRetry: true);
        }
    }

    /// <summary>
    /// The advertising flag is read before ShowUploadPill and restored afterwards for a finished
    /// pill.
    /// </summary>
    private void RelocalizeShareUpload()
    {
        if (_uploadPillState is { } state)
        {
            var pillWasAdvertising = _uploadPillAdvertisesLink;
            ShowUploadPill(state, _uploadLastPct, _uploadPillCanRetry);
            // A language switch keeps an advertising pill advertising.
            if (pillWasAdvertising && state == UploadPillState.Done)
            {
                _uploadPillAdvertisesLink = true;
                UpdateUploadPillVisibility();
            }
        }

        if (_uploadInProgress)
        {
            // Re-applying the current percent changes no numbers; it only redraws the text in the
            // new language.
            ApplyShareUploadProgress(_shareUploadGeneration, _uploadLastPct);
        }
        else if (IsCurrentShareUpload(_shareRecoveryWarningAttempt) &&
                 ShareLinkStatusText.IsVisible &&
                 string.Equals(ShareLinkStatusText.Text, _shareRecoveryWarningText, StringComparison.Ordinal))
        {
            // Redrawn only while that attempt is still current and the status still shows the old
            // warning text, so a newer message is not overwritten.
            ShowShareLinkRecoveryWarning(_shareRecoveryWarningAttempt);
        }
    }

    /// <summary>
    /// Incrementing the generation makes any callback from a running upload stale, then clears all
    /// upload fields and hides the pill and overlay.
    /// </summary>
    private void ResetShareUploadUi()
    {
        _shareUploadGeneration++;
        _shareRecoveryWarningAttempt = 0;
        _shareRecoveryWarningText = null;
        _uploadInProgress = false;
        _uploadLastPct = 0;
        _uploadPillCanRetry = true;
        _shareUploadOwnsComposer = false;
        _shareUploadRequest = null;
        _inlineShareRetryRequest = null;
        _uploadFilePath = _uploadFileName = _uploadServerUrl = _uploadRecipientEmail = null;
        _shareLinkId = null;
        HideUploadPill();
        ShareLinkOverlay.IsVisible = false;
        ShareLinkUrlTextBox.Text = string.Empty;
    }

    private void InitializeShellActions()
    {
        if (App.StartedForShellAction)
        {
            // Started for a shell action: open minimized without taking focus.
            ShowActivated = false;
            // Minimizing on Opened keeps a window started by a shell action out of the way.
            Opened += (_, _) => WindowState = WindowState.Minimized;
        }
        // The transport delivers notifications off the UI thread; the launcher
        // reaches into window state, so marshal explicitly.
        Action<ShellActionRequest> sink = request => Dispatcher.UIThread.Post(
            () => _ = RunShellActionAsync(request), DispatcherPriority.Background);
        // The sink posts at Background priority, and each request runs as its own fire-and-forget
        // task.
        App.SetShellActionSink(sink);
        InitializeShellSend();
        // A language switch refreshes the shell menu so its labels follow it.
        Action relocalizeMenu = () => QueueShellMenuRefresh();
        Loc.Instance.CultureChanged += relocalizeMenu;
        // Release both hooks when the window closes so the app-lifetime
        // delegates do not keep this instance alive.
        Closed += (_, _) =>
        {
            App.ReleaseShellActionSink(sink);
            Loc.Instance.CultureChanged -= relocalizeMenu;
        };
        // Also queues one menu refresh now, so the labels match the current language before any
        // switch.
        Dispatcher.UIThread.Post(relocalizeMenu, DispatcherPriority.Background);
    }

    /// <summary>
    /// One queued shell action, run the way the interactive route runs it — the
    /// menus are alternative entry points to existing behavior, not new
    /// behavior. Failures get exactly one telemetry event and one toast.
    /// </summary>
    private async Task RunShellActionAsync(ShellActionRequest request)
    {
        if (_isClosing)
        {
            return;
        }

        DiagLog.Step("SHELL", $"{request.Verb} for {request.Paths.Count} item(s)");
        try
        {
            // An unrecognized verb does nothing and shows no message.
            switch (request.Verb)
            {
                case "link":
                    await ShareViaLinkFromShellAsync(request.Paths);
                    break;
                case "send":
                    await SendFromShellAsync(request);
                    break;
                case "clip":
                    await SendClipboardFromShellAsync(request);
                    break;
                case "folder":
                    await ShareFolderFromShellAsync(request);
                    break;
                case "signin":
                    SignInFromShell();
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // One stable fingerprint per kind of file problem, and a toast that
            // says why.
            DiagLog.Fail("SHELL", request.Verb, $"file could not be read ({ex.GetType().Name})", null);
            Telemetry.CaptureNotice($"Right-click menu action '{request.Verb}' could not read the file: {ex.GetType().Name}",
                "shell-action", "shell-action-file-unreadable-" + ex.GetType().Name);
            // The file-read failure gets the verb's failure title with a generic unreadable-file
            // message.
            ShowShellActionResult(FailedTitleFor(request.Verb), Loc.T("Shell_Link_Unreadable"), isError: true);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SHELL", request.Verb, $"unexpected failure ({ex.GetType().Name})", null);
            Telemetry.CaptureNotice($"Right-click menu action '{request.Verb}' failed unexpectedly: {ex.GetType().Name}",
                "shell-action", "shell-action-unexpected-" + ex.GetType().Name);
            ShowShellActionResult(FailedTitleFor(request.Verb), Loc.T("Shell_Action_Unexpected"), isError: true);
        }
    }

    /// <summary>
    /// Verbs not listed here, including "link" and "signin", use the link failure title.
    /// </summary>
    private static string FailedTitleFor(string verb) => Loc.T(verb switch
    {
        "send" => "Shell_Send_FailedTitle",
        "clip" => "Shell_Clip_FailedTitle",
        "folder" => "Shell_Folder_FailedTitle",
        _ => "Shell_Link_FailedTitle"
    });

}
