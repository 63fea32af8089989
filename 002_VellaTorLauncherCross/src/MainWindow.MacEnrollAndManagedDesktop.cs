/*
 * Implements two macOS key-custody transitions for the main window: enrolling a device that has no
 * existing keys, and migrating readable legacy Keychain keys into private file custody. It also
 * wires up the managed remote desktop services on demand. Both custody paths follow the same
 * order: drain settings writes, check the profile epoch fence under a lease, validate, set
 * _macCustodyTransitionStarted, quiesce settings, auth, clipboard and folder agents, stage a
 * generation under a second lease, write an activation handoff, start the helper, then post Close
 * and return Restarting. The remote desktop members share the lazily created credential store,
 * setup, session and target fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Core;
using VellaTor.Core.RemoteAccess;
using VellaTor.Launcher.Cross.Services.ContactSecurity.ProfileDistribution;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Crypto;
using VellaTor.Core.StorageIdentity;
using AppTextBox = Avalonia.Controls.TextBox;
using AppBorder = Avalonia.Controls.Border;
using AppTextBlock = Avalonia.Controls.TextBlock;
using VellaTor.Core.Localization;
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Enrolls the signed-in device when the relay confirms it has no keys. It returns Unavailable
    /// if the platform is unsupported, the window is closing, or a custody transition has already
    /// started. After _macCustodyTransitionStarted is set, any later call in this window also
    /// returns Unavailable.
    /// </summary>
    internal async Task<MacKeyRecoveryResult> EnrollKeylessMacDeviceCustodyAsync(
        CancellationToken cancellationToken)
    {
        if (!MacKeyAccessRecoveryProcess.IsSupported || _isClosing ||
            _macCustodyTransitionStarted)
        {
            return MacKeyRecoveryResult.Unavailable;
        }
        // This path only proves an absence and then enrolls the currently
        // logged-in account.
        string profile = LauncherRuntimeOptions.GetVellaTorPath();
        // Every later IsCurrentAccount check compares against this generation, so a sign-out or
        // account switch during any await ends the method with Changed.
        long generation = _accountGeneration.Capture();
        LauncherSettings? settings = _settingsService.Raw;
        string? owner = _verifiedUserId;
        // Enrollment needs loaded settings whose UserId and DeviceId match the verified user and
        // _deviceId by ordinal comparison, and the account must not have been signed out
        // deliberately.
        if (settings is null || string.IsNullOrWhiteSpace(owner) ||
            !string.Equals(owner, settings.UserId, StringComparison.Ordinal) ||
            !string.Equals(_deviceId, settings.DeviceId, StringComparison.Ordinal) ||
            settings.SignedOutDeliberately)
        {
            return MacKeyRecoveryResult.Unavailable;
        }
        MacOwnKeyBinding? deviceBinding = MacOwnKeyBinding.FromSettings(settings, owner, _deviceId);
        if (deviceBinding is null)
        {
            return MacKeyRecoveryResult.Unavailable;
        }
        // Declared outside the try so the abort calls after the helper start can pass the staged
        // generation.
        MacOwnKeyPreparedGeneration? prepared = null;
        try
        {
            // Pending settings writes are flushed before the fence is read, so the decision below
            // sees settled profile state.
            if (_settingsService is ISettingsWriteBarrier writeBarrier)
            {
                await writeBarrier.DrainWritesAsync();
            }
            ProfileEpochGuard.ProfileEpochLease lease =
                await ProfileEpochGuard.AcquireAsync(profile, cancellationToken);
            try
            {
                // A present fence means file custody already exists. The lease is released and the
                // call is handed to RebindMacOwnKeysAsync with a closure over the same account
                // check.
                if (lease.ReadFence().State == "present")
                {
                    lease.Dispose();
                    return await RebindMacOwnKeysAsync(
                        profile,
                        deviceBinding,
                        () => IsCurrentAccount(owner, generation),
                        cancellationToken);
                }
                // From here on, any exception, including one from this legacy-custody check, is
                // handled by the catch blocks at the end.
                MacKeyAccessRecovery.RequireLegacyCustody(lease);
            }
            finally { lease?.Dispose(); }
            // The probe result has three states. Only true lets enrollment continue; false and
            // null both return Unavailable below.
            bool? probe = await ProbeKeylessMacDeviceOnRelayAsync(
                deviceBinding,
                generation,
                () => IsCurrentAccount(owner, generation),
                cancellationToken);
            // The account check comes before the probe check, so an account change is reported as
            // Changed even when the probe also failed.
            if (!IsCurrentAccount(owner, generation))
            {
                return MacKeyRecoveryResult.Changed;
            }
            if (probe != true)
            {
                // A relay failure remains retryable and never creates local
                // key material.
                return MacKeyRecoveryResult.Unavailable;
            }
            // This flag is used twice later: it is passed to the enrollment verification, and its
            // negation becomes unresolvedLegacyContent. For example, a proven-empty account stages
            // a state with unresolvedLegacyContent false.
            bool emptyFreshAccount =
                await MacOwnKeyOwnership.IsProvenEmptyFreshAccountAsync(
                    deviceBinding,
                    profile,
                    cancellationToken);
            if (!IsCurrentAccount(owner, generation))
            {
                return MacKeyRecoveryResult.Changed;
            }
            // Point of no return. The flag is set before any quiescing, so every later Unavailable
            // return still leaves it set and blocks retries in this window.
            _macCustodyTransitionStarted = true;
            CloseAgentUiAdmission();
            // Settings quiescing runs only when the service is the concrete SettingsService. Other
            // implementations skip this step.
            if (_settingsService is SettingsService productionSettings &&
                !await productionSettings.QuiesceForCustodyAsync(cancellationToken))
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            // The auth pause lease is kept in a field. A null result means auth could not be
            // paused.
            _macCustodyAuthPauseLease =
                await _auth.QuiesceForCustodyAsync(cancellationToken);
            if (_macCustodyAuthPauseLease is null)
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            if (!await _clipboardSync.QuiesceForCustodyAsync(cancellationToken))
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            // Settings are read again after quiescing. Folders whose roots are parked or whose
            // directories are missing are dropped, and duplicates are removed by ordinal
            // comparison, so two entries with the same path become one.
            settings = _settingsService.Raw;
            string[] folders = [.. (settings?.Folders ?? [])
                .Where(folder => !folder.RootMissingParked &&
                    Directory.Exists(folder.LocalPath))
                .Select(folder => folder.LocalPath)
                .Distinct(StringComparer.Ordinal)];
            // Agent process identities are captured before the folder runner is quiesced. The
            // account is checked again after quiescing.
            MacCustodyProcessIdentity[] agents = _folderRunner.CaptureCustodyProcesses();
            if (!await _folderRunner.QuiesceForCustodyAsync(cancellationToken, folders) ||
                !IsCurrentAccount(owner, generation))
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            // The handoff records the runner's list of quiesced folders, replacing the list built
            // from settings.
            folders = _folderRunner.CaptureQuiescedCustodyFolderPaths();
            MacCustodyActivationHandoff activation;
            // A fresh lease is taken because the first one was released across several awaits, so
            // legacy custody is checked again before staging.
            lease = await ProfileEpochGuard.AcquireAsync(profile, cancellationToken);
            try
            {
                MacKeyAccessRecovery.RequireLegacyCustody(lease);
                using DeviceKeyPair candidate = DeviceKeyPair.Generate();
                string privateKey = candidate.ExportPrivateKeyBase64();
                string approvalSha = await MacOwnKeyOwnership.VerifyKeylessDeviceEnrollmentAsync(
                    deviceBinding,
                    privateKey,
                    profile,
                    cancellationToken,
                    null,
                    emptyFreshAccount,
                    null);
                if (!IsCurrentAccount(owner, generation))
                {
                    return MacKeyRecoveryResult.Changed;
                }
                MacOwnKeyGenerationState candidateState =
                    MacOwnKeyOwnership.BuildKeylessDeviceState(
                        deviceBinding,
                        privateKey,
                        approvalSha,
                        unresolvedLegacyContent: !emptyFreshAccount);
                // The staged generation is also recorded in _macCustodyPendingGeneration, which
                // each abort path below clears.
                prepared = MacOwnKeyCustody.StageGeneration(
                    lease,
                    deviceBinding.DeviceId,
                    candidateState,
                    cancellationToken);
                _macCustodyPendingGeneration = prepared;
                using Process current = Process.GetCurrentProcess();
                // A missing process path throws, and the general catch turns that into Unavailable
                // or ActivationUnresolved.
                string executable = Environment.ProcessPath
                    ?? throw new IOException("The current apphost is unavailable.");
                // The handoff carries format version 1, a new random id, the build identity, the
                // current process, the executable and its digest, the staged generation, the
                // binding, the keyless mode tag, and the state hash. It also includes digests of
                // launcher-settings.json and account-session.json, no bootstrap digest, the
                // approval hash, an expiry five minutes from now in UTC, the quiesced folders and
                // the captured agents.
                activation = new MacCustodyActivationHandoff(
                    1,
                    Guid.NewGuid(),
                    ClientVersionInfo.GitSha,
                    MacOwnKeyActivation.CaptureProcess(current),
                    executable,
                    MacOwnKeyActivation.FileDigest(executable),
                    prepared,
                    deviceBinding,
                    "keyless-device-enrollment",
                    prepared.Journal.StateSha256,
                    MacOwnKeyActivation.FileDigest(
                        Path.Combine(profile, "launcher-settings.json")),
                    MacOwnKeyActivation.FileDigest(
                        Path.Combine(profile, "account-session.json")),
                    null,
                    approvalSha,
                    DateTimeOffset.UtcNow.AddMinutes(5),
                    folders,
                    agents);
                // The handoff is written while the second lease is still held.
                MacOwnKeyActivation.WriteHandoff(lease, activation);
            }
            finally { lease?.Dispose(); }
            // If the helper does not report ready, the staged generation is aborted. The abort is
            // not given cancellationToken, so it runs even after cancellation.
            if (!await MacOwnKeyActivation.StartHelperAndAwaitReadyAsync(
                    activation,
                    cancellationToken))
            {
                await AbortMacCustodyWithIndependentBudgetAsync(prepared);
                _macCustodyPendingGeneration = null;
                return MacKeyRecoveryResult.Unavailable;
            }
            // Cancellation that arrives after the helper is ready still aborts the staged
            // generation and reports Cancelled rather than Restarting.
            if (cancellationToken.IsCancellationRequested)
            {
                await AbortMacCustodyWithIndependentBudgetAsync(prepared);
                _macCustodyPendingGeneration = null;
                return MacKeyRecoveryResult.Cancelled;
            }
            // Exit is approved before Close is posted to the UI thread, so the close runs after
            // this method returns Restarting.
            _macCustodyExitApproved = true;
            Dispatcher.UIThread.Post(Close);
            return MacKeyRecoveryResult.Restarting;
        }
        catch (OperationCanceledException)
        {
            // On cancellation, this path tries to disarm pending custody even if the transition
            // had not started yet. If disarming fails, it reports ActivationUnresolved.
            if (!await TryDisarmPendingMacCustodyAsync())
            {
                return MacKeyRecoveryResult.ActivationUnresolved;
            }
            return MacKeyRecoveryResult.Cancelled;
        }
        catch
        {
            // Any other failure is handled the same way, but reports Unavailable when the disarm
            // succeeds.
            if (!await TryDisarmPendingMacCustodyAsync())
            {
                return MacKeyRecoveryResult.ActivationUnresolved;
            }
            return MacKeyRecoveryResult.Unavailable;
        }
    }

    /// <summary>
    /// Migrates keys that can be read from the legacy Keychain into file custody without prompts.
    /// Validation runs first against an unlocked probe snapshot, then the snapshot is captured and
    /// validated again under a lease before staging. Every exit clears
    /// _autoReadableMacCustodyInFlight in the finally block.
    /// </summary>
    private async Task<MacKeyRecoveryResult> RunAutoMigrateReadableLegacyMacCustodyCoreAsync(
        MacOwnKeyBinding binding,
        CancellationToken cancellationToken)
    {
        string profile = LauncherRuntimeOptions.GetVellaTorPath();
        long generation = _accountGeneration.Capture();
        MacOwnKeyPreparedGeneration? prepared = null;
        try
        {
            // Establish the Settings write barrier before any account
            // transition.
            if (_settingsService is ISettingsWriteBarrier writeBarrier)
            {
                await writeBarrier.DrainWritesAsync();
            }
            if (!IsCurrentAccount(binding.AccountIdHex, generation))
            {
                return MacKeyRecoveryResult.Changed;
            }
            // The migration needs a fresh account session. A null result returns Unavailable
            // before any fence is read.
            AgentAuthSessionFile? login = await EnsureFreshCustodyAccountSessionAsync(
                binding,
                generation,
                () => IsCurrentAccount(binding.AccountIdHex, generation),
                cancellationToken);
            if (login is null)
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            ProfileEpochGuard.ProfileEpochLease lease =
                await ProfileEpochGuard.AcquireAsync(profile, cancellationToken);
            ProfileEpochLeaseIdentity identity;
            MacOwnKeyMigration migration;
            try
            {
                // If file custody is already active there is nothing to migrate, and the finally
                // block releases the lease.
                if (lease.ReadFence().State == "present")
                {
                    return MacKeyRecoveryResult.FileCustodyActive;
                }
                MacKeyAccessRecovery.RequireLegacyCustody(lease);
                // The lease identity is kept so the second lease below is acquired against this
                // same identity instead of by profile path.
                identity = lease.CaptureIdentity();
            }
            finally { lease.Dispose(); }
            // The migration reads the Keychain through the no-prompt password API and writes
            // preparations to an owner-only store under mac-own-key-preparations-v1 in the
            // profile.
            migration = new MacOwnKeyMigration(
                new NativeMacNoPromptGenericPasswordApi(),
                new FileSecureTokenStore(profile),
                new OwnerOnlyFileContactSecretStore(
                    Path.Combine(profile, "mac-own-key-preparations-v1")),
                profile);
            SecureStoreRead<MacOwnKeyCapturedSnapshot> probeSnapshot =
                migration.CaptureFreshSnapshot(cancellationToken);
            // The probe proceeds only when the snapshot is Found and contains an item named
            // device-e2e-keypair.
            if (probeSnapshot.State != SecureStoreState.Found ||
                !probeSnapshot.Value.Items.Any(item =>
                    item.Name == "device-e2e-keypair"))
            {
                // Idle passive polling must not rescan an unchanged Keychain
                // form.
                _autoReadableMacCustodyCheckedPartition = binding.PartitionId;
                return MacKeyRecoveryResult.Unavailable;
            }
            // The bootstrap digest and ownership validation here act as a pre-check before any
            // quiescing. ValidateAsync's result is not used; a validation failure throws into the
            // catch, which marks the partition as checked.
            string bootstrapDigest = await ResolveVerifiedBootstrapDigestAsync(
                binding,
                _settingsService.Raw?.Token,
                probeSnapshot.Value,
                cancellationToken);
            await MacOwnKeyOwnership.ValidateAsync(
                binding,
                probeSnapshot.Value,
                profile,
                bootstrapDigest,
                cancellationToken);
            if (!IsCurrentAccount(binding.AccountIdHex, generation))
            {
                return MacKeyRecoveryResult.Changed;
            }
            DiagLog.Step("E2E", "macOS readable legacy Keychain detected; upgrading to private file custody without prompts");
            // Beyond this point, failures also disarm pending custody in the catch blocks, because
            // those blocks test this flag.
            _macCustodyTransitionStarted = true;
            CloseAgentUiAdmission();
            // Stop every event-driven side effect before the custody
            // transition.
            if (_settingsService is SettingsService productionSettings &&
                !await productionSettings.QuiesceForCustodyAsync(cancellationToken))
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            _macCustodyAuthPauseLease =
                await _auth.QuiesceForCustodyAsync(cancellationToken);
            if (_macCustodyAuthPauseLease is null ||
                !await _clipboardSync
                    .QuiesceForCustodyAsync(cancellationToken))
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            // This settings instance supplies both the folder list and the token used for the
            // second bootstrap digest.
            LauncherSettings? existingSettings = _settingsService.Raw;
            string[] folders = [.. (existingSettings?.Folders ?? [])
                .Where(folder => !folder.RootMissingParked && Directory.Exists(folder.LocalPath))
                .Select(folder => folder.LocalPath)
                .Distinct(StringComparer.Ordinal)];
            MacCustodyProcessIdentity[] agents = _folderRunner.CaptureCustodyProcesses();
            if (!await _folderRunner.QuiesceForCustodyAsync(cancellationToken, folders) ||
                !IsCurrentAccount(binding.AccountIdHex, generation))
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            folders = _folderRunner.CaptureQuiescedCustodyFolderPaths();
            MacCustodyActivationHandoff activation;
            lease = await ProfileEpochGuard.AcquireAsync(identity, cancellationToken);
            try
            {
                MacKeyAccessRecovery.RequireLegacyCustody(lease);
                // The migration and snapshot are rebuilt under the lease, so the staged state
                // comes from Keychain contents read while the legacy-custody fence is held. This
                // second read only requires Found.
                migration = new MacOwnKeyMigration(
                    new NativeMacNoPromptGenericPasswordApi(),
                    new FileSecureTokenStore(profile),
                    new OwnerOnlyFileContactSecretStore(
                        Path.Combine(profile, "mac-own-key-preparations-v1")),
                    profile);
                SecureStoreRead<MacOwnKeyCapturedSnapshot> snapshot =
                    migration.CaptureFreshSnapshot(cancellationToken);
                if (snapshot.State != SecureStoreState.Found)
                {
                    return MacKeyRecoveryResult.Unavailable;
                }
                bootstrapDigest =
                    await ResolveVerifiedBootstrapDigestAsync(
                        binding,
                        existingSettings?.Token,
                        snapshot.Value,
                        cancellationToken);
                // Validation under the lease yields the owned inventory. Its State is staged and
                // its ApprovalSha256 goes into the handoff.
                MacCustodyOwnedInventory ownedInventory =
                    await MacOwnKeyOwnership.ValidateAsync(
                        binding,
                        snapshot.Value,
                        profile,
                        bootstrapDigest,
                        cancellationToken);
                if (!IsCurrentAccount(binding.AccountIdHex, generation))
                {
                    return MacKeyRecoveryResult.Changed;
                }
                prepared = MacOwnKeyCustody.StageGeneration(
                    lease,
                    binding.DeviceId,
                    ownedInventory.State,
                    cancellationToken);
                _macCustodyPendingGeneration = prepared;
                using Process current = Process.GetCurrentProcess();
                string executable = Environment.ProcessPath
                    ?? throw new IOException("The current apphost is unavailable.");
                // The handoff matches the enrollment one except for the legacy-import tag, the
                // snapshot digest in place of the state hash, and the verified bootstrap digest.
                activation = new MacCustodyActivationHandoff(
                    1,
                    Guid.NewGuid(),
                    ClientVersionInfo.GitSha,
                    MacOwnKeyActivation.CaptureProcess(current),
                    executable,
                    MacOwnKeyActivation.FileDigest(executable),
                    prepared,
                    binding,
                    "legacy-import",
                    snapshot.Value.SnapshotDigest,
                    MacOwnKeyActivation.FileDigest(Path.Combine(profile, "launcher-settings.json")),
                    MacOwnKeyActivation.FileDigest(Path.Combine(profile, "account-session.json")),
                    bootstrapDigest,
                    ownedInventory.ApprovalSha256,
                    DateTimeOffset.UtcNow.AddMinutes(5),
                    folders,
                    agents);
                MacOwnKeyActivation.WriteHandoff(lease, activation);
            }
            finally { lease.Dispose(); }
            if (!await MacOwnKeyActivation.StartHelperAndAwaitReadyAsync(
                    activation,
                    cancellationToken))
            {
                await AbortMacCustodyWithIndependentBudgetAsync(prepared);
                _macCustodyPendingGeneration = null;
                return MacKeyRecoveryResult.Unavailable;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                await AbortMacCustodyWithIndependentBudgetAsync(prepared);
                _macCustodyPendingGeneration = null;
                return MacKeyRecoveryResult.Cancelled;
            }
            _macCustodyExitApproved = true;
            Dispatcher.UIThread.Post(Close);
            return MacKeyRecoveryResult.Restarting;
        }
        catch (OperationCanceledException)
        {
            // Cancellation before the transition started needs no disarm, since nothing was
            // quiesced or staged.
            if (!_macCustodyTransitionStarted)
            {
                return MacKeyRecoveryResult.Cancelled;
            }
            if (!await TryDisarmPendingMacCustodyAsync())
            {
                return MacKeyRecoveryResult.ActivationUnresolved;
            }
            return MacKeyRecoveryResult.Cancelled;
        }
        catch
        {
            // Any failure marks this partition as checked, so passive polling does not retry an
            // unchanged Keychain. Failures before the transition started return Unavailable
            // directly.
            _autoReadableMacCustodyCheckedPartition = binding.PartitionId;
            if (!_macCustodyTransitionStarted)
            {
                return MacKeyRecoveryResult.Unavailable;
            }
            if (!await TryDisarmPendingMacCustodyAsync())
            {
                return MacKeyRecoveryResult.ActivationUnresolved;
            }
            return MacKeyRecoveryResult.Unavailable;
        }
        finally
        {
            // Clearing the in-flight marker here covers every return and exception path.
            _autoReadableMacCustodyInFlight = null;
        }
    }

    /// <summary>
    /// Creates the credential store, setup service, session and target at most once each. The
    /// session is checked before the target is built, so target creation and its automatic start
    /// happen only on the call that creates the session.
    /// </summary>
    private void EnsureManagedRemoteDesktopServices()
    {
        ReadManagedRemoteDesktopServerUrl();
        _managedRemoteDesktopCredentials ??= RemoteDesktopCredentialStore.Create();
        _managedRemoteDesktopSetup ??= new RemoteDesktopBackendConfigurationService(
            _managedRemoteDesktopCredentials,
            RemoteDesktopConfigurationFile.Read,
            RemoteDesktopConfigurationFile.Write);
        if (_managedRemoteDesktopSession is not null)
        {
            return;
        }

        // The relay client reads the server URL, access token and device id through delegates, so
        // each request uses the current values rather than values captured now.
        var relay = new RemoteDesktopRelayClient(
            ClientVersionInfo.CreateStrictPooledRelayClient(),
            ReadManagedRemoteDesktopServerUrl,
            url => _auth.GetAccountAccessTokenForRelay(url),
            () => _deviceId);
        var launcher = new ProcessRemoteDesktopViewerLauncher();
        // Each device key request creates a new FolderKeyStore and asks it for the device key
        // pair.
        var session = new RemoteDesktopSessionService(
            relay,
            launcher,
            () => FolderKeyStore.Create().GetOrCreateDeviceKeyPair(),
            CurrentManagedRemoteDesktopAccountId,
            CurrentManagedRemoteDesktopDeviceId);
        // The status handler is attached before the session is published to the field.
        session.StatusChanged += OnManagedRemoteDesktopStatusChanged;
        _managedRemoteDesktopSession = session;

        _managedRemoteDesktopTarget ??= new RemoteDesktopTargetService(
            _managedRemoteDesktopSetup,
            ReadManagedRemoteDesktopServerUrl,
            url => _auth.GetAccountAccessTokenForRelay(url),
            CurrentManagedRemoteDesktopDeviceId,
            CurrentManagedRemoteDesktopAccountId,
            () => FolderKeyStore.Create().GetOrCreateDeviceKeyPair(),
            ResolveManagedRemoteDesktopInitiatorPublicKeyAsync,
            AppendLog);
        // The target starts only when remote access is enabled and the stored setup is enabled.
        if (_remoteAccessEnabled && _managedRemoteDesktopSetup.Current.Enabled)
        {
            _managedRemoteDesktopTarget.Start();
        }
    }

    /// <summary>
    /// Closing, sign-out in progress, or disabled remote access suppress the start.
    /// </summary>
    private void StartManagedRemoteDesktopTargetIfPermitted()
    {
        if (_isClosing || _signOutInProgress || !_remoteAccessEnabled)
        {
            return;
        }
        // Once setup exists, only the target is started. Before that, the configuration file is
        // read directly, and the services are built, which also starts the target, only when it is
        // enabled.
        if (_managedRemoteDesktopSetup is not null)
        {
            if (_managedRemoteDesktopSetup.Current.Enabled)
            {
                _managedRemoteDesktopTarget?.Start();
            }
            return;
        }
        if (RemoteDesktopConfigurationFile.Read().Enabled)
        {
            EnsureManagedRemoteDesktopServices();
        }
    }

    /// <summary>
    /// Fire-and-forget: the stop runs without being awaited, and its failures are handled inside
    /// StopManagedRemoteDesktopTargetAsync.
    /// </summary>
    private void StopManagedRemoteDesktopTarget()
    {
        if (_managedRemoteDesktopTarget is { } target)
        {
            _ = StopManagedRemoteDesktopTargetAsync(target);
        }
    }

    private async Task StopManagedRemoteDesktopTargetAsync(
        RemoteDesktopTargetService target)
    {
        try
        {
            await target.StopAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. Cancellation is swallowed without logging.
            DiagLog.Warn(
                "RDESK",
                "managed target stop failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Looks up the initiator device's public key through a dedicated relay client with a
    /// ten-second timeout. The server URL is read once, so all requests in this lookup use the same
    /// address. It returns null when the relay returns no target info.
    /// </summary>
    private async Task<string?> ResolveManagedRemoteDesktopInitiatorPublicKeyAsync(
        string initiatorDeviceId,
        CancellationToken cancellationToken)
    {
        string serverUrl = ReadManagedRemoteDesktopServerUrl();
        using var http = ClientVersionInfo.CreateStrictPooledRelayClient();
        http.Timeout = TimeSpan.FromSeconds(10);
        var relay = new RemoteDesktopRelayClient(
            http,
            () => serverUrl,
            url => _auth.GetAccountAccessTokenForRelay(url),
            () => _deviceId);
        return (await relay.GetTargetInfoAsync(
            initiatorDeviceId,
            cancellationToken))?.TargetPublicKeyBase64;
    }

    /// <summary>
    /// The target fields are stored even for a blank device id. The panel is hidden in that case
    /// and nothing is rendered.
    /// </summary>
    private void ShowManagedRemoteDesktop(
        string targetDeviceId,
        string targetDisplayName,
        RemoteDesktopCapability capability)
    {
        EnsureManagedRemoteDesktopServices();
        _managedRemoteDesktopTargetDeviceId = targetDeviceId;
        _managedRemoteDesktopTargetDisplayName = targetDisplayName;
        _managedRemoteDesktopTargetCapability = capability;
        bool hasTarget = !string.IsNullOrWhiteSpace(targetDeviceId);
        ManagedRemoteDesktopPanel.IsVisible = hasTarget;
        if (!hasTarget)
        {
            return;
        }
        // A blank display name falls back to the device id in the intro text.
        ManagedRemoteDesktopIntroText.Text = Loc.TF(
            "Main_ManagedRemoteDesktopIntro",
            string.IsNullOrWhiteSpace(targetDisplayName)
                ? targetDeviceId
                : targetDisplayName);
        RenderManagedRemoteDesktopAvailability();
    }

}
