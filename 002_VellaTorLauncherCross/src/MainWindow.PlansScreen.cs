/*
 * Builds and caches the encrypted manual-transfer client, turns poll refusals into transfer-source
 * states, and drives the plans (paywall) overlay through to checkout. GetManualTransferE2eClient
 * checks the signed-in session and caches one client per scope string under a lock.
 * CreateEncryptedManualTransferClient wraps that client in an authorized HttpClient. Poll refusals
 * are handled on the UI thread, and user-facing notices are limited to one per transfer context
 * and source through _manualPollEpisodes. The plans screen renders from _planState,
 * _plansBillingPeriod and _selectedTeamPlan. Its call-to-action buttons lead to a waitlist, to
 * sign-in, or to checkout, where an idempotency key is reused while the checkout intent stays the
 * same.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using SkiaSharp;
using System.Threading;
using System.Threading.Channels;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core.Contacts;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Monetization;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, VellaTor.Launcher.Cross.ViewModels.IFolderUpdatesActions, VellaTor.Launcher.Cross.ViewModels.IIncomingChangeActions
{
    /// <summary>
    /// Returns the cached end-to-end client when the session scope is unchanged, and otherwise
    /// validates the session and builds a new one. Each failure is thrown as a
    /// ManualTransferE2eException whose code (for example manual_e2e_sign_in_required) callers map
    /// to refusals.
    /// </summary>
    private ManualTransferE2eClient GetManualTransferE2eClient()
    {
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var signedInAccount = _auth.ReadCustodyBoundAccountContext();
        // An unreadable custody context is reported as missing protected storage. This check runs
        // before any session field is read.
        if (signedInAccount.Unreadable)
        {
            throw new ManualTransferE2eException("manual_e2e_protected_storage_unavailable");
        }
        var session = signedInAccount.Session;
        var owner = session?.OwnerUserId;
        var deviceId = _deviceId;
        // Sign-in is required when the owner is blank, no own participant can be derived from the
        // session, or this window has no device id.
        if (string.IsNullOrWhiteSpace(owner)
            || !TryGetOwnParticipantFromSession(owner, session, out var participantId)
            || string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ManualTransferE2eException("manual_e2e_sign_in_required");
        }
        // Local sign-in flags are deliberately part of the context capture. An
        // in-flight source that began while signed out must not recover after a
        // fresh sign-in, even if the same bytes are still present in memory.
        if (session?.DeviceId != deviceId
            || !_auth.SessionAllowsRelay(session, server)
            || _settingsService.Raw?.UserId?.Trim() != owner
            || _settingsService.Raw?.SignedOutDeliberately == true)
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }
        // The account generation is captured here so that a re-sign-in under the same owner and
        // device still produces a different scope.
        var generation = _accountGeneration.Capture();
        // The scope joins server, owner, device, generation and participant with newlines. A
        // change in any one of them, for example the generation moving from 3 to 4, misses the
        // cache and builds a new client.
        var snapshotScope = $"{server}\n{owner}\n{deviceId}\n{generation}\n{participantId:D}";
        // The cache check and the assignment of both _manualE2e and _manualE2eScope happen under
        // one lock, so concurrent callers with the same scope share a single instance.
        lock (_manualE2eGate)
        {
            if (_manualE2e is not null && _manualE2eScope == snapshotScope)
            {
                return _manualE2e;
            }
            // Without a contact security root there is nowhere to keep per-transfer state, so the
            // same protected-storage code as above is thrown.
            var contactRoot = LauncherRuntimeOptions.TryGetContactSecurityRoot();
            if (contactRoot is null)
            {
                throw new ManualTransferE2eException("manual_e2e_protected_storage_unavailable");
            }
            string relay;
            // A server origin that the contact canonicalizer rejects with FormatException is
            // reported as an unsupported relay instead of escaping as a raw exception.
            try { relay = ContactClipboardCanonical.NormalizeRelayOrigin(server); }
            catch (FormatException) { throw new ManualTransferE2eException("manual_e2e_relay_unsupported"); }
            // The client keeps its state in a manual-transfers-v1 folder under the contact root.
            // It receives callbacks for key history, directory lookup, the local device key, the
            // long-poll currency check, key publishing, diagnostics, self identity keys and
            // recovery-status refresh.
            _manualE2e = new ManualTransferE2eClient(
                server, participantId.ToString("D"), deviceId,
                Path.Combine(contactRoot, "manual-transfers-v1"),
                _ => GetContactDeviceKeyHistoryAsync(),
                (participant, _) => _contactKeysClient.GetDirectoryAsync(participant, cancellationToken: default),
                // Recovery-only key read. A transient recovery authority read
                // must not erase a long-lived account-key pin on its own;
                // long-poll cache suppression handles the outage window
                // without mutating retained identity proof.
                () => ManualTransferAccountSessionRecovery.ReadDeviceKey(
                    () => FolderKeyStore.Create().GetOrCreateDeviceKeyPair()),
                IsCurrentForLongPoll,
                publishDeviceKey: (deviceId, localKeys, forceCheck, ct) =>
                    PublishDeviceKeyForLongPollAsync(deviceId, localKeys, forceCheck, ct),
                diagnostics: diagnostic =>
                {
                    // Maps the binding stage to a fixed log label. Any stage not listed is logged
                    // as unknown.
                    var phase = diagnostic.Stage switch
                    {
                        ManualTransferBindingStage.EnvelopeMembership => "envelope-membership",
                        ManualTransferBindingStage.PreflightOwner => "preflight-owner",
                        ManualTransferBindingStage.DeviceCertificate => "device-certificate",
                        ManualTransferBindingStage.AccountCapability => "account-capability",
                        _ => "unknown"
                    };
                    // Only boolean match flags and the stage are logged. No identifiers or key
                    // material enter the warning.
                    DiagLog.Warn("MANUAL-E2E",
                        $"recipient-binding-refused stage={phase} " +
                        $"ownerPresent={diagnostic.OwnerPresent} ownerMatched={diagnostic.OwnerMatched} " +
                        $"legacyParsed={diagnostic.LegacyParsed} legacyMatched={diagnostic.LegacyMatched} " +
                        $"deviceEmpty={diagnostic.DeviceEmpty} deviceMatched={diagnostic.DeviceMatched} " +
                        $"epochMatched={diagnostic.EpochMatched}");
                },
                _ => GetContactSelfIdentityKeysAsync(),
                RefreshKeyStoreRecoveryScopeStatusIfCurrent);
            // The scope is recorded only after the constructor returns. If construction throws,
            // the earlier client and scope pair stay as they were.
            _manualE2eScope = snapshotScope;
            // Recovery state is per transfer scope. Starting a background sweep
            // at construction deliberately removes same-session private state
            // for sessions that are no longer released; later polls and database
            // reads wait for the serialized sweep before accepting that state.
            _ = Task.Run(_manualE2e.SweepStaleResumableWires);
            // Returned from inside the lock, so the caller gets the same instance the scope now
            // names.
            return _manualE2e;
        }
    }

    /// <summary>
    /// Creates a per-call HttpClient whose handler encrypts through the cached end-to-end client.
    /// The outer guarded client applies the given timeout.
    /// </summary>
    private HttpClient CreateEncryptedManualTransferClient(string? token, TimeSpan timeout, string deviceId)
    {
        var e2e = GetManualTransferE2eClient();
        // Re-checks currency right away, so a client cached for a scope that has since gone stale
        // is not used to send.
        e2e.CheckCurrent(default);
        // The caller's device id must match the cached client's. A mismatch means the session
        // moved between the caller capturing it and this call.
        if (e2e.DeviceId != deviceId)
        {
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        }
        var http = TransferProgressDeadlineHandler.CreateGuardedClient(
            new ManualTransferE2eHttpHandler(
                e2e,
                diagnostics: ManualTransferAccountSessionRecovery.ObservePayloadFailure),
            timeout);
        // A null token is sent as an empty Bearer value rather than leaving the Authorization
        // header out.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token ?? "");
        http.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        return http;
    }

    /// <summary>
    /// Persist the account-level keystore status. A transient authority/network
    /// failure returns its HTTP status and leaves the current process-local
    /// fence in force; callers must not turn that failure into a false
    /// "migration unavailable" diagnosis merely because the row write failed.
    /// </summary>
    private async Task<HttpStatusCode?> SendKeyStoreStatusAsync(
        string relay,
        bool blocked,
        Func<bool> stillCurrent,
        CancellationToken ct)
    {
        // Resolves a fresh token for the relay, using the session candidate folders built by
        // BuildSessionCandidateFolders.
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(relay, BuildSessionCandidateFolders());
        // A null result means the context went stale while the token was awaited. This is kept
        // separate from any HTTP status, so callers can tell "superseded" apart from a failed
        // write.
        if (!stillCurrent()) return null;
        // A missing token is reported as 401 without making a network call.
        if (string.IsNullOrWhiteSpace(token)) return HttpStatusCode.Unauthorized;
        using var client = _auth.BuildBearerClient(token, TimeSpan.FromSeconds(15));
        // Sends a PUT to the relay's /me/key-store-status with a JSON body holding only the
        // blocked flag. The trailing slash is trimmed so the path joins with exactly one
        // separator.
        using var response = await client.PutAsJsonAsync(
            relay.TrimEnd('/') + "/me/key-store-status",
            new { blocked },
            ct);
        // Any status is returned as it is, success or not. This method does not interpret the
        // status.
        return response.StatusCode;
    }

    /// <summary>
    /// Bind an account-authority refusal to the exact transfer context and
    /// operation that produced it. The pure classifier never receives an
    /// account/device scope, so the owner check here is the store boundary.
    /// Repeated scans in the same context deliberately suppress repeated
    /// signal callers; a client context or account change captures once for
    /// the new scheduler key.
    /// </summary>
    private TransferSourceRefreshState ReportManualPollRefusal(
        TransferOperationContext context,
        ManualTransferPollSource source,
        ManualTransferPollRefusal refusal)
    {
        // While closing, during sign-out, or when the context is no longer current, nothing is
        // recorded and the source is reported as Superseded.
        if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(context))
        {
            return TransferSourceRefreshState.Superseded;
        }
        // A superseded refusal becomes Failed only once the episode tracker reports a session
        // mismatch that persists for this context and source. A one-off mismatch passes through as
        // Superseded.
        if (refusal.State == TransferSourceRefreshState.Superseded)
        {
            if (!_manualPollEpisodes.SessionMismatchPersists(context, source))
            {
                return TransferSourceRefreshState.Superseded;
            }
            _manualPollEpisodes.CaptureOnce(context, source, refusal, () =>
            {
                // This path has already proven a current dispatcher context
                // and a source-local session-data mismatch. It is not a sign-out,
                // account-generation change, or relay-origin supersession.
                DiagLog.Write($"[TRANSFERS] manual poll result=FAIL source={source} session_changed persisted with a current context");
                Telemetry.CaptureNotice(
                    "Transfers: the local session kept disagreeing with the current account while the transfer context stayed current. The source was marked failed instead of loading forever.",
                    "transfers-refresh",
                    new[] { "manual-transfer-session-mismatch" });
            });
            return TransferSourceRefreshState.Failed;
        }
        // Every other refusal marks encryption recovery as required for this context. Key-store
        // unavailability is additionally recorded under the source name.
        SetEncryptionRecoveryRequired(refusal.Code, context);
        if (ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(refusal.Code))
        {
            SetKeyStoreUnavailable(source.ToString(), context);
        }
        // The notice, log line and toast run at most once per context and source episode, so a
        // scan that repeats in the same context does not keep alerting.
        _manualPollEpisodes.CaptureOnce(context, source, refusal, () =>
        {
            // Batch refusals skip the diagnostic notice but still get the saved log message and
            // toast.
            if (source != ManualTransferPollSource.Batch)
            {
                DiagLog.Notice(
                    "transfers-refresh",
                    $"Encrypted transfer history needs attention: {refusal.Fingerprint} ({refusal.Scope}).",
                    new[] { "manual-transfer-poll", source.ToString().ToLowerInvariant(), refusal.Fingerprint, refusal.Scope });
            }
            // The four conditions are tested in the same order as the message selection below.
            // Only the generic ManualE2e_PollUnavailable fallback is logged without a toast.
            var needsSavedMessage = refusal.Code == "manual_e2e_sign_in_required"
                                    || ManualTransferE2eRefusal.NeedsLocalKeyRecovery(refusal.Code)
                                    || ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(refusal.Code)
                                    || ManualTransferE2eRefusal.NeedsOwnDeviceApproval(refusal.Code, refusal.AccountScope);
            // For example, code manual_e2e_sign_in_required selects ManualE2e_PollSignIn, which is
            // logged and toasted. A code matching none of the predicates selects
            // ManualE2e_PollUnavailable.
            var savedMessage = Loc.T(refusal.Code == "manual_e2e_sign_in_required"
                ? "ManualE2e_PollSignIn"
                : ManualTransferE2eRefusal.NeedsLocalKeyRecovery(refusal.Code)
                    ? "ManualE2e_PollKeyRecovery"
                    : ManualTransferE2eRefusal.IsLocalKeyStoreUnavailable(refusal.Code)
                        ? "ManualE2e_PollKeyStoreUnavailable"
                        : ManualTransferE2eRefusal.NeedsOwnDeviceApproval(refusal.Code, refusal.AccountScope)
                            ? "ManualE2e_PollApproval"
                            : "ManualE2e_PollUnavailable");
            AppendLogCore("(user) " + savedMessage, reportTelemetry: false);
            if (needsSavedMessage)
            {
                ShowToast(Loc.T("Transfers_Page_Title"), savedMessage);
            }
        });
        // Non-superseded refusals pass their own state back to the caller unchanged.
        return refusal.State;
    }

    /// <summary>Batch produces an explicit healthy or refusal callback. A
    /// success is allowed to restore the card only for the exact source episode
    /// that produced it; an older no-op callback must never clear a confirmed
    /// refusal or race a schedule boundary.</summary>
    private void OnBatchManualPollRefusal(TransferOperationContext context, ManualTransferPollRefusal? refusal)
    {
        // The work is posted to the UI thread, and the currency checks run there when the item
        // executes, so a context that went stale while queued is dropped.
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || _signOutInProgress || !IsCurrentTransferContext(context)) return;
            // A null refusal is the batch's explicit healthy signal. It goes to ManualPollHealthy
            // for this exact context.
            if (refusal is null)
            {
                ManualPollHealthy(context, ManualTransferPollSource.Batch);
                return;
            }
            ReportManualPollRefusal(context, ManualTransferPollSource.Batch, refusal);
        });
    }

    /// <summary>The header is the single place that explains why paid
    /// purchase controls are disabled, so per-plan rows stay honest too.</summary>
    private void RenderPlansReason()
    {
        // Does nothing until the text control exists.
        if (PlansReasonText is null) return;
        // When called off the UI thread, it re-posts itself and returns, so the control is only
        // touched on the dispatcher.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RenderPlansReason);
            return;
        }
        // The reason callback is invoked on each render, so the text follows current state. A null
        // callback or a blank result hides the line.
        var line = _plansReason?.Invoke();
        PlansReasonText.Text = line ?? string.Empty;
        PlansReasonText.IsVisible = !string.IsNullOrWhiteSpace(line);
    }

    /// <summary>
    /// Re-renders the overlay text pieces after a language change. The work is posted so it runs on
    /// the UI thread after the current work item.
    /// </summary>
    private void RelocalizePlansOverlay()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Skipped while the window is closing.
            if (_isClosing) return;
            RenderPlansState();
            SetBillingToggleSelection();
            RefreshTeamCapacityComboSelection();
        });
    }

    /// <summary>
    /// A plans-state refresh may rebuild item controls while this ComboBox's
    /// visible text is already realized. Re-selecting the same logical index
    /// makes the popup rows and editable text share the current localized
    /// item style without changing persisted finite plan identifiers.
    /// </summary>
    private void RefreshTeamCapacityComboSelection()
    {
        if (TeamCapacitySelect is null) return;
        var index = TeamCapacitySelect.SelectedIndex;
        if (index < 0) return;
        // The flag is raised around the two programmatic index changes so code checking
        // _suppressTeamCapacitySelection can ignore them. The finally block clears it even if an
        // assignment throws.
        _suppressTeamCapacitySelection = true;
        try
        {
            // Clearing to -1 first forces a real change, so setting the same index again refreshes
            // the shown item.
            TeamCapacitySelect.SelectedIndex = -1;
            TeamCapacitySelect.SelectedIndex = index;
        }
        finally { _suppressTeamCapacitySelection = false; }
    }

    // -- Plans (local plan display; upgrades are managed in the browser) -------

    private static string UpgradeMomentsSidecarPath =>
        LauncherRuntimeOptions.GetVellaTorPath("upgrade-moments.json");

    /// <summary>
    /// Has no effect when the Monetization feature flag is off. The reason callback is stored for
    /// RenderPlansReason to read.
    /// </summary>
    private void OpenPlansScreen(string? entryPoint, Func<string?>? reason = null)
    {
        if (!FeatureFlags.Monetization) return;
        // The earlier visibility is captured so that the view analytics event fires only when the
        // overlay goes from hidden to shown, not on re-renders.
        var wasVisible = PlansOverlay.IsVisible;
        // A blank entry point is recorded as "settings".
        _plansEntryPoint = string.IsNullOrWhiteSpace(entryPoint) ? "settings" : entryPoint;
        _plansReason = reason;
        RenderPlansReason();
        RenderPlansState();
        SetBillingToggleSelection();
        // The handoff row is hidden unless a checkout is still awaiting plan sync.
        if (PlansHandoffRow != null && !_postCheckoutPlanSync.HasPendingCheckout)
        {
            PlansHandoffRow.IsVisible = false;
        }
        PlansOverlay.IsVisible = true;
        FocusModalInitialControl(PlansOverlay, PlansCloseButton);
        if (!wasVisible)
        {
            // plans_shown always puts "free" first. Before the plan state loads it reports
            // ["free", "pro"].
            ProductAnalytics.CaptureDeduplicated(
                "paywall_viewed",
                _plansEntryPoint,
                new Dictionary<string, object>
                {
                    ["entry_point"] = _plansEntryPoint,
                    ["plans_shown"] = (_planState?.AvailablePlans ?? ["pro"]).Prepend("free").ToArray()
                });
        }
    }

    /// <summary>
    /// Only hides the overlay. Entry point, reason and billing period stay as they are for the next
    /// open.
    /// </summary>
    private void ClosePlansClicked(object? sender, RoutedEventArgs e)
    {
        PlansOverlay.IsVisible = false;
    }

    private void RenderPlansState()
    {
        // Before the plan state loads, the current plan is taken as free, and sales availability
        // falls back to the Payments feature flag.
        var plan = _planState?.Plan ?? "free";
        var payments = _planState?.SalesLive ?? FeatureFlags.Payments;
        if (PlansSubtitleText is not null)
        {
            // The subtitle shows a loading text until the state arrives. After that, sandbox takes
            // precedence over live sales.
            PlansSubtitleText.Text = _planState is null
                ? Loc.T("Plans_SubtitleLoading")
                : Loc.T(_planState.IsSandbox
                    ? "Plans_SubtitleSandbox"
                    : payments ? "Plans_SubtitleLive" : "Plans_Subtitle");
        }
        if (PlansSandboxBadge is not null)
        {
            PlansSandboxBadge.IsVisible = _planState?.IsSandbox ?? false;
        }
        // A current response including explicit absent aliases is
        // authoritative. Only loading/transient unknown retains the last
        // rendered numeric aliases; sales-live absence has a non-unknown FREE
        // fallback and therefore hides immediately.
        var hideLimitLines = PlansLimitLinesVisible(_planState);
        foreach (var line in new[] { PlansFreeShareLinksText, PlansFreeSendsText, PlansProShareLinksText, PlansProSendsText })
        {
            if (line is not null) line.IsVisible = hideLimitLines;
        }
        // The action below becomes the canonical Pro cta in copy/waitlist
        // mode and for an already-Pro sandbox account opening its internal
        // sandbox comparison. Unknown digest keys never make an authoritative
        // but unsupported PLAN key purchasable.
        if (ProPlanButton is not null)
        {
            // Without plan state, the Pro card counts as current when the plan is pro or
            // founder_lifetime.
            var current = _planState?.IsCurrentPlanTarget("pro")
                          ?? plan is "pro" or "founder_lifetime";
            var live = _planState?.HasPlan("pro") ?? payments;
            var waitlist = OffersPaidPlanWaitlist(_planState, "pro");
            // Labels are chosen in order: your plan (except in sandbox), waitlist, choose, then
            // not available.
            ProPlanButton.Content = current && _planState?.IsSandbox != true
                ? Loc.T("Plans_YourPlan")
                : waitlist ? Loc.T("Main_JoinWaitlist")
                : live ? Loc.T("Plans_ChoosePro")
                : Loc.T("Plans_NotAvailable");
            // A waitlist button is always enabled. Otherwise the loaded state decides through
            // CanSelectPlan, or before it loads the button is enabled when the plan is not current
            // and payments are on.
            ProPlanButton.IsEnabled = waitlist || (_planState is null
                ? !current && payments
                : _planState.CanSelectPlan("pro"));
        }
        // The team selection is corrected first because the team button and prices below read
        // _selectedTeamPlan.
        SelectFirstAvailableTeamPlan();
        SetTeamOptionAvailability(Team10Option, "team_10");
        SetTeamOptionAvailability(Team20Option, "team_20");
        SetTeamOptionAvailability(Team30Option, "team_30");
        if (TeamPlanButton is not null)
        {
            // Without plan state the team plan is treated as not live.
            var teamLive = _planState?.HasPlan(_selectedTeamPlan) ?? false;
            var waitlist = OffersPaidPlanWaitlist(_planState, _selectedTeamPlan);
            TeamPlanButton.Content = plan == _selectedTeamPlan && _planState?.IsSandbox != true
                ? Loc.T("Plans_YourPlan")
                : waitlist ? Loc.T("Main_JoinWaitlist")
                : teamLive ? Loc.TF("Plans_ChooseTeamFmt", _selectedTeamPlan[5..])
                : Loc.T("Plans_NotAvailable");
            // With no plan state the team button is disabled unless it is offering the waitlist.
            TeamPlanButton.IsEnabled = waitlist || (_planState?.CanSelectPlan(_selectedTeamPlan) ?? false);
        }
        if (FreePlanButton is not null)
        {
            // The Free button only changes its label. Free is never purchased here.
            FreePlanButton.Content = plan == "free" ? Loc.T("Plans_YourPlan") : Loc.T("Plans_FreeName");
        }
        RenderFounderRibbon();
        UpdateProPrice();
    }

    /// <summary>True only when an authoritative current view says the PAID
    /// authority cannot sell the plan and this launcher has no internal
    /// sandbox purchase route for it. The waitlist must always be a second,
    /// truthful intent, never a substitution.</summary>
    internal static bool OffersPaidPlanWaitlist(PlanState? state, string plan)
        => state is not null && !state.SalesLive && !state.IsSandbox && !state.IsCurrentPlanTarget(plan);

    /// <summary>
    /// Any plan starting with "team" collapses to the single "team" waitlist, so "team_30" becomes
    /// "team" while "pro" is passed unchanged.
    /// </summary>
    internal static string BuildPlansWaitlistUrl(string plan, string? moment)
        => UpgradeLinks.BuildWaitlistUrl(string.Empty, moment,
            plan.StartsWith("team", StringComparison.Ordinal) ? "team" : plan);

    /// <summary>
    /// Records the selection with waitlist=true, then opens the waitlist link through the upgrade
    /// handoff, including the current moment.
    /// </summary>
    private void OpenPaidPlanWaitlist(string plan)
    {
        ProductAnalytics.Capture("plan_selected", new Dictionary<string, object?>
        {
            ["target_plan"] = plan,
            ["waitlist"] = true
        });
        OpenUpgradeHandoff(BuildPlansWaitlistUrl(plan, MomentForUrl()));
    }

    /// <summary>
    /// The count is grouped with N0 in the active format culture, so 1234 becomes "1,234" under
    /// comma grouping, and then placed into the localized template.
    /// </summary>
    internal static string FormatFounderRemaining(int remaining)
        => string.Format(LauncherHelpers.ActiveFormatCulture(), Loc.T("Plans_FounderRemainingFmt"),
            remaining.ToString("N0", LauncherHelpers.ActiveFormatCulture()));

    /// <summary>
    /// founderLive can only be true when state is non-null, which is what the null-forgiving read
    /// below relies on. The button label follows the enabled state.
    /// </summary>
    private void RenderFounderRibbon()
    {
        if (FounderRibbon is null) return;
        var state = _planState;
        var founderLive = state?.CanCheckoutFounderLifetime ?? false;
        FounderRibbon.IsVisible = founderLive;
        if (founderLive && FounderRemainingText is not null)
            FounderRemainingText.Text = FormatFounderRemaining(state!.FounderLifetimeRemaining);
        if (FounderPlanButton is not null)
        {
            FounderPlanButton.IsEnabled = founderLive;
            FounderPlanButton.Content = FounderPlanButton.IsEnabled
                ? Loc.T("Plans_ChooseLifetime")
                : Loc.T("Plans_NotAvailable");
        }
    }

    /// <summary>
    /// Keeps the current team plan when it is available or the state is not loaded. Otherwise it
    /// moves to the first of team_10, team_20, team_30 that the state offers.
    /// </summary>
    private void SelectFirstAvailableTeamPlan()
    {
        if (_planState is null || _planState.HasPlan(_selectedTeamPlan)) return;
        var firstAvailable = new[] { "team_10", "team_20", "team_30" }
            .FirstOrDefault(_planState.HasPlan);
        // When no team plan is available, the selection is left unchanged.
        if (firstAvailable is null) return;
        _selectedTeamPlan = firstAvailable;
        // Keeps the combo index in step, with team_10 at 0, team_20 at 1 and team_30 at 2.
        if (TeamCapacitySelect is not null)
            TeamCapacitySelect.SelectedIndex = firstAvailable switch
            {
                "team_20" => 1,
                "team_30" => 2,
                _ => 0
            };
    }

    /// <summary>
    /// Disables the option until the state confirms the plan. A null state counts as unavailable.
    /// </summary>
    private void SetTeamOptionAvailability(ComboBoxItem? option, string plan)
    {
        if (option is null) return;
        option.IsEnabled = _planState?.HasPlan(plan) ?? false;
    }

    /// <summary>
    /// A missing Pro price control also skips the team price. Any billing period other than
    /// "monthly" shows yearly prices.
    /// </summary>
    private void UpdateProPrice()
    {
        if (ProPriceText is null) return;
        ProPriceText.Text = _plansBillingPeriod == "monthly" ? Loc.T("Plans_ProPriceMonthly") : Loc.T("Plans_ProPriceYearly");
        if (TeamPriceText is not null)
        {
            // An unrecognized team plan falls back to the 10-seat prices.
            var monthlyTeam = _selectedTeamPlan switch
            {
                "team_20" => Loc.T("Plans_TeamPrice20Monthly"),
                "team_30" => Loc.T("Plans_TeamPrice30Monthly"),
                _ => Loc.T("Plans_TeamPrice10Monthly")
            };
            var yearlyTeam = _selectedTeamPlan switch
            {
                "team_20" => Loc.T("Plans_TeamPrice20Yearly"),
                "team_30" => Loc.T("Plans_TeamPrice30Yearly"),
                _ => Loc.T("Plans_TeamPrice10Yearly")
            };
            TeamPriceText.Text = _plansBillingPeriod == "monthly" ? monthlyTeam : yearlyTeam;
        }
    }

    /// <summary>
    /// SetBillingToggleSelection also refreshes the prices, so the click needs no further render.
    /// </summary>
    private void BillingMonthlyClicked(object? sender, RoutedEventArgs e)
    {
        _plansBillingPeriod = "monthly";
        SetBillingToggleSelection();
    }

    private void BillingYearlyClicked(object? sender, RoutedEventArgs e)
    {
        _plansBillingPeriod = "yearly";
        SetBillingToggleSelection();
    }

    /// <summary>
    /// Exactly one of the two buttons gets the primary style. The price text is then re-rendered
    /// for the chosen period.
    /// </summary>
    private void SetBillingToggleSelection()
    {
        var monthly = _plansBillingPeriod == "monthly";
        ApplyToggleStyle(BillingMonthlyButton, monthly);
        ApplyToggleStyle(BillingYearlyButton, !monthly);
        UpdateProPrice();
    }

    /// <summary>
    /// Both style classes are removed before one is added, so repeated calls never leave a button
    /// with both. "sm" is added only once.
    /// </summary>
    private static void ApplyToggleStyle(Button? button, bool selected)
    {
        if (button is null) return;
        button.Classes.Remove("primary");
        button.Classes.Remove("ghost");
        button.Classes.Add(selected ? "primary" : "ghost");
        if (!button.Classes.Contains("sm")) button.Classes.Add("sm");
    }

    /// <summary>
    /// Checks run in order: waitlist, then payments off, then an account without a bound email,
    /// which closes the overlay and opens sign-in. Only after these does it log the selection and
    /// start the paid flow.
    /// </summary>
    private async void ProPlanCtaClicked(object? sender, RoutedEventArgs e)
    {
        if (OffersPaidPlanWaitlist(_planState, "pro"))
        {
            OpenPaidPlanWaitlist("pro");
            return;
        }

        var payments = _planState?.SalesLive ?? FeatureFlags.Payments;
        if (!payments)
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Settings_BillingPortalUnavailable"));
            return;
        }

        if (payments && !IsEmailBound)
        {
            PlansOverlay.IsVisible = false;
            OpenSignInDialog(false);
            return;
        }

        ProductAnalytics.Capture("plan_selected", new Dictionary<string, object?>
        {
            ["target_plan"] = "pro",
            ["billing_period"] = _plansBillingPeriod
        });

        await SelectPaidPlanAsync("pro");
    }

    /// <summary>
    /// Request a hosted-checkout URL for the signed-in account from the relay.
    /// The idempotency key is reused while the plan, period and moment stay
    /// the same. Returns null once the failure has been shown to the user.
    /// </summary>
    private async Task<string?> CreateCheckoutUrlAsync(string plan)
    {
        // The server comes from the settings text box, not from the stored auth URL. The raw value
        // goes to the checkout client, and the resolved API base is used for the token.
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var server = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(server, BuildSessionCandidateFolders());
        if (string.IsNullOrWhiteSpace(token))
        {
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SessionExpiredSignInAgain"));
            return null;
        }
        using var http = _auth.BuildBearerClient(token, TimeSpan.FromSeconds(15));
        // founder_lifetime always checks out as one_time. Other plans use "monthly", or "annual"
        // for any other period value.
        var period = plan == "founder_lifetime" ? "one_time" : (_plansBillingPeriod == "monthly" ? "monthly" : "annual");
        // For example, Pro yearly with no moment gives the intent "pro|annual|". An unchanged
        // intent keeps the same idempotency key across retries.
        var intent = $"{plan}|{period}|{(MomentForUrl() ?? string.Empty)}";
        if (!string.Equals(_billingCheckoutIntent, intent, StringComparison.Ordinal))
        {
            _billingCheckoutIntent = intent;
            _billingCheckoutIdempotencyKey = Guid.NewGuid().ToString("N");
        }
        var result = await new BillingCheckoutClient(rawServerUrl).CreateAsync(http, plan, period,
            MomentForUrl(), _billingCheckoutIdempotencyKey);
        // Both fields are cleared on success so the next checkout gets a new key. On failure they
        // are kept, so a retry of the same intent reuses the key.
        if (result.Outcome == BillingCheckoutOutcome.Success && result.Url is not null)
        {
            _billingCheckoutIntent = null;
            _billingCheckoutIdempotencyKey = null;
            return result.Url.ToString();
        }
        // NotLive and every other unsuccessful outcome show the same unavailable message. Only
        // Unauthorized asks the user to sign in again.
        var toast = result.Outcome switch
        {
            BillingCheckoutOutcome.Unauthorized => Loc.T("Main_SessionExpiredSignInAgain"),
            BillingCheckoutOutcome.NotLive => Loc.T("Settings_BillingPortalUnavailable"),
            _ => Loc.T("Settings_BillingPortalUnavailable")
        };
        ShowToast(Loc.T("Main_ToastTitle_Settings"), toast);
        // The outcome name is sent as telemetry, and the method returns null because the user has
        // already seen the toast.
        Telemetry.CaptureNotice(
            $"billing checkout could not be created (outcome={result.Outcome})",
            "billing", "billing-checkout-create-failed", result.Outcome.ToString());
        return null;
    }
}
