using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Conflicts;
using VellaTor.Core.FolderLifecycle;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Core.Volume;
using VellaTor.Core.RemoteAccess;

internal partial class Program
{
private static async Task<int> RunDaemonAsync(string[] args)
{
// Default of 300 seconds (five minutes). Startup writes it into the local auth backoff variable
// only when the environment leaves that variable blank, so a value the operator set is never
// overwritten.
const int FPConstAuthRetryMaxDelaySeconds = 300;

var serverUrl = ResolveServerUrl(args);
var folderPath = Arg(args, "--folder");
var rejectedToken = Arg(args, "--rejected-token");
var oldAuthIdentityMarker = Arg(args, "--old-auth-identity-marker");
var adoptIncomingWork = HasArg(args, "--adopt-incoming-work");
var newAuthSessionPath = Arg(args, "--new-auth-session-path");
var authSessionPath = ResolveAuthSessionPath(args);
var parentPid = ResolveParentPid(args);
var parentProcessCreatedAtUtc = ResolveParentProcessCreatedAtUtc(args);
var agentInstanceId = ResolveAgentInstanceId(args);
// Boolean flags here and below are matched without regard to case, so any casing of the flag
// enables it.
var tmpCleanupAggressive = args.Any(a => string.Equals(a, VellaTor.Core.CoreProductConstants.FlagAggressiveTmpCleanup, StringComparison.OrdinalIgnoreCase));
var remoteConnectLauncherPid = ResolveRemoteConnectLauncherPid(args);
var listenServerUrl = Arg(args, "--listen-server");
var listenTokenFile = Arg(args, "--listen-token-file");
var listenFolderId = Arg(args, "--listen-folder-id");
var listenDeviceId = Arg(args, "--listen-device-id");
var listenSessionFile = Arg(args, "--listen-session-file");
var listenPresenceFile = Arg(args, "--listen-presence-file");
var listenToken = listenTokenFile is not null && File.Exists(listenTokenFile) ? File.ReadAllText(listenTokenFile).Trim() : null;
var remoteLauncherPid = remoteConnectLauncherPid;
var remoteLauncherPresencePath = Arg(args, "--remote-launcher-presence-path");
var ownerPid = ResolveOwnerPid(args);
var ownerProcessCreatedAtUtc = ResolveOwnerProcessCreatedAtUtc(args);
var ownerSessionSignalInbox = Arg(args, "--owner-session-signals");
var ownerSessionSignalStopPath = Arg(args, "--owner-session-signal-stop");
var userId = Arg(args, "--user-id");
var folderId = Arg(args, "--folder-id");
var deviceId = Arg(args, "--device-id");
var ownerSessionSignalStateDirectory = VellaTor.Core.CoreProductConstants.AgentsDir.FullPath;

// Owner-requested enrolled-device signals must queue outward. The live cursor
// is intentionally captured only after bootstrap succeeds: the signal inbox
// remains the durable source for any requests recorded meanwhile.
if (!string.IsNullOrWhiteSpace(ownerSessionSignalInbox))
    AgentSessionInvalidationContext.MarkPersistedOnRequest();
var stopPath = Arg(args, VellaTor.Core.CoreProductConstants.FlagAgentStopPath);
var stopPathOwnerIdentityMarker = Arg(args, VellaTor.Core.CoreProductConstants.FlagAgentStopPathOwnerId);
// Cleanup on stop is the default; only the explicit no-cleanup flag turns it off.
var cleanupOnStop = !args.Any(a => string.Equals(a, VellaTor.Core.CoreProductConstants.FlagNoCleanupOnStop, StringComparison.OrdinalIgnoreCase));
// Web-remote-access owner-instance watchdog. The application may PROPOSE the
// owner signal, but remote access remains deferred and unavailable until the
// durable/integrity-checked owner inbox can carry it.
var watchdogArmed = false;
var ownerWatchdogArmed = false;
var ownerSessionSignalWatch = (OwnerSessionSignalWatcher?)null;
var ownerSessionSignalWatchStoppedForAgentShutdown = false;
// The remote-access guard the signal watch's grants promote through; released with the watch.
var ownerSessionSignalGuard = (RemoteAccessContextGuard?)null;
// Harness switches: the fk7 no-restart harness lists sessions only after the owner-signal start
// baseline, when it is asked for before launch verification.
var afk7NoRestartHarness = ReadEnv("VELLATOR_FK7_NO_RESTART_HARNESS") == "1";
var ownerSignalStartBaselineBeforeLaunchVerification = ReadEnv("VELLATOR_OWNER_SIGNAL_BASELINE_BEFORE_LAUNCH_VERIFICATION") == "1";
var hardLimitDate = UtcArg(args, "--hard-limit-date");
// The presented (prior) enrollment the background-refresh listen was started
// with, captured from the resolved session file before enrollment overwrites
// it. The listen loop refreshes and persists against the session file until an
// owner identity marker becomes available.
var listenNoSession = (AgentAuthSession?)null;
// Stays -1 when no owner signal inbox is configured. With an inbox it is replaced by the cursor
// persisted under the agents directory.
var ownerSessionSignalSequence = -1L;
if (!string.IsNullOrWhiteSpace(ownerSessionSignalInbox))
{
    ownerSessionSignalSequence = Program.ReadCursor(ownerSessionSignalStateDirectory, ownerSessionSignalInbox);
}
// Web remote access publishes session grants through the owner-instance
// watchdog's durable session-signal inbox. The same `--owner-session-signals`
// argument the GUI uses is the carrier; absent means no remote access in this
// instance.
var ownerSessionSignalsArgPresent = args.Any(a => string.Equals(a, VellaTor.Core.CoreProductConstants.FlagOwnerSessionSignals, StringComparison.OrdinalIgnoreCase));
// Declared with using at top level, so the shutdown hook stays installed until the program
// returns.
using var harnessShutdown = HarnessShutdownCancel.Install();

AppConsoleRenderer.WriteBanner("Pelverel Agent");

// Only a blank or missing value is replaced. The value is formatted with the invariant culture so
// it parses the same under every locale.
if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(FPConstLocalAuthBackoffEnvVar)))
    Environment.SetEnvironmentVariable(FPConstLocalAuthBackoffEnvVar, FPConstAuthRetryMaxDelaySeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
AppConsoleRenderer.WriteSecondaryInfo("Backing up files instantly.");
AppConsoleRenderer.WriteSecondaryInfo("Updating automatically.");
AppConsoleRenderer.WriteSecondaryInfo("Only health information is reported off-device.");

var cts = new CancellationTokenSource();
// Setting e.Cancel keeps the process alive after Ctrl+C, and shutdown runs through cts instead. A
// cancellation caught during a scan pass publishes the final offline heartbeat and returns 0.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
// Off Windows, SIGTERM is handled the same way: the default termination is suppressed and cts is
// cancelled instead. The registration is kept for the whole run, as the shutdown hook above is.
using var sigterm = OperatingSystem.IsWindows() ? null
    : PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; cts.Cancel(); });
// An exception nothing caught ends the run: during shutdown or once the folder is deleted it exits 143,
// otherwise it is reported as fatal.
if (!string.IsNullOrWhiteSpace(folderPath))
    AppDomain.CurrentDomain.UnhandledException += new FolderSyncScope { folderPath = folderPath, shutdown = new ShutdownScope { cts = cts, args = args } }.OnUnhandledException;

var handle = new AgentHandle(cancellationTokenSource: cts);

FireAndForget(async () =>
{
    // Yielding first keeps the state change off the synchronous startup path.
    await Task.Yield();
    handle.SetState(AgentState.Initializing);
});

// resolve token (CLI → fp_auth_*.json → env var → (empty=dev no-auth))
AgentAuthSession? session;
// A session file that exists but cannot be parsed or read stops the agent with exit code 1, rather
// than continuing as if no session were present.
try
{
    session = ResolveAuthSession(args, newAuthSessionPath, authSessionPath, oldAuthIdentityMarker, adoptIncomingWork);
}
catch (JsonException)
{
    Announce("Saved local session data was malformed.");
    return 1;
}
catch (IOException)
{
    Announce("Saved local session data could not be read.");
    return 1;
}
catch (UnauthorizedAccessException)
{
    Announce("Saved local session data could not be read.");
    return 1;
}

// First-attempt recovery runs only when adopting incoming work with a resolved session and no
// rejected token on the command line. A non-null result drives the rejected-token reconcile below.
if (rejectedToken is null && session is not null && adoptIncomingWork)
    rejectedToken = await TryArmFirstAttemptMaterialRecoveryAsync(agentInstanceId, session);
var folderSessionGate = VellaTor.Agent.FolderSessionSnapshotGate.Create(authSessionPath);
// Only launches from a remote-connect launcher wait for the folder session snapshot, and they wait
// at most 75 seconds.
if (remoteConnectLauncherPid.HasValue)
    folderSessionGate.AwaitSnapshot(TimeSpan.FromSeconds(75), cts.Token);

if (rejectedToken is not null)
{
    // Reconcile from the durable file FIRST: the handoff path arrives with
    // session == null (no AccessToken on the CLI) and a previous
    // invocation may already have refreshed the file. Only refresh if the
    // file still holds the rejected token.
    var fileSession = TryReadAuthSession(authSessionPath);
    // The durable file is preferred whenever it holds a refresh token. The in-memory session's
    // refresh token is used only when the file has none.
    if (fileSession?.RefreshToken is { Length: > 0 })
    {
        var reconciled = await ReconcileRejectedAuthSessionFromFile(authSessionPath, fileSession, rejectedToken, cts.Token);
        if (reconciled is not null)
        {
            session = reconciled;
        }
        else if (!string.Equals(fileSession.AccessToken, rejectedToken, System.StringComparison.Ordinal))
        {
            // Dual-session handoff (relaunch after a rotation): the durable
            // file already holds a session the server has not rejected, so
            // continue with it instead of aborting.
            session = fileSession;
            AppConsoleRenderer.WriteSecondaryInfo("Using local session from the previous sign-in (auth_session=different).");
        }
        else
        {
            // Reconcile failed and the file still holds the rejected token, so there is no usable
            // session to continue with.
            AppConsoleRenderer.WriteSecondaryInfo("Local session refresh did not complete (auth_session=pending).");
            return 1;
        }
    }
    else if (session?.RefreshToken is { Length: > 0 })
    {
        var refreshed = await RefreshAuthSession(session, cts.Token);
        if (refreshed is not null)
        {
            session = refreshed;
        }
        else
        {
            AppConsoleRenderer.WriteSecondaryInfo("Local session refresh did not complete (auth_session=pending).");
            return 1;
        }
    }
    else
    {
        // Neither the file nor the resolved session has a refresh token, so the rejected token
        // cannot be recovered here.
        AppConsoleRenderer.WriteSecondaryInfo("Authentication needs attention before sync can continue (auth=pending_refresh).");
        return 1;
    }
}

// The folder's run lock (state/agent.lock) is held for the whole run, from before any wait for a
// session: the launcher sees the folder taken, and one-shot commands such as the live versions
// export stand back while this agent syncs the folder.
var runLockRoot = string.IsNullOrWhiteSpace(folderPath) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
if (runLockRoot is not null && !await EnsureSyncFolderExistsOrReportAsync(runLockRoot, cts.Token))
    return 143;
using var folderRunLock = runLockRoot is null ? null : TryAcquireSyncFolderRunLock(runLockRoot);
if (runLockRoot is not null && folderRunLock is null)
{
    AppConsoleRenderer.WriteStatus("Safety paused: this folder is already active (sync_blocked=true).");
    return 1;
}

// A folder agent started before its session: the dev bootstrap registers this device, else it
// waits for the session file the launcher's sign-in writes.
if (!SyncCallbacks.Instance.IsSessionPresent(session) && !string.IsNullOrWhiteSpace(folderId) && authSessionPath is not null)
{
    try
    {
        session = await AwaitStartSessionAsync(serverUrl, authSessionPath, deviceId, userId, folderId, cts.Token);
    }
    catch (OperationCanceledException) when (cts.IsCancellationRequested)
    {
        return 0;
    }
    catch (HttpRequestException ex)
    {
        Announce("Device registration with the bootstrap token failed (status=" + ((int?)ex.StatusCode)?.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").");
        return 1;
    }
}

var httpClient = CreateHttpClient(session?.AccessToken);
var serverVerifier = ServerIdentityVerifier.Install(httpClient);
// Initial transport membership is anchored by the authenticated bootstrap —
// which itself rides the token transport. Latest session-scoped membership is
// fetched after that bootstrap and before any ordinary metadata/file request.
serverVerifier.RefreshTransportRoster(authenticatingRelayToken: session?.AccessToken);
// The read wire contract is configured only after the transport roster refresh above.
Program.ConfigureReadWireContract(httpClient);

string stateRoot;
try
{
    // A missing local data root is fatal before any state directory is created.
    stateRoot = VellaTor.Core.CoreProductConstants.LocalData.AppPaths().RootPath;
}
catch (InvalidOperationException)
{
    AppConsoleRenderer.WriteStatus("Local data storage is not configured.");
    return 1;
}
var agentStatePlatformPaths = CorePlatformPaths.Create();
RuntimePlatformDiagnostics.WriteStartupLineOnceForProcess(agentStatePlatformPaths);
// Each store that fails the openability check is reported, and startup continues past it.
await foreach (var startupFailure in EncryptedStoreStartupIntegrity.VerifyOpenableAsync(stateRoot))
    ReportEncryptedStoreStartupFailure(startupFailure);
var svStatePath = Path.Combine(stateRoot, ".sessions");
// CreateDirectory does nothing when the directory already exists.
Directory.CreateDirectory(svStatePath);

// A missing --folder becomes an empty string, so one whitespace check rejects both absent and
// blank values.
var folderPath_ = folderPath ?? "";
if (string.IsNullOrWhiteSpace(folderPath_))
{
    AppConsoleRenderer.WriteStatus("Sync folder is not configured for this service.");
    return 1;
}

