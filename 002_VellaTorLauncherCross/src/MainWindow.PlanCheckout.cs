using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Path = System.IO.Path;
using Microsoft.Data.Sqlite;
using Avalonia.Media.Imaging;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Monetization;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Submits the selected team plan, or routes to the waitlist or sign-in
    // when the plan cannot be bought yet.
    private async void TeamPlanCtaClicked(object? sender, RoutedEventArgs e)
    {
        // Waitlist plan CTAs stay visibly available, but signed-out guests are
        // routed through the waitlist/account modal instead of a raw sign-in
        // overlay. The checkout sync below remains signed-in/server-bound.
        if (OffersPaidPlanWaitlist(_planState, _selectedTeamPlan))
        {
            OpenPaidPlanWaitlist(_selectedTeamPlan);
            return;
        }
        if (!IsEmailBound)
        {
            PlansOverlay.IsVisible = false;
            // `fromMomentPrompt: false`: signing in from the plan surface is
            // not a moment prompt.
            OpenSignInDialog(false);
            return;
        }
        // Recorded only after the waitlist and sign-in gates, so this counts only plan selections
        // that reach billing.
        ProductAnalytics.Capture("plan_selected", new Dictionary<string, object?>
        {
            ["target_plan"] = _selectedTeamPlan,
            ["billing_period"] = _plansBillingPeriod
        });
        await SelectPaidPlanAsync(_selectedTeamPlan);
    }

    // Decides whether this is a new Stripe Checkout, a Stripe Customer Portal
    // repair, or a plan change on an existing subscription.
    private async Task SelectPaidPlanAsync(string targetPlan)
    {
        if (_planState?.ShouldCreateCheckout == true)
        {
            var checkoutUrl = await CreateCheckoutUrlAsync(targetPlan);
            if (checkoutUrl == null) return;
            OpenUpgradeHandoff(checkoutUrl);
            ShowHandoffPending();
            return;
        }

        var currentStatus = _planState?.Subscription?.Status;
        // This must run before the plan-id check below. Otherwise a "pro" or team plan that is
        // past_due or paused would be sent to an in-place plan change instead of the billing
        // portal.
        if (currentStatus is "past_due" or "paused")
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), FormatPaidPlanStatus(_planState));
            await OpenBillingPortalAsync();
            return;
        }

        var currentPlanId = _planState?.Plan;
        // "founder_lifetime" is not in this list. A founder account without an active or trialing
        // subscription therefore falls through to a new checkout.
        if (currentPlanId is "pro" or "team_10" or "team_20" or "team_30" || currentStatus is "active" or "trialing")
        {
            await ChangeExistingSubscriptionAsync(targetPlan);
            return;
        }

        var fallbackCheckoutUrl = await CreateCheckoutUrlAsync(targetPlan);
        if (fallbackCheckoutUrl == null) return;
        OpenUpgradeHandoff(fallbackCheckoutUrl);
        ShowHandoffPending();
    }

    private async Task ChangeExistingSubscriptionAsync(string targetPlan)
    {
        var currentPlan = _planState?.Plan ?? "free";
        // The plan-change client gets the raw configured URL, while the token is resolved against
        // the API base URL derived from it.
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var details = BuildSessionCandidateFolders();
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(serverUrl, details);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SessionExpiredSignInAgain"));
            return;
        }
        using var http = _auth.BuildBearerClient(accessToken, TimeSpan.FromSeconds(30));
        // Any value other than "monthly", including null, is sent as "annual".
        var billingPeriod = _plansBillingPeriod == "monthly" ? "monthly" : "annual";
        var client = new BillingPlanChangeClient(rawServerUrl);
        // Only a preview with the Applied outcome reaches the confirmation dialog. Every other
        // outcome ends here with a toast and nothing is changed.
        var preview = await client.PreviewAsync(http, targetPlan, billingPeriod);
        if (preview.Outcome != BillingPlanChangeOutcome.Applied)
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), PlanChangeFailureMessage(preview.Outcome));
            return;
        }

        var confirmation = FormatPlanChangeConfirmation(currentPlan, targetPlan, preview);
        var dialog = new BillingPlanChangeDialog(confirmation);
        await dialog.ShowDialog(this);
        if (!dialog.Confirmed) return;

        // Sent with the same client, plan and billing period the dialog described. If the user
        // cancelled the dialog, nothing is applied.
        var result = await client.ApplyAsync(http, targetPlan, billingPeriod);
        if (result.Outcome == BillingPlanChangeOutcome.Applied)
        {
            if (PlansHandoffRow != null) PlansHandoffRow.IsVisible = true;
            if (PlansHandoffText != null) PlansHandoffText.Text = Loc.T("Plans_ChangePending");
            // The text keeps Plans_ChangePending unless the refreshed plan equals the target. A
            // slower server update is then shown as pending, not as upgraded.
            await Task.Delay(TimeSpan.FromSeconds(2));
            await RefreshRelayUsageAsync();
            RenderPlansState();
            if (PlansHandoffText != null && _planState?.Plan == targetPlan)
                PlansHandoffText.Text = Loc.TF("Plans_UpgradedFmt", PlanDisplayName(targetPlan));
        }
        else if (result.Outcome == BillingPlanChangeOutcome.Scheduled
            && result.EffectiveAt is { } effectiveAt)
        {
            if (PlansHandoffRow != null) PlansHandoffRow.IsVisible = true;
            if (PlansHandoffText != null)
                PlansHandoffText.Text = Loc.TF("Plans_ChangeScheduledFmt",
                    VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatShortDate(effectiveAt.ToLocalTime().DateTime));
        }
        else
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), PlanChangeFailureMessage(result.Outcome));
        }
    }

    /// <summary>
    /// Deferred wording needs both Deferred and an EffectiveAt date. A deferred preview without a
    /// date uses the immediate wording.
    /// </summary>
    internal static string FormatPlanChangeConfirmation(
        string currentPlan,
        string targetPlan,
        BillingPlanChangePreviewResult preview)
        => preview.Deferred && preview.EffectiveAt is { } effectiveAt
            ? Loc.TF("Plans_ChangeConfirmDeferredBodyFmt",
                PlanDisplayName(currentPlan),
                PlanDisplayName(targetPlan),
                VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatShortDate(
                    effectiveAt.ToLocalTime().DateTime))
            : Loc.TF("Plans_ChangeConfirmImmediateBodyFmt",
                PlanDisplayName(currentPlan), PlanDisplayName(targetPlan));

    /// <summary>
    /// Outcomes not listed here, Applied and Scheduled included, map to the generic
    /// portal-unavailable text.
    /// </summary>
    private static string PlanChangeFailureMessage(BillingPlanChangeOutcome outcome)
        => outcome switch
        {
            BillingPlanChangeOutcome.Unauthorized => Loc.T("Main_SessionExpiredSignInAgain"),
            BillingPlanChangeOutcome.CapacityExceeded => Loc.T("Plans_ChangeCapacityExceeded"),
            BillingPlanChangeOutcome.NoActiveSubscription => Loc.T("Plans_ChangeNoSubscription"),
            BillingPlanChangeOutcome.Conflict => Loc.T("Plans_ChangeConflict"),
            _ => Loc.T("Settings_BillingPortalUnavailable")
        };

    private void TeamCapacitySelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // While this flag is set, selection changes are ignored and neither the selected plan nor
        // the plans view changes.
        if (_suppressTeamCapacitySelection) return;
        var plan = (TeamCapacitySelect?.SelectedItem as ComboBoxItem)?.Tag as string;
        // Tags other than the three team ids are ignored, so _selectedTeamPlan always holds a team
        // tier after this handler.
        if (plan is "team_10" or "team_20" or "team_30")
        {
            _selectedTeamPlan = plan;
            RenderPlansState();
        }
    }

    /// <summary>
    /// Unlike the team CTA, this has no waitlist or sign-in routing. When CreateCheckoutUrlAsync
    /// returns null, the click ends with no handoff.
    /// </summary>
    private async void FounderPlanCtaClicked(object? sender, RoutedEventArgs e)
    {
        ProductAnalytics.Capture("plan_selected", new Dictionary<string, object?>
        {
            ["target_plan"] = "founder_lifetime",
            ["billing_period"] = "one_time"
        });
        var checkoutUrl = await CreateCheckoutUrlAsync("founder_lifetime");
        if (checkoutUrl == null) return;
        // One-time checkout: hand off to the browser and let the pending
        // checkout sync pick up the upgrade when the user returns.
        OpenUpgradeHandoff(checkoutUrl);
        ShowHandoffPending();
    }

    // Returns the plans entry point as the moment slug, or null for entry
    // points that are not upgrade moments.
    private string? MomentForUrl()
    {
        // These three entry points give null. Every other entry point, null included, is returned
        // unchanged as the moment.
        return _plansEntryPoint is "settings" or "relay_card" or "contacts_meter"
            ? null
            : _plansEntryPoint;
    }

    private void ShowHandoffPending()
    {
        if (PlansHandoffRow != null) PlansHandoffRow.IsVisible = true;
        if (PlansHandoffText != null) PlansHandoffText.Text = Loc.T("Plans_HandoffPending");
        StartPostCheckoutPlanPoll();
    }

    // Starts a bounded /state poll for the return from hosted Checkout. It ends
    // when the upgrade is detected (TryApplyPendingCheckoutUpgrade), the watch
    // expires, or a new checkout starts.
    private void StartPostCheckoutPlanPoll()
    {
        // Cancelling first leaves at most one poll running. resetWatch stays false because
        // BeginCheckoutWatch on the next line starts a new watch anyway.
        CancelPendingCheckoutPoll(resetWatch: false);
        _postCheckoutPlanSync.BeginCheckoutWatch(_planState?.Plan, DateTimeOffset.UtcNow);
        var cts = new CancellationTokenSource();
        // Stored before the loop starts, so CancelPendingCheckoutPoll, including the call from
        // TryApplyPendingCheckoutUpgrade during the first refresh, can reach this source.
        _postCheckoutPollCts = cts;
        _ = RunPostCheckoutPlanPollAsync(cts.Token);
    }

    private async Task RunPostCheckoutPlanPollAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && !_isClosing
                   && _postCheckoutPlanSync.ShouldPollPendingCheckout(DateTimeOffset.UtcNow))
            {
                // The delay comes first, so the first /state refresh runs one PollInterval after
                // the handoff, not at once.
                await Task.Delay(PostCheckoutPlanSyncPolicy.PollInterval, cancellationToken);
                // Re-checked after the wait, because the window may close, the watch may expire or
                // a newer poll may cancel this one during the delay.
                if (cancellationToken.IsCancellationRequested || _isClosing
                    || !_postCheckoutPlanSync.ShouldPollPendingCheckout(DateTimeOffset.UtcNow))
                    break;
                await RefreshRelayUsageAsync();
                // Success is handled inside RefreshRelayUsageAsync →
                // TryApplyPendingCheckoutUpgrade, which cancels this poll.
            }
        }
        catch (OperationCanceledException)
        {
            // Normal when the upgrade lands or a newer poll supersedes us.
        }
    }

    // Cancels an active /state poll. resetWatch=false keeps the checkout watch
    // started by BeginCheckoutWatch.
    private void CancelPendingCheckoutPoll(bool resetWatch = true)
    {
        if (resetWatch) _postCheckoutPlanSync.Reset();
        var cts = _postCheckoutPollCts;
        // The field is cleared before Cancel and Dispose, so a second call finds null and never
        // cancels or disposes the same source twice.
        _postCheckoutPollCts = null;
        if (cts == null) return;
        cts.Cancel();
        cts.Dispose();
    }

    // Ends the poll and shows the success UI when a pending checkout has led
    // to a plan upgrade. Returns false otherwise, so normal quota refreshes
    // leave Plans_UpgradedFmt alone.
    private bool TryApplyPendingCheckoutUpgrade(string afterPlan)
    {
        // Returns false when the sync object doesn't report a pending upgrade to afterPlan, so
        // ordinary refreshes leave the handoff text alone.
        if (!_postCheckoutPlanSync.TryConsumePlanUpgrade(afterPlan))
            return false;

        // Only the poll is stopped here. The checkout watch state is left to
        // _postCheckoutPlanSync.
        CancelPendingCheckoutPoll(resetWatch: false);
        if (PlansHandoffRow != null) PlansHandoffRow.IsVisible = true;
        if (PlansHandoffText != null)
            PlansHandoffText.Text = Loc.TF("Plans_UpgradedFmt", PlanDisplayName(afterPlan));
        RenderPlansState();
        ProductAnalytics.Capture("plan_refresh_succeeded", new Dictionary<string, object?>
        {
            ["plan"] = afterPlan
        });
        return true;
    }

    private async void OnWindowActivatedForPlanSync()
    {
        if (_isClosing) return;
        var now = DateTimeOffset.UtcNow;
        // Read before the refresh, because the refresh can consume the pending checkout through
        // TryApplyPendingCheckoutUpgrade. The follow-up below re-checks ShouldPollPendingCheckout,
        // so it is skipped once the upgrade has landed.
        var hadPendingCheckout = _postCheckoutPlanSync.HasPendingCheckout;
        if (!_postCheckoutPlanSync.ShouldRefreshOnWindowActivation(now, _lastQuotaRefreshUtc))
            return;
        await RefreshRelayUsageAsync();
        // The plan may change on a webhook that lands a little later than the
        // return from checkout; one delayed refresh catches that.
        if (!_isClosing && hadPendingCheckout
            && _postCheckoutPlanSync.ShouldPollPendingCheckout(DateTimeOffset.UtcNow))
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (!_isClosing && _postCheckoutPlanSync.ShouldPollPendingCheckout(DateTimeOffset.UtcNow))
                await RefreshRelayUsageAsync();
        }
    }

    // Opens a plan page in the user's default browser. A handoff failure is
    // surfaced and recorded, never swallowed.
    private void OpenUpgradeHandoff(string url)
    {
        var startFailure = TryOpenUpgradeHandoff(url, startInfo =>
        {
            // UI-automation QA runs with isolated storage may redirect the URL
            // to a sink file instead of launching a real browser.
            var sinkFile = Environment.GetEnvironmentVariable("VELLATOR_QA_BROWSER_SINK_FILE");
            // The sink is used only when all three conditions hold. Otherwise the real shell
            // launch runs.
            if (LauncherRuntimeOptions.UiAutomationMode && LauncherRuntimeOptions.HasIsolatedQaStorage
                && !string.IsNullOrWhiteSpace(sinkFile))
            {
                // Appended one URL per line, so several handoffs in one run are all recorded.
                File.AppendAllText(sinkFile, url + Environment.NewLine);
                return;
            }
            Process.Start(startInfo);
        });
        if (startFailure != null)
        {
            AppendUserLog("Could not open the plans page: " + startFailure.Message);
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Upgrade_OpenPlansFailed"));
            // Telemetry gets only the exception type name. The message goes to the local user log.
            Telemetry.CaptureNotice(
                "Upgrade CTA could not open the browser: " + startFailure.GetType().Name + ".",
                "monetization",
                "monetization-upgrade-open-failed");
        }
    }

    // Returns the launch failure instead of swallowing it. The process
    // launcher is injectable so the failure path can be exercised without a
    // real browser.
    internal static Exception? TryOpenUpgradeHandoff(string url, Action<ProcessStartInfo> open)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser. Without it,
            // .NET tries to run the URL as an executable and Process.Start throws.
            open(new ProcessStartInfo(url) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            // Any exception from the delegate is returned here, including a failed sink-file
            // write.
            return ex;
        }
    }

    private void OpenDeviceLimitPlans()
    {
        // The fixed key "second_device:sign_in_device_limit" makes repeated clicks from this
        // prompt deduplicated by the analytics layer.
        ProductAnalytics.CaptureDeduplicated(
            "upgrade_moment_clicked", "second_device:sign_in_device_limit",
            new Dictionary<string, object?> { ["moment"] = "second_device" }, null);

        var checkoutUrl = UpgradeLinks.BuildPricingUrl(string.Empty, "second_device");
        OpenUpgradeHandoff(checkoutUrl);
    }

    private async void RefreshMyPlanClicked(object? sender, RoutedEventArgs e) => await RefreshRelayUsageAsync();

    private static string PlanDisplayName(string plan)
    {
        // "founder_lifetime" shares the Pro name. Any unknown id shows the Free name.
        return plan switch
        {
            "pro" or "founder_lifetime" => Loc.T("Plans_ProName"),
            "team_10" => $"{Loc.T("Plans_TeamName")} 10",
            "team_20" => $"{Loc.T("Plans_TeamName")} 20",
            "team_30" => $"{Loc.T("Plans_TeamName")} 30",
            _ => Loc.T("Plans_FreeName")
        };
    }

    // Returns false when the current plan has collaborator headroom — the
    // caller then proceeds with its plain invite/grant handoff.
    // `serverConfirmed` skips the local capacity check: the caller was just
    // told by the server that this plan is at capacity.
    private bool TryOpenCollaboratorCapacityUpgrade(bool serverConfirmed = false)
    {
        var state = _planState;
        // With no loaded state this returns false, and the caller goes on with its plain invite or
        // grant handoff.
        if (state == null || (!serverConfirmed && !state.IsAtCollaboratorCapacity)) return false;

        // The invite overlay and membership picker are closed and the submitting state is cleared
        // before the prompt is shown.
        InviteEmailOverlay.IsVisible = false;
        CloseMembershipPicker();
        MembershipPickerHost?.SetSubmitting(false);

        var prompt = ResolveCollaboratorCapacityPrompt(state);
        if (prompt.Route == CollaboratorCapacityRoute.Roster)
        {
            // No higher tier remains, so the next step is removing a
            // collaborator from the Contacts roster.
            ShowToast(Loc.T("Access_Toast_Title"),
                Loc.TF(prompt.MessageKey, PlanDisplayName(state.Plan), state.Limits.ActiveCollaborators));
            Shell.NavigateTo(ContactsRoute);
            return true;
        }

        var nextPlan = prompt.NextPlan;
        // Only team ids are stored. A "pro" next plan leaves the team selection as it was.
        if (nextPlan.StartsWith("team_", StringComparison.Ordinal))
            _selectedTeamPlan = nextPlan;
        // These are read now, so the message built later by OpenPlansScreen uses the values from
        // this moment.
        var canCheckout = state.CanCheckout(nextPlan);
        var currentPlan = state.Plan;
        var collaborators = state.Limits.ActiveCollaborators;
        // The upgrade key takes the current plan, the collaborator limit and the next plan. When
        // checkout isn't possible, the plain key is used with no arguments, matching
        // ResolveCollaboratorCapacityPrompt.
        OpenPlansScreen("third_collaborator", () => canCheckout
            ? Loc.TF(prompt.MessageKey, PlanDisplayName(currentPlan), collaborators, PlanDisplayName(nextPlan))
            : Loc.T(prompt.MessageKey));
        return true;
    }

    // Non-terminal caps route to the next tier's upgrade surface; when no next
    // tier exists the prompt routes to the collaborator roster instead.
    internal static CollaboratorCapacityPrompt ResolveCollaboratorCapacityPrompt(PlanState state)
    {
        var nextPlan = state.NextCollaboratorPlan;
        if (nextPlan == null)
        {
            return new CollaboratorCapacityPrompt(
                CollaboratorCapacityRoute.Roster, "Moment_CollaboratorCapMaxFmt", null);
        }
        // The key must agree with the CanCheckout branch in TryOpenCollaboratorCapacityUpgrade,
        // which formats arguments only when checkout is possible.
        return new CollaboratorCapacityPrompt(
            CollaboratorCapacityRoute.Plans,
            state.CanCheckout(nextPlan) ? "Moment_CollaboratorCapUpgradeFmt" : "Moment_CollaboratorCap",
            nextPlan);
    }

    // True when the current plan is free, or unknown.
    private bool IsFreePlan() => (_planState?.Plan ?? "free") == "free";

    private void WireMomentBanners()
    {
        if (RelayUpgradeBanner != null) RelayUpgradeBanner.SeePlansRequested += OnUpgradeBannerSeePlans;
        if (ManageRelayUpgradeBanner != null) ManageRelayUpgradeBanner.SeePlansRequested += OnUpgradeBannerSeePlans;
        if (AddDeviceUpgradeBanner != null) AddDeviceUpgradeBanner.SeePlansRequested += OnUpgradeBannerSeePlans;
        if (FolderDetailUpgradeBanner != null) FolderDetailUpgradeBanner.SeePlansRequested += OnUpgradeBannerSeePlans;
        if (SecondDeviceBanner != null) SecondDeviceBanner.SeePlansRequested += OnUpgradeBannerSeePlans;
        PlanStateChanged += OnPlanStateChangedForMoments;
        PlanStateChanged += _ => UpdateRelayGetMoreSpaceButton();
        UpdateRelayGetMoreSpaceButton();
        PlanStateChanged += RenderSettingsPlanCard;
        PlanStateChanged += state =>
        {
            // A null cap leaves manual sends without a daily quota.
            if (_manualSendView != null) _manualSendView.DailySendCap = DailySendCapFor(state);
        };
        PlanStateChanged += state =>
        {
            // When the pending checkout is consumed, TryApplyPendingCheckoutUpgrade has already
            // rendered the plans state, so returning here avoids a second render.
            if (TryApplyPendingCheckoutUpgrade(state.Plan))
                return;
            if (PlansOverlay.IsVisible) RenderPlansState();
        };
        // Catch the completed-checkout return when the webhook lands after an
        // earlier refresh already returned.
        Activated += (_, _) => OnWindowActivatedForPlanSync();
        if (_settingsView != null)
        {
            _settingsView.SeePlansRequested += (_, _) => OpenPlansScreen("settings");
            // `async void` so an unexpected throw surfaces instead of dying as
            // a silent unobserved task fault.
            _settingsView.ManageBillingRequested += async (_, _) => await OpenBillingPortalAsync();
        }
    }

    private void RenderSettingsPlanCard(PlanState state)
    {
        if (_settingsView == null) return;
        var plan = state.Plan;
        var headline = Loc.TF("Settings_PlanCurrentFmt", PlanDisplayName(plan));
        string meta;
        bool wantsUpgrade;
        bool canManageBilling;
        // Checked before the plan id. A past_due or paused account gets no upgrade prompt, even on
        // the free plan, and can still reach the billing portal.
        if (state.Subscription?.Status is "past_due" or "paused")
        {
            meta = FormatPaidPlanStatus(state);
            wantsUpgrade = false;
        }
        else if (plan == "founder_lifetime")
        {
            meta = Loc.T("Settings_PlanFounderThanks");
            wantsUpgrade = false;
        }
        else if (plan is "pro" or "team_10" or "team_20" or "team_30")
        {
            meta = FormatPaidPlanStatus(state);
            wantsUpgrade = false;
        }
        else
        {
            meta = FormatFreePlanUsage(state);
            // The upgrade prompt appears only for free or unknown plans, and only when the
            // monetization flag is on.
            wantsUpgrade = FeatureFlags.Monetization;
        }
        canManageBilling = plan is "pro" or "team_10" or "team_20" or "team_30" or "founder_lifetime"
            || state.Subscription?.Status is "past_due" or "paused";
        _settingsView.RenderPlan(headline, meta, wantsUpgrade, canManageBilling);
    }

    internal static string FormatPaidPlanStatus(PlanState state)
    {
        var subscription = state.Subscription;
        if (subscription?.Status == "past_due")
            return Loc.T("Settings_PlanPaymentFailed");
        if (subscription?.Status == "paused")
            return Loc.T("Settings_PlanPaused");
        // A "cancel" action without a PeriodEndsAt date falls back to the managed-on-site text.
        var planStatus = subscription?.ScheduledAction == "cancel" && subscription.PeriodEndsAt is { } endsAt
            ? Loc.TF("Settings_PlanCancelsOnFmt",
                VellaTor.Launcher.Cross.Helpers.LauncherHelpers.FormatShortDate(endsAt.ToLocalTime().DateTime))
            : Loc.T("Settings_PlanManagedOnSite");
        // The device allowance, when known, precedes the plan status.
        var allowance = FormatDeviceAllowance(state);
        // The allowance and status are joined with " · ". An empty allowance leaves the status
        // alone.
        return allowance.Length == 0 ? planStatus : $"{allowance} · {planStatus}";
    }

    internal static string FormatDeviceAllowance(PlanState state)
    {
        var usage = state.Usage;
        // A negative device count means usage hasn't been reported, and a limit of 0 or below
        // means no cap. Both give an empty allowance.
        if (usage == null || usage.Devices < 0 || state.Limits.Devices <= 0) return string.Empty;
        // The singular key is used only when the limit is exactly 1.
        return Loc.TF(state.Limits.Devices == 1 ? "Settings_PlanDeviceUsageSingularFmt" : "Settings_PlanDeviceUsageFmt",
            usage.Devices,
            state.Limits.Devices);
    }

    // Whether tier limits are shown in the app. True only when the server
    // reports that sales are live.
    internal static bool PlansLimitLinesVisible(PlanState? state) => state?.SalesLive ?? false;

    // The daily transfer cap applies when sales are live and the tier defines
    // a positive one; otherwise null, so sends stay unquotaed.
    internal static int? DailySendCapFor(PlanState? state)
    {
        // The null-forgiving operator holds because PlansLimitLinesVisible is false for a null
        // state.
        if (!PlansLimitLinesVisible(state) || state!.Limits.TransfersPerDay <= 0)
            return null;
        return state.Limits.TransfersPerDay;
    }

    // True only when sales are live, the server has reported real device usage
    // and the active tier defines a positive cap that usage has reached.
    internal static bool IsAtDeviceCap(PlanState? state)
    {
        if (state?.SalesLive != true) return false;
        var usage = state.Usage;
        var limit = state.Limits.Devices;
        // For example, 3 devices with a limit of 3 is at the cap. With a limit of 0, or usage -1,
        // it never is.
        return usage != null && usage.Devices >= 0 && limit > 0 && usage.Devices >= limit;
    }

    // Refreshes the plan state first when the cached state shows the device
    // cap, so a stale readback is not trusted; then reports whether the
    // account is still current.
    internal static async Task<bool> RefreshPlanStateIfAtDeviceCapAsync(
        Func<PlanState?> current,
        Func<Task> refresh,
        Func<bool> accountIsCurrent)
    {
        // The account check runs after the refresh awaits, so a sign-out or account switch during
        // the refresh is reported.
        if (IsAtDeviceCap(current())) await refresh();
        return accountIsCurrent();
    }

    private async Task OpenBillingPortalAsync()
    {
        // The authenticated session and the portal endpoint live on the
        // configured home relay.
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawServerUrl))
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SessionExpiredSignInAgain"));
            return;
        }
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var details = BuildSessionCandidateFolders();
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(serverUrl, details);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SessionExpiredSignInAgain"));
            return;
        }
        // The portal request gets a 15-second timeout. A plan change allows 30.
        using var http = _auth.BuildBearerClient(accessToken, TimeSpan.FromSeconds(15));
        var client = new BillingPortalClient(rawServerUrl);
        var (outcome, url) = await client.CreateSessionAsync(http);
        // Ok with a null URL falls through to the generic unavailable message.
        if (outcome == BillingPortalOutcome.Ok && url != null)
        {
            OpenUpgradeHandoff(url.ToString());
            return;
        }
        var message = outcome switch
        {
            BillingPortalOutcome.CustomerNotFound => Loc.T("Settings_BillingCustomerNotFound"),
            BillingPortalOutcome.Unauthorized => Loc.T("Main_SessionExpiredSignInAgain"),
            _ => Loc.T("Settings_BillingPortalUnavailable")
        };
        ShowToast(Loc.T("Main_ToastTitle_Settings"), message);
        // The diagnostic line is written for every failure, CustomerNotFound included.
        DiagLog.Write(FormatBillingPortalDiagLine(outcome, client.LastFailureDetail));
        // Customer-not-found is expected for accounts that never paid, so no
        // notice event is sent for it.
        if (outcome != BillingPortalOutcome.CustomerNotFound)
        {
            Telemetry.CaptureNotice(
                $"billing portal session could not be opened (outcome={outcome}, {client.LastFailureDetail ?? "no response"})",
                "billing",
                "billing-portal-open-failed", outcome.ToString());
        }
    }

    internal static string FormatBillingPortalDiagLine(BillingPortalOutcome outcome, string? failureDetail)
        => $"[BILLING] open portal result=FAIL outcome={outcome} detail={failureDetail ?? "no response"}";

    // Usage readback for the free plan. The device and collaborator limits are
    // shown only when sales are live. Returns an empty string until the server
    // reports real device usage.
    internal static string FormatFreePlanUsage(PlanState state)
    {
        var usage = state.Usage;
        // A negative device count means no usage has been reported yet.
        if (usage.Devices < 0) return string.Empty;
        // Negative collaborator counts are shown as 0.
        var collaborators = Math.Max(usage.ActiveCollaborators, 0);
        if (!state.SalesLive)
        {
            // Four keys cover singular or plural devices and singular or plural participants. For
            // example, 1 device and 3 collaborators uses the singular-device key.
            return Loc.TF(
                usage.Devices == 1
                    ? (collaborators == 1 ? "Settings_PlanBetaUsageSingularDeviceSingularParticipantFmt" : "Settings_PlanBetaUsageSingularDeviceFmt")
                    : (collaborators == 1 ? "Settings_PlanBetaUsageSingularParticipantFmt" : "Settings_PlanBetaUsageFmt"),
                usage.Devices,
                collaborators);
        }
        // Once sales are live, the singular wording depends only on a device limit of 1, not on
        // usage.
        return Loc.TF(
            state.Limits.Devices == 1 ? "Settings_PlanFreeUsageSingularDeviceFmt" : "Settings_PlanFreeUsageFmt",
            usage.Devices,
            state.Limits.Devices,
            collaborators,
            state.Limits.ActiveCollaborators);
    }

    private void OnPlanStateChangedForMoments(PlanState state)
    {
        var devices = state.Usage.Devices;
        // Fires only on a change from a known count below 2 to exactly 2. For example 1 then 2
        // shows the success moment, but unknown (-1) then 2 or 3 then 2 does not. Without sales
        // live it never fires.
        if (state.SalesLive && devices == 2 && _lastKnownDeviceCount >= 0 && _lastKnownDeviceCount < 2)
            MaybeShowSecondDeviceSuccess();

        // Upgraded accounts must not keep a stale cap pill.
        if (devices >= 0 && (!state.SalesLive || devices != 2)
            && SecondDeviceBanner is { IsVisible: true, Moment: "second_device" })
            SecondDeviceBanner.Hide();

        // Only reported counts are kept as the baseline, so a readback without device usage (-1)
        // doesn't reset it and cause a false 1→2 change later.
        if (devices >= 0) _lastKnownDeviceCount = devices;
    }
}
