using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using VellaTor.Core;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Quota;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private void UpdatePlanState(MeQuotaDto dto)
    {
        // Every /me/quota answer is counted, including one without a plan.
        _quotaAnswerCount++;

        // Set on every answer, before the plan check, so it also refreshes on plan-less answers.
        // It holds the remaining count stamped with today's UTC date only when the server reports
        // a positive limit; a missing or zero limit clears it to null.
        _transfersLeftToday = dto.TransferAllowance is { Limit: > 0 } allowance
            ? (allowance.Remaining, DateOnly.FromDateTime(DateTime.UtcNow))
            : null;

        // An answer that carries no plan leaves the last known plan state
        // untouched; the next response that does carry one updates it.
        if (string.IsNullOrWhiteSpace(dto.Plan))
        {
            // Returns before touching _planState, analytics and PlanStateChanged, so subscribers
            // never see a plan-less state.
            return;
        }

        var plan = PlanEntitlements.Normalize(dto.Plan);
        // Server-sent limits win; the local table for the normalized plan is used only when the
        // answer omits them.
        var limits = dto.Limits is { } l
            ? new PlanLimits(l.Devices, l.RelayBytes, l.RetentionHours,
                l.ActiveShareLinks, l.TransfersPerDay, l.SavedClips,
                l.RemoteBrowse, l.ActiveCollaborators)
            : PlanEntitlements.Limits(plan);
        // -1 marks each usage count as unknown when the answer carries no usage block.
        var usage = dto.Usage is { } u
            ? new PlanUsage(u.Devices, u.ActiveShareLinks,
                u.ActiveCollaborators)
            : new PlanUsage(-1, -1, -1);

        var state = new PlanState(
            plan,
            dto.SalesLive,
            dto.PaymentsMode,
            // An omitted list means no buyable targets were reported.
            dto.AvailablePlans ?? [],
            dto.FounderLifetimeRemaining,
            limits,
            usage,
            EffectiveQuotaBytes: dto.EffectiveQuotaBytes,
            UserUsedBytes: dto.UserUsedBytes,
            UserAvailableBytes: dto.AvailableBytes,
            Subscription: dto.Subscription is { } sub
                ? new PlanSubscriptionState(sub.Status, sub.ScheduledAction, sub.PeriodEndsAt)
                : null);
        // Stored before subscribers are notified, so a handler reading _planState sees this same
        // state.
        _planState = state;
        WriteConfirmedPlanTier(plan);

        // The server's plan is authoritative for analytics as well.
        ProductAnalytics.Configure(_deviceId, _verifiedUserId, plan);

        // Copied to a local so the null check and the posted call use the same delegate. Post
        // queues the call instead of running it inline, so subscribers run after the current UI
        // work finishes.
        var handler = PlanStateChanged;
        if (handler is not null)
        {
            Dispatcher.UIThread.Post(() => handler(state));
        }
    }

    /// <summary>
    /// Each folder's agent sweeps its trash only under a confirmed plan tier in its retention-policy.json;
    /// the relay's plan is that tier. Other facts in the file (the versions dialog's retention) stay, an
    /// unchanged tier is not rewritten, and a folder whose root is gone is not re-created.
    /// </summary>
    private void WriteConfirmedPlanTier(string plan)
    {
        var roots = _folders.Select(folder => folder.LocalPath).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        _ = Task.Run(() =>
        {
            foreach (var root in roots.Where(Directory.Exists))
            {
                var serviceRoot = VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(root);
                try
                {
                    var current = VellaTor.Core.Trash.RetentionPolicyFile.Read(serviceRoot);
                    if (!string.Equals(current.ConfirmedPlanTier, plan, StringComparison.OrdinalIgnoreCase))
                        VellaTor.Core.Trash.RetentionPolicyFile.Write(serviceRoot, current with { ConfirmedPlanTier = plan });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    DiagLog.Warn("QUOTA", "retention plan tier not written for a folder: " + ex.GetType().Name);
                }
            }
        });
    }

    // Relay usage is sourced exclusively from the authoritative server
    // quota.
    private void RenderRelayUsage(RelayQuotaResponse quota)
    {
        // Clearing both flags makes a later culture repaint redraw these numbers instead of an old
        // signed-out or unavailable state.
        _relayUsageShowsSignedOut = false;
        _relayUsageUnavailableReason = null;
        _lastRelayQuota = quota;
        _lastQuotaRefreshUtc = DateTimeOffset.UtcNow;

        // Computed in double to avoid long integer division. A non-positive effective quota shows
        // 0 instead of dividing by it. Example: 750 used of 1000 gives 75, shown "75%"; 1200 of
        // 1000 clamps to 100.
        double usage = quota.EffectiveBytes <= 0 ? 0 : Math.Clamp(quota.UsedBytes * 100.0 / quota.EffectiveBytes, 0, 100);
        string breakdown = BuildRelayUsageBreakdown(quota);

        RelayUsagePercentText.Text = $"{usage:0}%";
        RelayUsageText.Text = breakdown;
        ManageRelayUsageText.Text = breakdown;
        UpdateRelayUpgradeBanner(usage);
        UpdateRelayGetMoreSpaceButton();
    }

    private void RenderRelayUsageSignedOut()
    {
        // The flags are set before the view check, so a repaint after the views go live still
        // renders signed out.
        _relayUsageShowsSignedOut = true;
        _relayUsageUnavailableReason = null;
        if (RelayUsagePercentText is null || RelayUsageText is null || ManageRelayUsageText is null)
        {
            // The views are not live yet; the card is rendered on the
            // next refresh.
            return;
        }

        RelayUsagePercentText.Text = "—";
        string text = Loc.T("Dash_Relay_UsageSignedOut");
        RelayUsageText.Text = text;
        ManageRelayUsageText.Text = text;
    }

    private void RelocalizeRelayUsage()
    {
        // Posted to the UI thread so the repaint runs after the culture
        // switch has been applied.
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing) return;
            RepaintRelayUsageForCulture();
        });
    }

    private void RepaintRelayUsageForCulture()
    {
        // Order matters. An unavailable state keeps _lastRelayQuota for the stale text, so the
        // reason has to be checked before the raw quota, or stale numbers would be drawn as
        // current.
        if (_relayUsageShowsSignedOut)
        {
            RenderRelayUsageSignedOut();
            return;
        }

        if (_relayUsageUnavailableReason is { } reason)
        {
            // A culture repaint must not produce a second telemetry notice for a failure already
            // shown.
            RenderRelayUsageUnavailable(reason, failureAlreadyReported: true);
            return;
        }

        // Repaint from the raw quota, never from the display strings.
        if (_lastRelayQuota is { } quota)
        {
            RenderRelayUsage(quota);
        }
    }

    private static string BuildRelayUsageBreakdown(RelayQuotaResponse quota)
    {
        return Loc.TF(
            "Dash_Relay_UsageBreakdown",
            LauncherHelpers.FormatBytes(quota.UsedBytes),
            LauncherHelpers.FormatBytes(quota.EffectiveBytes),
            LauncherHelpers.FormatBytes(quota.StagedBytes),
            LauncherHelpers.FormatBytes(quota.ShareLinkBytes));
    }

    // Pure so the unknown/stale wording is testable without the
    // Avalonia shell. Absent usage surfaces as an unknown quota, never
    // as a "0 / 5.0 GB" reading.
    internal static string ComposeRelayUsageUnavailableText(string? lastKnownBreakdown)
    {
        // Null or whitespace means no earlier successful refresh, so the text is "unknown" rather
        // than a stale breakdown.
        return string.IsNullOrWhiteSpace(lastKnownBreakdown)
            ? Loc.T("Dash_Relay_UsageUnknown")
            : Loc.TF("Dash_Relay_UsageStaleFmt", lastKnownBreakdown);
    }

    private void RenderRelayUsageUnavailable(
        string reason,
        bool failureAlreadyReported = false)
    {
        _relayUsageShowsSignedOut = false;
        _relayUsageUnavailableReason = reason;

        // Last-known numbers are kept, marked stale; without any earlier
        // successful refresh the usage stays unknown instead of invented.
        string text = ComposeRelayUsageUnavailableText(
            _lastRelayQuota is null ? null : BuildRelayUsageBreakdown(_lastRelayQuota));

        // The percent is replaced only when nothing was ever known; otherwise the last percent
        // stays next to the stale text.
        if (_lastRelayQuota is null)
        {
            RelayUsagePercentText.Text = "—";
        }
        RelayUsageText.Text = text;
        ManageRelayUsageText.Text = text;

        // Report once per distinct reason so a stuck unknown state is
        // diagnosable without a report on every repaint.
        if (!failureAlreadyReported && _relayUsageUnavailableReported.Add(reason))
        {
            // Skipped when HashSet.Add returns false, which means this reason was already
            // reported.
            Telemetry.CaptureNotice(
                "Relay usage card is showing an unknown/stale state: " + reason,
                "quota",
                ["relay-usage-unavailable"]);
        }
    }

    // The worker revoked a share link: shift those bytes out of the
    // share-link share of the quota we hold instead of waiting for the
    // next refresh.
    private void ApplyShareLinkRevokedToRelayCard(long freedBytes)
    {
        // Nothing to adjust without a held quota; a zero or negative freed amount is ignored.
        if (_lastRelayQuota is null || freedBytes <= 0)
        {
            return;
        }

        // Floors at 0 when more is freed than the card holds. Example: staged 500, share-link 300,
        // effective 1000, freed 100 gives share-link 200, used 700, available 300.
        long shareLink = Math.Max(0, _lastRelayQuota.ShareLinkBytes - freedBytes);
        long staged = _lastRelayQuota.StagedBytes + shareLink;
        long available = Math.Max(0, _lastRelayQuota.EffectiveBytes - staged);
        // RenderRelayUsage stores this adjusted copy as _lastRelayQuota, so several revocations
        // before the next refresh add up.
        RenderRelayUsage(_lastRelayQuota with
        {
            ShareLinkBytes = shareLink,
            UsedBytes = staged,
            AvailableBytes = available,
        });
    }

    private async Task RefreshRelayUsageAsync()
    {
        // Both generations are captured before any await; each check below compares against them.
        long generation = _accountGeneration.Capture();
        long requestGeneration = _relayUsageRefreshGeneration.Begin();

        // Results are applied only while neither the account nor a newer
        // quota request has superseded this refresh.
        bool IsCurrentRefresh() => IsCurrentRelayUsageRefresh(generation, requestGeneration);
        bool ApplyIfCurrent(Action apply)
        {
            if (!IsCurrentRefresh())
            {
                return false;
            }
            return RunOnUiThread(apply);
        }

        DiagLog.Step("QUOTA", "refresh start");
        // The trailing slash is trimmed so appending "/me/quota" does not produce a double slash.
        string serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) ||
            !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            DiagLog.Warn("QUOTA", "refresh skipped: server URL not set/invalid");
            return;
        }
        serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);

        try
        {
            string token = await _auth.ResolveFreshAccountAccessTokenAsync(
                serverUrl,
                BuildSessionCandidateFolders());
            if (string.IsNullOrWhiteSpace(token))
            {
                // No token even after a refresh attempt. A deliberate
                // sign-out shows relay usage as signed out instead of stale
                // usage left behind by a previous session.
                bool signedOut =
                    (_settingsService.Raw?.SignedOutDeliberately ?? false) ||
                    SignedOutBanner.IsVisible;
                if (signedOut)
                {
                    // Dropping the old quota means a later unavailable render shows "unknown"
                    // instead of the previous session's numbers.
                    _lastRelayQuota = null;
                    ApplyIfCurrent(RenderRelayUsageSignedOut);
                    return;
                }

                DiagLog.Warn("QUOTA", "refresh skipped: no account access token could be resolved");
                ApplyIfCurrent(() => RenderRelayUsageUnavailable(Loc.T("Dash_Relay_UsageReasonNoSession")));
                return;
            }
            // The token lookup awaited, so the account or a newer refresh may have taken over
            // meanwhile.
            if (!IsCurrentRefresh())
            {
                DiagLog.Step("QUOTA", "discarded: account changed while resolving the access token");
                return;
            }

            // The client is disposed at the end of this try block and times out after 15 seconds.
            using var http = _auth.BuildBearerClient(token, TimeSpan.FromSeconds(15));
            http.DefaultRequestHeaders.Add("X-Device-Id", _deviceId);
            ClientVersionInfo.Stamp(http);

            HttpResponseMessage resp = await http.GetAsync($"{serverUrl}/me/quota");
            // Checked again right after the GET and before the status is read, so a superseded
            // response changes nothing.
            if (!IsCurrentRefresh())
            {
                DiagLog.Step("QUOTA", "discarded: account or newer quota request while GET /me/quota was in flight");
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                // A failed refresh keeps the last known relay usage instead
                // of zeroing it.
                ApplyIfCurrent(() => RenderRelayUsageUnavailable(
                    Loc.TF("Dash_Relay_UsageReasonStatusFmt", ((int)resp.StatusCode).ToString())));
                return;
            }

            // Case-insensitive so the server's property casing need not match the DTO.
            MeQuotaDto? dto = await resp.Content.ReadFromJsonAsync<MeQuotaDto>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (dto is null)
            {
                DiagLog.Warn("QUOTA", "refresh failed: /me/quota returned no body");
                ApplyIfCurrent(() => RenderRelayUsageUnavailable(Loc.T("Dash_Relay_UsageReasonEmpty")));
                return;
            }

            if (!ApplyIfCurrent(() =>
            {
                // Identity runs before UpdatePlanState because that method passes _verifiedUserId
                // to analytics, and this call may change it.
                ApplyAuthoritativeAccountIdentity(
                    dto.Id,
                    dto.AccountEmail,
                    dto.AccountIdentityIncluded);
                UpdatePlanState(dto);

                UpdateSupportCode(dto.SupportCode);
                RenderRelayUsage(new RelayQuotaResponse(
                    dto.Id,
                    dto.Plan,
                    dto.EffectiveQuotaBytes,
                    dto.UserUsedBytes,
                    dto.RelayUsedBytes,
                    dto.SignedInChunkUploadedBytes,
                    dto.SignedInUnclaimedDropBytes,
                    dto.SignedInOrphanChunkBytes,
                    dto.StagedBytes,
                    dto.ShareLinkBytes,
                    dto.OtherUploadBytes,
                    dto.PendingFreeTrialClaimBytes,
                    dto.MaxPendingFreeTrialClaimDrops,
                    dto.AvailableBytes,
                    dto.ChunkSizeBytes,
                    dto.ShareTtlCapSeconds,
                    dto.MaxUploadRequestBytes,
                    dto.StagedObjectCount));
                DiagLog.Step("QUOTA", $"success: plan={dto.Plan ?? "?"}");
            }))
            {
                DiagLog.Step("QUOTA", "discarded: account or newer quota request before applying /me/quota");
            }
        }
        catch (Exception ex)
        {
            // The catch also goes through ApplyIfCurrent, so an exception from a superseded
            // refresh neither renders nor reaches telemetry.
            ApplyIfCurrent(() =>
            {
                // Offline is treated as expected: it is shown on the card but never captured as an
                // exception.
                if (QuotaRefreshHealth.IsExpectedOffline(ex))
                {
                    DiagLog.Step("QUOTA", $"refresh deferred: offline ({ex.GetType().Name})");
                    RenderRelayUsageUnavailable(Loc.T("Dash_Relay_UsageReasonOffline"));
                    return;
                }
                Telemetry.CaptureException(ex, "relay-usage");
                RenderRelayUsageUnavailable(Loc.T("Dash_Relay_UsageReasonError"));
            });
        }
    }

    private void ApplyAuthoritativeAccountIdentity(
        string? authoritativeUserId,
        string? authoritativeAccountEmail,
        bool accountIdentityIncluded)
    {
        AccountIdentityReconciliation.Decision? reconciliation =
            AccountIdentityReconciliation.Decide(
                _verifiedUserId,
                _accountEmail,
                authoritativeUserId,
                authoritativeAccountEmail,
                accountIdentityIncluded);

        // Nothing to reconcile.
        if (reconciliation is null)
        {
            // A null decision leaves identity, email and settings untouched.
            return;
        }

        // A session file owned by another user is rewritten to the
        // server-verified owner.
        AgentAuthSessionFile? current = _auth.ReadAccountSession();
        bool sessionFileRewritten = false;
        // The trimmed stored owner is compared ordinally with the server-verified id; any
        // difference rewrites the session file.
        if (current is not null &&
            !string.Equals(
                current.OwnerUserId?.Trim(),
                reconciliation.UserId,
                StringComparison.Ordinal))
        {
            AgentAuthSessionFile owned = current with
            {
                OwnerUserId = reconciliation.UserId,
            };
            ApplyServerVerifiedIdentity(current, owned, reconciliation.UserId);
            sessionFileRewritten = true;
        }
        else
        {
            // The session file already records this user (or there is
            // none): adopt the server-verified identity directly.
            _verifiedUserId = reconciliation.UserId;
            PreviousAccountFolderIds();
            AdoptAuthoritativeAccountLocalStoreOwner(
                reconciliation.UserId,
                current?.OwnerUserId);
        }
        _accountEmail = reconciliation.AccountEmail;
        // The email is marked confirmed for this account generation only when the server actually
        // included identity fields.
        if (accountIdentityIncluded)
        {
            _accountEmailConfirmedGeneration = _accountGeneration.Capture();
        }

        // Settings are saved and the banners refreshed only when something changed, not on every
        // quota refresh.
        if (!reconciliation.Changed && !sessionFileRewritten)
        {
            return;
        }

        SaveSettings();
        RefreshAccountStatus();
        UpdateEmailReminderBanner();
    }

    private async void ManageRelayClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // The overlay is shown before the awaits so it opens at once. Links load only after
            // the quota refresh finishes.
            ManageRelayOverlay.IsVisible = true;
            ShowManageRelayMoment();
            await RefreshRelayUsageAsync();
            await RefreshManageRelayLinksAsync();
        }
        catch (Exception ex)
        {
            // This is async void, so an exception escaping here would not reach any caller; it is
            // logged instead.
            AppendUserLog($"Could not open relay management: {ex.Message}");
        }
    }

    private void CloseManageRelayOverlayClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ManageRelayOverlay.IsVisible = false;
    }

    private void SyncManageRelayLinkChrome()
    {
        bool hasLinks = _manageRelayLinks.Count > 0;
        ManageRelayEmptyText.IsVisible = !hasLinks;
        ManageRelayFootnote.IsVisible = hasLinks;
    }

    // Pure mapping so the displayed filename is testable without the Avalonia shell. The relay
    // returns the original filename in metadata, but a legacy row may carry no name, so fall
    // back to the created date rather than showing an internal name.
    internal static ShareLinkItemViewModel BuildManageRelayLinkRow(
        ShareLinkSummary s,
        DateTimeOffset now,
        Func<string, ShareLinkLocalStore.Entry?> readLocal,
        Func<bool> canReadSecrets)
    {
        // Name order: local content, then the relay summary, then a created-date label.
        string? fileName = ResolveShareLinkLocalContent(
                s,
                readLocal,
                canReadSecrets)
            ?.OriginalFileName;
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = s.OriginalFileName;
        }
        // "encrypted-file" is treated the same as a missing name.
        if (string.IsNullOrWhiteSpace(fileName) ||
            string.Equals(fileName, "encrypted-file", StringComparison.Ordinal))
        {
            fileName = Loc.TF(
                "Main_ManageRelayLinkUnnamed",
                s.CreatedAtUtc.ToLocalTime().ToString("G"));
        }
        // Expiry is measured from the passed-in now, so the text is deterministic under test.
        return new ShareLinkItemViewModel
        {
            Id = s.Id,
            FileName = fileName,
            MetaText = $"{LauncherHelpers.FormatBytes(s.SizeBytes)} · " +
                       $"{Loc.TF("Main_ShareLinkExpires", LauncherHelpers.FormatDuration(s.ExpiresAtUtc - now))}",
            SizeBytes = s.SizeBytes
        };
    }

    private void OnWindowSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        ApplyRelayReflow(e.NewSize.Width);
        ApplyTallDialogCaps(e.NewSize.Height);
    }

    private void ApplyTallDialogCaps(double windowHeight)
    {
        var cap = DialogHeightCap.For(windowHeight);
        PlansDialog.MaxHeight = cap;
        FolderDetailDialog.MaxHeight = cap;
    }

    private void ApplyRelayReflow(double width)
    {
        // Layout reflow is handled by XAML; kept for the SizeChanged handler.
    }

    private async void PairDeviceClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await OpenAddDeviceOverlayAsync();
    }

    private void InviteDeviceClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An unscoped invite: the overlay offers a folder picker.
        OpenInviteOverlayForFolder(folderId: null);
    }

    private void OpenInviteOverlayForFolder(
        string? folderId,
        bool addContactFraming = false)
        => OpenInviteOverlayForFolderWithRole(folderId, addContactFraming, null);

    private void RenderInviteOverlayStaticText()
    {
        // Titles/subtitle/CTA depend only on the overlay flags, not on
        // folder state - safe to call on every culture switch.
        bool folderScoped = _inviteFolderIdOverride is not null;
        InviteEmailTitleText.Text = Loc.T(_inviteAddContactFraming
            ? "Main_InviteAddContactTitle"
            : folderScoped ? "Main_InviteSomeoneTitle" : "Main_InviteDeviceTitle");
        InviteEmailSubtitleText.Text = Loc.T(
            _inviteAddContactFraming
                ? "Main_InviteAddContactSubtitle"
                : folderScoped
                    ? "Main_InviteSomeoneSubtitle"
                    : "Main_InviteDeviceSubtitle");
        InviteCreateButton.Content = Loc.T(_inviteAddContactFraming
            ? "Main_InviteAddContactCta" : "Main_CreateLink");
        InviteEmailFootnoteText.Text = Loc.T(_inviteAddContactFraming
            ? "Main_InviteAddContactFootnote" : "Main_InviteEmailFootnote");

        // Folder-scoped invites name the folder being shared.
        string? folderLabel = folderScoped
            ? ResolveFolderDisplayLabel(_inviteFolderIdOverride)
            : null;
        InviteFolderContextText.Text = string.IsNullOrWhiteSpace(folderLabel)
            ? string.Empty
            : Loc.TF("Main_InviteFolderContext", folderLabel);
        InviteFolderContextText.IsVisible = !string.IsNullOrWhiteSpace(folderLabel);
        InviteFolderChoiceEmptyText.Text = Loc.T("Main_InviteNoShareableFolders");
    }

    private void RelocalizeInviteOverlay()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || !InviteEmailOverlay.IsVisible)
            {
                return;
            }
            // Visible overlay only: when it is closed the next open
            // re-renders everything anyway.
            RenderInviteOverlayStaticText();
            if (InviteRoleChoiceCombo is not null)
            {
                // Reselect instead of just refreshing Content: flipping
                // the selection through -1 makes the box and its items
                // re-label in the new culture.
                _inviteSuppressRoleSelection = true;
                try
                {
                    // Index 1 is the viewer item and 0 the editor item; this must match the
                    // combo's item order.
                    int roleIndex = _inviteRoleOverride == FolderRole.Reader ? 1 : 0;
                    InviteRoleChoiceCombo.SelectedIndex = -1;
                    InviteRoleChoiceCombo.SelectedIndex = roleIndex;
                }
                finally
                {
                    // Reset in finally so a throwing selection change cannot leave role changes
                    // suppressed.
                    _inviteSuppressRoleSelection = false;
                }
                UpdateInviteRoleChoiceHint();
            }
        });
    }

    private void OpenInviteOverlayForFolderWithRole(
        string? folderId,
        bool addContactFraming,
        FolderRole? role)
    {
        // Bumped on every open and on close, marking work started for an earlier opening as stale.
        _inviteScenarioGeneration++;
        _inviteFolderIdOverride = string.IsNullOrWhiteSpace(folderId) ? null : folderId.Trim();
        _inviteAddContactFraming = addContactFraming;
        // Any role other than Editor or Reader, including null, becomes Editor.
        _inviteRoleOverride = role is FolderRole.Editor or FolderRole.Reader
            ? role
            : FolderRole.Editor;
        // One overlay at a time.
        CloseMembershipPicker();
        CloseFolderAccessDrawer();
        // Invalidate a still-in-flight device-pairing creation so it does
        // not touch this overlay.
        _addDeviceOpenGeneration++;
        if (AddDeviceOverlay.IsVisible)
        {
            CloseAddDeviceOverlay();
        }

        bool folderScoped = _inviteFolderIdOverride is not null;
        // Rendered before the picker may fill _inviteFolderIdOverride, so an unscoped open gets
        // the unscoped titles.
        RenderInviteOverlayStaticText();
        // Short-circuit: a folder-scoped open never repopulates the picker, which would overwrite
        // _inviteFolderIdOverride.
        bool canCreate = folderScoped || PopulateInviteFolderChoice();
        // A folder-scoped invite already names its folder, so there is
        // nothing to pick.
        InviteFolderChoicePanel.IsVisible = !folderScoped;
        if (InviteRoleChoiceCombo is not null)
        {
            InviteRoleChoiceCombo.SelectedIndex = _inviteRoleOverride == FolderRole.Reader ? 1 : 0;
            UpdateInviteRoleChoiceHint();
        }
        InviteEmailTextBox.Text = string.Empty;
        InviteEmailStatusText.Text = string.Empty;
        InviteEmailStatusText.IsVisible = false;
        // Create is enabled only when a target folder is resolved.
        InviteCreateButton.IsEnabled = canCreate;
        InviteEmailOverlay.IsVisible = true;
    }

    // Folders with equal names get a " — parent/leaf" suffix (or the
    // folder id when no local path is known), so every entry names a
    // distinct folder.
    private static List<InviteFolderChoice> LabelInviteFolderChoices(
        IReadOnlyList<(string FolderId, string DisplayName, string LocalPath)> folders)
    {
        // Names are compared case-insensitively in the current culture, so "Photos" and "photos"
        // both get a suffix.
        var duplicated = folders
            .GroupBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return folders.Select(f =>
        {
            if (!duplicated.Contains(f.DisplayName))
            {
                return new InviteFolderChoice(f.FolderId, f.DisplayName);
            }
            string tail = string.IsNullOrWhiteSpace(f.LocalPath)
                ? f.FolderId
                : ShortenPathTail(f.LocalPath);
            return new InviteFolderChoice(f.FolderId, $"{f.DisplayName}  —  {tail}");
        }).ToList();
    }

    // The last two path segments - enough to tell two same-named
    // folders apart while never exposing the whole home path.
    private static string ShortenPathTail(string localPath)
    {
        string[] parts = localPath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        // Two or fewer segments return the path unchanged. Longer paths keep the last two segments
        // joined by '/', e.g. "/home/u/Docs/Photos" gives "Docs/Photos".
        return parts.Length <= 2
            ? localPath
            : string.Join('/', parts.Skip(parts.Length - 2));
    }

    // Populates the folder picker and returns whether a target folder is
    // resolved. The shared contact registry's grantable folders come
    // first; the local folder records are the fallback.
    private bool PopulateInviteFolderChoice()
    {
        // Only folders the registry lets this user grant. All local folders with an id are used
        // only when none qualify.
        var folders = _contactStore.Current.Folders
            .Where(f => f.CanGrantAccess)
            .Select(f => (f.FolderId, f.DisplayName, f.LocalPath))
            .ToList();
        if (folders.Count == 0)
        {
            folders = _folderViewModels
                .Where(f => !string.IsNullOrWhiteSpace(f.FolderId))
                .Select(f => (f.FolderId, f.DisplayName, f.LocalPath))
                .ToList();
        }
        var choices = LabelInviteFolderChoices(folders);
        // Guard the write: Avalonia fires SelectionChanged on
        // repopulation, and no user action happened here.
        _invitePopulatingFolderChoice = true;
        try
        {
            InviteFolderChoiceCombo.ItemsSource = choices;
            if (choices.Count == 0)
            {
                InviteFolderChoiceCombo.SelectedIndex = -1;
                _inviteFolderIdOverride = null;
            }
            else
            {
                string? active = GetActiveFolder()?.FolderId;
                int preferred = choices.FindIndex(c =>
                    string.Equals(c.FolderId, active, StringComparison.Ordinal));
                // The active folder is preselected when listed, otherwise the first entry.
                InviteFolderChoiceCombo.SelectedIndex = preferred >= 0 ? preferred : 0;
            }
            // The override is the create button's scope.
            _inviteFolderIdOverride = choices.Count == 0
                ? null
                : choices[InviteFolderChoiceCombo.SelectedIndex].FolderId;
        }
        finally
        {
            _invitePopulatingFolderChoice = false;
        }
        InviteFolderChoiceCombo.IsVisible = choices.Count > 0;
        // The empty state says there is nothing to pick instead of
        // leaving an empty dropdown above a disabled create button.
        InviteFolderChoiceEmptyText.Text = Loc.T("Main_InviteNoShareableFolders");
        InviteFolderChoiceEmptyText.IsVisible = choices.Count == 0;
        return choices.Count > 0;
    }

    private void InviteFolderChoiceChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_invitePopulatingFolderChoice)
        {
            return;
        }
        if (InviteFolderChoiceCombo.SelectedItem is InviteFolderChoice choice)
        {
            _inviteFolderIdOverride = choice.FolderId;
            // A user pick always resolves a folder, so create becomes available.
            InviteCreateButton.IsEnabled = true;
        }
    }

    private void InviteRoleChoiceChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_inviteSuppressRoleSelection || InviteRoleChoiceCombo is null)
        {
            return;
        }

        // Only the "viewer" tag selects Reader; any other tag or no selection means Editor.
        _inviteRoleOverride = (InviteRoleChoiceCombo.SelectedItem as ComboBoxItem)?.Tag as string
            == "viewer"
            ? FolderRole.Reader
            : FolderRole.Editor;
        UpdateInviteRoleChoiceHint();
    }

    private void UpdateInviteRoleChoiceHint()
    {
        if (InviteRoleChoiceHintText is null)
        {
            return;
        }

        InviteRoleChoiceHintText.Bind(
            TextBlock.TextProperty,
            Localization.TrExtension.Binding(_inviteRoleOverride == FolderRole.Reader
                ? "Share_Picker_ReaderHint"
                : "Share_Picker_EditorHint"));
    }

    private void CloseInviteEmailOverlayClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _inviteScenarioGeneration++;
        InviteEmailOverlay.IsVisible = false;
    }

    private void InviteEmailTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        string normalized = (InviteEmailTextBox.Text ?? string.Empty).Trim();
        // Malformed text returns early, leaving any earlier status message visible; only empty or
        // valid input clears it.
        if (!TryNormalizeOptionalEmail(normalized, out _))
        {
            return;
        }

        InviteEmailStatusText.Text = string.Empty;
        InviteEmailStatusText.IsVisible = false;
    }

    internal static bool IsOwnAccountEmail(string? recipientEmail, string? accountEmail)
    {
        // Both sides go through the same EmailAuthValidation.NormalizeEmail;
        // a missing address on either side never matches.
        string? recipient = VellaTor.Core.Auth.EmailAuthValidation.NormalizeEmail(recipientEmail);
        string? account = VellaTor.Core.Auth.EmailAuthValidation.NormalizeEmail(accountEmail);
        // Compared ordinally after both sides are normalized.
        return recipient is not null && account is not null
            && string.Equals(recipient, account, StringComparison.Ordinal);
    }

    // An optional recipient address: normalized when valid, rejected
    // when non-empty but malformed.
    internal static bool TryNormalizeOptionalEmail(string? value, out string? email)
    {
        email = VellaTor.Core.Auth.EmailAuthValidation.NormalizeEmail(value);
        // A null normalization result counts as "no address given" and is accepted.
        if (email is null || VellaTor.Core.Auth.EmailAuthValidation.IsValidEmail(email))
        {
            return true;
        }

        email = null;
        return false;
    }
}