var agentChannel = AgentStateChannelSelector.Create(agentInstanceId, args);
var profile = new SyncProfile(folderPath_, serverUrl, agentChannel: agentChannel);
var rootFolder = profile.SyncRoot;
var finalizeJanitor = await InterruptedFinalizeJanitor.CreateStartedAsync(
    rootFolder,
    agentStatePlatformPaths.DiagnosticsDirectory.FullPath,
    cts.Token);
// The replay store path must be configured before initialization, which adopts state from the
// control-plane replay path into the folder-scoped path.
CommandReplayStore.Configure(VellaTor.Agent.Agent.CommandReplayStatePath(rootFolder));
await CommandReplayStore.InitializeAdoptingLegacyAsync(
    ControlPlaneIdentityStoreSet.CurrentReplayStatePath(),
    VellaTor.Agent.Agent.CommandReplayStatePath(rootFolder),
    cts.Token);

// Best-effort Sentry identity refresh — and turning Error Details back off if the
// owner turned it off. Fire-and-forget with a short deadline; the owner's toggle must
// be able to reach an already-running agent, but a missing endpoint must never delay
// the agent's startup.
_ = Task.Run(async () =>
{
    try
    {
        using var refreshCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        // Five-second cap on the profile fetch. Hitting it ends in the swallowed cancellation
        // below.
        refreshCts.CancelAfter(TimeSpan.FromSeconds(5));
        var me = await MeClient.GetMeAsync(serverUrl, httpClient, refreshCts.Token);
        if (me is not null)
            VellaTor.Core.Diagnostics.SentryIdentityRefresher.ApplyMeResult(me);
    }
    catch (OperationCanceledException) { }
    catch (Exception ex)
    {
        // Only the exception type name is recorded, never its message.
        VellaTor.Core.Diagnostics.SentryIdentityRefresher.NoteRefreshFailure(ex.GetType().Name);
    }
});
var cachePath = profile.DefaultCachePath;
var cacheDatabasePath = DiagnosticsCacheDatabaseFileReaderMode.ConfigureInspectableOpenCache(cachePath);
var driveIdentity = FolderDriveIdentity.Capture(rootFolder);
var localStateStore = new LocalStateStore(cacheDatabasePath, cachePath);
localStateStore.SeedEmptyKnownHashes();

// With a folder id, the user id is taken from the session and overwrites any --user-id value. An
// unreadable session identity exits before the identity gate reads any cached state.
if (!string.IsNullOrWhiteSpace(folderId) && !TryGetUserId(session, out userId))
{
    Announce("Local session identity is unavailable.");
    return 1;
}

// First-payload immutability gate: a relay reinstall / migration must
// not flip userId for an existing folder. When state.json already pins a requester
// user_id, any run that asserts a *different* identity refuses BEFORE any cached
// state is read, device registration is written, or the command loop starts.
try
{
    // The partition gate applies only when both a folder id and a user id are known. A user id
    // alone gets the lighter conflict check further down, and with neither there is no check.
    if (!string.IsNullOrWhiteSpace(folderId) && !string.IsNullOrWhiteSpace(userId))
    {
        var identityGate = localStateStore.ReadCachedPairIdentity();
        var observedPartition = FolderServerPartitionGate.BuildCandidateIdentity(serverUrl, session, serverVerifier);
        var priorPartition = localStateStore.ReadCachedPartitionIdentity();
        var resetToken = FolderServerPartitionGate.ExtractResetToken(args);
        var partitionDocument = FolderServerPartitionGate.BuildActivationPrewriteDocument(folderId, observedPartition, priorPartition, resetToken);
        // The agent owns first local activation of the preserve-evidence
        // gate. Readers may report an unresolved request, but only this
        // exact authenticated launch identity may complete the activation.
        // A crash after this point leans closed on the pending request and
        // byte-identical server decision dedupe.
        FolderServerPartitionGate.ReconcilePlan partitionPlan;
        try
        {
            partitionPlan = FolderServerPartitionGate.CreateActivationReconcilePlan(partitionDocument);
        }
        catch (FolderServerPartitionException ex)
        {
            AppConsoleRenderer.WriteStatus(FolderServerPartitionException.PublicizedRefusalMessage(ex));
            return 1;
        }
        // A durably activated reset drops cached sync, the Fk8 apply snapshot and durable
        // partition state before the working tree is reconciled.
        if (partitionPlan.DurableResetActivated)
        {
            localStateStore.ForgetCachedSyncForFolderServerPartitionReactivation();
            DeleteFolderServerPartitionFk8ApplySnapshot(rootFolder);
            VellaTor.Agent.Agent.ClearDurableStateForPartitionResetCommit(cachePath);
        }
        // Opening and locking the replay seal does not prove the agent is
        // safe to run fresh state operations. The durable identity below is
        // the authority and is verified before any continuation is accepted.
        VellaTor.Agent.Agent.PartitionResetStagingPreflightException? stagingRepairException = null;
        // A staging repair failure is held rather than thrown. It is fatal only if the resume
        // fence allows resuming, because the denied path wipes the same state anyway.
        try
        {
            VellaTor.Agent.Agent.ReconcilePartitionResetWorkingTreeArtifacts(rootFolder);
        }
        catch (VellaTor.Agent.Agent.PartitionResetStagingPreflightException repairFailure)
        {
            stagingRepairException = repairFailure;
        }
        // Ordinary callers demand the committed same-(user, device, partition)
        // seal; only the exact sealing owner lets the seal open the local
        // writes and server attach that resume it.
        var resumeToken = FolderServerPartitionGate.ExtractResumeToken(args);
        var resumeFence = FolderServerPartitionGate.EvaluateResumeFence(
            partitionDocument,
            resumeToken,
            partitionPlan,
            observedPartition);
        if (resumeFence.AllowsResume)
        {
            if (stagingRepairException is not null)
            {
                // Resuming on top of a working tree whose staging could not be repaired is
                // refused.
                throw VellaTor.Agent.Agent.PartitionResetStagingPreflightException.ResumeRefusal(
                    stagingRepairException);
            }
            // The admitted partition is recorded; the next run's gate compares against it.
            localStateStore.RememberPartitionIdentity(observedPartition);
        }
        else
        {
            // Resume denied: every cached, staged and session-scoped piece of folder state is
            // wiped before either switch path below runs.
            localStateStore.ForgetCachedSyncForFolderServerPartitionReactivation();
            DeleteFolderServerPartitionFk8ApplySnapshot(rootFolder);
            VellaTor.Agent.Agent.ClearDurableStateForPartitionResetCommit(cachePath);
            ChunkStagingStore.WipeAllNow();
            RunAgentSessionNonceCache.Remove();
            FolderSessionGapLatch.Clear(folderId);
            VellaTor.Agent.Agent.ClearPartitionResetMarkerForFolderKeyRebind();
            // Fencing path. It always ends by returning 1 after the runtime switch has run, so
            // this process never reaches sync.
            if (resumeFence.ArmsLocalFencing)
            {
                FolderServerPartitionGate.IdentityActivationTransaction serverAcceptedTransaction;
                FolderServerPartitionGate.IdentityActivationProof identityActivationProof;
                // Beginning the transaction and computing its proof can refuse. The refusal is
                // shown and the process exits before any dialog or lock is written.
                try
                {
                    serverAcceptedTransaction = partitionPlan.BeginServerAcceptedTransaction(observedPartition);
                    identityActivationProof = serverAcceptedTransaction.ComputeIdentityActivationProof();
                }
                catch (FolderServerPartitionException ex)
                {
                    AppConsoleRenderer.WriteStatus(FolderServerPartitionException.PublicizedRefusalMessage(ex));
                    return 1;
                }

                var prepaintDialogResult = FolderLifecyclePrepaintQuarantine.Write(
                    rootFolder,
                    FolderLifecyclePrepaintQuarantine.Request.PartitionReset with
                    {
                        AccountId = userId,
                        DeviceId = deviceId,
                        FolderId = folderId,
                        LifecycleControlEpoch = serverAcceptedTransaction.ExclusiveEvidenceGate.ServerEpoch,
                        LifecycleControlFenceSequence = serverAcceptedTransaction.ExclusiveEvidenceGate.FenceSequence,
                    },
                    FolderLifecyclePrepaintQuarantine.ExtendedModelSource.RequiredNow(null));
                // Both gates must arm. The second is not attempted when the local write gate did
                // not arm.
                if (!prepaintDialogResult.LocalWriteGateArmed ||
                    !file_identity_disclosure_gate.TryArm(folderId))
                {
                    AppConsoleRenderer.WriteStatus("The folder-switch dialog could not be shown safely before resume.");
                    return 1;
                }
                await EnsureSyncFolderExistsOrReportAsync(rootFolder, cts.Token);
                // A null lock means another process holds this folder's run lock.
                var runLock = folderRunLock;
                if (runLock is null)
                {
                    AppConsoleRenderer.WriteStatus("Safety paused: this folder is already active (sync_blocked=true).");
                    return 1;
                }

                // Whether the legacy first-launch disclosure was shown decides which message a
                // failed lock acquisition prints.
                var legacySafetyDisclosed = input_gate_disclosure.TryLegacyFirstLaunch(out var legacySafetyConsequences);
                if (!verification_phrase.TryAcquirePersistentLock(file_identity_disclosure_gate.LockPath(folderId), legacySafetyConsequences))
                {
                    AppConsoleRenderer.WriteStatus(legacySafetyDisclosed
                        ? file_identity_disclosure_gate.MigrationHoldMessage
                        : file_identity_disclosure_gate.BusyMessage);
                    return 1;
                }
                var phraseRecovery = folder_verification_phrase_recovery.TryRestoreForFolderSwitch(rootFolder);
                // The persistent phrase lock is released before exiting when the snapshot could
                // not be restored.
                if (!phraseRecovery.SnapshotRestored)
                {
                    verification_phrase.ReleasePersistentLock();
                    AppConsoleRenderer.WriteStatus("Safety paused: the verified folder phrase could not be restored (folder_verification_phrase=restore_failed). The folder data is unchanged; retry after closing other Pelverel copies.");
                    return 1;
                }
                if (phraseRecovery.EvidenceReconcileRequired &&
                    !folder_verification_phrase_recovery.TryPublishVerifiedEvidenceResumeIntent(
                        rootFolder,
                        folderId,
                        serverUrl))
                {
                    AppConsoleRenderer.WriteStatus("Safety paused: restored folder-switch evidence could not be handed back to the agent (preserve_evidence_dialog=resume_failed). The folder data is unchanged.");
                    return 1;
                }
                // A legacy-safety failure stops here, even though the snapshot was restored and
                // any evidence resume intent was published.
                if (phraseRecovery.Disposition == folder_verification_phrase_recovery.Disposition.LegacySafetyFailed)
                {
                    verification_phrase.ReleasePersistentLock();
                    AppConsoleRenderer.WriteStatus("Safety paused: the previous verified folder phrase must be checked before sync resumes (folder_verification_phrase=migration_required).");
                    return 1;
                }
                // The three authorizations are granted only after every refusal above has been
                // passed.
                file_identity_disclosure_gate.AuthorizeCurrentReconcile();
                folder_identity_disclosure_gate.AuthorizeContextSwitch();
                folder_identity_disclosure_gate.AuthorizeFailedSwitchExit();
                // The apply snapshot is queued before the runtime switch, so it already exists
                // when cts is cancelled.
                EnqueueFk8ServerAcceptedApplySnapshot(
                    rootFolder,
                    folderId,
                    FolderServerPartitionGate.BuildIdentityActivationApplySnapshotV3(
                        identityActivationProof,
                        serverAcceptedTransaction.ServerAcceptedUtc));
                await VellaTor.Agent.Agent.CoordinateRuntimeSwitchAsync(() =>
                {
                    // Commit the last observed outward work before turning
                    // identity continuity or local mutation authority off.
                    serverAcceptedTransaction.MarkRuntimeSwitchConfigured();
                    localStateStore.ForgetCachedSyncForFolderServerPartitionReactivation();
                    VellaTor.Agent.Agent.ClearPartitionResetMarkerForFolderKeyRebind();
                    ChunkStagingStore.WipeAllNow();
                    VellaTor.Agent.Agent.QuarantinePreservedBuckets(rootFolder, new[] { StagingQuarantineReasons.IdentityActivation });
                    foreach (var dirName in VellaTor.Core.CoreProductConstants.PreservedStateDirs)
                    {
                        // .fp-trash is the one preserved directory that is kept. The ordinal
                        // comparison means only that exact spelling is skipped.
                        if (!string.Equals(dirName, ".fp-trash", StringComparison.Ordinal))
                            FolderScopedRecursivePathDeletion.DeleteExisting(Path.Combine(rootFolder, dirName));
                    }
                    foreach (var fileName in VellaTor.Core.CoreProductConstants.PreservableLocalStateFiles)
                        FolderScopedLocalPathReader.ResetAtFolderRoot(rootFolder, fileName);
                    // Maintenance is marked to wait and cancellation is requested last, after all
                    // local state has been reset.
                    StartupMaintenanceScheduler.Instance.MarkWaitRequired();
                    cts.Cancel();
                });
                return 1;
            }

            // Non-fencing path. There is no local catch here, so a refusal from beginning the
            // transaction reaches the FolderServerPartitionException handler at the end of this
            // block.
            var switchTransaction = partitionPlan.BeginServerAcceptedTransaction(observedPartition);
            var proof = switchTransaction.ComputeIdentityActivationProof();
            // Unlike the fencing path, this one does not return. Startup continues with cts
            // already cancelled, so later calls that observe cts.Token see cancellation.
            await VellaTor.Agent.Agent.CoordinateRuntimeSwitchAsync(() =>
            {
                UnexpectedFolderContextPublisher.BeginPlannedFolderSwitch();
                localStateStore.ForgetCachedSyncForFolderServerPartitionReactivation();
                folder_identity_disclosure_gate.AuthorizeContextSwitch();
                folder_identity_disclosure_gate.AuthorizeFailedSwitchExit();
                folder_verification_phrase_recovery.ResetState?.Invoke();
                EnqueueFk8ServerAcceptedApplySnapshot(
                    rootFolder,
                    folderId,
                    FolderServerPartitionGate.BuildIdentityActivationApplySnapshotV3(proof, switchTransaction.ServerAcceptedUtc));
                cts.Cancel();
            });
        }
    }
    else if (!string.IsNullOrWhiteSpace(userId))
    {
        // Without a folder id there is no activation plan. An active partition conflict for this
        // user throws into the handlers below.
        FolderServerPartitionGate.ThrowIfActiveConflict(
            rootFolder,
            FolderServerPartitionGate.ExtractResetToken(args),
            FolderServerPartitionGate.BuildCandidateIdentity(serverUrl, session, serverVerifier),
            userId);
    }
}
catch (FolderIdentityMismatchException ex)
{
    // Forward an equivalent folder handoff without publishing anything as
    // the old folder's identity disclosure.
    if (FolderServerPartitionGate.TryForwardPelverelEquivalentFolderSwitch(ex, args))
        return 1;
    // Otherwise the mismatch is published as blocked for other local processes before the refusal
    // is printed.
    await FolderIdentityMismatchIpc.PublishBlockedAsync(rootFolder, serverUrl, ex.Diagnostic, cts.Token);
    AppConsoleRenderer.WriteStatus(FolderIdentityMismatchException.RefusalMessage(ex.Diagnostic));
    return 1;
}
catch (FolderServerPartitionException ex)
{
    AppConsoleRenderer.WriteStatus(FolderServerPartitionException.PublicizedRefusalMessage(ex));
    return 1;
}
catch (LocalDataMigrationException)
{
    AppConsoleRenderer.WriteStatus(LocalDataMigrationUserMessage.Message);
    return 1;
}

