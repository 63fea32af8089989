using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private void RenderPendingInvitationSurfaces()
    {
        if (_isClosing)
        {
            return;
        }

        RenderContactBook();
        var drawer = FolderAccessDrawerHost;
        // Only an open drawer that is neither loading nor submitting is reconciled. This keeps a
        // reload from replacing a model that is still in flight.
        if (drawer is not { IsVisible: true, IsLoading: false, IsSubmitting: false }
            || drawer.Model is not { } opened)
        {
            return;
        }

        var snapshot = _contactStore.Current;
        // Folder ids are matched case-insensitively. If the folder has left the snapshot, the
        // drawer is left as it is.
        var folder = snapshot.Folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, opened.FolderId, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
        {
            return;
        }

        var pending = _outgoingInvitations.Read(folder.FolderId);
        var pendingSet = PendingFolderInvitations.For(
            folder,
            pending.Items,
            learnedUtc: default,
            _verifiedUserId,
            _accountEmail);
        // Each pending row becomes a string key. A member's key carries ":full" when the accept
        // hit a full folder, so a change in that flag alone still counts as a difference.
        // Invitations are keyed by InviteId.
        var stagedRows = pendingSet.Memberships.Select(person =>
                "member:" + person.ContactUserId
                           + (person.TriedToAcceptWhenFull ? ":full" : string.Empty))
            .Concat(pendingSet.Invitations.Select(invite => "invite:" + invite.InviteId))
            .ToHashSet(StringComparer.Ordinal);
        var openedRows = opened.People.Where(person => person.IsPending).Select(person =>
            person.IsInvitation
                ? "invite:" + person.InviteId
                : "member:" + person.ContactUserId + (person.TriedToAcceptWhenFull ? ":full" : string.Empty));
        // SetEquals ignores order and duplicates. When the rows match, only the warning is
        // refreshed and the drawer is not reloaded.
        if (stagedRows.SetEquals(openedRows))
        {
            drawer.SetPendingInvitationsWarning(folder.IsOwner ? PendingInvitationWarning(pending) : null);
            return;
        }
        // Reloading would throw away the user's staged edits. Instead, the drawer only shows a
        // warning that the invitations changed.
        if (drawer.HasStagedChanges)
        {
            drawer.SetPendingInvitationsWarning("Invitations_Changed");
            return;
        }

        drawer.Load(
            FolderAccessViewModel.FromFolder(
                folder,
                opened.Devices.ToArray(),
                snapshot.Contacts.ToDictionary(contact => contact.ContactUserId,
                    contact => contact.DisplayLabel,
                    StringComparer.Ordinal),
                ResolveCurrentFolderActionPolicy(folder.FolderId, hasReceivedChanges: false),
                opened.People.FirstOrDefault(person => person.IsHighlighted)?.ContactUserId,
                pending.Items,
                ContactNameDirectory.BuildEmails(snapshot.Contacts),
                ResolveFolderDisplayLabel(folder.FolderId, folder.DisplayName)));
        drawer.SetPendingInvitationsWarning(folder.IsOwner ? PendingInvitationWarning(pending) : null);
    }

    // ============================================================
    // PEER PRESENCE
    // ============================================================

    // Every peer surface judges presence through the one Core policy over this
    // device's estimate of one shared time base; the age never rides between
    // launchers. A clock ticks so the relative rendering ("10m
    // ago") keeps advancing against the last reading between roster polls.
    private void StartPresenceClock()
    {
        _presenceClock.Tick += (_, _) =>
        {
            if (_isClosing)
            {
                return;
            }
            var now = DateTimeOffset.UtcNow;
            var generation = _accountGeneration.Capture();
            EnsurePresenceGeneration(generation);
            RefreshAllPeerPresence(now);
            // At most one account poll runs at a time. The next due time is advanced before the
            // poll starts, so later ticks do not launch a second one while the first is pending.
            if (_presencePollCts is null && now >= _nextPresencePollUtc && !_signOutInProgress)
            {
                _nextPresencePollUtc = now + DevicePresencePolicy.RosterRefreshInterval;
                _ = PollPresenceAsync(generation);
            }
        };
        _presenceClock.Start();
        // Closing the window stops the clock and cancels both flights, so no reading lands after
        // teardown.
        Closed += (_, _) =>
        {
            _presenceClock.Stop();
            _presencePollCts?.Cancel();
            _presenceFolderCts?.Cancel();
        };
    }

    private void EnsurePresenceGeneration(long generation)
    {
        if (generation == _presenceGeneration)
        {
            return;
        }
        // A new account generation cancels both flights, clears every fact and resets the backoff.
        // Setting the next poll to MinValue makes the next tick poll at once.
        _presencePollCts?.Cancel();
        _presenceFolderCts?.Cancel();
        _presenceFacts.Clear();
        _lastPresenceReadUtc = DateTimeOffset.MinValue;
        _lastRelayPathStatus = NetworkPathStatus.Unknown;
        _relayUnreachableProbeStartedUtc = null;
        _presenceGeneration = generation;
        _presencePollSchedule.Reset();
        _nextPresencePollUtc = DateTimeOffset.MinValue;
        // Coherence is updated on the UI thread, after the reset above.
        Dispatcher.UIThread.Post(UpdateThisDeviceCoherence);
    }

    private void ObserveAccountPresence(
        IEnumerable<AccountDeviceInfo> devices,
        DateTimeOffset learnedUtc,
        TimeSpan? serverClockOffset)
    {
        EnsurePresenceGeneration(_accountGeneration.Capture());
        _presenceFacts.ObserveServerClock(serverClockOffset);
        foreach (var device in devices)
        {
            if (device.IsRevoked)
            {
                _presenceFacts.Remove(device.DeviceId);
            }
            else
            {
                ObservePresenceFact(device.DeviceId, device.LastSeenAtUtc, learnedUtc);
            }
        }
        // A read that missed the stale edge proves the roster was answered.
        if (!DevicePresencePolicy.IsKnowledgeStale(learnedUtc, DateTimeOffset.UtcNow))
        {
            ObserveRosterReachability(learnedUtc);
        }
    }

    private void ObservePresenceFact(string id, DateTimeOffset heartbeatUtc, DateTimeOffset learnedUtc) =>
        _presenceFacts.Observe(id, heartbeatUtc, learnedUtc);

    // One account poll per tick at most; the flight token lets sign-out and a
    // generation break cancel a read whose answer would describe the ended session.
    private async Task PollPresenceAsync(long generation)
    {
        var server = Services.RelayEndpointResolver.ResolveApiBaseUrl(
            _settingsView.CommittedServerUrl.Trim().TrimEnd('/'));
        if (!Uri.TryCreate(server, UriKind.Absolute, out _))
        {
            return;
        }

        var flight = new CancellationTokenSource();
        try
        {
            _presencePollCts = flight;
            var auth = _auth;
            var owner = CaptureTransferContext();
            bool? accountReadSucceeded = null;
            string? failure = null;
            var token = await Task.Run(() =>
                auth?.TryGetAccessToken(out var value) == true ? value : null);
            // The token is fetched on a pool thread. The flight is rechecked afterwards, because
            // the session or server may have changed during the await.
            if (!IsCurrentPresenceFlight(flight, generation, owner, server)
                || string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(token))
            {
                // Only a flight that still owns the slot clears it. A newer flight keeps its own
                // reference.
                if (ReferenceEquals(_presencePollCts, flight))
                {
                    _presencePollCts = null;
                }
                return;
            }
            try
            {
                // The service is created per poll with the server this flight resolved, and it is
                // passed on to the folder reads.
                var service = new InviteService(server, string.Empty, line => AppendLog(line));
                // One read learns "now" for every fact it carries.
                var learned = DateTimeOffset.UtcNow;
                InviteResult<AccountDevicesResponse> result;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(flight.Token))
                {
                    // The presence budget is much shorter than the general HTTP timeout so
                    // one stalled read does not hold the next roster refresh hostage. Only
                    // this poll's deadline converts into a returned failure; sign-out keeps
                    // ending the wait outright.
                    timeout.CancelAfter(DevicePresencePolicy.RosterPollTimeout);
                    try
                    {
                        result = await service.GetMyDevicesAsync(token, timeout.Token, forceRefresh: false)
                            .ConfigureAwait(true);
                    }
                    catch (OperationCanceledException) when (timeout.IsCancellationRequested
                                                            && !flight.IsCancellationRequested)
                    {
                        result = InviteResult<AccountDevicesResponse>.Fail(
                            InviteFailureReason.ServerUnreachable, "timeout");
                    }
                }
                // A reading answered for the previous session must not reach this one.
                if (!IsCurrentPresenceFlight(flight, generation, owner, server))
                {
                    return;
                }
                accountReadSucceeded = result.IsSuccess && result.Value is not null;
                // The reason is kept for the finally block. EndPresenceFlight there records the
                // failure and backs off the next poll.
                if (!accountReadSucceeded.Value)
                {
                    failure = result.FailureReason.ToString();
                    return;
                }
                // The verified email is read on a pool thread, so the flight must be checked again
                // before the answer is used.
                var currentIdentity = await Task.Run(() =>
                    auth?.TryGetCurrentVerifiedEmail(out var email) == true ? email : null);
                if (!IsCurrentPresenceFlight(flight, generation, owner, server))
                {
                    return;
                }
                // The roster and every folder-roster read below are identity facts about one
                // account. A refresh answer for a retained credential whose identity has moved
                // on is a correct answer about an account this window no longer represents;
                // observing it would repopulate the cleared facts and surface folder members as
                // account devices, behind the signed-out screen.
                if (!ManualTransferTargetPolicy.IsRosterOwnedByAnyKnownIdentity(
                        result.Value!.UserId, _verifiedUserId, currentIdentity))
                {
                    return;
                }
                ObserveAccountPresence(result.Value!.Devices, learned, result.Value.ServerClockOffset);
                var accountIds = result.Value!.Devices
                    .Where(d => !d.IsRevoked)
                    .Select(d => d.DeviceId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Ending the flight here frees the poll slot and records the success before the
                // folder reads start. The call in the finally block then returns early, because
                // _presencePollCts no longer refers to this flight.
                EndPresenceFlight(flight, accountReadSucceeded, failure);
                if (IsCurrentPresenceFlight(flight, generation, owner, server))
                {
                    // The folder reads are started without awaiting them. They carry the same
                    // generation, owner and server, so a session change stops them between
                    // folders.
                    _ = PollFolderRostersAsync(server, service, generation, owner, accountIds);
                    // The account's pending join requests are offered for approval in the same pass.
                    _ = MaybePromptPendingJoinAsync(service, server, token, flight.Token,
                        () => IsCurrentPresenceFlight(flight, generation, owner, server));
                }
                return;
            }
            catch (OperationCanceledException) when (flight.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Telemetry.CaptureError("Presence observation failed", ex);
                return;
            }
            finally
            {
                EndPresenceFlight(flight, accountReadSucceeded, failure);
            }
        }
        finally
        {
            flight?.Dispose();
        }
    }

    /// <summary>
    /// Only the flight still held in _presencePollCts may clear the slot or reschedule. A cancelled
    /// flight skips scheduling, since sign-out or a generation break has already reset the
    /// schedule.
    /// </summary>
    private void EndPresenceFlight(CancellationTokenSource flight, bool? accountReadSucceeded, string? failure)
    {
        if (!ReferenceEquals(_presencePollCts, flight))
        {
            return;
        }
        _presencePollCts = null;
        if (flight.IsCancellationRequested)
        {
            return;
        }
        SchedulePresencePoll(accountReadSucceeded, failure);
    }

    private async Task PollFolderRostersAsync(
        string server,
        InviteService service,
        long generation,
        TransferOperationContext owner,
        HashSet<string> accountIds)
    {
        // Deliberately not linked to the account flight: the gap between them is the
        // transport liveness check, and this flight's outcome must not disturb the
        // reachability ladder that read almost armed.
        if (_presenceFolderCts is not null)
        {
            return;
        }
        // This token is the overall budget for every folder in one pass: twice the single-read
        // timeout. Each folder read also gets its own RosterPollTimeout.
        var flight = new CancellationTokenSource(DevicePresencePolicy.RosterPollTimeout * 2);
        try
        {
            _presenceFolderCts = flight;
            try
            {
            var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // ToArray takes a copy, so changes to the dictionary during the awaits below do not
            // disturb this loop.
            foreach (var (folderId, folderSettings) in _folderSubscriptionSnapshots.ToArray())
            {
                if (!IsCurrentPresenceFlight(flight, generation, owner, server))
                {
                    return;
                }
                if (FolderAutoUpdatePolicy.EnabledDeviceIds(folderSettings).Length == 0)
                {
                    // Nothing in this folder enables automatic updates, so it is off by
                    // the Auto-update definition and not read for presence; the catch-up
                    // grace step treats the same set as an empty one.
                    continue;
                }
                // A subscription with no matching local folder has no path for a folder token, so
                // it is skipped.
                var folder = _folders.FirstOrDefault(f => f.FolderId == folderId);
                if (folder == null)
                {
                    continue;
                }
                var folderToken = await _auth!.GetFolderAccessTokenForRelayAsync(
                    folder.LocalPath, server);
                if (!IsCurrentPresenceFlight(flight, generation, owner, server)
                    || string.IsNullOrWhiteSpace(folderToken))
                {
                    continue;
                }
                var folderLearned = DateTimeOffset.UtcNow;
                InviteResult<FolderDevicesResponse> result;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(flight.Token))
                {
                    timeout.CancelAfter(DevicePresencePolicy.RosterPollTimeout);
                    try
                    {
                        result = await service.GetFolderDevicesAsync(
                            folderId, folderToken, timeout.Token, forResync: true, forceRefresh: false)
                            .ConfigureAwait(true);
                    }
                    catch (OperationCanceledException) when (timeout.IsCancellationRequested
                                                             && !flight.IsCancellationRequested)
                    {
                        // A single folder read that hits its own deadline skips only that folder.
                        // The rest are still read while the overall budget lasts.
                        continue;
                    }
                }
                if (!IsCurrentPresenceFlight(flight, generation, owner, server))
                {
                    return;
                }
                if (result.IsSuccess && result.Value is not null)
                {
                    // The same read's offset anchors its facts, account and helper alike.
                    _presenceFacts.ObserveServerClock(result.Value.ServerClockOffset);
                    foreach (var member in result.Value.Devices.Where(d => !d.IsRevoked))
                    {
                        // Account devices carry the authoritative reading above; folder-only
                        // memberships contribute what they can.
                        if (!accountIds.Contains(member.DeviceId))
                        {
                            ObservePresenceFact(member.DeviceId, member.LastSeenAtUtc, folderLearned);
                            covered.Add(member.DeviceId);
                        }
                    }
                }
            }
                return;
            }
            catch (OperationCanceledException)
            {
                // A superseded restart (flight not ours) or a signed-out generation leaves
                // the presence it started with rather than reporting stale success.
                return;
            }
            catch (Exception ex)
            {
                Telemetry.CaptureError("Presence folder roster observation failed", ex);
                return;
            }
            finally
            {
                if (ReferenceEquals(_presenceFolderCts, flight))
                {
                    _presenceFolderCts = null;
                }
            }
        }
        finally
        {
            flight?.Dispose();
        }
    }

    /// <summary>
    /// All of these must hold for a reply to be used: the flight is not cancelled, the generation
    /// and transfer owner are current, the verified user matches, and the committed server still
    /// resolves to the same API base. Changing the server setting therefore invalidates any reads
    /// in progress.
    /// </summary>
    private bool IsCurrentPresenceFlight(
        CancellationTokenSource flight,
        long generation,
        TransferOperationContext owner,
        string server)
    {
        return !flight.IsCancellationRequested
               && _accountGeneration.IsCurrent(generation)
               && IsCurrentTransferContext(owner)
               && string.Equals(_verifiedUserId, owner.OwnerAccountId, StringComparison.Ordinal)
               && string.Equals(
                   Services.RelayEndpointResolver.ResolveApiBaseUrl(
                       _settingsView.CommittedServerUrl.Trim().TrimEnd('/')),
                   server,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null result comes from a poll that ended before reading, for example with no token. It
    /// counts as neither success nor failure but still sets the next due time.
    /// </summary>
    private void SchedulePresencePoll(bool? accountReadSucceeded, string? failure)
    {
        if (accountReadSucceeded == true)
        {
            _presencePollSchedule.RecordSuccess();
        }
        else if (accountReadSucceeded is false && _presencePollSchedule.RecordFailure())
        {
            // Persists across restarts: "the relay used to answer" is exactly the
            // questionable server a production reader needs to see.
            AppendLog($"[presence] Device roster unreachable ({failure}); presence shows unknown and polling backs off.");
            Telemetry.CaptureNotice(
                $"Presence poll cannot read the device roster ({failure}); peers show unknown until it recovers.",
                "launcher-presence",
                "presence-poll-roster-unreachable",
                failure ?? "unknown");
        }
        _nextPresencePollUtc = DateTimeOffset.UtcNow + _presencePollSchedule.NextDelay();
    }

    // The same policy renders the Devices cards, the Send targets, the clipboard
    // picker, and the per-folder chips, so one watched device never shows different
    // verdicts in different places.
    private (bool Online, string Text, string Label, IBrush Color) PresenceFor(
        string deviceId, DateTimeOffset now)
    {
        var fact = _presenceFacts.Get(deviceId);
        return DeviceViewModel.FormatPresence(fact.HeartbeatUtc, fact.LearnedUtc, now);
    }

    private (bool Online, string Text, string Label, IBrush Color) DisplayedPresenceFor(
        string deviceId,
        DateTimeOffset now)
    {
        // While the server is shown as unreachable, every peer is formatted as if it had never
        // been observed, whatever facts are stored.
        if (!_shownServerUnreachable)
        {
            return PresenceFor(deviceId, now);
        }
        return DeviceViewModel.FormatPresence(DateTimeOffset.MinValue, DateTimeOffset.MinValue, now);
    }

    // Fresh measurements can change the derived online boundary with no roster
    // poll near; every surface refreshes from the one policy, never its polled
    // copy.
    private void RefreshAllPeerPresence(DateTimeOffset now)
    {
        RefreshDevicesPresence(now);
        RefreshSendPresence(now);
        RefreshClipboardPresence(now);
        RefreshFolderPresence(now);
    }

    private void RefreshDevicesPresence(DateTimeOffset now)
    {
        foreach (var device in _devices)
        {
            var (online, text, label, color) = DisplayedPresenceFor(device.DeviceId, now);
            device.IsOnline = online;
            device.StatusText = text;
            device.StatusLabel = label;
            device.StatusColor = color;
        }
        _devicesView.RefreshPresenceSummary();
    }

    private void RefreshSendPresence(DateTimeOffset now)
    {
        if (_qaSendRosterFixture)
        {
            return;
        }
        foreach (var target in _manualTransferTargets)
        {
            var (online, text, label, color) = DisplayedPresenceFor(target.DeviceId, now);
            target.IsOnline = online;
            target.StatusText = text;
            target.StatusLabel = label;
            target.StatusColor = color;
        }
    }

    // IsSelected/IsEnabled survive the rebuild so a background poll cannot
    // silently cancel the sender's explicit targets.
    private void RefreshClipboardPresence(DateTimeOffset now)
    {
        // The previous flag is restored rather than cleared, so a refresh made during an outer
        // reconcile leaves that outer state in place.
        var wasReconciling = _clipboardReconciling;
        _clipboardReconciling = true; // not user toggles
        try
        {
            foreach (var device in _clipboardDevices)
            {
                var (online, text, _, color) = DisplayedPresenceFor(device.DeviceId, now);
                device.IsOnline = online;
                device.StatusText = text;
                device.StatusColor = color;
            }
        }
        finally
        {
            _clipboardReconciling = wasReconciling;
        }
    }

    private void RefreshFolderPresence(DateTimeOffset now)
    {
        if (_qaDeviceRosterFixture is null)
        {
            RefreshDeviceFolderCounts();
        }
        foreach (var folder in _folderViewModels)
        {
            folder.RefreshRelativeTime();
            // Presence mirrors into the dots: liveness is Online, a known non-response
            // is Offline, and no observation is Unknown. The relative-time text keeps its
            // "Not received yet" wording for a device the folder never heard from; only the
            // dot is indeterminate there.
            foreach (var chip in folder.DeviceChips)
            {
                // The labels are matched exactly. Any label other than ONLINE or OFFLINE shows as
                // Unknown.
                var presence = chip.IsThisDevice
                    ? DevicePresence.Online // this device is always running, by definition
                    : DisplayedPresenceFor(chip.DeviceId, now).Label switch
                    {
                        "ONLINE" => DevicePresence.Online,
                        "OFFLINE" => DevicePresence.Offline,
                        _ => DevicePresence.Unknown
                    };
                chip.UpdatePresence(presence);
            }
            // Refresh the "(x of y devices online)" parenthetical from the same one
            // policy, against the reading the chips were just rendered from.
            if (_folderSubscriptionSnapshots.TryGetValue(folder.FolderId, out var settings))
            {
                var enabledTargets = settings.Devices.Where(d => d.Enabled).ToArray();
                // The count summary appears only when more than one device is enabled. This device
                // counts as online unless the server is shown as unreachable. For example, with 3
                // enabled devices, where this one and one peer are online, the count is 2 of 3.
                if (enabledTargets.Length > 1)
                {
                    var onlineCount = enabledTargets.Count(d => string.Equals(d.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)
                        ? !_shownServerUnreachable
                        : DisplayedPresenceFor(d.DeviceId, now).Online);
                    folder.DeviceSummary = FolderDeviceCountSummary(enabledTargets.Length, onlineCount);
                    RefreshRequiredPeerPresence(folder, now);
                }
            }
        }
    }

    private void ObserveRosterReachability(DateTimeOffset learnedUtc)
    {
        _lastPresenceReadUtc = learnedUtc;
        // A roster answer alone does not mark the relay healthy while the path is known to be
        // unhealthy or degraded to direct. The read time above is still recorded.
        if (_lastRelayPathStatus is NetworkPathStatus.RelayUnhealthy || _lastRelayDegradedDirect)
        {
            return;
        }
        Shell.SetRelayHealthStatus(
            true,
            () => Loc.T("Shell_RelayHealthy"),
            compareSettings: false,
            logTitle: null,
            logDetail: null);
        ClearRelayUnreachablePresented();
        _consecutiveRelayConnectivityFailures = 0;
        // Clearing the failure count and the next probe time means a later failure starts its
        // ladder from the beginning.
        _nextRelayHealthProbeUtc = DateTimeOffset.MinValue;
        WakeIdentityRevalidation();
    }

    // ============================================================
    // PUBLIC IP
    // ============================================================

    // Clipboard injection point for tests; production copies through the window's clipboard.
    internal Func<string, Task<bool>>? PublicIpClipboardOverride { get; set; }

    internal string? LastPublicIp => _lastPublicIp;

    private void InitializePublicIpDisplay()
    {
        _publicIpHomeButton = _dashboard.FindControl<Button>("PublicIpHomeButton")!;
        _publicIpHomeText = _dashboard.FindControl<TextBlock>("PublicIpHomeText")!;
        _publicIpHomeButton.Click += (_, _) => _ = CopyPublicIpAsync();
        Shell.PublicIpFooterButton.Click += (_, _) => _ = CopyPublicIpAsync();
        RenderPublicIp();
    }

    private void SetPublicIp(string? ip, string? country)
    {
        // The label belongs to the exact address, so a country without a current IP
        // is dead: it must not survive into the next IP or a later reset to nothing.
        country = ip is null ? null : country;
        // An unchanged address and country keep any "Copied" feedback that is showing.
        if (string.Equals(_lastPublicIp, ip, StringComparison.Ordinal)
            && string.Equals(_lastPublicIpCountry, country, StringComparison.Ordinal))
        {
            return;
        }
        _lastPublicIp = ip;
        _lastPublicIpCountry = country;
        // A new address ends the "Copied" feedback, so that text never stands for an address that
        // was not copied.
        CancelPublicIpCopiedFeedback();
        RenderPublicIp();
    }

    internal static string FormatPublicIp(string ip, string? country) =>
        country is not null ? ip + " (" + country + ")" : ip;

    private void RenderPublicIp()
    {
        var ip = _lastPublicIp;
        var hasIp = !string.IsNullOrEmpty(ip);
        var display = hasIp ? FormatPublicIp(ip!, _lastPublicIpCountry) : string.Empty;
        var tip = Loc.T("Main_PublicIpTip");
        // The credit line appears only when a country label is shown.
        if (_lastPublicIpCountry is not null)
        {
            tip += "\n" + Loc.T("Main_PublicIpCountryCredit");
        }
        Shell.PublicIpFooterButton.IsVisible = hasIp;
        ToolTip.SetTip(Shell.PublicIpFooterButton, tip);
        Shell.PublicIpFooterText.Text = !hasIp
            ? string.Empty
            : _publicIpCopiedShowing ? Loc.T("Main_PublicIpCopied") : display;
        // The footer is always rendered. The home controls may not have been found yet, and until
        // then they are skipped.
        if (_publicIpHomeButton is null || _publicIpHomeText is null)
        {
            return;
        }
        _publicIpHomeButton.IsVisible = hasIp;
        ToolTip.SetTip(_publicIpHomeButton, tip);
        _publicIpHomeText.Text = !hasIp
            ? string.Empty
            : _publicIpCopiedShowing
                ? Loc.T("Main_PublicIpCopied")
                : Loc.TF("Main_PublicIpFormat", display);
    }

    private async Task CopyPublicIpAsync()
    {
        var ip = _lastPublicIp;
        if (string.IsNullOrEmpty(ip))
        {
            return;
        }
        var ok = PublicIpClipboardOverride is { } inject
            ? await inject(ip).ConfigureAwait(true)
            : await Services.ClipboardCopy.TrySetTextAsync(TopLevel.GetTopLevel(this)?.Clipboard, ip).ConfigureAwait(true);
        // The copy feedback shows only if the window is still open and the address did not change
        // during the clipboard await.
        if (ok && !_isClosing && string.Equals(_lastPublicIp, ip, StringComparison.Ordinal))
        {
            _publicIpCopiedShowing = true;
            RenderPublicIp();
            // A second copy restarts the feedback period instead of stacking timers.
            _publicIpCopiedTimer?.Stop();
            _publicIpCopiedTimer = new DispatcherTimer { Interval = PublicIpCopiedFeedback };
            _publicIpCopiedTimer.Tick += (_, _) => CancelPublicIpCopiedFeedback();
            _publicIpCopiedTimer.Start();
        }
    }

    private void CancelPublicIpCopiedFeedback()
    {
        _publicIpCopiedTimer?.Stop();
        _publicIpCopiedTimer = null;
        if (!_publicIpCopiedShowing)
        {
            return;
        }
        _publicIpCopiedShowing = false;
        RenderPublicIp();
    }

    // ============================================================
    // QUIT
    // ============================================================

    private void WireQuitCommand()
    {
        _settingsView.QuitRequested += (_, _) => RequestQuit();
        // Handle the chord at the window level and match only the ⌘Q/Ctrl+Q chord,
        // since tunnel routing collects every key.
        AddHandler(KeyDownEvent, QuitKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    internal void RestoreAndActivateForUser()
    {
        if (!_isClosing)
        {
            App.RestoreWindowForUser(this);
        }
    }

    private void QuitKeyDown(object? sender, KeyEventArgs e)
    {
        // The modifiers must match exactly, so combinations such as Ctrl+Shift+Q are ignored.
        var primary = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        if (e.Key != Key.Q || e.KeyModifiers != primary)
        {
            return;
        }
        // Marking the key handled keeps the chord from reaching the focused control.
        e.Handled = true;
        RequestQuit();
    }

    private void RequestQuit()
    {
        // Repeated quit requests while the window is already closing do not call Close again.
        if (!_isClosing)
        {
            Close();
        }
    }
}
