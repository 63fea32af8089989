/*
 * Moves the launcher's own keys on macOS from legacy Keychain custody to private file custody,
 * through an explicit import-and-activate path and automatic paths for keyless device rows and
 * readable legacy keys. The explicit path checks that the signed-in account still matches saved
 * settings, then inspects the profile under a short epoch lease. It refreshes the account session,
 * asks the helper for authorization, quiesces the settings, auth, clipboard and folder writers,
 * and stages a key generation under a second lease. It writes a handoff, starts the helper, and
 * closes the window for restart. Flags such as _macCustodyTransitionStarted,
 * _macCustodyExitApproved and _macCustodyPendingGeneration, plus the in-flight task fields, tie
 * these entry points together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.ViewModels;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using VellaTor.Launcher.Cross.Services.ContactSecurity.ProfileDistribution;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Returns Restarting only after the helper reports ready and Close is posted. An
    /// OperationCanceledException maps to Cancelled and any other exception to Unavailable, unless
    /// disarming the staged generation fails, which yields ActivationUnresolved.
    /// </summary>
    private async Task<MacKeyRecoveryResult> ImportAndActivateMacOwnKeysAsync(
        CancellationToken cancellationToken,
        Action<int, int> progress = null)
    {
        // Refusing once a transition has started keeps a second call from quiescing writers or
        // staging another generation on top of the first.
        if (!MacKeyAccessRecoveryProcess.IsSupported
            || _isClosing || _macCustodyTransitionStarted)
            return MacKeyRecoveryResult.Unavailable;
        var profile = LauncherRuntimeOptions.GetVellaTorPath();
        // The captured generation is what StillCurrent compares against after every await, so an
        // account switch or sign-out mid-flow stops the activation.
        var generation = _accountGeneration.Capture();
        var raw = _settingsService.Raw;
        var owner = _verifiedUserId;
        // The verified user and device id must equal the persisted settings, and a deliberate
        // sign-out blocks the flow; any mismatch returns Unavailable before any lease is taken.
        if (raw == null || string.IsNullOrWhiteSpace(owner)
            || owner != raw.UserId || _deviceId != raw.DeviceId || raw.SignedOutDeliberately)
            return MacKeyRecoveryResult.Unavailable;
        var binding = MacOwnKeyBinding.FromSettings(raw, owner, _deviceId);
        if (binding is null) return MacKeyRecoveryResult.Unavailable;
        // Also requires the verified user to be unchanged, not just the generation, and the window
        // not to be closing.
        bool StillCurrent() => _accountGeneration.IsCurrent(generation)
            && !_isClosing && _verifiedUserId == owner;
        // Kept outside the try so the abort paths after the second lease block can pass the staged
        // generation back.
        MacOwnKeyPreparedGeneration prepared = null;
        try
        {
            // This first lease only reads the fence and captures identity; it is released before
            // any network call, helper launch or quiesce step.
            var lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken);
            ProfileEpochLeaseIdentity identity;
            try
            {
                if (lease.ReadFence().State == "present")
                {
                    // A present fence sends the call to the rebind path, and the lease is released
                    // first so the rebind runs without holding it.
                    lease.Dispose(); return await RebindMacOwnKeysAsync(
                        profile, binding, StillCurrent, cancellationToken);
                }
                MacKeyAccessRecovery.RequireLegacyCustody(lease);
                // The captured identity is reused both for the helper authorization and for
                // re-acquiring the lease later on the same profile epoch.
                identity = lease.CaptureIdentity();
            }
            finally
            {
                if (lease is not null) lease.Dispose();
            }
            // Pending settings writes are drained before the session is refreshed, and again
            // before the custody transition, because the second refresh follows a possibly long
            // helper authorization.
            if (_settingsService is ISettingsWriteBarrier writeBarrier)
                await writeBarrier.DrainWritesAsync();
            // A null session (refresh failed or account no longer current) ends the flow with
            // Unavailable.
            if (await EnsureFreshCustodyAccountSessionAsync(
                    binding, generation, StillCurrent, cancellationToken) is null)
                return MacKeyRecoveryResult.Unavailable;
            // macOS 26 / Tahoe: a keyless device row is definitive enough for diagnostics, but
            // writing a sentinel or spending one helper launch is not useful in this branch.
            // The relay's existing device id is the sentinel, so move private file custody first.
            var keylessDevice = await ProbeKeylessMacDeviceOnRelayAsync(
                binding, generation, StillCurrent, cancellationToken);
            // The probe yields a nullable bool; only a definite true takes the keyless enrollment
            // path, while false or null fall through to helper authorization.
            if (keylessDevice == true)
            {
                var result = await EnrollKeylessMacDeviceCustodyAsync(cancellationToken);
                return result;
            }
            var authorization = await MacKeyAccessRecoveryProcess.AuthorizeAsync(
                identity, cancellationToken, progress, true);
            // Only BackedUp and NoMacOwnKeys continue; any other helper outcome is returned
            // unchanged to the caller.
            if (authorization
                is not MacKeyRecoveryResult.BackedUp
                and not MacKeyRecoveryResult.NoMacOwnKeys)
                return authorization;   // helper decline/failure is not legacy invalidation
            if (!StillCurrent())
                return MacKeyRecoveryResult.Changed;
            // Only this current explicit-request activation may invalidate the legacy collection.
            if (_settingsService is ISettingsWriteBarrier callerWriteBarrier)
                await callerWriteBarrier.DrainWritesAsync();
            if (await EnsureFreshCustodyAccountSessionAsync(
                    binding, generation, StillCurrent, cancellationToken) is null)
                return MacKeyRecoveryResult.Unavailable;
            // From here on, this method, the auto-keyless gate and the readable-migration gate all
            // refuse to start, because the flag is checked at each entry.
            _macCustodyTransitionStarted = true;
            CloseAgentUiAdmission();
            // Writers are quiesced in order: settings, auth (its pause lease is kept in a field),
            // clipboard, then the folder runner; any refusal returns Unavailable.
            if (_settingsService is not SettingsService settingsCustody
                || !await settingsCustody.QuiesceForCustodyAsync(cancellationToken))
                return MacKeyRecoveryResult.Unavailable;
            _macCustodyAuthPauseLease = await _auth.QuiesceForCustodyAsync(cancellationToken);
            if (_macCustodyAuthPauseLease is null
                || !await _clipboardSync.QuiesceForCustodyAsync(cancellationToken))
                return MacKeyRecoveryResult.Unavailable;
            // Only folders that are not parked and whose directory exists are passed, deduplicated
            // ordinally, for example entries "/a", "/a" and a parked "/b" give ["/a"].
            var folders = (raw.Folders ?? [])
                .Where(folder => !folder.RootMissingParked && Directory.Exists(folder.LocalPath))
                .Select(folder => folder.LocalPath)
                .Distinct(StringComparer.Ordinal).ToArray();
            // Processes are captured before the runner is quiesced so the handoff can list the
            // agents that were running.
            var agents = _folderRunner.CaptureCustodyProcesses();
            if (!await _folderRunner.QuiesceForCustodyAsync(cancellationToken, folders)
                || !StillCurrent())
                return MacKeyRecoveryResult.Unavailable;
            // Agent exit can asynchronously discover newly ready project roots after the initial
            // snapshot. Capture the aggregate only here, while every source writer is quiesced and
            // before profile custody is re-acquired or a helper is launched.
            folders = _folderRunner.CaptureQuiescedCustodyFolderPaths();
            MacCustodyActivationHandoff handoff;
            // Re-acquired with the earlier identity rather than the profile path, so the staging
            // below happens on the same epoch that was inspected.
            lease = await ProfileEpochGuard.AcquireAsync(identity, cancellationToken);
            try
            {
                MacKeyAccessRecovery.RequireLegacyCustody(lease);
                var migration = new MacOwnKeyMigration(
                    new NativeMacNoPromptGenericPasswordApi(),
                    new FileSecureTokenStore(profile),
                    new OwnerOnlyFileContactSecretStore(
                        Path.Combine(profile, "mac-own-key-preparations-v1")),
                    profile);
                // A fresh snapshot is preferred; the authorized legacy snapshot read under the
                // lease is the fallback, and if neither is Found the flow stops.
                var captured = migration.CaptureFreshSnapshot(cancellationToken);
                if (captured.State != SecureStoreState.Found)
                    captured = MacOwnKeyCustody.ReadAuthorizedLegacySnapshot(lease);
                if (captured.State != SecureStoreState.Found)
                    return MacKeyRecoveryResult.Unavailable;
                // May be null when the token is missing, absent from the snapshot, or rejected by
                // the relay; the null is carried into the handoff.
                var bootstrapDigest = await ResolveVerifiedBootstrapDigestAsync(
                    binding, raw.Token, captured.Value, cancellationToken);
                var approved = await MacOwnKeyOwnership.ValidateAsync(
                    binding, captured.Value, profile, bootstrapDigest, cancellationToken);
                if (!StillCurrent())
                    return MacKeyRecoveryResult.Changed;
                // Recording the staged generation in the field lets the catch blocks disarm it
                // through TryDisarmPendingMacCustodyAsync if anything below throws.
                prepared = MacOwnKeyCustody.StageGeneration(lease, binding.DeviceId,
                    approved.State, cancellationToken);
                _macCustodyPendingGeneration = prepared;
                using var process = Process.GetCurrentProcess();
                // A missing process path throws, which reaches the general catch, disarms the
                // staged generation and returns Unavailable.
                var apphostPath = Environment.ProcessPath
                    ?? throw new IOException("The current apphost is unavailable.");
                // The handoff is valid for five minutes and pins digests of the apphost, the
                // settings file and the session file alongside the snapshot and approval digests.
                var activationExpires = DateTimeOffset.UtcNow.AddMinutes(5);
                handoff = new MacCustodyActivationHandoff(
                    1, Guid.NewGuid(),
                    ClientVersionInfo.GitSha, MacOwnKeyActivation.CaptureProcess(process),
                    apphostPath,
                    MacOwnKeyActivation.FileDigest(apphostPath),
                    prepared, binding, "legacy-import", captured.Value.SnapshotDigest,
                    MacOwnKeyActivation.FileDigest(Path.Combine(profile, "launcher-settings.json")),
                    MacOwnKeyActivation.FileDigest(Path.Combine(profile, "account-session.json")),
                    bootstrapDigest, approved.ApprovalSha256,
                    activationExpires, folders, agents);
                // Written while the lease is still held, so the handoff lands on the same epoch as
                // the staged generation.
                MacOwnKeyActivation.WriteHandoff(lease, handoff);
            }
            finally
            {
                if (lease is not null) lease.Dispose();
            }
            // If the helper never reports ready, the staged generation is aborted and the pending
            // field cleared before returning.
            if (!await MacOwnKeyActivation.StartHelperAndAwaitReadyAsync(handoff, cancellationToken))
            {
                await AbortMacCustodyWithIndependentBudgetAsync(prepared);
                _macCustodyPendingGeneration = null;
                return MacKeyRecoveryResult.Unavailable;
            }
            // Cancellation is checked explicitly here because no call after the helper start
            // observes the token.
            if (cancellationToken.IsCancellationRequested)
            {
                await AbortMacCustodyWithIndependentBudgetAsync(prepared);
                _macCustodyPendingGeneration = null;
                return MacKeyRecoveryResult.Cancelled;
            }
            // Exit approval is set before Close is queued on the UI thread, so the closing path
            // sees an approved restart.
            _macCustodyExitApproved = true;
            // Any new unavailability notice is ignored once this restart approval is set.
            Dispatcher.UIThread.Post(Close);
            return MacKeyRecoveryResult.Restarting;
        }
        catch (OperationCanceledException)
        {
            // Failure to abort leaves the generation staged, reported as ActivationUnresolved
            // rather than Cancelled.
            if (!await TryDisarmPendingMacCustodyAsync())
                return MacKeyRecoveryResult.ActivationUnresolved;
            return MacKeyRecoveryResult.Cancelled;
        }
        catch
        {
            if (!await TryDisarmPendingMacCustodyAsync())
                return MacKeyRecoveryResult.ActivationUnresolved;
            return MacKeyRecoveryResult.Unavailable;
        }
    }

    /// <summary>
    /// Returns true when nothing is pending or the abort succeeds; if the abort throws, the field
    /// stays set and false is returned, so a later call can retry the same generation.
    /// </summary>
    private async Task<bool> TryDisarmPendingMacCustodyAsync()
    {
        var preparation = _macCustodyPendingGeneration;
        if (preparation is null) return true;
        try
        {
            await AbortMacCustodyWithIndependentBudgetAsync(preparation);
            _macCustodyPendingGeneration = null;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// While the flag is set, HandleMacOwnKeyUnavailableNoticeAsync returns at once and neither
    /// auto-enrolls nor shows navigation.
    /// </summary>
    internal IDisposable HoldSignInMacCustody()
    {
        _signInMacCustodyHold = true;
        return new SignInMacCustodyHoldScope(this);
    }

    /// <summary>
    /// The binding out parameter is null whenever this returns false before building a binding.
    /// </summary>
    internal bool CanAttemptAutoKeylessMacCustody(out MacOwnKeyBinding binding)
    {
        binding = null;
        if(_isClosing || _macCustodyTransitionStarted || _signOutInProgress
            || !AutoKeylessMacCustodyApplies()) return false;
        var raw = _settingsService.Raw;
        var user = _verifiedUserId;
        if(raw == null || string.IsNullOrWhiteSpace(user)
            || raw.SignedOutDeliberately || raw.UserId != user
            || raw.DeviceId != _deviceId)
            return false;
        binding = MacOwnKeyBinding.FromSettings(raw, user, _deviceId);
        // A partition already probed as not keyless is skipped, so the relay is not asked again
        // for the same partition.
        if(binding is null || _autoKeylessMacCustodyNonKeylessPartition == binding.PartitionId)
            return false;
        var profile = LauncherRuntimeOptions.GetVellaTorPath();
        // A saved account session is required, then the final answer depends on the legacy key
        // still being unreadable.
        if(!File.Exists(Path.Combine(profile, "account-session.json"))) return false;
        return AutoKeylessMacOwnKeyUnreadable();
    }

    /// <summary>
    /// Notices arrive with a revision; one older than _ownKeyNoticeRevision (read with Volatile) is
    /// dropped after the auto attempt, so only the latest notice can raise the toast.
    /// </summary>
    internal async Task HandleMacOwnKeyUnavailableNoticeAsync(long revision)
    {
        if(_signInMacCustodyHold || _macCustodyTransitionStarted || _macCustodyExitApproved)
            return;
        if(CanAttemptAutoKeylessMacCustody(out _))
        {
            var automatic = await TryAutoEnrollKeylessMacDeviceCustodyAsync();
            // Restarting, a started transition, an approved exit, or a key that became readable
            // all mean the auto attempt settled the notice, so navigation is hidden instead of
            // shown.
            if(automatic == MacKeyRecoveryResult.Restarting
                || _macCustodyTransitionStarted || _macCustodyExitApproved
                || !AutoKeylessMacOwnKeyUnreadable())
            {
                ShowMacCustodyRecoveryNavigation(false);
                return;
            }
        }
        if(_isClosing || revision != Volatile.Read(ref _ownKeyNoticeRevision)) return;
        if(_ownKeyOperationReads?.HasUnreadableSlots == true)
        {
            ShowMacCustodyRecoveryNavigation(true);
            ShowToast(Loc.T("Security_KeyStoreUnavailable_Title"),
                Loc.T(MacKeyAccessRecoveryProcess.IsSupported
                    ? "MacKeyRecovery_NavigationBody"
                    : "Security_KeyStoreUnavailable_Body"));
        }
    }

    /// <summary>
    /// Concurrent callers share one in-flight task; a finished task is not reused, so a new attempt
    /// starts once the previous one completes.
    /// </summary>
    internal Task<MacKeyRecoveryResult> TryAutoEnrollKeylessMacDeviceCustodyAsync(
        CancellationToken cancellationToken = default)
    {
        var active = _autoKeylessMacCustodyInFlight;
        if(active is not null && !active.IsCompleted) return active;
        if(!CanAttemptAutoKeylessMacCustody(out var binding) || binding is null)
            return Task.FromResult(MacKeyRecoveryResult.Unavailable);
        var task = RunAutoEnrollKeylessMacDeviceCustodyCoreAsync(binding, cancellationToken);
        // If the core task completes synchronously its finally clears the field before this
        // assignment, leaving a completed task here, which the IsCompleted check above ignores.
        _autoKeylessMacCustodyInFlight = task;
        return task;
    }

    private async Task<MacKeyRecoveryResult> RunAutoEnrollKeylessMacDeviceCustodyCoreAsync(
        MacOwnKeyBinding binding, CancellationToken cancellationToken)
    {
        // Unlike StillCurrent, this currency check tracks only the generation and closing state,
        // not the verified user id.
        var generation = _accountGeneration.Capture();
        bool Current() => _accountGeneration.IsCurrent(generation) && !_isClosing;
        try
        {
            // Override delegates, when set, replace the relay probe and the enrollment; otherwise
            // the real calls run with the same binding and token.
            var alreadyKeyless = await (AutoKeylessMacDeviceRelayProbeOverride?.Invoke(
                    binding, cancellationToken)
                ?? ProbeKeylessMacDeviceOnRelayAsync(
                    binding, generation,
                    Current,
                    cancellationToken));
            if(!Current())
                return MacKeyRecoveryResult.Changed;
            // A definite false is remembered per partition so CanAttemptAutoKeylessMacCustody
            // stops retrying it.
            if(alreadyKeyless == false)
            {
                _autoKeylessMacCustodyNonKeylessPartition = binding.PartitionId;
                return MacKeyRecoveryResult.Unavailable;
            }
            // A deterministic network/protocol ambiguity spends no helper authority. It may be
            // reconsidered after this process observes another read-gated unavailable Store.
            if(alreadyKeyless is not true || !AutoKeylessMacOwnKeyUnreadable())
                return MacKeyRecoveryResult.Unavailable;
            // A true probe with the key still unreadable is logged before private file custody is
            // enrolled.
            DiagLog.Step("E2E", "macOS keyless device row detected under unreadable legacy Keychain; "
                + "enrolling private file custody automatically");
            var result = await (KeylessMacCustodyEnrollOverride?.Invoke(
                    binding, cancellationToken)
                ?? EnrollKeylessMacDeviceCustodyAsync(cancellationToken));
            if(result == MacKeyRecoveryResult.Restarting)
                ShowMacCustodyRecoveryNavigation(false);
            return result;
        }
        catch(OperationCanceledException) { return MacKeyRecoveryResult.Cancelled; }
        catch { return MacKeyRecoveryResult.Unavailable; }
        finally { _autoKeylessMacCustodyInFlight = null; }
    }

    /// <summary>
    /// Fetches the account session non-forced first; if its access token expires within two
    /// minutes, it fetches again with the forced flag. For example, an expiry 90 seconds from now
    /// is within the window and triggers the second call.
    /// </summary>
    private async Task<AgentAuthSessionFile> EnsureFreshCustodyAccountSessionAsync(
        MacOwnKeyBinding binding, long generation, Func<bool> current,
        CancellationToken cancellationToken)
    {
        var session = await _auth.PrepareManualTransferAccountSessionAsync(
            binding.ServerUrl, [], binding.AccountId, binding.DeviceId,
            false, cancellationToken,
            action => _accountGeneration.TryExecuteIfCurrent(
                generation, () => current() && action()));
        if(session is null || !current()) return null;
        if(session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(2))
            session = await _auth.PrepareManualTransferAccountSessionAsync(
                binding.ServerUrl, [], binding.AccountId, binding.DeviceId,
                true, cancellationToken,
                action => _accountGeneration.TryExecuteIfCurrent(
                    generation, () => current() && action()));
        return current() ? session : null;
    }

    private static async Task<string> ResolveVerifiedBootstrapDigestAsync(
        MacOwnKeyBinding binding, string rawToken,
        MacOwnKeyCapturedSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Returns a digest only when the raw token is present, matches the snapshot's "api-token"
        // item by digest, and the relay accepts it on a GET of /folders.
        if(string.IsNullOrWhiteSpace(rawToken)) return null;
        var digest = MacOwnKeyActivation.Digest(rawToken);
        if(!snapshot.Items.Any(item => item.Name == "api-token"
            && MacOwnKeyActivation.Digest(item.Value) == digest))
            return null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                binding.RequestOrigin + "/folders");
            request.Headers.Add("X-Api-Token", rawToken);
            // Redirects are disabled and the timeout is ten seconds, so the token is sent only to
            // the bound origin and a slow relay yields null.
            using var http = new HttpClient(
                new SocketsHttpHandler { AllowAutoRedirect = false })
                { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
            using var response = await http.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode ? digest : null;
        }
        catch(OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Uses the same in-flight sharing as the keyless path, with a per-partition check field that
    /// skips a partition already recorded.
    /// </summary>
    internal Task<MacKeyRecoveryResult> TryAutoMigrateReadableLegacyMacCustodyAsync(
        CancellationToken cancellationToken = default)
    {
        var active = _autoReadableMacCustodyInFlight;
        if(active is not null && !active.IsCompleted) return active;
        if(_isClosing || _macCustodyTransitionStarted || _signOutInProgress
            || !AutoKeylessMacCustodyApplies() || !AutoReadableMacOwnKeyPresent())
            return Task.FromResult(MacKeyRecoveryResult.Unavailable);
        var raw = _settingsService.Raw;
        var user = _verifiedUserId;
        if(raw == null || string.IsNullOrWhiteSpace(user)
            || raw.SignedOutDeliberately || raw.UserId != user
            || raw.DeviceId != _deviceId)
            return Task.FromResult(MacKeyRecoveryResult.Unavailable);
        var binding = MacOwnKeyBinding.FromSettings(raw, user, _deviceId);
        if(binding is null || _autoReadableMacCustodyCheckedPartition == binding.PartitionId
            || !File.Exists(Path.Combine(
                LauncherRuntimeOptions.GetVellaTorPath(),
                "account-session.json")))
            return Task.FromResult(MacKeyRecoveryResult.Unavailable);
        var task = RunAutoMigrateReadableLegacyMacCustodyCoreAsync(binding, cancellationToken);
        _autoReadableMacCustodyInFlight = task;
        return task;
    }
}