// With no cache path there is nothing to remove, which counts as success. A failed removal is
// reported but does not stop startup.
var legacyRemoveSucceeded = cachePath is null || LocalSqliteFileReaderConfiguration.RemoveIfPresent(cacheDatabasePath);
if (!legacyRemoveSucceeded) AppConsoleRenderer.WriteStatus($"Previous local cache file could not be removed (legacy_state=blocked).");

var childAgentPaths = CoreProductConstants.AgentPathsClaim(agentChannel.Id);
var claimBackupDirectory = childAgentPaths.RootPath;
// The environment switch accepts only the exact string "1"; values such as "true" do not enable
// auto backup.
var autoBackupEnabled =
    string.Equals(Environment.GetEnvironmentVariable(CoreProductConstants.EnvAgentAutoBackup), "1", StringComparison.Ordinal)
    || args.Any(a => string.Equals(a, VellaTor.Core.CoreProductConstants.FlagAgentAutoBackup, StringComparison.OrdinalIgnoreCase));

var backupDatabasePath = Path.Combine(claimBackupDirectory, CoreProductConstants.LocalData.LocalStateDatabaseFileName);
var backupPath = Path.Combine(claimBackupDirectory, CoreProductConstants.LocalData.ConfigurationFileName);

await verification_phrase.OpenPersistentLockAsync(file_identity_disclosure_gate.LockPath(folderId), cts.Token);
folder_identity_disclosure_gate.AuthorizeRotationEscrow(cacheDatabasePath);

// The persisted generation is read inside the identity mutation coordinator, so the read cannot
// interleave with the enrollment below.
var connectionGeneration = await VellaTor.Agent.Agent.CoordinateFolderIdentityMutationAsync(() =>
    VellaTor.Core.FolderLifecycle.LocalConnectionContext.GenerationValue(VellaTor.Core.FolderLifecycle.LocalConnectionContext.Persisted(cachePath)));
// The legacy configuration import runs only when no connection generation was persisted.
var configurationImportGeneration = connectionGeneration ??
    ImportFk10LegacyConfigurationGeneration(
        args,
        folderId,
        deviceId,
        serverUrl,
        rootFolder,
        cachePath,
        userId,
        localStateStore);
bool connectionSeeded;
bool sessionBannerEmitted;
try
{
    (connectionSeeded, sessionBannerEmitted) = await VellaTor.Agent.Agent.CoordinateFolderIdentityMutationAsync(() =>
        EnrollAndStampConnectionContextAsync(
            autoBackupEnabled,
            backupPath,
            serverUrl,
            httpClient,
            session,
            backupDatabasePath,
            cachePath,
            authSessionPath,
            folderId,
            deviceId,
            userId,
            childAgentPaths));
}
catch (FolderIdentityMismatchException ex)
{
    // Lost the race after the preflight read the same evidence outside the
    // owner's durable FIFO: forward by folder-id equality and report only
    // the same mismatch as a kind=blocked, phase=identity state.
    if (FolderServerPartitionGate.TryForwardPelverelEquivalentFolderSwitch(ex, args))
        return 1;
    await FolderIdentityMismatchIpc.PublishBlockedAsync(rootFolder, serverUrl, ex.Diagnostic, cts.Token);
    AppConsoleRenderer.WriteStatus(FolderIdentityMismatchException.RefusalMessage(ex.Diagnostic));
    return 1;
}
// The remote access context file is written only when no auth session path was given and an agent
// instance id exists.
if (string.IsNullOrWhiteSpace(authSessionPath) && !string.IsNullOrWhiteSpace(agentInstanceId))
{
    var remoteContextPath = RemoteAccessContext.PathForAgent(agentInstanceId);
    // The private ACL is applied to the path before Save writes the new identity into it.
    SingleFileStateWriter.SetPrivateFileAcl(remoteContextPath);
    // Fields not listed here keep the values loaded from the existing file.
    var persisted = RemoteAccessContextPersistence.Load(remoteContextPath) with
    {
        AgentInstanceId = agentInstanceId,
        ServerUrl = serverUrl,
        FolderId = folderId,
        UserId = userId,
        DeviceId = deviceId,
        RootFolder = Path.GetFullPath(rootFolder),
        OwnerPid = ownerPid,
        OwnerProcessCreatedAtUtc = ownerProcessCreatedAtUtc,
    };
    RemoteAccessContextPersistence.Save(remoteContextPath, persisted);
}

// Startup requires one authenticated barrier: the server's named epoch
// commitment must agree from two live observations on this device/channel.
var epochHarness = await EpochCommitmentHarnessConfiguration.FromEnvironmentAsync();
// The harness loaded from the environment wins; the parsed environment is used only when it is
// null.
var epochVerifier = await TransportEpochCommitmentVerifier.StartAsync(
    serverUrl,
    httpClient,
    rootFolder,
    agentChannel,
    deviceId,
    cts.Token,
    strictHarness: epochHarness ?? EpochCommitmentHarnessConfiguration.ParseEnvironment());
// Without a confirmed epoch commitment, the agent exits before any control checkpoint or epoch is
// published.
if (epochVerifier is null)
{
    AppConsoleRenderer.WriteStatus("Sync unavailable: Pelverel relay identity could not be confirmed (server_identity=unverified).");
    return 1;
}
var controlCheckpointStore = new ConnectionContextControlCheckpointStore(
    VellaTor.Agent.Agent.ConnectionControlFencePath(rootFolder),
    agentChannel.Id,
    connectionGeneration);
// The order is fixed: the persisted checkpoint is published first, then the verifier's current
// epoch, then recovery warnings, and only then does the publisher start persisting.
controlCheckpointStore.LoadPersisted()?.PublishAsCurrent();
epochVerifier.PublishCurrent();
ReportRecoveryCheckpointWarnings();
var controlCheckpointPersistence = controlCheckpointStore.StartPublisher();

if (sessionBannerEmitted)
    VellaTor.Core.AccountSessionBinding.EmitBanner(AccountSessionBanner, AccountSessionEmailMasker);
// Push the freshly-learned connection context to Sentry.
// The apply helper handles the beforeSend mutation (user.email,
// tags.user_kind) — the contract on `FpConstUserKind*` is that it is set ONCE
// at agent boot and never recalculated mid-event.
VellaTor.Core.Diagnostics.SentryIdentityRefresher.ApplySessionResult(
    sessionSucceeded: !string.IsNullOrWhiteSpace(session?.AccessToken),
    auxiliaryPairingSeeded: connectionSeeded,
    userKind: "unknown");
var connectionContextHistoryProjection = new ConnectionContextHistoryProjection(cachePath, userId);
await connectionContextHistoryProjection.AppendCurrentIfSessionIdentityMatchesAsync(cts.Token);

// Pull and push switches and the restage interval are resolved once here. The wait path resolves
// the interval again on every cycle.
var pullsEnabled = ResolvePullsEnabled();
var pushesEnabled = ResolvePushesEnabled();
var restageIntervalMs = ResolveRestageIntervalMs();
// Exclusions compare without regard to case.
var exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

// Owner-instance restage metadata rides on this command: harness/integration tests use it to
// find the live owner instance, and owner test-hooks use it to prove the settings reached
// the user-mode process.
var restageMetadataArgs = BuildRestageInstanceMetadataArgs(args);

// A startup hold lock makes this run maintenance-only. Every failure exit inside returns 0 instead
// of 1 while the lock is held, and a clean run returns 0 before sync starts.
var startupHoldLock = ResolveStartupHoldLock();
try
{
    var startupMaintenance = StartupMaintenanceScheduler.Instance;
    // Scope fence first: promotion-increase maintenance defers
    // BEFORE routing inflation, the relocation pre-scan, or an empty-folder
    // catch-up. Permission-decrease proceeds (monotonic merge cuts capability).
    var startupScopePromotion = FolderScopePromotionGate.OpenEnabled(stateRoot);
    // A deferred scope promotion skips all startup cleanup and only marks that maintenance must
    // wait.
    if (startupScopePromotion?.DeferStartupAndChangefeedScanning(folderId) == true)
    {
        startupMaintenance.MarkWaitRequired();
    }
    else if (!startupMaintenance.TryBeginRun())
    {
        // A keyed restage task may have started while the previous sibling
        // was still releasing DI/startup services. Drain that residue here so
        // a small routing response cannot outrun the maintenance wait.
        startupMaintenance.MarkWaitRequired();
        var residueCleanup = new RestageCleanup(localStateStore);
        await residueCleanup.DrainAndCompleteAsync(startupRun: false, cts.Token);
    }
    else
    {
        try
        {
            // Promotion/restage cleanup is queued FIFO. On a multi-device
            // account it must not fail the whole startup behind a quota 409;
            // the durable journal retries later under the owner's byte budget.
            var startupResult = ConsumeRestageCleanupJournalResult.Complete;
            var startupCleanup = new RestageCleanup(localStateStore);
            // Order matters here: queued decisions are drained first, then one pass runs with no
            // decision, then the workspace quota journal is drained. Each result is folded with
            // Worst, so the worst outcome seen survives.
            var startupQueueResult = await startupCleanup.CaptureAndDrainAsync(
                decision => ConsumeStartupRestageForFolder(
                    folderId,
                    httpClient,
                    serverUrl,
                    rootFolder,
                    cachePath,
                    localStateStore,
                    () => VellaTor.Agent.Agent.DrainLocalMutationFence(rootFolder),
                    decision),
                cts.Token);
            startupResult = startupQueueResult.Worst(
                await ConsumeStartupRestageForFolder(
                    folderId,
                    httpClient,
                    serverUrl,
                    rootFolder,
                    cachePath,
                    localStateStore,
                    () => VellaTor.Agent.Agent.DrainLocalMutationFence(rootFolder),
                    null,
                    startupCleanup));
            startupQueueResult = await startupCleanup.CaptureAndDrainAsync(
                decision => InspectRestageCleanupWorkspaceQuotaJournal(
                    folderId,
                    httpClient,
                    serverUrl,
                    cachePath,
                    localStateStore,
                    () => VellaTor.Agent.Agent.DrainLocalMutationFence(rootFolder),
                    decision),
                cts.Token);
            // A state-capsec JWS journal an interrupted run left pending beside the cache is
            // committed before the capsec ingest; a failed commit is recorded for the persistence
            // check below.
            Action startupStartInterruptedStateCapsecJwsJournalRetry = () =>
            {
                var pendingJournal = Path.Combine(cachePath, "capsec-jws.journal.pending");
                if (!File.Exists(pendingJournal)) return;
                try
                {
                    File.Move(pendingJournal, Path.Combine(cachePath, "capsec-jws.journal"), overwrite: true);
                    config_file_writer.LastPersistFailureForStateDatabase = false;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    config_file_writer.LastPersistFailureForStateDatabase = true;
                }
            };
            startupStartInterruptedStateCapsecJwsJournalRetry();
            try
            {
                // The partition reset intent and the capsec ingest run under the persistent phrase
                // lock and inside the restage cleanup coordinator.
                await verification_phrase.WithPersistentLockAsync(
                    cts.Token,
                    () => VellaTor.Agent.Agent.CoordinateRestageCleanupMutationAsync(
                        async () =>
                        {
                            startupResult = startupResult.Worst(await VellaTor.Agent.Agent.DrainOpenedPartitionResetIntentBeforeOrdinarySyncAsync(
                                serverUrl,
                                httpClient,
                                rootFolder,
                                deviceId,
                                folderId,
                                config_file_writer.StateDatabaseApplicationId,
                                cts.Token));
                            // Capsec ingest runs only if everything before it completed. Otherwise
                            // the commit below still runs, with the worse result.
                            if (startupResult == ConsumeRestageCleanupJournalResult.Complete)
                            {
                                startupResult = startupResult.Worst(await VellaTor.Agent.Agent.IngestClientFirstStateCapsecAsync(
                                    serverUrl,
                                    httpClient,
                                    cachePath,
                                    folderId,
                                    localStateStore,
                                    cts.Token));
                            }
                            // Accepted work is committed whatever the result, and both the
                            // combined result and the last queue result are passed in.
                            await startupCleanup.CommitAcceptedWorkAndCompleteAsync(startupResult, startupQueueResult, cts.Token);
                        },
                        cts.Token));
            }
            catch (FolderLifecycleFencingException)
            {
                AppConsoleRenderer.WriteStatus("Folder identity and partition continuity changed before restage cleanup could use the verified evidence gate.");
                if (startupHoldLock is not null) return 0;
                return 1;
            }
            catch (verification_phrase.FolderVerificationPhraseException ex)
            {
                AppConsoleRenderer.WriteStatus(verification_phrase.RefusalMessage(ex));
                if (startupHoldLock is not null) return 0;
                return 1;
            }
            // Maintenance is always marked to wait after a startup run that gets this far.
            startupMaintenance.MarkWaitRequired();
            // Retryable and NeedsAttention are reported but do not stop startup; sync continues
            // with the cleanup still pending.
            if (startupResult == ConsumeRestageCleanupJournalResult.Retryable)
            {
                AppConsoleRenderer.WriteStatus("Startup quarantine cleanup is waiting for server quota capacity (restage=retry_pending). Previously confirmed residue remains hidden, and the agent will retry the FIFO cleanup journal later.");
            }
            else if (startupResult == ConsumeRestageCleanupJournalResult.NeedsAttention)
            {
                AppConsoleRenderer.WriteStatus("Startup quarantine cleanup needs manual attention before restage may retry safely (restage=needs_attention, expected=probe_required_or_retry_window_blocked).");
                VellaTor.Agent.Agent.SetRestageAttemptOrBlockedBackoff(folderId, 10);
            }
            else if (config_file_writer.LastPersistFailureForStateDatabase)
            {
                startupMaintenance.MarkWaitRequired();
                AppConsoleRenderer.WriteStatus("Startup capsec persistence failed after a restage confirms the server lineage; the remaining cleanup edges are durably owned, so this startup retry stops before metadata reads.");
                if (startupHoldLock is not null) return 0;
                return 1;
            }
            else if (!ArtifactCapsecWriter.ReconcilePool((startupEntries, batchCancellation) => VellaTor.Agent.Agent.DrainLocalMutationFence(rootFolder, null, batchCancellation), cts.Token))
            {
                AppConsoleRenderer.WriteStatus("Startup capsec persistence failed after a restage confirms the server lineage; dead-letter reconciliation stopped before the retry sleep edge to preserve recovery order.");
                if (startupHoldLock is not null) return 0;
                return 1;
            }
        }
        catch (FolderLifecycleCancellationException)
        {
            return 0;
        }
        finally
        {
            // CompleteRun pairs only with a successful TryBeginRun, which is why it sits in this
            // branch.
            startupMaintenance.CompleteRun();
        }
    }

    if (startupHoldLock is not null)
    {
        AppConsoleRenderer.WriteSecondaryInfo("Routing consumed (startup=ready).");
        return 0;
    }
}
finally
{
    // The hold lock is released on every exit from the startup block, including the early returns.
    startupHoldLock?.Release();
}

