/*
 * Holds two MainWindow operations: a background import of an own-device key grant for the contact
 * clipboard, and the manual start of folder sync. The import takes a single-flight flag, snapshots
 * the account generation, and after every await re-checks closing, that generation and process key
 * custody so that work for a replaced account is dropped. It compares the locally stored key set
 * hash with the server's and hands the import to a ContactClipboardCoordinator only when they
 * differ or custody approval is required. StartSync re-checks a request-currency predicate after
 * each await, prunes and validates folders, URL, token and poll interval, restarts agents, then
 * updates the running UI.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VellaTor.Core;
using VellaTor.Core.Sync;
using VellaTor.Core.Crypto;
using System.Security.Principal;
using QRCoder;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.ContactSecurity;
using VellaTor.Launcher.Cross.ViewModels;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Best effort: every failed precondition returns silently, and exceptions other than
        /// OutOfMemoryException are logged and swallowed, so callers can fire it without handling
        /// errors.
        /// </summary>
        private async Task TryImportAutoOwnDeviceGrantBestEffortAsync(
            string? serverUrl = null,
            string? accessToken = null,
            CancellationToken cancellationToken = default)
        {
            // The flag is claimed last, so when an earlier check fails, short-circuiting leaves it
            // untouched. A concurrent caller finds 1 and returns here, before the try, so the
            // finally below never clears a flag this call did not take.
            if (!MacOwnKeyCustody.IsCurrentProcessCustody()
                || _isClosing
                || Volatile.Read(ref _accountTeardownInProgress)
                || Interlocked.CompareExchange(ref _autoOwnDeviceGrantImportInFlight, 1, 0) != 0)
                return;

            try
            {
                try
                {
                    var generation = _accountGeneration.Capture();
                    var device = _deviceId;
                    // Trailing whitespace and all trailing slashes are stripped, so " x// "
                    // becomes "x"; an explicit serverUrl wins over the stored one.
                    var requestedServer = (serverUrl ?? _auth.ServerUrl ?? string.Empty)
                        .Trim()
                        .TrimEnd('/');
                    if (string.IsNullOrWhiteSpace(requestedServer)
                        || string.IsNullOrWhiteSpace(device))
                        return;

                    var server = RelayEndpointResolver.ResolveApiBaseUrl(requestedServer);
                    // A verified user id is preferred over the owner recorded in the stored
                    // account session.
                    var userId = _verifiedUserId
                        ?? _auth.ReadAccountSession()?.OwnerUserId;
                    userId = userId?.Trim();
                    if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(userId))
                        return;

                    // The key pair is disposed when the method exits; only its public half is
                    // exported for custody proof and repair.
                    using var key = TryLoadOwnDeviceKeyPairForCustody();
                    if (key == null) return;
                    var e2eKey = key.ExportPublicKeyBase64();

                    // A caller-supplied token is used as is; otherwise one is resolved for the API
                    // base.
                    var token = !string.IsNullOrWhiteSpace(accessToken)
                        ? accessToken
                        : await ResolveAccountBearerAsync(server);
                    // Every await can outlive a logout, relay switch or custody change, so the
                    // same guard is repeated after each one.
                    if (string.IsNullOrWhiteSpace(token)
                        || _isClosing
                        || !_accountGeneration.IsCurrent(generation)
                        || !MacOwnKeyCustody.IsCurrentProcessCustody())
                        return;

                    var participantId = await ResolveOwnParticipantAsync(
                        server,
                        token,
                        userId,
                        cancellationToken);
                    if (_isClosing
                        || !_accountGeneration.IsCurrent(generation)
                        || !MacOwnKeyCustody.IsCurrentProcessCustody())
                        return;

                    var contactOwner = GetOrCreateContactClipboardSecurityStore(cancellationToken);
                    using var contactClient = new ContactClipboardWireClient(
                        server,
                        token,
                        device,
                        BuildAccountBearerClient);
                    var current = await contactClient.GetOwnKeySetAsync(cancellationToken);
                    if (_isClosing
                        || !_accountGeneration.IsCurrent(generation)
                        || !MacOwnKeyCustody.IsCurrentProcessCustody())
                        return;
                    // Only a successful response whose state is exactly "current" (ordinal,
                    // case-sensitive) proceeds.
                    if (!current.Succeeded
                        || current.Value == null
                        || !string.Equals(
                            current.Value.State,
                            "current",
                            StringComparison.Ordinal))
                        return;

                    var normalizedServer = ContactClipboardCanonical.NormalizeRelayOrigin(
                        server);
                    var localLoad = contactOwner.LoadKeySet(
                        normalizedServer,
                        participantId);
                    var serverHash = current.Value.ToPublicKeySet().Hash();
                    // A match needs a Ready load with a key set and equal hashes; FixedTimeEquals
                    // also returns false when the two hashes differ in length.
                    var hasMatchingLocal = localLoad.Status ==
                            ContactSecurityLoadStatus.Ready
                        && localLoad.KeySet is not null
                        && CryptographicOperations.FixedTimeEquals(
                            localLoad.KeySet.ExportPublic().Hash(),
                            serverHash);
                    // The loaded key set is disposed whether or not it matched.
                    localLoad.KeySet?.Dispose();
                    // Import continues when the local key set is missing or different, or when the
                    // server still requires custody approval even with a match.
                    if (hasMatchingLocal
                        && !current.Value.CustodyApprovalRequired)
                        return;

                    // Custody is proven for the public key before the coordinator runs, and
                    // cancellation is checked again right after.
                    await EnsureOwnDeviceKeyCustodyProvenBestEffortAsync(
                        server,
                        token,
                        e2eKey,
                        cancellationToken);
                    ThrowIfAccountWorkCancelled(cancellationToken);

                    var coordinator = new ContactClipboardCoordinator(
                        contactOwner,
                        contactClient,
                        server,
                        participantId,
                        cancelWork: ThrowIfAccountWorkCancelled,
                        admitOperation: admitContactWork =>
                        {
                            // The permit is held only while the admission checks and the supplied
                            // delegate run, and is released in finally even if the delegate
                            // throws. Any failed check yields false without invoking it.
                            if (admitContactWork is null)
                                throw new ArgumentNullException(nameof(admitContactWork));
                            var permit = RunAccountWork.Enter();
                            try
                            {
                                if (MacOwnKeyCustody.IsCurrentProcessCustody()
                                    && !_isClosing
                                    && !Volatile.Read(ref _accountTeardownInProgress)
                                    && _accountGeneration.IsCurrent(generation))
                                    return admitContactWork();
                            }
                            finally
                            {
                                permit.Dispose();
                            }
                            return false;
                        },
                        ownDeviceKeyPairProvider: TryLoadOwnDeviceKeyPairForCustody,
                        startKeyCustodyRepairAsync: admission => RunOwnDeviceKeyCustodyMaintenanceAsync(
                            server,
                            token,
                            e2eKey,
                            admission));
                    // On a successful import the cached contact security state is cleared, the
                    // ready check is rearmed, and success is recorded for both the import and
                    // preflight telemetry scopes.
                    if (await coordinator.TryImportAutoOwnDeviceGrantAsync(
                            current.Value,
                            cancellationToken))
                    {
                        _contactClipboardSecurity.Clear();
                        _ownDeviceKeySession.RearmReadyCheck();
                        OwnDeviceKeyImportTelemetry.Succeeded(OwnDeviceKeyTelemetryScope(
                            "import"));
                        OwnDeviceKeyImportTelemetry.Succeeded(OwnDeviceKeyTelemetryScope(
                            "preflight"));
                    }

                    // Passed to the coordinator as cancelWork and also used after custody proof;
                    // it only honours the token it is given.
                    void ThrowIfAccountWorkCancelled(CancellationToken workToken)
                    {
                        workToken.ThrowIfCancellationRequested();
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Normal worker cancellation during logout/relay replacement.
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Cancellations not caused by the caller's token land here and are logged like
                    // any other failure.
                    DiagLog.Step("CONTACT-CLIPBOARD",
                        $"background auto-grant import skipped ({ex.GetType().Name})");
                    OwnDeviceKeyImportTelemetry.Error(OwnDeviceKeyTelemetryScope("import"),
                        "background-import",
                        "own-device key background auto-grant import failed",
                        ex);
                }
            }
            finally
            {
                // Releasing the flag lets the next import attempt run.
                Interlocked.Exchange(ref _autoOwnDeviceGrantImportInFlight, 0);
            }
        }

        /// <summary>
        /// Returns None both when sync started and when the request went stale midway, so a stale
        /// request never reports a refusal.
        /// </summary>
        internal async Task<SyncStartRefusal> StartSyncAsync(long requestEpoch, long requestAccount)
        {
            // The relay text is read once, before any await, and used both as the server URL and
            // in the currency predicate.
            var requestedRelay = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            if (!RequestStillCurrent())
                return SyncStartRefusal.None;

            try
            {
                _syncStoppedByUser = false;

                // The predicate is passed in so the identity step can also see that the request
                // has gone stale.
                var identityReady = await EnsureDeviceIdentityForUserActionAsync(
                    RequestStillCurrent);
                if (!RequestStillCurrent())
                    return SyncStartRefusal.None;
                if (!identityReady)
                    return SyncStartRefusal.DeviceIdentityBlocked;

                var serverUrl = requestedRelay;
                // The stored token may be empty here; it is filled from the bootstrap session
                // further down.
                var token = _auth.GetApiTokenForRelay(
                    RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));

                // Internal .vellator folders are dropped before the count check. A list holding
                // only such folders therefore ends as NoFolders.
                var removedInternal = _folders.RemoveAll(
                    f => IsInternalVellatorPath(f.LocalPath));
                // The log, view refresh and settings save happen only when something was actually
                // removed.
                if (removedInternal > 0)
                {
                    AppendUserLog($"Skipped {removedInternal} internal .vellator folder(s) — they can't be synced.");
                    RefreshFolderViewModels();
                    SaveSettings();
                }

                if (_folders.Count == 0)
                    return SyncStartRefusal.NoFolders;

                // Folder count is checked before the URL, so an empty URL with no folders reports
                // NoFolders; a relative value such as "relay" fails the absolute Uri check.
                if (string.IsNullOrWhiteSpace(serverUrl))
                    return SyncStartRefusal.ServerUrlMissing;
                if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
                    return SyncStartRefusal.ServerUrlInvalid;

                // With no session or an empty access token, stale-folder removal and root-flag
                // reconciliation are skipped and only the stored token can be used.
                AgentAuthSessionFile? session = await EnsureBootstrapSessionAsync(
                    serverUrl,
                    false,
                    admissionCurrent: RequestStillCurrent);
                if (!RequestStillCurrent())
                    return SyncStartRefusal.None;
                if (session is not null && !string.IsNullOrWhiteSpace(session.AccessToken))
                {
                    var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
                    var removedStale = await RemoveStaleConfiguredFoldersAsync(
                        apiBase,
                        session.AccessToken,
                        RequestStillCurrent);
                    if (!RequestStillCurrent())
                        return SyncStartRefusal.None;
                    // NoLiveFolders is reported only when stale removal emptied the list, keeping
                    // it distinct from a list that was empty from the start.
                    if (removedStale && _folders.Count == 0)
                    {
                        return SyncStartRefusal.NoLiveFolders;
                    }
                    await ReconcileRootFlagsAsync();
                    // The session token is a fallback only; a token already found for the relay is
                    // kept.
                    if (string.IsNullOrWhiteSpace(token))
                        token = session.AccessToken.Trim();
                }

                if (string.IsNullOrWhiteSpace(token))
                    return SyncStartRefusal.NoSession;

                // "15" gives a 15-second poll; "0", "-5" or "abc" give PollIntervalInvalid.
                if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var pollSeconds)
                    || pollSeconds <= 0)
                {
                    return SyncStartRefusal.PollIntervalInvalid;
                }

                var excludePatterns = _settingsView.CommittedExcludePatterns.Trim();
                if (!RequestStillCurrent())
                    return SyncStartRefusal.None;

                // Existing UI runs and folder processes are stopped before new agents are seeded
                // and started.
                _agentUiRuns.StopAll(DateTimeOffset.UtcNow);
                _folderRunner.StopProcesses(stopSyncAfter: false);
                DiagLog.Step("AGENT", $"start {_folders.Count} folder(s) server={serverUrl}");

                var startOutcome = await SeedFoldersThenStartAgents(
                    serverUrl, token, pollSeconds, excludePatterns, session,
                    false, null,
                    "manual-start");
                if (!RequestStillCurrent())
                    return SyncStartRefusal.None;
                // Only Accepted decides success; the Started and Deferred counts are just logged.
                if (!startOutcome.Accepted)
                    return SyncStartRefusal.NoAgentSpawned;
                if (startOutcome.Started > 0)
                    DiagLog.Ok("AGENT", $"spawned {startOutcome.Started} agent process(es) — handshake continues in agent log");
                if (startOutcome.Deferred > 0)
                    DiagLog.Step("AGENT", $"start accepted; {startOutcome.Deferred} folder lock probe(s) pending");

                // The running visuals, telemetry reset and device timer are applied only after the
                // start was accepted.
                _syncStopping = false;
                foreach (var folder in _folderViewModels)
                {
                    // Only folders for which ShouldMarkFolderCheckingOnStart holds are shown as
                    // Checking.
                    if (ShouldMarkFolderCheckingOnStart(folder.SyncState, folder.IsPaused))
                        ApplyFolderState(folder, FolderSyncState.Checking);
                }
                StopButton.IsEnabled = true;
                SetRunningVisual(true);
                UpdateSyncStatus("pending", "starting");
                _telemetry.Reset();
                ApplyResetTransferUi();
                SaveSettings();
                _deviceRefreshTimer.Start();
                // Device and relay usage refreshes are started without being awaited.
                _ = RefreshDevicesAsync();
                _ = RefreshRelayUsageAsync();
                return SyncStartRefusal.None;
            }
            catch (OperationCanceledException) when (!RequestStillCurrent())
            {
                // Cancellation is swallowed only for a stale request; for a current one it
                // propagates to the caller.
                return SyncStartRefusal.None;
            }

            // Compares the captured epoch, account and relay text against the window's current
            // request state.
            bool RequestStillCurrent() =>
                IsSyncStartRequestCurrent(requestEpoch, requestAccount, requestedRelay);
        }
    }
}
