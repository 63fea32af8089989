/*
 * Moves the account-local stores (sent files, sent history, share links, device roster) when the
 * signed-in identity changes, and decides whether folder sync may keep running. The relay-verified
 * adoption, the startup adoption and the background retry of owed merges all call into
 * AccountLocalStoreCustody, then report each step through the diagnostic log, telemetry and
 * toasts. The shared flags _custodyParkInFlight, _accountStoreSwitchHold and
 * _custodyParkAwaitsSurvivor keep the custody hold on the folder runner in step with these moves:
 * folder Agents are paused before stores move, held while a switch is incomplete, and resumed
 * afterwards. The file also has the Start over and account-action overlay handlers, restores
 * clipboard flags after an aborted sign-out, and clears the account's content keys during
 * teardown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SkiaSharp;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using QRCoder;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Adopts the stores for the relay-verified userId and pauses folder Agents only through the
    /// BeforeSwitchAsync callback, so the Agents stop just before files move. Afterwards it either
    /// holds the Agents, releases an earlier switch hold, arms a retry that waits for Agents still
    /// running, or posts a resume. IO and access failures are logged and leave the stores with
    /// their current owner; any other exception is only captured as an error.
    /// </summary>
    private async Task AdoptAuthoritativeAccountLocalStoreOwnerAsync(string? userId, string? sessionOwnerBefore)
    {
        // Set by the pause callback when the runner's custody park hold is taken, so the finally
        // block releases exactly that hold and no other.
        var holdTaken = false;
        try
        {
            // A second adoption must not start while a park or store switch runs, because both
            // would pause Agents and move the same files.
            if (_custodyParkInFlight || _accountStoreSwitchInFlight) return;
            // This generation gates every later step: after a sign-out or account change it no
            // longer matches, and ShouldContinue turns false.
            var generation = _accountGeneration.Capture();
            // A retry is already waiting for the surviving Agents to exit, so it gets these
            // arguments and this call does nothing more.
            if (_custodyParkAwaitsSurvivor)
            {
                // Keep the newest retry arguments for the already-armed recovery instead.
                _custodyParkRetry = (userId, sessionOwnerBefore, generation);
                return;
            }
            // These locals are filled inside BeforeSwitchAsync and read once the adoption returns,
            // to decide on the resume and on the deferred-park notice.
            var agentsWereRunning = false;
            var survivorBlocked = false;
            var pausedForPark = false;
            var root = LauncherRuntimeOptions.GetVellaTorPath();
            // True when this adoption cleared a hold left by an earlier incomplete switch; the
            // Agents then count as paused and running for the resume decision.
            var recoveredStoreHold = false;
            // Stops the Agents before the stores move; true once they exited within the budget.
            async Task<bool> BeforeSwitchAsync()
            {
                // Captured before the pause, since after it the Agents are no longer running and
                // the resume rule needs to know whether they were.
                agentsWereRunning = CustodyResumeAgentsRunningOrStarting();
                _custodyParkInFlight = true;
                pausedForPark = true;
                // The lambda runs only if the runner actually takes its custody hold, which marks
                // that hold for release in the finally block.
                var stopped = await PauseAgentsForCustodyParkAsync(() => holdTaken = true);
                // Agents that did not stop in time and are still running on the runner make the
                // deferral a survivor case, which later arms a retry once they exit.
                survivorBlocked = !stopped && _folderRunner!.HasCustodySurvivor;
                return stopped;
            }
            // The adoption still belongs to the session it started for.
            bool ShouldContinue() => !_isClosing && !_signOutInProgress && _accountGeneration.IsCurrent(generation);
            AccountLocalStoreCustody.AuthoritativeOwnerOutcome outcome;
            try
            {
                // Passes ScheduleOwedLinkedMerges so that merges which cannot finish now are
                // retried in the background rather than lost.
                outcome = await AccountLocalStoreCustody.AdoptAuthoritativeOwnerAsync(
                    root,
                    userId,
                    sessionOwnerBefore,
                    BeforeSwitchAsync,
                    ShouldContinue,
                    ScheduleOwedLinkedMerges);
                // An incomplete park, or a switch still pending on disk, keeps folder sync held so
                // no Agent runs against a half-moved store.
                if (ShouldContinue() &&
                    (outcome.Parked is { Complete: false } ||
                     AccountLocalStoreCustody.HasPendingSwitch(root)))
                {
                    HoldAgentsForIncompleteAccountSwitch();
                }
                else if (ShouldContinue() && AccountLocalStoreCustody.IsSafeUserId(userId?.Trim()) &&
                    !outcome.Superseded && !outcome.Deferred && _accountStoreSwitchHold)
                {
                    // A clean adoption for a valid user id, neither superseded nor deferred,
                    // clears the hold an earlier incomplete switch left behind.
                    _folderRunner!.ReleaseCustodyParkHold();
                    _accountStoreSwitchHold = false;
                    recoveredStoreHold = true;
                }
            }
            catch when (ShouldContinue())
            {
                // Holds sync only while the adoption still belongs to this session, then rethrows
                // so the outer handlers log the failure.
                HoldAgentsForIncompleteAccountSwitch();
                throw;
            }
            finally
            {
                // Runs on every path, including throws, so a failed adoption cannot keep later
                // adoptions away through the early return at the top.
                _custodyParkInFlight = false;
                if (holdTaken)
                {
                    holdTaken = false;
                    _folderRunner!.ReleaseCustodyParkHold();
                }
            }
            if (outcome.Relabelled)
                DiagLog.Ok("AUTH", "account local stores re-labelled to the relay-verified account");
            if (outcome.Superseded)
                DiagLog.Warn("AUTH", "account local stores park superseded: the session changed while the folder Agents stopped");
            // Parked?.Complete != false covers both no park and a complete park, so the deferred
            // notice is skipped only when a park was left incomplete.
            if (outcome.Deferred && outcome.Parked?.Complete != false)
            {
                // Survivors count if the pause saw them or if the runner still reports one now.
                var survivor = survivorBlocked || _folderRunner!.HasCustodySurvivor;
                var (deferredLog, deferredTelemetry) = CustodyParkDeferredText(survivor);
                // With no survivor, a deferral that leaves a switch pending on disk gets the
                // recovery-pending wording instead of the survivor wording.
                if (!survivor && AccountLocalStoreCustody.HasPendingSwitch(root))
                {
                    deferredLog = "account local store recovery remains pending; retry sign-in after the store is available";
                    deferredTelemetry = "Account local store recovery is incomplete; folder sync stays paused until recovery succeeds";
                }
                DiagLog.Warn("AUTH", deferredLog);
                Telemetry.CaptureNotice(deferredTelemetry, "account-switch",
                    new[] { "account-local-store-relabel-park-deferred" });
                // Only the first survivor deferral arms the retry; later ones just replace the
                // arguments through the check at the top of this method.
                if (survivor && !_custodyParkAwaitsSurvivor)
                {
                    // Park again once the current survivors have exited.
                    _custodyParkAwaitsSurvivor = true;
                    _custodyParkRetry = (userId, sessionOwnerBefore, generation);
                    // A new retry task starts only when none exists or the previous one has
                    // finished, so at most one waits on the survivors.
                    var retry = _custodyParkRetryTask;
                    if (retry == null || retry.IsCompleted)
                        _custodyParkRetryTask = RetryCustodyParkAfterSurvivorExitAsync();
                }
            }
            // A park reported here is stores moved to unattributed because the relabel was
            // refused; the caches are reloaded so the UI no longer shows the moved items.
            if (outcome.Parked is { } unattributedPark)
            {
                ReportAccountLocalStoreMove("park-unattributed-relabel-refused", unattributedPark);
                InvalidateAccountLocalStoreCaches();
            }
            // The resume is skipped while a switch hold stands, and CustodyParkResumesAfterward
            // decides from the running and paused flags, supersession, closing and sign-out.
            if (!_accountStoreSwitchHold &&
                CustodyParkResumesAfterward(agentsWereRunning || recoveredStoreHold,
                                           pausedForPark || recoveredStoreHold,
                                           outcome.Superseded, _isClosing, _signOutInProgress))
            {
                // A fresh generation is captured so that the posted resume is dropped if the
                // account changes before it runs on the UI thread.
                var resumeGeneration = _accountGeneration.Capture();
                Dispatcher.UIThread.Post(() => _ = ResumeParkedAccountAgentsAfterCustodyPark(
                    resumeGeneration, snapshot: false));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The store stays with whoever had it; the next successful adoption retries.
            DiagLog.Warn("AUTH", "could not re-label the local store owner: " + ex.GetType().Name);
            Telemetry.CaptureNotice("Account local store owner could not be re-labelled after an identity correction",
                "account-switch", new[] { "account-local-store-relabel-failed", ex.GetType().Name });
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("account local store owner adoption failed", ex);
        }
    }

    // Same adoption from a signed-in Remember-me restore at startup: before any session can arm a
    // folder Agent, adopt the restored account's stores and park an incompatible prior account.
    private void AdoptAccountLocalStoreOwnerAtStartup(string? userId, string? sessionOwnerUserId)
    {
        try
        {
            // Returns one (step, report) pair for each custody step taken; each is reported in
            // order before the hold decision.
            var results = AccountLocalStoreCustody.AdoptOwnerAtStartup(
                LauncherRuntimeOptions.GetVellaTorPath(), userId, sessionOwnerUserId);
            foreach (var (step, report) in results)
                ReportAccountLocalStoreMove(step, report);
            // Any incomplete step or a pending switch holds the Agents; at startup this happens
            // before the dashboard can start any of them.
            if (results.Any(step => !step.Report.Complete) ||
                AccountLocalStoreCustody.HasPendingSwitch(LauncherRuntimeOptions.GetVellaTorPath()))
            {
                HoldAgentsForIncompleteAccountSwitch();
            }
            // Runs after the hold decision so merges owed from earlier sessions get retried even
            // when this startup adoption changed nothing.
            ScheduleOwedLinkedMerges();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Startup still has no folder Agents yet. Hold before the dashboard can start one.
            HoldAgentsForIncompleteAccountSwitch();
            DiagLog.Warn("AUTH", "could not record the local store owner: " + ex.GetType().Name);
        }
    }

    // Merge attempts that were owed stay owed until they succeed. Retrying stops as soon as the
    // owed list is empty.
    private void ScheduleOwedLinkedMerges()
    {
        // The scheduler is created and woken only on the UI thread, so calls from worker threads
        // repost themselves there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(ScheduleOwedLinkedMerges);
            return;
        }
        // Once the window is closing no scheduler is created or woken; the scheduler also gets the
        // same closing check as a predicate.
        if (_isClosing) return;
        (_owedLinkedMergeScheduler ??= new OwedMergeRetryScheduler(
            RunOwedLinkedMergesAsync, () => _isClosing)).Wake();
    }

    /// <summary>
    /// Retries every owed merge off the UI thread and returns the earliest NextAttemptUtc among
    /// outcomes still owed, or null when none is owed or on failure. Two owed outcomes due in 5 and
    /// 2 minutes return the one due in 2. Merged and Exhausted outcomes are announced only when
    /// StateChanged is set, so a state reached earlier is not announced again.
    /// </summary>
    private async Task<DateTimeOffset?> RunOwedLinkedMergesAsync()
    {
        try
        {
            var root = LauncherRuntimeOptions.GetVellaTorPath();
            // The retry does disk work, so it runs on the thread pool; the time passed in is what
            // the custody code checks due attempts against.
            var outcomes = await Task.Run(() => AccountLocalStoreCustody.RetryOwedMerges(
                root, DateTimeOffset.UtcNow));
            DateTimeOffset? due = null;
            // Caches are reloaded whenever any outcome moved files, even if the window closes
            // right after.
            if (outcomes.Any(outcome => outcome.Report?.Moved.Count > 0))
                InvalidateAccountLocalStoreCaches();
            // When closing, null is returned and nothing is announced, so the scheduler gets no
            // next due time.
            if (_isClosing) return null;
            foreach (var outcome in outcomes)
            {
                if (outcome?.State == AccountLocalStoreCustody.OwedMergeState.Merged && outcome.StateChanged)
                {
                    DiagLog.Ok("AUTH", $"owed account store merge finished moved={outcome.Report?.Moved.Count ?? 0}");
                    AppendUserLog("Earlier history of this account on this device is now merged.");
                }
                else if (outcome.State == AccountLocalStoreCustody.OwedMergeState.Exhausted && outcome.StateChanged)
                {
                    // Its log line says which items failed.
                    DiagLog.Warn("AUTH", "owed account store merge gave up: " +
                        string.Join(", ", outcome.Report?.Failed ?? Array.Empty<string>()));
                    var (title, telemetry) = OwedMergeExhaustedNotice(outcome);
                    Telemetry.CaptureNotice(title, "account-switch", [telemetry]);
                    ShowToast(Loc.T("AccountStores_ParkedTitle"),
                        Loc.TF(OwedMergeExhaustedToastKey(outcome), outcome.Location));
                }
                else if (outcome?.State == AccountLocalStoreCustody.OwedMergeState.Owed &&
                         outcome.NextAttemptUtc is { } next && (due is null || next < due.Value))
                {
                    // Keeps the earliest due time, so one wake-up covers the soonest owed merge.
                    due = next;
                }
            }
            return due;
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("owed account local store merge could not be retried", ex);
            return null;
        }
    }

    // A move that kept conflicting entries apart must not share the plain give-up toast.
    internal static string OwedMergeExhaustedToastKey(
        AccountLocalStoreCustody.OwedMergeOutcome outcome)
        => outcome.KeptApart
            ? "AccountStores_MergeOwedKeptApart"
            : "AccountStores_MergeOwedExhausted";

    /// <summary>
    /// The title is used as the telemetry notice text and the category as its tag; KeptApart picks
    /// the conflict wording, otherwise the attempts-ran-out wording.
    /// </summary>
    internal static (string Title, string Category) OwedMergeExhaustedNotice(
        AccountLocalStoreCustody.OwedMergeOutcome outcome)
        => outcome.KeptApart
            ? ("An Add email merge of account local stores found entries that conflict with the account's own; they were kept apart in the parked data", "account-local-store-linked-merge-kept-apart")
            : ("An Add email merge of account local stores kept failing; the attempts ran out and the parked data was left in place", "account-local-store-linked-merge-exhausted");

    /// <summary>
    /// Idempotent: the flag makes a second call neither take a second runner hold nor repeat the
    /// user log line. The hold stays until a clean adoption releases it.
    /// </summary>
    private void HoldAgentsForIncompleteAccountSwitch()
    {
        if (_accountStoreSwitchHold) return;
        _folderRunner!.HoldCustodyPark();
        _accountStoreSwitchHold = true;
        AppendUserLog("Local account history recovery is pending. Folder sync is paused; retry sign-in after the store is available.");
    }

    /// <summary>
    /// Returns a toast title and body only for park steps that moved at least one item to a known
    /// location, otherwise null.
    /// </summary>
    internal static (string Title, string Body)? AccountLocalStoreNotice(string step, AccountLocalStoreMoveReport report, string root)
    {
        // Nothing moved or no location means there is nothing for the user to find, so no toast.
        if (report.Moved.Count == 0 || string.IsNullOrWhiteSpace(report.Location)) return null;
        if (step is not ("park" or "park-unattributed" or "park-unattributed-stale-owner"
                         or "park-unattributed-relabel-refused"))
            return null;
        // Takes the name of the location's parent. For a location like
        // root/parked/_unattributed/b1/ the trailing separator is trimmed, the parent is
        // root/parked/_unattributed, and the name _unattributed selects the unattributed body with
        // the root added.
        var name = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(report.Location)));
        return string.Equals(name, "_unattributed", StringComparison.Ordinal)
            ? (Loc.T("AccountStores_ParkedTitle"), Loc.TF("AccountStores_ParkedUnattributed", report.Location, root))
            : (Loc.T("AccountStores_ParkedTitle"), Loc.TF("AccountStores_ParkedForAccount", report.Location));
    }

    // A location already under `_unattributed` is kept as it is; any other location is reduced to
    // its parent directory before the report is shown.
    internal static AccountLocalStoreMoveReport SanitizedForNextUser(AccountLocalStoreMoveReport report)
    {
        if (string.IsNullOrWhiteSpace(report.Location)) return report;
        // For root/parked/abc/b1 the parent is root/parked/abc and becomes the new Location; a
        // parent named _unattributed leaves the report unchanged. A location with no parent is
        // also left unchanged.
        var dir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(report.Location));
        if (string.IsNullOrEmpty(dir)) return report;
        return string.Equals(Path.GetFileName(dir), "_unattributed",
                StringComparison.Ordinal)
            ? report
            : report with { Location = dir };
    }

    private void ReportAccountLocalStoreMove(string step, AccountLocalStoreMoveReport report,
        string? restoredUserId = null)
    {
        // An owed merge has its own wording and telemetry tag and skips every park notice below,
        // so it returns early.
        if (step == "merge-owed")
        {
            DiagLog.Warn("AUTH", "account local stores merge owed: " +
                string.Join(", ", (report.Kept ?? Array.Empty<string>()).Take(20)));
            AppendUserLog("Some earlier history of this account on this device could not be merged yet. It is kept on this device and Pelverel retries in the background; nothing was deleted.");
            Telemetry.CaptureNotice("An Add email merge of account local stores could not finish; it is owed and retried in the background",
                "account-switch", new[] { "account-local-store-linked-merge-owed" });
            return;
        }
        if (report.Moved.Count > 0)
            DiagLog.Ok("AUTH", $"account local stores {step} moved={report.Moved.Count}");
        // Only a restore that moved items for a known user retires that user's deferred notice.
        // The removal is posted so it runs on the UI thread, like the toast.
        if (step == "restore" && report.Moved.Count > 0 && !string.IsNullOrEmpty(restoredUserId))
        {
            // A deferred "stores parked" notice for the restored bucket must not outlive the
            // recovery that brought those stores back.
            var retireKey = "parked-stores:" + restoredUserId;
            Dispatcher.UIThread.Post(() => _noticeDeferredPastModals.Remove(retireKey));
        }
        if (AccountLocalStoreNotice(
                step, SanitizedForNextUser(report),
                LauncherRuntimeOptions.GetVellaTorPath()) is {} notice)
        {
            // Report TRANSACTIONS can finish on a worker thread, but the toast collection is bound
            // UI state. Never mutate it off the UI thread; preserve the serialized queue order.
            var key = "parked-stores:" + Path.GetFileName(
                Path.TrimEndingDirectorySeparator(report.Location ?? string.Empty));
            // The key uses the last segment of the unsanitized location, so ShowToastAfterModals
            // can tell deferred notices apart by key.
            Dispatcher.UIThread.Post(() => ShowToastAfterModals(notice.Title, notice.Body,
                preferAfterDialogs: false, key: key));
        }
        // Lists at most the first 20 kept items in the log line so a large leftover set stays
        // readable.
        if (report.Kept is { Count: > 0 } kept)
        {
            DiagLog.Warn("AUTH", $"account local stores {step} kept {kept.Count} parked item(s): {string.Join(", ", kept.Take(20))}");
            Telemetry.CaptureNotice($"Account local stores {step} kept {kept.Count} parked item(s) that no signed-in account was matched to",
                "account-switch", new[] { $"account-local-store-{step}-kept" });
        }
        if (step == "park-unattributed-relabel-refused")
        {
            Telemetry.CaptureNotice(
                $"An identity correction found the local store owner marker naming another account; the root's stores were parked as unattributed instead of re-labelled ({report.Moved.Count} item(s))",
                "account-switch", new[] { "account-local-store-relabel-refused" });
        }
        if (step == "park-unattributed-stale-owner")
        {
            Telemetry.CaptureNotice(
                $"The local store owner marker named a different account than the one signed in; the root's stores were parked as unattributed ({report.Moved.Count} item(s))",
                "account-switch", new[] { "account-local-store-stale-owner-marker" });
        }
        if (step == "park-unattributed" && report.Moved.Count > 0)
        {
            Telemetry.CaptureNotice(
                $"Account local stores of an unknown owner were parked as unattributed ({report.Moved.Count} item(s))",
                "account-switch", new[] { "account-local-store-park-unattributed" });
        }
        // Complete reports end here; incomplete ones also log and count the failed items left in
        // place.
        if (report.Complete) return;
        DiagLog.Warn("AUTH", $"account local stores {step} incomplete: " + string.Join(", ", report.Failed));
        Telemetry.CaptureNotice($"Account local stores {step} left {report.Failed.Count} item(s) in place",
            "account-switch", new[] { $"account-local-store-{step}-incomplete" });
    }

    /// <summary>
    /// Called after stores change on disk: the three local-store caches and the device roster
    /// re-read their files instead of serving entries that have moved.
    /// </summary>
    private void InvalidateAccountLocalStoreCaches()
    {
        SentFileLocalStore.InvalidateCache();
        SentHistoryLocalStore.InvalidateCache();
        ShareLinkLocalStore.InvalidateCache();
        _deviceCatalog?.ReloadRosterCache();
    }

    /// <summary>
    /// Restores the clipboard flags that a sign-out changed, but only while a verified user is
    /// still signed in.
    /// </summary>
    private void RestoreClipboardStateAfterAbortedSignOut(bool baselineForgottenBeforeSignOut)
    {
        if (string.IsNullOrWhiteSpace(_verifiedUserId)) return;
        _clipboardBaselineForgotten = baselineForgottenBeforeSignOut;
        // A pending turn-off recorded for this same account is re-armed, and its stamp, if
        // positive, becomes the server stamp. A pending turn-off for another account is dropped.
        if (SameAccountId(_clipboardPendingOffUserId, _verifiedUserId))
        {
            _clipboardSelfDisablePending = true;
            if (_clipboardPendingOffStampMs > 0) _clipboardSelfServerStampMs = _clipboardPendingOffStampMs;
            _clipboardPendingOffStampMs = 0;
        }
        _clipboardPendingOffUserId = null;
    }

    private void CloseStartOverOverlayClicked(object? sender, RoutedEventArgs e)
    {
        StartOverOverlay.IsVisible = false;
        // Clearing the text raises TextChanged, which disables the confirm button again before the
        // overlay is next shown.
        StartOverConfirmTextBox.Text = string.Empty;
    }

    private void StartOverConfirmTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Enabled only when the trimmed text is exactly RESET, case-sensitive: " RESET " enables
        // the button, "reset" does not.
        StartOverConfirmButton.IsEnabled = string.Equals(
            (StartOverConfirmTextBox.Text ?? string.Empty).Trim(), "RESET", StringComparison.Ordinal);
    }

    /// <summary>
    /// Hides both account overlays first so the done overlay is the only one left showing.
    /// </summary>
    private void ShowAccountActionDone(string title, string body)
    {
        DeleteAccountOverlay.IsVisible = false;
        StartOverOverlay.IsVisible = false;
        AccountActionDoneTitle.Text = title;
        AccountActionDoneBody.Text = body;
        AccountActionDoneOverlay.IsVisible = true;
    }

    private void AccountActionDoneContinueClicked(object? sender, RoutedEventArgs e)
    {
        AccountActionDoneOverlay.IsVisible = false;
    }

    /// <summary>
    /// A blank or whitespace text also hides the status line, so no empty row takes space.
    /// </summary>
    private void SetStartOverStatus(string text)
    {
        StartOverStatus.Text = text;
        StartOverStatus.IsVisible = !string.IsNullOrWhiteSpace(text);
    }

    /// <summary>
    /// A failed wipe is only logged; the reset goes on with the other folders.
    /// </summary>
    private void WipeFolderLocalState(string folderPath)
    {
        if (!AccountLocalFolderState.TryWipeControlDirectory(folderPath, out var error, true))
            AppendLog("[reset] Could not fully remove " + folderPath + "/.vellator: " + error);
    }

    /// <summary>
    /// Removes the account's content keys during teardown and reports whether removal is known to
    /// be Cleared, Owed, or Unverified. Partition retirement is tried first; only when it does not
    /// apply (null) are the folder keys cleared from the key store by folder id. Both failure paths
    /// post their user log line to the UI thread.
    /// </summary>
    private ContentKeyClear ClearAccountContentKeysFromProtectedStore(
        IReadOnlyList<FolderEntry> folders, LauncherSettings? capturedSettings, string deviceId)
    {
        var userId = capturedSettings?.UserId?.Trim();
        var retirementStarted = false;
        try
        {
            // Snapshots the owed enrollments for this user and device before retirement runs; with
            // no user id the snapshot is null.
            _macTeardownOwedSnapshot = !string.IsNullOrWhiteSpace(userId)
                ? (userId, _owedMacEnrollments(userId, deviceId))
                : null;
            // The flag brackets only the retirement call, so the catch records an owed retirement
            // just when retirement itself threw.
            retirementStarted = true;
            var retired = _retireMacPartitionForTeardown(capturedSettings!, deviceId);
            retirementStarted = false;
            // A retirement answer maps true to Cleared and false to Owed; null falls through to
            // the folder key store.
            if (retired.HasValue)
                return retired.Value ? ContentKeyClear.Cleared : ContentKeyClear.Owed;
            // The key store is created on first use and kept for later teardowns.
            if ((_folderKeyStore ??= FolderKeyStore.Create()).ClearAllAccountContentKeys(
                    folders.Select(folder => folder.FolderId).ToArray()))
                return ContentKeyClear.Cleared;
            Dispatcher.UIThread.Post(() =>
                AppendUserLog("Could not verify removal of this account's encryption keys from the system key store."));
            Telemetry.CaptureNotice("account content key inventory or clear was not verified; protected slots remain possible",
                "account-teardown", new[] { "account-content-key-clear-unverified" });
            return ContentKeyClear.Unverified;
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() =>
                AppendUserLog("Could not clear this account's encryption keys from the system key store."));
            Telemetry.CaptureError("account content keys could not be cleared from the protected store during teardown", ex);
            // Records the retirement as owed for this user and device so it can be done later.
            if (retirementStarted)
                RecordOwedMacPartitionRetirement(userId, deviceId);
            return ContentKeyClear.Unverified;
        }
    }

    /// <summary>
    /// Returns null when the partition path does not apply: the platform has no support or the
    /// profile fence is not present. It returns false when there is no user id, and otherwise true
    /// if the partition was retired now or was already retired.
    /// </summary>
    private static bool? RetireMacPartitionForTeardown(LauncherSettings? capturedSettings, string deviceId)
    {
        if (!MacKeyAccessRecoveryProcess.IsSupported) return null;
        var root = LauncherRuntimeOptions.GetVellaTorPath();
        // The lease is held only while the fence is read and is released before any retirement;
        // GetResult blocks the calling thread, and the token cancels after two seconds.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
        using (var lease = ProfileEpochGuard.AcquireAsync(root, timeout.Token).GetAwaiter().GetResult())
        {
            // Any fence state other than present sends the caller to the folder key store path.
            if (lease.ReadFence().State != "present") return null;
        }
        var userId = capturedSettings?.UserId?.Trim();
        if (string.IsNullOrWhiteSpace(userId)) return false;
        var binding = MacOwnKeyBinding.FromSettings(capturedSettings!, userId, deviceId);
        // Parsed as (valid binding && retired now) || already retired, so an invalid binding still
        // returns true when the account partitions are already retired.
        return binding is { IsValid: true } && MacOwnKeyCustody.RetireCurrentPartition(root, deviceId, binding)
            || MacOwnKeyRetirement.AccountPartitionsRetired(root, deviceId, userId);
    }
}