// Owner-instance watchdog: web packages re-exec into a launcher-managed session
// that presents this instance id and owner PID. The watchdog reads
// owner-authorized handoff metadata and ends the process when the owner
// has exited or is replaced by a different connection context. Recovery/harness
// relaunches (no --user-id / --folder-id) skip this; --no-cleanup-on-stop is the
// explicit escape hatch.
//
// Web remote access watches an owner-owned local fixture when available. The
// HTTP/WebSocket façade is launcher-owned and necessarily survives this
// cancellation until its older child finishes; it shares the guard below so a
// reused token can never reauthorize that child.
var watchdogOwnerContext = RemoteAccessContext.Activate();
// A grant's remote address may be pinned to the network this runtime answers from.
Func<RequesterNetworkSnapshot> currentRequesterNetworkSnapshot = RequesterNetworkSnapshot.Capture;
RemoteAccessContextHolder? previousRemoteContext = null;
RemoteAccessShutdownCoordinator? remoteShutdownCoordinator = null;
RemoteAccessPresentationServer? remoteWebPresentationServer = null;
var remoteAgentTransportOwnsSessions = false;
if (watchdogOwnerContext is not null)
{
    // Reuse winner-hydrated listen credentials instead of doing a second
    // local context read after local state has already been hydrated for this
    // process. Any mismatch falls through to the existing full resolver.
    if (string.Equals(remoteConnectLauncherPid?.ToString(), listenPresenceFile, StringComparison.Ordinal) &&
        (listenPresenceFile == null || !FolderScopedLocalFileHandle.Exists(rootFolder, listenPresenceFile)) &&
        string.Equals(listenToken, watchdogOwnerContext.RemoteToken, StringComparison.Ordinal))
    {
        remoteLauncherPid = null;
        remoteLauncherPresencePath = null;
        listenPresenceFile = null;
        listenToken = null;
        listenServerUrl = null;
        listenFolderId = null;
        listenDeviceId = null;
        listenSessionFile = null;
        listenNoSession = null;
    }
    var remoteContextGuard = new RemoteAccessContextGuard(watchdogOwnerContext);
    var remoteContextResource = remoteContextGuard.Install();
    // A missing root identity throws. Nothing here catches it, so startup ends.
    var remoteRootIdentity = RemoteAccessRootIdentity.Capture(rootFolder) ??
        throw new InvalidOperationException("Remote access root identity is unavailable.");
    var remoteCapability = RemoteAccessCapabilityLedger.Read(watchdogOwnerContext.StoragePath);
    var effectiveShutdown = RemoteAccessShutdownPolicy.GuardedGracefulTimeout;
    // Either the flag or a non-empty environment value counts as an owner-supplied timeout. It is
    // only reported; the guarded default stays in effect.
    var ownerSpecifiedShutdown =
        args.Any(a => string.Equals(a, VellaTor.Core.CoreProductConstants.FlagRemoteAccessShutdownTimeoutSeconds, StringComparison.OrdinalIgnoreCase)) ||
        Environment.GetEnvironmentVariable("FP_REMOTE_ACCESS_SHUTDOWN_TIMEOUT_SECONDS") is { Length: > 0 };
    if (ownerSpecifiedShutdown)
    {
        AppConsoleRenderer.WriteStatus("Remote file access shutdown timing is supervisor-owned; the client value was ignored.");
    }
    // The coordinator is created with a zero timespan, whatever effectiveShutdown holds.
    remoteShutdownCoordinator = new RemoteAccessShutdownCoordinator(watchdogOwnerContext.ProtocolSessionScopeId, TimeSpan.Zero);
    var watchdogCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
    // Runs when cts, and through the link watchdogCts, is cancelled. The previous context's
    // terminal is disposed first. The global shutdown starts only for an owner-launched process
    // whose presentation server does not own presentation authority.
    watchdogCts.Token.Register(() =>
    {
        previousRemoteContext?.Terminal.Dispose();
        previousRemoteContext = null;
        if (ownerPid is int ownerPidForRemote && remoteWebPresentationServer?.OwnsPresentationAuthority() != true)
        {
            remoteShutdownCoordinator.BeginGlobal(
                "sync_runtime_cancelled",
                remoteWebPresentationServer?.OwnsAnyPresentation() == true);
            ownerSessionSignalWatchStoppedForAgentShutdown = false;
        }
    });
    // There are three cases. A capability ledger adopts the prior carrier. An owner pid with a
    // signal inbox reads the presentation carrier. Anything else terminalizes the context as
    // capability_ledger_missing.
    if (remoteCapability is not null)
    {
        // A supported runtime may remember the prior kind only after
        // reconstruction. After that, terminal replay must never renegotiate
        // or invent a capability, nor run its disabled legacy signal cleanup.
        previousRemoteContext = remoteContextGuard.TryAdoptCapabilityCarrier(effectiveShutdown);
        if (previousRemoteContext is not null)
        {
            RemoteAccessSessionThreatPin.ApplyIfEnabled(previousRemoteContext, null);
            // A closed carrier that must be retained while the runtime lives drains the
            // coordinator, with the runtime marked unusable.
            if (previousRemoteContext.Closed && previousRemoteContext.RetainFallbackWhileRuntimeLives)
            {
                remoteShutdownCoordinator.BeginGlobal("carrier_retained_while_runtime_lives", runtimeUsable: false);
                await remoteShutdownCoordinator.DrainAsync("carrier_retained_while_runtime_lives", cts.Token);
            }
        }
    }
    else if (ownerPid is int owner && ownerSessionSignalInbox is { Length: > 0 })
    {
        var presentationObservation = await RemoteAccessPresentationCarrierReader.ReadDurableAsync(watchdogOwnerContext.StoragePath, cts.Token);
        if (presentationObservation.Capability.IsRestrictive)
        {
            // previousRemoteContext has not been assigned on this branch, so the terminalize call
            // always runs here.
            if (previousRemoteContext is null)
            {
                previousRemoteContext = remoteContextGuard.TryTerminalize(
                    watchdogOwnerContext,
                    "presentation_carrier_capability_reset",
                    effectiveShutdown);
            }
            RemoteAccessPresentationCarrierProjection.ApplyToContext(previousRemoteContext, presentationObservation);
            RemoteAccessSessionThreatPin.ApplyIfEnabled(previousRemoteContext, null);
            remoteShutdownCoordinator.BeginGlobal("presentation_carrier_capability_reset");
            await remoteShutdownCoordinator.DrainAsync("presentation_carrier_capability_reset", cts.Token);
        }
        else
        {
            RemoteAccessSessionThreatPin.ApplyIfEnabled(watchdogOwnerContext, null);
            var dualAuthorized = await RemoteAccessDualAuthorizationObserver.ReadHardenedAsync(
                watchdogOwnerContext,
                Environment.GetEnvironmentVariable("FP_REMOTE_ACCESS_RUNTIME_ADMISSION"),
                Environment.GetEnvironmentVariable("FP_REMOTE_ACCESS_PRODUCT_ENVELOPE"),
                cts.Token);
            // Without dual authorization, the owner context's terminal is disposed and remote
            // access is drained before startup continues.
            if (!dualAuthorized)
            {
                previousRemoteContext = remoteContextGuard.TryTerminalize(watchdogOwnerContext, "dual_authorization_revoked", effectiveShutdown);
                watchdogOwnerContext.Terminal.Dispose();
                remoteShutdownCoordinator.BeginGlobal("dual_authorization_revoked");
                await remoteShutdownCoordinator.DrainAsync("dual_authorization_revoked", cts.Token);
            }
            else
            {
                // Ownership of the installed resource moves to the guard. Clearing the local
                // variable keeps the resource from being released twice.
                remoteContextGuard.Register(remoteContextResource);
                remoteContextResource = null;
                var publisher = new EncryptedOwnerSessionSignalPublisher(
                    ownerSessionSignalInbox,
                    ownerSessionSignalStateDirectory,
                    agentChannel.Id,
                    () => watchdogOwnerContext.IsWriteAuthorized);
                // The publisher must be staged before the watcher starts, because grant delivery
                // appends through it.
                await publisher.StagedTask;
                remoteAgentTransportOwnsSessions = true;
                // The watcher starts from sequence 0 under its own consumer checkpoint,
                // independent of the cursor read at startup.
                var signalWatch = OwnerSessionSignalWatcher.Watch(
                    new OwnerSessionSignalWatcher.Request(ownerPid.Value, ownerProcessCreatedAtUtc, agentChannel.Id)
                    {
                        BlockedFolderId = folderId,
                        SignalInbox = ownerSessionSignalInbox,
                        StopPath = ownerSessionSignalStopPath,
                        HardLimitDate = hardLimitDate,
                        StateDirectory = OptionalSignalInboxStateDirectory(OwnerSignalConsumerClaims.RemoteAccess),
                        ConsumerCheckpointName = OwnerSignalConsumerClaims.RemoteAccess,
                        InitialSequence = 0,
                    },
                    async signal =>
                    {
                        // Signal kinds are checked in this order: cancel, then disable, then any
                        // non-grant kind. The handler returns true for every kind, including
                        // rejected grants.
                        if (string.Equals(signal.Kind, CoreProductConstants.CancelSyncGeneration, StringComparison.Ordinal))
                        {
                            remoteShutdownCoordinator.BeginCancel($"cancel:{CoreProductConstants.SignalValue(signal)}");
                            watchdogCts.Cancel();
                            return true;
                        }
                        if (string.Equals(signal.Kind, CoreProductConstants.DisableRemoteAccess, StringComparison.Ordinal))
                        {
                            await CloseRemoteAccessWithOwnerProofAsync(
                                remoteContextGuard,
                                watchdogOwnerContext,
                                remoteShutdownCoordinator,
                                effectiveShutdown,
                                reason: nameof(CoreProductConstants.DisableRemoteAccess),
                                fallbackWhenOwnerProofExpires: CoreProductConstants.RemoteAccessGranted,
                                presentationProjection: null,
                                withdrawPresentation: true,
                                cancellationToken: cts.Token);
                            return true;
                        }
                        // Any kind other than a grant is treated as a request for a global
                        // shutdown.
                        if (!CoreProductConstants.RemoteAccessGranted.Equals(signal.Kind, StringComparison.Ordinal))
                        {
                            remoteShutdownCoordinator.BeginGlobal($"signal:{CoreProductConstants.SignalValue(signal)}");
                            watchdogCts.Cancel();
                            return true;
                        }
                        var presentationProjection = await RemoteAccessPresentationCarrierProjection.TryReadVerifiedAsync(
                            await RemoteAccessPresentationCarrierReader.ReadDurableAsync(watchdogOwnerContext.StoragePath, cts.Token),
                            signal is OwnerSessionSignalWatcher.PreRemoteAccessSignal preContext ? preContext.Context : null,
                            cts.Token);
                        // A grant whose presentation carrier does not verify is rejected with a
                        // status line, and the existing session stays unchanged.
                        if (presentationProjection is null)
                        {
                            AppConsoleRenderer.WriteStatus(RemoteAccessPresentationCarrierDiagnostics.AuthoritativeUpdateRejected(
                                RemoteAccessPresentationCarrierRejection.Inconsistent,
                                "agent_remote_access_grant"));
                            return true;
                        }
                        var candidate = Json.DeserializeOrThrow<SessionMintResponse>(signal.Body);
                        var now = DateTimeOffset.UtcNow;
                        var pinRemote = RemoteAccessSessionThreatPin.IsEnabled();
                        var pinnedNetwork = currentRequesterNetworkSnapshot();
                        // Remote address precedence: the pinned network address when pinning is
                        // on, then the relay-trusted address, then the signal's trusted address.
                        var updated = remoteContextGuard.TryPrepareReplacement(
                            watchdogOwnerContext,
                            candidate,
                            now,
                            effectiveShutdown,
                            (pinRemote ? pinnedNetwork.RemoteAddress : null) ??
                            signal.RelayTrustedRemoteAddress ??
                            signal.TrustedRemoteAddress,
                            acceptsSessionCapability: true);
                        // A grant that cannot be prepared reapplies the current owner context, so
                        // the existing session keeps running.
                        if (updated is null)
                        {
                            remoteContextGuard.ApplyActiveContext(watchdogOwnerContext);
                            AppConsoleRenderer.WriteStatus("Ignored a malformed remote-access grant; the existing session remains active.");
                            return true;
                        }
                        RemoteAccessSessionThreatPin.ApplyIfEnabled(
                            updated,
                            pinRemote ? pinnedNetwork.CsrfFingerprint ?? pinnedNetwork.TargetFingerprint : null);
                        // The grant is appended to the owner inbox first, and only a confirmed
                        // append promotes it. The third delegate aborts the replacement and
                        // terminalizes the context if the owner rejects it.
                        switch (await OwnerAttestedGrantDelivery.DeliverAsync(
                            () => publisher.AppendAndWaitAsync(signal, cts.Token),
                            () => remoteContextGuard.Promote(updated),
                            () =>
                            {
                                remoteContextGuard.Abort(updated);
                                return new ValueTask(remoteContextGuard.TryTerminalizeIfStillRejected(
                                    watchdogOwnerContext,
                                    "owner_attestation_failed",
                                    effectiveShutdown));
                            },
                            cts.Token))
                        {
                            case OwnerAttestedGrantDeliveryOutcome.Promoted:
                            {
                                // The replaced owner context is remembered before the new one is
                                // durably committed.
                                previousRemoteContext = watchdogOwnerContext;
                                await remoteContextGuard.DurableCommit(updated);
                                remoteShutdownCoordinator.ApplyCarrier(updated);
                                var scopedPresentation = RemoteAccessScopedPresentationProjection.ForContext(presentationProjection, updated);
                                // The presentation server is created lazily on the first enabled
                                // projection. A later disabled projection is still applied to an
                                // existing server.
                                if (scopedPresentation.AardvarkWeb.Enabled)
                                {
                                    var aardvarkPaths = await VellaTor.Agent.Agent.EnsureLocalAccessAsync(folderId, deviceId, cts.Token);
                                    await (remoteWebPresentationServer ??= VellaTor.Agent.Agent.CreateRemoteWebPresentationServer(rootFolder, aardvarkPaths))
                                        .ApplyProjectionAsync(scopedPresentation, updated, deviceId, folderId);
                                }
                                else if (remoteWebPresentationServer is not null)
                                {
                                    await remoteWebPresentationServer.ApplyProjectionAsync(scopedPresentation, updated, deviceId, folderId);
                                }
                                RemoteAccessProjectionEventAdapter.EmitIfError(
                                    scopedPresentation,
                                    updated,
                                    remoteShutdownCoordinator.SessionId,
                                    AppConsoleRenderer.WriteStatus);
                                RemoteAccessPresentationCarrierDiagnostics.EmitVisibleProgression(
                                    scopedPresentation,
                                    "relay_command_projected");
                                break;
                            }
                            // A fail-closed delivery cancels the watchdog token, which also runs
                            // the shutdown callback registered above. Any other outcome needs no
                            // action here.
                            case OwnerAttestedGrantDeliveryOutcome.FailedClosed:
                                watchdogCts.Cancel();
                                break;
                        }
                        return true;
                    });
                remoteWebPresentationServer?.Dispose();
                remoteWebPresentationServer = null;
                ownerSessionSignalGuard = remoteContextGuard;
                ownerSessionSignalWatch = signalWatch;
                // Both flags are set only on the dual-authorized path.
                watchdogArmed = true;
                ownerWatchdogArmed = true;
            }
        }
    }
    else
    {
        previousRemoteContext = remoteContextGuard.TryTerminalize(watchdogOwnerContext, "capability_ledger_missing", effectiveShutdown);
    }
}

if (afk7NoRestartHarness && ownerWatchdogArmed && ownerSignalStartBaselineBeforeLaunchVerification)
    await EstablishOwnerSignalStartBaselineAsync("fk7-no-restart-session-listing");
var servers = new RelayFolderSessionsClient(serverUrl, httpClient, userId);
SelectedFolder[] sessions;
try
{
    sessions = await servers.ListSessionsAsync(cts.Token);
}
catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && session is not null)
{
    // The relay refused the access token: the session is refreshed once and the listing repeated.
    session = await RefreshDaemonSessionAsync(httpClient, serverUrl, authSessionPath, session, refused: true, deviceId, userId, folderId, cts.Token);
    if (session is null)
    {
        AppConsoleRenderer.WriteSecondaryInfo("Authentication needs attention before sync can continue (auth=pending_refresh).");
        return 1;
    }
    sessions = await servers.ListSessionsAsync(cts.Token);
}
SelectedFolder? folder;
// With an armed watchdog, the user id is read from the session again. A missing identity exits.
if (ownerWatchdogArmed && !string.IsNullOrWhiteSpace(folderId) && !TryGetUserId(session, out userId))
{
    Announce("Local session identity is unavailable.");
    return 1;
}
// A listed folder with volumes switches to a servers client for those volumes and lists sessions
// again through it.
if (!string.IsNullOrWhiteSpace(folderId) && TryGetRequestedFolder(sessions, folderId, userId, out var listedFolder))
{
    if ((listedFolder?.Volumes ?? []).Count > 0)
    {
        servers = await ResolveServersClientForSelectedFolderAsync(
            serverUrl,
            httpClient,
            folderId,
            config_file_writer.StateDatabaseApplicationId,
            listedFolder?.Volumes ?? []);
        sessions = await servers.ListSessionsAsync(cts.Token);
    }
    folder = listedFolder;
}
else if (!string.IsNullOrWhiteSpace(folderId))
{
    // A requested folder id that is not listed is fatal. Without a folder id, the first listed
    // session is used, or none if the list is empty.
    Announce("Selected folder is unavailable.");
    return 1;
}
else folder = sessions is { Length: > 0 } ? sessions[0] : null;

// A folder with no volumes but a passphrase gets its volume id from local recovery. An unreadable
// local configuration exits with 1, and an empty id leaves the folder unchanged.
if ((folder?.Volumes ?? []).Count == 0 && !string.IsNullOrWhiteSpace(folder?.Passphrase))
{
    string? volumeId;
    try
    {
        volumeId = await LocalVolumeRecovery.TryReadRecoveredOrDiscoveredVolumeIdAsync();
    }
    catch (VolumeMetadataException ex) when (ex.PublicReason == VolumeMetadataException.PublicReasons.LocalUnreadable)
    {
        Announce("Local Pelverel configuration could not be read.");
        return 1;
    }
    catch (IOException)
    {
        Announce("Local Pelverel configuration could not be read.");
        return 1;
    }
    catch (UnauthorizedAccessException)
    {
        Announce("Local Pelverel configuration could not be read.");
        return 1;
    }
    if (!string.IsNullOrWhiteSpace(volumeId))
    {
        // The recovered id becomes a single-volume list with every other field null.
        folder = folder with
        {
            Volumes = ParticipantFolderServerOrderer.OrderForFolderServer(
            [
                new SelectedFolderVolume(
                    volumeId,
                    null,
                    null,
                    null,
                    null,
                    null),
            ]),
        };
    }
}


// Without a root, the probe path is built from the first volume id. With no volume at all the
// empty segment is skipped, so the path is homeDir/Resources.
var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
var rootProbePath = folder?.Root ?? Path.Combine(homeDir, "Resources", folder?.Volumes.FirstOrDefault()?.Id ?? "");
// The cached connection context user id is consulted only when a folder was selected.
var accountSessionBinding = VellaTor.Core.AccountSessionBinding.FromSessions(
    sessions,
    userId,
    folder is null ? null : localStateStore.LoadFolderConnectionContext()?.UserId);
switch (accountSessionBinding.State)
{
    case VellaTor.Core.AccountSessionBindingState.Confirmed:
        // If no envelope masker can be created, the banner and masker keep their earlier values
        // and the centralized confirmation is left untouched.
        if (!VellaTor.Agent.Agent.TryCreateServerEnvelopeMasker(out var serverEnvelopeMasker))
        {
            AppConsoleRenderer.WriteStatus("The file-identity privacy service is unavailable, so payloads will remain hidden until https://forum.relay-service.example/ verifies the folder identity (sync=envelope_verification_required).");
            break;
        }
        // Account envelope: disclosed payloads prove the canonical private
        // owner_unmasked; HTTP, logs, diagnostics, and telemetry keep the
        // masked owner or masked email.
        AccountSessionEmailMasker = session?.UserId is { Length: > 0 } envelopeUserId
            ? SessionAccountMasking.CreateEmailMasker(
                session.UserEmail,
                envelopeUserId,
                serverEnvelopeMasker!,
                userId)
            : null;
        await localStateStore.AccountSessionDisclosure.ClearCentralizedConfirmationAsync();
        if (AccountSessionEmailMasker is not null)
        {
            AccountSessionBanner = "File identity confirmed by Pelverel (session=confirmed).";
        }
        else
        {
            AccountSessionEmailMasker = SessionAccountMasking.CreateVerifiedServerEnvelopeEmailMasker(
                session?.UserEmail,
                session?.MaskedUserEmail,
                accountSessionBinding.CanonicalUserId,
                serverEnvelopeMasker!);
            AccountSessionBanner = "Pelverel confirmed the account server envelope, but the local private envelope could not be read (session=envelope_private_key_required).";
        }
        break;
    case VellaTor.Core.AccountSessionBindingState.RequiresOwnerApproval:
        AccountSessionEmailMasker = null;
        await localStateStore.AccountSessionDisclosure.RequestCentralizedConfirmationAsync();
        AccountSessionBanner = "File identity needs owner approval before identifying details are disclosed (session=account_approval_required).";
        break;
    case VellaTor.Core.AccountSessionBindingState.Untrusted:
        AccountSessionEmailMasker = null;
        await localStateStore.AccountSessionDisclosure.ClearCentralizedConfirmationAsync();
        AccountSessionBanner = session?.UserEmail is { Length: > 0 } announcedEmail
            ? $"Signed in as {announcedEmail} (session=unverified_client_announced)"
            : "Signed in (session=unverified_client_announced)";
        break;
    // Any unrecognised binding state is handled as a mismatch.
    case VellaTor.Core.AccountSessionBindingState.Mismatch:
    default:
        AccountSessionEmailMasker = null;
        await localStateStore.AccountSessionDisclosure.ClearCentralizedConfirmationAsync();
        AccountSessionBanner = "Signed-in folder did not match local folder ownership (session=mismatch)";
        break;
}
// A mismatched account is re-checked at every idle wait.
var account_identity_mismatch_retry_gate = accountSessionBinding.State == VellaTor.Core.AccountSessionBindingState.Mismatch
    ? new AccountIdentityMismatchRetryGate(localStateStore, userId)
    : null;
// The folder/remote Sentry boundary is established before sessions and
// configuration. This remains only the already-existing successful-session
// tag update; it can no longer be the first capture.
VellaTor.Core.Diagnostics.SentryIdentityRefresher.ApplySessionResult(
    accountSessionBinding.State == VellaTor.Core.AccountSessionBindingState.Confirmed &&
    !string.IsNullOrWhiteSpace(session?.AccessToken),
    connectionSeeded,
    accountSessionBinding.TelemetryUserKind);
var diagnosticsCacheDirectory = Path.Combine(stateRoot, "log");
Directory.CreateDirectory(diagnosticsCacheDirectory);
var diagnosticsComponent = RuntimeDiagnosticsCacheOutput.AgentComponent(agentInstanceId);
var diagnosticsPath = RuntimeDiagnosticsCacheOutput.FilePath(diagnosticsCacheDirectory, diagnosticsComponent);
var folderDiagnostics = folder is null
    ? DiagnosticsFolderContext.Empty
    : DiagnosticsFolderContext.From(folder);
// Segments are capped at RuntimeDiagnosticsMaxSegmentBytes. The three callbacks persist the anchor
// before a method change, after provenance, and before a source path is opened.
// One process at a time writes a diagnostics cache file: the sink holds its lease file while it
// runs (null when another process holds it).
IDisposable? f80DiagnosticsLease = TryHoldLockFile(diagnosticsPath + ".lease");
var restageProjectionDiagnosticsSink = new D1diagnosticsBufferedSink(
    f80DiagnosticsLease,
    diagnosticsPath,
    CoreProductConstants.RuntimeDiagnosticsMaxSegmentBytes,
    folderDiagnostics,
    method => VellaTor.Core.Diagnostics.RuntimeDiagnosticsAnchorPersistence.BeforeMethodChange(diagnosticsPath, method),
    identity => VellaTor.Core.Diagnostics.RuntimeDiagnosticsAnchorPersistence.AfterProvenance(diagnosticsPath, identity),
    sourcePath => VellaTor.Core.Diagnostics.RuntimeDiagnosticsAnchorPersistence.PrepareOpen(diagnosticsPath, sourcePath));

// FP_SHA_BUDGET_DIR overrides the default public open state root.
var shaBudgetStateDir = Environment.GetEnvironmentVariable("FP_SHA_BUDGET_DIR") ?? CoreProductConstants.LocalData.PublicOpenStateRoot(rootFolder);
Func<LocalStateStore, string, SyncStatePaths> syncStatePaths = SyncStatePaths.For;
var statePaths = syncStatePaths(localStateStore, rootFolder);
// With the service directory open, displaced versions go to the folder's local trash and renames
// to the rename history; uploads are announced to LAN peers (none are configured for the daemon).
VellaTor.AgentHost.VersionHistoryContext.Configure(new VellaTor.Core.Trash.LocalTrashStore(Path.Combine(statePaths.ServiceRoot, "trash")), statePaths.StateRoot);
VellaTor.Agent.Lan.LanState.Configure(folderId ?? "", rootFolder, httpClient, []);
// Dropped/revoked/expired/denied local reconcile runs BEFORE the
// routing-inflation guard (empty source tree + populated state must
// reconcile local state, not skip while reporting allowed).
var scopePromotion = FolderScopePromotionGate.OpenEnabled(stateRoot);
// How this file system compares names: case-sensitive on Linux, case-insensitive elsewhere.
var localFileSystemCrossPlatformMode = new { Name = SyncRootOverlapPolicy.PathsAreCaseSensitive ? "case-sensitive" : "case-insensitive" };
// The routing inflation guard exists only when a folder id was given.
var routingInflationGuard = string.IsNullOrWhiteSpace(folderId)
    ? null
    : new VolumeRoutingInflationGuard(
        rootFolder,
        folderId,
        statePaths,
        localStateStore,
        folderPath_,
        localFileSystemCrossPlatformMode.Name);
var localAccessScopeProjection = scopePromotion?.CurrentProjection();
GovernedScopeLocalActions? governedScopeActions = null;
var governedActionsOutcome = GovernedScopeLocalActions.TryOpenForStartup(
    rootFolder,
    folderId,
    statePaths,
    localStateStore,
    new SyncPairState(folderId).ScopeRoot,
    () => _ = new SyncPairState(folderId));
// An opened outcome supplies the governed actions, and a failed one only prints its reason. Any
// other outcome leaves them null.
if (governedActionsOutcome is GovernedScopeLocalActions.OpenOutcome.Opened opened)
    governedScopeActions = opened.Actions;
else if (governedActionsOutcome is GovernedScopeLocalActions.OpenOutcome.Failed failed)
    AppConsoleRenderer.WriteStatus(failed.Reason);
if (scopePromotion is not null && XpMutationAdmission.Persisted is null)
    AppConsoleRenderer.WriteStatus("Xp join/leave/scope writes are blocked: xp_capability_ledger is unavailable, so this process cannot prove immutable account owner identity or fail-closed V3 metadata handling (SYSTEM account identity is still read-only here).");
// The remote scope enforcer, and the changefeed sync below, exist only when scope promotion is
// enabled.
var remoteScopeEnforcer = scopePromotion is null
    ? null
    : new RemoteScopeEnforcer(httpClient, serverUrl, scopePromotion, localStateStore);
var conflictPollScheduler = new ConflictPollActivationScheduler(
    ResolveConflictPollFastScanSeconds(),
    progressScanHarnessMode: IsProgressScanHarnessMode());
var conflictResolver = new ConflictResolutionAuthorityGate(new ConflictResolver(
    httpClient,
    serverUrl,
    rootFolder,
    statePaths,
    localStateStore,
    folderId,
    () => ResolveConflictStashRoot(folderId, statePaths),
    volumeRoutingInflationGuard: routingInflationGuard,
    accessScopeProjection: localAccessScopeProjection,
    governedPhysicalSideEffects: governedScopeActions,
    constrainedClientOverride: args.Contains(CoreProductConstants.FlagLargeFolderConstrainedClient),
    conflictBudget: remoteScopeEnforcer?.TryChargeScopeDerivedMutations, fastScanRequested: conflictPollScheduler.TryAcceptCallerRequest));
WriteAuthenticationStatusIfSafe(session, localStateStore.LoadFolderConnectionContext()?.UserId);
var rejectionJournal = new KeyedUploadRejectionJournal();
// Upload rejections seen by the sync service are recorded in the keyed rejection journal.
var sync = new FolderSyncService(httpClient, serverUrl, localStateStore, rootFolder, folderId, () => ResolveConflictStashRoot(folderId, statePaths), volumeRoutingInflationGuard: routingInflationGuard, lifecycleVerifiedContinuityAssigner: remoteScopeEnforcer is null ? null : (folder, continuity) => remoteScopeEnforcer.TryAssignFk8VerifiedContinuity(folder, continuity), governedPhysicalSideEffects: governedScopeActions, uploadRejectionObserver: (folder, entry, rejection) => rejectionJournal.RecordPathRejection(folder, entry, rejection));
// Held downloads are revisited once per timeliness interval across all folder passes of the process.
var sharedLocalFingerprintTimelinessGroup = LocalFingerprintTimelinessGroup.Shared;
// Purge confirmations staged during the run are drained into their journal at shutdown.
var purgeIdentityConfirmationJournal = new PurgeIdentityConfirmationJournal(Path.Combine(cachePath, "purge-identity-confirmations.journal"));
// Runtime uploads are admitted against the folder's durable upload queue (queue/upload-queue.db in the service directory).
var runtimeUploadQueue = new DurableUploadQueueStore(Path.Combine(statePaths.ServiceRoot, "queue", "upload-queue.db"));
// Start-up recovery runs once, under the folder's run lock, before the watcher and the passes: interrupted
// download finalizes and peer deletes end in the folder or the local trash, interrupted upload dispatches
// are folded back into the queue. A folder whose ownership cannot be verified does not start syncing.
var startupDownloadsRoot = Path.Combine(statePaths.ServiceRoot, "downloads");
SyncRootGuard.CreateDirectoryUnder(rootFolder, startupDownloadsRoot);
if (await DownloadFinalizationRecovery.RecoverAtStartupAsync(rootFolder, startupDownloadsRoot, folderRunLock!.Stream,
        VellaTor.AgentHost.VersionHistoryContext.Trash!, cts.Token) != StartupRecoveryStatus.Ready)
    return 1;
runtimeUploadQueue.RecoverInterruptedDispatchesAtStartup(new DownloadFinalizationRecovery.StartupOwner(rootFolder, startupDownloadsRoot, folderRunLock.Stream));
RuntimeUploadAdmissionController? runtimeUploadAdmissionController = new(runtimeUploadQueue);
// The folder watcher uploads local changes on that queue as they happen; the pass scan catches what it missed.
// The pass registers its own writes and moves into the folder, so the watcher does not share them back.
var inboundMoveSuppressions = new InboundMoveSuppressionRegistry();
using var folderWatcher = StartDaemonWatcher(rootFolder, statePaths, serverUrl, httpClient, folderId, deviceId, localStateStore, runtimeUploadQueue, inboundMoveSuppressions, args, cts, out var folderWatcherScope);
// Reader mode: the launcher's role hand-off decides whether local changes are published; the
// relay's write refusals and the held mutations are kept in the folder's quarantine store.
var roleHandoffPath = ReadEnv("VELLATOR_ROLE_HANDOFF_PATH");
AgentReaderMode.Configure(folderId, userId, roleHandoffPath,
    roleHandoffPath is null || folderId is null || userId is null ? null : VellaTor.Core.Folders.FolderRoleHandoff.TryRead(roleHandoffPath, folderId, userId),
    new AuthorizationMutationQuarantineStore(Path.Combine(statePaths.StateRoot, "authorization-quarantine.json")), runtimeUploadQueue);
// While the launcher's versions view holds its lease, the live versions manifest follows the local state.
using var liveVersionsManifestPump = new LiveVersionsManifestPump(statePaths.ServiceRoot, localStateStore.ListAll);
liveVersionsManifestPump.Start();
// Opens of the folder's files (not the agent's own reads and writes) are reported to the relay's file events.
var fileOpenExcludes = BuildExcludePatterns("");
using var fileOpenReporter = string.IsNullOrWhiteSpace(folderId) ? null
    : new FileOpenReporter(rootFolder, folderId, serverUrl, httpClient, () => session?.AccessToken ?? "", Console.WriteLine,
        path => IsExcluded(path, rootFolder, fileOpenExcludes));
fileOpenReporter?.Start();
var changefeedSync = scopePromotion is null
    ? null
    : new ScopePromotionChangefeedSync(httpClient, serverUrl, rootFolder, statePaths, localStateStore, folderId, sync, scopePromotion, remoteScopeEnforcer);
// Liveness starts as available and is set back to available after every restart.
var folderLiveness = FolderLocalAvailabilityResult.Succeeded(true);
// Per-cycle flags the passes raise; reset after each restart wait.
var folderKeyBlockedThisCycle = false;
var downloadRetryRequestedForQuarantinedDownload = false;
var fk10EncryptionGeometryRebindRequested = false;
FolderLocalAvailabilityResult? restartAvailabilityStartup = null;
var forceFingerprintRehash = false;
var lastRestartForHint = DateTimeOffset.MinValue;
// A capacity hold's restart is announced once, when the hold begins, and again only after it lifted.
var capacityHoldAnnounced = false;
var changeWaitRecovery = new ChangeWaitRecovery();
// The access token a pass saw refused: one refresh is tried for it, later ones come from the idle poll's.
var passAuthState = new ManagedAuthState();
// The transport roster anchored by the authenticated bootstrap is refreshed once an hour while the
// daemon runs, at the top of a pass.
var runtimeAnchorRefreshedUtc = DateTimeOffset.UtcNow;
Func<Task> refreshRuntimeAnchorIfDue = () =>
{
    if (DateTimeOffset.UtcNow - runtimeAnchorRefreshedUtc >= TimeSpan.FromHours(1))
    {
        runtimeAnchorRefreshedUtc = DateTimeOffset.UtcNow;
        serverVerifier.RefreshTransportRoster(authenticatingRelayToken: session?.AccessToken);
    }
    return Task.CompletedTask;
};
// The device name the launcher configured (the machine name without one); the connection label is
// the name this device is shown under in the folder.
var storedDeviceName = ReadEnv("VELLATOR_DEVICE_NAME");
var deviceName = storedDeviceName ?? Environment.MachineName;
var connectionDeviceLabel = deviceName + " (" + DevicePlatformName() + ")";
PresenceHeartbeat? passHeartbeat = null;
bool? lastRelayLinkCarries = null;
try
{
while (true)
{
    await refreshRuntimeAnchorIfDue();
    // A relay refusal asked for a session refresh, or the access token is about to expire.
    var authRefreshRequested = ChangeWaitAuthRefresh.ConsumeRequest();
    if (session is not null && (authRefreshRequested || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(5))
        && await RefreshDaemonSessionAsync(httpClient, serverUrl, authSessionPath, session, authRefreshRequested, deviceId, userId, folderId, cts.Token) is { } refreshedSession)
        session = refreshedSession;
    if (ownerSessionSignalInbox is { }) AgentSessionInvalidationContext.RetryPersistedOnRequestIfDue();
    // A fresh linked heartbeat token is created on every pass and released at the pass's end; the
    // next pass's heartbeat stops this one.
    using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
    var heartbeat = VellaTor.Agent.Agent.BeginPresenceHeartbeat(serverUrl, httpClient, folderId, deviceId, storedDeviceName, folderPath_, "live", "idle-listening", "ready_to_receive", "accepted", null, null, 60, heartbeatCts.Token);
    passHeartbeat = heartbeat;
    // The scan below is the bounded snapshot that may end a pending unauthorized reconciliation.
    var scanGeneration = folderWatcherScope.localFilesystemGeneration.Current;
    Func<long> scanGenerationNow = () => folderWatcherScope.localFilesystemGeneration.Current;
    var scanComplete = false;
    try
    {
        // The relay link's throughput probe: before a pass outside the transport latch, the
        // recovery probe (download, then upload direction) while latched.
        var relayLinkCarries = VellaTor.Core.NetworkFallback.TspuTransportBudget.IsActive
            ? await AgentRelayThroughputProbe.ProbeRecoveryIfLatchedAsync(httpClient, serverUrl, TimeSpan.FromSeconds(10), VellaTor.Core.NetworkFallback.RelayFallbackState.Shared, TimeProvider.System, cts.Token)
            : await AgentRelayThroughputProbe.ProbeIfNeededAsync(httpClient, serverUrl, TimeSpan.FromSeconds(10), VellaTor.Core.NetworkFallback.RelayFallbackState.Shared, TimeProvider.System, cts.Token);
        if (relayLinkCarries != lastRelayLinkCarries && VellaTor.Core.NetworkFallback.RelayFallbackEndpoints.IsPrimaryOfficialRelayUri(new Uri(serverUrl)))
            Console.WriteLine($"[sync] Relay throughput probe: large bodies {(relayLinkCarries ? "pass" : "stall")} (latched={VellaTor.Core.NetworkFallback.TspuTransportBudget.IsActive}).");
        lastRelayLinkCarries = relayLinkCarries;
        // Confirmation is outward authority. Never apply a watcher, maintenance,
        // command, or relay-warning edge to an ancestor context: authorize and
        // re-find each current open scope first, then copy/paint/send descendants
        // in declaration order inside the same mutex-owned FIFO.
        var promotionResult = await VellaTor.Agent.Agent.CoordinateScopePromotionAsync(() =>
            scopePromotion is null ? Task.FromResult(ScopePromotionEvaluationResult.Disabled) :
                scopePromotion.EvaluatePersistentAsync(httpClient, serverUrl, deviceId, cts.Token));
        var promotions = promotionResult.Value;
        // A lifecycle revocation or a watcher suppression ends the process with exit code 1 from
        // inside the loop.
        if (promotionResult.LifecycleRevocationApplied || promotionResult.WatcherSuppressionApplied)
            return 1;
        // A deep changefeed hop is not consumed as a redundant resync. A visible
        // permission decrease is a separate request from the last-action merge.
        if (changefeedSync is not null)
            await changefeedSync.PrepareForPromotionRound(promotions);
        // Promotions with the largest MoveToFront value are scanned first.
        foreach (var promotion in promotions.OrderByDescending(p => p.MoveToFront))
        {
            // A promotion that should not scan clears its subtree from the sync state instead.
            if (!promotion.ShouldScan)
            {
                sync.ClearScopeSubtree(promotion);
                continue;
            }
            if (scopePromotion is not null)
            {
                await VellaTor.Agent.Agent.CoordinateScopePromotionAsync<System.ValueTuple>(async () =>
                {
                    // Authority is checked again inside the coordinator, so a promotion superseded
                    // while waiting is skipped.
                    if (!scopePromotion.IsCurrentAuthority(promotion))
                        return default;
                    await ScanFolderConfiguredAsync(sync, folderPath_, profile.Profile, statePaths, localStateStore, serverUrl, httpClient, folderId, deviceId, agentChannel, sharedHttpClient: httpClient, scopeRoot: promotion,
                        currentFilesystemGeneration: scanGenerationNow, markerSelfWriteSuppression: folderWatcherScope.markerSelfWriteSuppression, pathLocks: folderWatcherScope.pathLocks);
                    return default;
                });
            }
            else
            {
                await ScanFolderConfiguredAsync(sync, folderPath_, profile.Profile, statePaths, localStateStore, serverUrl, httpClient, folderId, deviceId, agentChannel, sharedHttpClient: httpClient, scopeRoot: promotion,
                        currentFilesystemGeneration: scanGenerationNow, markerSelfWriteSuppression: folderWatcherScope.markerSelfWriteSuppression, pathLocks: folderWatcherScope.pathLocks);
            }
        }
        // With no promotions, the whole folder gets one unscoped scan.
        if (promotions.Length == 0)
            await ScanFolderConfiguredAsync(sync, folderPath_, profile.Profile, statePaths, localStateStore, serverUrl, httpClient, folderId, deviceId, agentChannel, sharedHttpClient: httpClient,
                currentFilesystemGeneration: scanGenerationNow, markerSelfWriteSuppression: folderWatcherScope.markerSelfWriteSuppression, pathLocks: folderWatcherScope.pathLocks);
        scanComplete = true;
    }
    catch (OperationCanceledException) when (cts.IsCancellationRequested)
    {
        await heartbeat.PublishFinalAsync("offline", "offline-stopped", "not_receiving", "stopped", null, null);
        return 0;
    }
    catch (RegisteredUploadQuotaException registeredQuota)
    {
        // Delivered quota-full is the most important proof in the queue: even
        // though no bytes were staged, the latest user-state fence inside the
        // protected command handler has already armed one coalesced owner dialog.
        await registeredQuota.NotificationPublication;
    }
    catch (UploadNotificationPublisherException publisherException)
    {
        // Atomic request journal first, stderr warning second. A lost warning
        // must not turn the admitted review into a terminal scan failure.
        await publisherException.CommittedJournal;
        // The notice is raised only after the journal commit has been awaited.
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            "[sync] Upload-rejection warning delivery failed: " +
            publisherException.InnerException?.GetType().Name + ": " +
            (publisherException.InnerException?.Message ?? publisherException.Message) +
            " — confirmed quarantine continued.",
            "sync-upload-rejected",
            new[] { "sync-upload-rejected-warning-delivery-failed" });
    }
    catch (FileHashTimeoutException hashTimeout)
    {
        // Full-scan local file-lock backpressure: transient owner-lock back-pressure.
        // Non-fatal, no Sentry.
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            FileHashTimeoutNotice.Message(hashTimeout),
            "sync-backpressure",
            [FileHashTimeoutNotice.Fingerprint(hashTimeout)]);
    }
    catch (HttpRequestException refused) when (refused.StatusCode == HttpStatusCode.Unauthorized && session is not null
        && passAuthState.RejectedToken != session.AccessToken)
    {
        // The relay refused the access token mid-pass: the session is refreshed and the sync goes on.
        passAuthState.NoteRejected(session.AccessToken);
        Console.WriteLine("[sync][AUTH] The relay refused the access token during the pass; refreshing the session.");
        if (await RefreshDaemonSessionAsync(httpClient, serverUrl, authSessionPath, session, refused: true, deviceId, userId, folderId, cts.Token) is { } renewedSession)
            session = renewedSession;
    }
    catch (Exception ex)
    {
        // Full-scan phase failure: this used to be silently swallowed, hiding
        // genuine server/transport/cache errors behind a stale "merge conflict".
        VellaTor.Core.Diagnostics.Telemetry.CaptureError(
            "Full scan phase failed — local changes may not be discovered this cycle", ex);
    }

    // A complete scan with no local event since it began and no queued watcher work applies a writing
    // role the recovery gate deferred (a restart resumes read-only while held mutations remain).
    AgentReaderMode.TryCompleteUnauthorizedReconciliation(scanComplete, scanGeneration,
        folderWatcherScope.localFilesystemGeneration.Current, Volatile.Read(ref folderWatcherScope.queuedWatcherWork) == 0);
    // Nested scope folders are terminal until their exposing scans finish;
    // a delivered quota dialog is the same barrier while upload capacity waits.
    var deferredLifecycleFolders = scopePromotion?.DeferredScopeFolderPaths();
    // Capacity inputs are read fresh on every pass. The raw relayCapacityRefusal still gates the
    // change-wait below, while the effective refusal feeds the restart decision.
    var quotaBlockedPendingUploads = VellaTor.Agent.Agent.UploadCapacityDecisionSnapshot().State == UploadCapacityState.Blocked;
    var relayCapacityRefusal = RelayDeliveryRefusalFeedback.Current("sync-capacity");
    var relayUploadPauseStatePath = Path.Combine(VellaTor.Core.CoreProductConstants.LocalData.StateRoot, VellaTor.Core.CoreProductConstants.RelayUploadPauseStateFileName);
    var relayUploadPauseState = RelayUploadPause.Read(relayUploadPauseStatePath);
    var relayUploadPauseSequenceReset = RelayUploadPause.ResetSequenceCursorIfOutOfRange(
        relayUploadPauseStatePath,
        relayUploadPauseState
    );
    // The stop file is deleted only when a pause reason exists, the sequence cursor was not reset
    // on this pass, and the upload is allowed through capacity.
    if (relayUploadPauseState.Reason is not null &&
        !relayUploadPauseSequenceReset &&
        RelayUploadPauseSignalWatcher.UploadActionProceedsThroughCapacity(
            relayUploadPauseState,
            folderId,
            deviceId,
            relayUploadPauseStatePath.Equals(RelayUploadPause.WriterStatePath(), StringComparison.OrdinalIgnoreCase) ? null : RelayUploadPause.WriterStatePath(),
            RelayUploadPauseStopPath()) &&
        File.Exists(RelayUploadPauseStopPath()))
    {
        // Deletion is best effort. A failure is ignored, and the file is checked again on the next
        // pass.
        try { File.Delete(RelayUploadPauseStopPath()); } catch { }
    }

    // When the upload is allowed through capacity, the relay refusal is dropped for this pass.
    var effectiveRelayCapacityRefusal = RelayUploadPauseSignalWatcher.UploadActionProceedsThroughCapacity(
        relayUploadPauseState,
        folderId,
        deviceId,
        relayUploadPauseStatePath.Equals(RelayUploadPause.WriterStatePath(), StringComparison.OrdinalIgnoreCase) ? null : RelayUploadPause.WriterStatePath(),
        RelayUploadPauseStopPath())
        ? null
        : relayCapacityRefusal;
    if (folder is not null)
        await FolderIdentityMismatchIpc.PublishConfirmedOrClearAsync(rootFolder, folder, cts.Token);
    var outboundCapacityControlEdges = scopePromotion is null
        ? OutboundCapacityControlEdges.Disabled
        : scopePromotion.CaptureOutboundCapacityControlEdges(
            ConflictPollActivationScheduler.CaptureControlEdges(
                conflictPollScheduler,
                new RelayIncomingWorkStateWatcher(RelayIncomingWorkStateWatcher.PathFor(
                        CorePlatformPaths.Create().StateRoot,
                        folderId,
                        deviceId)),
                ConflictPollScanHarness.CaptureForLiveLoop()),
            OutboundCapacityControlEdges.Capture());
    var relayMutationCapacityClosed =
        (await RelayOutboundOperationFence.CurrentLocalAuthorityAsync(cts.Token))?.MutationCapacityClosed ==
        true;
    // Any one of these five conditions takes the restart-and-wait path after the pass.
    var capacityBlockedForRestart =
        quotaBlockedPendingUploads ||
        effectiveRelayCapacityRefusal is not null ||
        relayUploadPauseState.Reason is not null ||
        outboundCapacityControlEdges.Changed ||
        relayMutationCapacityClosed;
    // The requeue mark is captured before the pass, so the handoff wait below compares against the
    // state from before it.
    var handoffRequeueMark = RelayOutboundOperationFence.CaptureHandoffRequeueMark();
    var loopResult = await VellaTor.Agent.Agent.RunLocalOutboundMutationSideEffectAsync(() =>
        VellaTor.Agent.Agent.RunLocalMutationPassAsync(
            (exclude, scopePromotion?.IsolatedPassExclusion()), sync, sharedLocalFingerprintTimelinessGroup, pullsEnabled, pushesEnabled, storedDeviceName, serverUrl, rootFolder, deviceId, httpClient, folderId, cachePath, 1, statePaths, localStateStore, statePaths.SmartHashCache, sharedHttpClient: httpClient, scopePromotion: scopePromotion, quotaBlockedPendingUploads: capacityBlockedForRestart, relayQuotaPauseDetail: effectiveRelayCapacityRefusal?.DetailLine, currentFolderLiveness: folderLiveness, inboundMoves: inboundMoveSuppressions),
        beforeFreshSnapshot: RelayUploadPauseSignalWatcher.QuiesceOutboundMutationsAsync);

    if (loopResult.RestartRequested)
    {
        folderLiveness = FolderLocalAvailabilityResult.Succeeded(true);
        // No keyed full scan, conflict body, or upload may cross a
        // relay-account decision. Session edges remain drainable below; upload
        // work unwinds through its side-effect gate until this durable edge moves.
        var handoffMark = RelayAccountHandoff.CaptureIfPublicationObservable();
        if (handoffMark is not null)
        {
            try
            {
                // The wait uses CancellationToken.None, so shutdown does not cut it short. A
                // cancellation that still surfaces is swallowed.
                await RelayOutboundOperationFence.WaitForHandoffBoundaryAsync(
                    handoffMark.Value,
                    handoffRequeueMark ?? RelayOutboundOperationFence.CaptureHandoffRequeueMark(),
                    () => !RelayUploadPauseState.IsRelayAuthoritative(
                        QuiesceReadUnavailableRelayUploadPauseSignals()),
                    CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
            }
        }
        // Ordinary metadata cursor ACK is never account-lifetime durable. It
        // stays process-local and may flush while the old request authority is
        // blocked. Account export and restage-delete plans still wait behind
        // the relay account handoff gate.
        await VellaTor.Agent.Agent.CoordinateScopePromotionAsync<System.ValueTuple>(async () =>
        {
            // A remote orphan cleanup delete is still inside the live sync
            // folder during this interval. Seal every durable maintenance edge
            // first, then discard only intentionally republishable metadata.
            localStateStore.ClearIntentionalRestartPreservedState();
            // Tombstone progress is snapshotted only when capacity is not blocked. It is staged
            // before process-local state is cleared and committed only after the confirmation has
            // been cleared.
            var tombstoneChangefeedProgress = capacityBlockedForRestart
                ? null
                : changefeedSync?.SnapshotTombstoneApplyProgress();
            tombstoneChangefeedProgress?.StageSettled();
            localStateStore.ClearProcessLocalState();
            await localStateStore.AccountSessionDisclosure.ClearCentralizedConfirmationAsync();
            tombstoneChangefeedProgress?.CommitStaged();
            return default;
        });
    }

    // Discovery admission remains conservative for uploads, while a durable
    // handoff may rotate away the same credential behind an HTTP request that
    // is already in flight. Checkpoint it only if the current request,
    // identity, and partition snapshot still match the refreshed connection.
    if (changefeedSync is not null)
    {
        // Progress is flushed only while publication is observable and no handoff commit mark is
        // pending.
        await changefeedSync.FlushTombstoneApplyProgressAfterHonestPassAsync(
            loopResult,
            () => scopePromotion is not null &&
                RelayOutboundOperationFence.PublicationObservableNow() &&
                RelayOutboundOperationFence.CaptureHandoffCommitMark() is null);
    }

    // Loop results are not recorded for scope promotion while capacity is blocked.
    if (!capacityBlockedForRestart && scopePromotion is not null) await scopePromotion.RecordLoopResultAsync(loopResult);
    // The status update starts now. It is awaited only on the plain path at the bottom of the
    // loop.
    var statusTask = VellaTor.Agent.Agent.UpdateFolderStatus(sync, folder, folderId, serverUrl, httpClient, localStateStore, deviceName, deviceId, connectionDeviceLabel, DaemonState.Success, null);

    // When neither condition holds, the loop waits for the status update, then for the relay's
    // change long poll (or the poll interval) before the next pass.
    if (loopResult.RestartRequested || capacityBlockedForRestart)
    {
        var reason = loopResult.RestartRequested
            ? "account or folder identity changed during the sync cycle; replaced the CYSTEM-opened keyed graph from durable v4 and replayed current desired edges after server verification"
            : "quota or capacity blocked upload state changed during the sync cycle";
        if (loopResult.RestartRequested || !capacityHoldAnnounced)
            AppConsoleRenderer.WriteSecondaryInfo(
                loopResult.RestartRequested
                    ? $"Sync restarting ({reason}; from_durable_state=true, authority_preserved=true)."
                    : $"Sync restarting ({reason}; staging_cleanup=bounded, confirmed_quarantine=preserved). The scheduled wait remains.");
        capacityHoldAnnounced = !loopResult.RestartRequested;

        var waitSeconds = ResolveFolderKeyWaitSeconds();
        // Integer division to whole seconds: 90_500 ms gives 90 seconds. Anything under 1_000 ms
        // gives 0, which makes every wait below return at once.
        var stallDelaySeconds = ResolveRestageIntervalMs() / 1_000;
        var waitingForFolderKey = loopResult.DownloadsBlockedByFolderKey || folderKeyBlockedThisCycle;
        var quarantinedDownloadRetry = loopResult.DownloadRetryRequestedForQuarantinedDownload;
        var shouldLogFolderKeyRetryWait =
            waitingForFolderKey ||
            downloadRetryRequestedForQuarantinedDownload ||
            quarantinedDownloadRetry;
        if (shouldLogFolderKeyRetryWait)
        {
            // New this cycle means this pass requested the retry and the outer retry flag was not
            // already set.
            var quarantineWasNewThisCycle =
                quarantinedDownloadRetry &&
                !downloadRetryRequestedForQuarantinedDownload;
            var retryReason = waitingForFolderKey
                ? $"folder key {folderKeyBlockedThisCycle} download blocked {loopResult.DownloadsBlockedByFolderKey} retry_requested {downloadRetryRequestedForQuarantinedDownload}"
                : quarantinedDownloadRetry
                    ? quarantineWasNewThisCycle
                        ? $"new encrypted payload quarantined for manual recovery retry_requested {quarantinedDownloadRetry}; stale staged bytes cleanup {loopResult.DownloadRetryCleanedStagingBytes} bytes"
                        : $"already quarantined encrypted payload; repeated invalid wrapper bytes skipped and retries are paused wrapper_invalid_count {loopResult.DownloadQuarantinedInvalidWrapperCount}"
                    : $"download retry requested {loopResult.DownloadRetryRequestedCount}";
            AppConsoleRenderer.WriteSecondaryWarning(
                $"Download retry pending ({retryReason}) - next scan/download pass in {stallDelaySeconds} seconds.");
        }

        if (waitingForFolderKey)
            AppConsoleRenderer.WriteSyncPaused("connection context continuity mismatch", waitSeconds);

        if (folderKeyBlockedThisCycle)
        {
            AppConsoleRenderer.WriteStatus(
                fk10EncryptionGeometryRebindRequested
                    ? "Encryption context rebinding."
                    : $"Encryption context missing (folder_key={folderKeyBlockedThisCycle}).");
        }

        var changeWaitAuthRefreshRequested = false;
        var changeCursor = localStateStore.GetSyncCursor();
        var cycleStalled = false;
        // Between passes: wait for a held folder key, long-poll the relay for
        // changes while change-wait is healthy, or sleep the plain interval.
        Func<CancellationToken, Task> waitForStall = async stallWaitToken =>
        {
            // A held folder key is waited for, up to the stall delay, by probing for the key
            // handoff. The other waits are skipped in that case.
            if (folderKeyBlockedThisCycle && VellaTor.Core.Crypto.FolderKeyHandoff.TryReadConfigured(folderPath) is null)
            {
                if (await VellaTor.Agent.FolderKeyArrivalWait.WaitAsync(
                        () => VellaTor.Core.Crypto.FolderKeyHandoff.TryReadConfigured(folderPath) is not null,
                        TimeSpan.FromSeconds(stallDelaySeconds),
                        VellaTor.Agent.FolderKeyArrivalWait.ProbeInterval,
                        stallWaitToken,
                        null))
                {
                    Console.WriteLine("[sync][E2E] Folder key is available; resuming the held downloads.");
                }
            }
            else if (changeWaitRecovery.Supported && !quotaBlockedPendingUploads && relayCapacityRefusal is null)
            {
                var deadline = DateTimeOffset.UtcNow.AddSeconds(stallDelaySeconds);
                while (true)
                {
                    // Example: with 30 seconds left, the first poll asks for 25 seconds and the
                    // next asks for the remaining 5. Less than one second left ends the wait.
                    var remainingSeconds = (int)Math.Ceiling((deadline - DateTimeOffset.UtcNow).TotalSeconds);
                    if (remainingSeconds < 1)
                        break;
                    var changeWait = await VellaTor.Agent.ChangeWaitClient.WaitAsync(serverUrl, httpClient, changeCursor, Math.Clamp(remainingSeconds, 1, 25), stallWaitToken);
                    if (!changeWait.Succeeded)
                    {
                        var failedAt = DateTimeOffset.UtcNow;
                        // An auth refresh request ends the wait at once and leaves change-wait
                        // enabled.
                        if (RequestAuthRefreshForChangeWait(changeWait, failedAt))
                        {
                            changeWaitAuthRefreshRequested = true;
                            break;
                        }
                        // Any other failure disables change-wait until the recovery time shown in
                        // the log line. A 401 also marks the cycle as stalled.
                        if (changeWait.StatusCode == HttpStatusCode.Unauthorized)
                            cycleStalled = true;
                        var retryIn = changeWaitRecovery.Disable(failedAt);
                        Console.WriteLine($"[sync][RECOVERY] Relay change-wait unavailable ({changeWait.DescribeFailure()}) — reverting to interval backoff and retrying in {retryIn.TotalMinutes:0}m.");
                        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                            "Relay change-wait long poll unavailable (" + changeWait.DescribeFailure() + "); falling back to interval polling",
                            "sync",
                            new[] { "sync.changewait.unavailable" });
                        // The rest of the window is still slept, so a failed poll does not shorten
                        // the interval.
                        var leftSeconds = (int)Math.Ceiling((deadline - DateTimeOffset.UtcNow).TotalSeconds);
                        if (leftSeconds > 0)
                            await Task.Delay(TimeSpan.FromSeconds(leftSeconds), stallWaitToken);
                        break;
                    }
                    // A successful poll marks change-wait healthy. A reported change ends the wait
                    // early; otherwise polling repeats until the deadline.
                    changeWaitRecovery.NoteHealthy();
                    if (changeWait.Changed == true)
                        break;
                }
            }
            else
            {
                await Task.Delay(TimeSpan.FromSeconds(stallDelaySeconds), stallWaitToken);
            }
        };
        using var capacityControlOwner = new LocalSnapshotControlEdgeOwner();
        using var idleWaitCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
        var uploadCapacityCoordinator = UploadCapacityResumeCoordinator.CaptureLiveLoop();
        var controlPaths = ControlEdgeFilePaths.Load();
        // Capacity watchers are registered only for a blocked pass. Each one watches a single edge
        // that can lift the block.
        if (capacityBlockedForRestart)
        {
            uploadCapacityCoordinator.Register(
                new RegionalQuotaCurrentCapacityWatcher(
                    httpClient,
                    serverUrl,
                    folderId!,
                    () => VellaTor.Agent.Agent.UploadCapacityDecisionSnapshot().QuotaSubject,
                    probeImmediately: true),
                "server quota edge");
            if (quotaBlockedPendingUploads || effectiveRelayCapacityRefusal is not null)
            {
                uploadCapacityCoordinator.Register(
                    new RelayUploadPauseSignalWatcher(
                        null,
                        null,
                        folderId!,
                        deviceId,
                        null,
                        RelayUploadPauseStopPath(),
                        registerRelease: false),
                    "same-process relay discard edge");
                uploadCapacityCoordinator.Register(
                    RelayAccountHandoff.CaptureReleaseWatcher(),
                    "account handoff release edge");
            }
            if (relayUploadPauseState.Reason is not null)
            {
                 uploadCapacityCoordinator.Register(
                     new RelayUploadPauseSignalWatcher(
                         RelayUploadPauseSignalInbox(),
                         null,
                         folderId!,
                         deviceId,
                         relayUploadPauseStatePath.Equals(RelayUploadPause.WriterStatePath(), StringComparison.OrdinalIgnoreCase) ? null : RelayUploadPause.WriterStatePath(),
                         RelayUploadPauseStopPath(),
                         initialSequence: relayUploadPauseState.SignalDeliverySequence,
                         probeImmediately: true,
                         registerRelease: true),
                    "owner resume or discard signal");
            }
            var capacityEdges = scopePromotion?.CapturedOutboundCapacityControlEdges() ??
                OutboundCapacityControlEdges.Disabled;
            // The filter reasons held at capture; the clear watcher compares the mirror against them.
            var deletionFilterMirror = capacityEdges.FilterReasons;
            if (capacityEdges.FilterReasons.Count > 0)
            {
                uploadCapacityCoordinator.Register(
                    new DeletionFilterClearWatcher(
                        StateServer(serverUrl),
                        folderId!,
                        controlPaths.DeletionFilterMirrorPath,
                        ongoingFeedProcessed: true) { Bundle = deletionFilterMirror },
                    "deletion-filter current-remote-epoch clear");
            }
            if (capacityEdges.IncomingChanged)
            {
                uploadCapacityCoordinator.Register(
                    new RelayIncomingWorkStateWatcher(
                        RelayIncomingWorkSignalInbox(),
                        RelayIncomingWorkSignal.PathFor(
                                CorePlatformPaths.Create().StateRoot,
                                folderId!,
                                deviceId))
                    { BaselineSignal = capacityEdges.IncomingSignalAtCapture },
                    "server-authoritative incoming-work signal");
            }
            if (capacityEdges.ActivationChanged)
            {
                var activationWatcher = ConflictPollActivationWatcher.ForCaptured(
                    conflictPollScheduler,
                    new RelayIncomingWorkStateWatcher(RelayIncomingWorkStateWatcher.PathFor(
                            CorePlatformPaths.Create().StateRoot,
                            folderId!,
                            deviceId))
                        { BaselineSignal = capacityEdges.ActivationSignalAtCapture },
                    ConflictPollScanHarness.CaptureForLiveLoop());
                uploadCapacityCoordinator.Register(
                    new ConflictPollActivationEdgeWatcher(activationWatcher, _ => idleWaitCts.Cancel()),
                    "server-authoritative conflict activation edge");
            }
        }
        else
        {
            // On a restart without a capacity block, the idle token is cancelled up front, so the
            // idle waits below see a cancelled token immediately.
            await idleWaitCts.CancelAsync();
        }
        await WaitForRestageOrWorkspaceEditAsync(
            async () =>
            {
                var waitTasks = new List<Task>
                {
                    waitForStall(idleWaitCts.Token),
                    RelayOpenCommitHandlerRegistry.WaitForOpenCommitDropAsync(idleWaitCts.Token),
                };
                if (capacityBlockedForRestart)
                {
                    waitTasks.Add(capacityControlOwner.WaitAsync(async ctsToken =>
                        await uploadCapacityCoordinator.Wait(idleWaitCts),
                        idleWaitCts.Token));
                }
                var holdTask = Task.Run(() =>
                    OriginalWorkerContract.WaitForHold(folderId!, idleWaitCts.Token));
                waitTasks.Add(holdTask);
                // WhenAny returns when the first task finishes, including one that was cancelled
                // or faulted.
                await Task.WhenAny(waitTasks);
                if (holdTask.IsCanceled)
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        "[restart-capsec] keyed-cadence hold compare-exchange cancelled", "restart-capsec");
                account_identity_mismatch_retry_gate?.EnterWaitIfObsolete();
                account_identity_mismatch_retry_gate?.ResumeScheduledSyncOnMatch();
                // Cancelling the idle token stops whichever waits are still running.
                if (!idleWaitCts.IsCancellationRequested)
                    await idleWaitCts.CancelAsync();
            },
            serverUrl,
            httpClient,
            localStateStore,
            folderId!,
            agentInstanceId,
            deviceId,
            folderPath_,
            cts.Token,
            idleWaitCts.Token);
        // Per-cycle flags are reset after the wait, so the next pass starts clean and rehashes
        // fingerprints.
        folderKeyBlockedThisCycle = false;
        folderLiveness = restartAvailabilityStartup ?? folderLiveness;
        restartAvailabilityStartup = null;
        forceFingerprintRehash = true;
        // Expire the hash-cache hint. The full scans before/after a restart
        // must not reuse it: after a long content-only edit (same size +
        // fine-grained mtime, as an editor's atomic writes produce) it would
        // let the old file's metadata fingerprint back in, so the sync keeps
        // comparing brand-new metadata against a stale entry and never
        // discovers the edit.
        lastRestartForHint = DateTimeOffset.MinValue;
        idleWaitCts.Dispose();
    }
    else
    {
        capacityHoldAnnounced = false;
        await statusTask;
        // Idle: long-poll the relay for a change past the local cursor (up to the poll interval),
        // and sleep the interval when the poll failed.
        var pollSeconds = ReadEnvInt("VELLATOR_POLL_SECONDS", 25, 1, 300);
        try
        {
            var idleWait = await VellaTor.Agent.ChangeWaitClient.WaitAsync(serverUrl, httpClient, localStateStore.GetSyncCursor(), pollSeconds, cts.Token);
            // The cursor stays where the pass left it: the next pass reads the feed from there.
            // A poll refused with 401 asks for a session refresh and goes straight to the next pass.
            if (idleWait is not { Succeeded: true } && !RequestAuthRefreshForChangeWait(idleWait, DateTimeOffset.UtcNow))
                await Task.Delay(TimeSpan.FromSeconds(pollSeconds), cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Ctrl+C / SIGTERM during the idle wait stops the daemon as a cancelled pass does.
            await heartbeat.PublishFinalAsync("offline", "offline-stopped", "not_receiving", "stopped", null, null);
            return 0;
        }
    }
}
}
catch (OperationCanceledException) when (cts.IsCancellationRequested)
{
    // Ctrl+C / SIGTERM anywhere else in a pass stops the daemon as a cancelled scan does.
    if (passHeartbeat is not null)
        await passHeartbeat.PublishFinalAsync("offline", "offline-stopped", "not_receiving", "stopped", null, null);
    return 0;
}
finally
{
    remoteWebPresentationServer?.Dispose();
    if (!ownerSessionSignalWatchStoppedForAgentShutdown && ownerSessionSignalWatch is not null)
    {
        await ownerSessionSignalWatch.StopAsync();
        ownerSessionSignalWatch.Dispose();
        ownerSessionSignalGuard?.Dispose();
        ownerSessionSignalWatchStoppedForAgentShutdown = true;
    }
    if (remoteWebPresentationServer is not null)
        await remoteWebPresentationServer.DisposeAsync();
    // The manifest round state is flushed only when a connection was seeded.
    if (localStateStore is not null && connectionSeeded)
        await localStateStore.FlushManifestRoundStateAsync();
    if (epochVerifier is not null)
        await epochVerifier.DisposeAsync();
    if (controlCheckpointPersistence is not null)
        await controlCheckpointPersistence.DisposeAsync();
    if (scopePromotion is not null)
    {
        await scopePromotion.StopAsync();
        scopePromotion.Dispose();
    }
    folderSessionGate.Dispose();
    conflictPollScheduler.Dispose();
    await purgeIdentityConfirmationJournal.DrainAsync();
    f80DiagnosticsLease?.Dispose();
    // The admission controller is disposed only after cancellation, a stopped scope promotion and
    // a successful quiescence exit. With scope promotion disabled, it is never disposed here.
    if (cts.IsCancellationRequested
        && scopePromotion?.IsStopped == true
        && runtimeUploadAdmissionController?.TryExitAfterFormalQueueQuiescence() == true)
        runtimeUploadAdmissionController.Dispose();
}
}
}
