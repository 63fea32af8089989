/*
 * Enables account-wide clipboard end-to-end encryption through a server policy change guarded by
 * local key custody, and runs a background long-poll "wake" that tells the regular poller when the
 * relay has something new. Enabling publishes the device key first, then fetches the policy and
 * picks a key version. It then mutates the server policy and caches the result, including a best
 * guess when a rollback fails. ArmLongPollWake snapshots the session into a LongPollContext and
 * starts RunLongPollWakeAsync, which probes relay capability, admits itself on the UI thread and
 * holds a GET on /clipboard/latest. A result is left in _pendingLongPoll with _longPollWoke set.
 * The _longPollWaiting, _longPollArmed and _longPollWoke flags, plus the _longPollStop source
 * swapped under _longPollGate, are the state shared between the wake task, the regular poller and
 * CancelLongPollWake.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using SkiaSharp;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using static VellaTor.Launcher.Cross.Helpers.LauncherHelpers;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    /// <summary>
    /// Runs the restore action at most once: Interlocked.Exchange swaps in null, so a second or
    /// concurrent Dispose finds null and does nothing.
    /// </summary>
    private sealed class ClipboardOperationScope(Action restore) : IDisposable
    {
        public void Dispose()
        {
            Interlocked.Exchange(ref restore, null)?.Invoke();
        }
    }

    /// <summary>
    /// Holds the three hashes of a local snapshot; PlainHash is hashed from the plain text and
    /// stays null when the snapshot has none, and record equality compares all three values.
    /// </summary>
    private sealed record ClipboardObservation(
        string? Hash,
        string? PlainHash,
        string? ImageHash)
    {
        public static ClipboardObservation From(LocalClipboardSnapshot snapshot)
            => new(
                snapshot.Hash,
                snapshot.PlainText is null ? null : ComputeHash(snapshot.PlainText),
                snapshot.ImageHash);
    }

    private sealed partial record LocalPublication(
        long EventId,
        long Generation,
        long SessionGeneration);
    private static readonly TimeSpan ImageApplyVerificationDelay = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan ShortRequestTimeout = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan ImagePublishTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TargetedApplyTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan TargetedApplyPollDelay = TimeSpan.FromMilliseconds(750);
    internal static readonly TimeSpan RateLimitBackoff = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan UndecryptableWaitLimit = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan DeviceRevokedBackoff = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReadyMaintenanceInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan SenderNotReadyRetryWindow = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan SenderNotReadyRetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan HeldPublishPolicyRefreshInterval = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan HeldPublishFastPolicyWindow = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DisabledE2ePreparationInterval = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ReadyDisabledE2ePreparationInterval = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan KeyStoreResumeQuietWindow = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PolicyRefreshWindow = TimeSpan.FromSeconds(30);
    private static readonly ClipboardE2e.RekeyTiming AccountKeyRecoveryTiming = new(
        TimeSpan.FromSeconds(90),
        TimeSpan.FromSeconds(45),
        TimeSpan.FromMinutes(3));
    internal static readonly TimeSpan CandidatePolicyRefreshInterval = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan CandidateFastPolicyWindow = TimeSpan.FromMinutes(3);
    internal static readonly ClipboardE2e.RekeyTiming AccountEnableTiming = new(
        TimeSpan.Zero,
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(15));
    /// <summary>
    /// Clipboard format names under which RTF content appears on Windows, macOS and Linux.
    /// </summary>
    private static readonly string[] WindowsRtfFormats =
        ["Rich Text Format", "CF_RTF"];
    private static readonly string[] MacRtfFormats =
        ["public.rtf", "NeXT Rich Text Format v1.0 pasteboard type"];
    private static readonly string[] LinuxRtfFormats =
        ["text/rtf", "application/rtf", "Rich Text Format"];
    private static readonly string[] MacAppleOnlyRichFormats =
        [
            "com.apple.flat-rtfd",
            "NeXT RTFD pasteboard type",
            "com.apple.webarchive",
            "Apple Web Archive pasteboard type",
        ];

    private static readonly DataFormat<byte[]> ContactApplyOwnerFormat =
        ClipboardContactOwnerData.Format;

    internal static readonly TimeSpan SupersededStoreReportInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ImageConversionRetryWindow = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan TerminalAuthParkInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Sent as waitSeconds (25); the request deadline is this plus 10 s (35 s), and
    /// ShouldLeaveLatestPollToLongPoll treats a wait older than this plus 5 s (30 s) as stale.
    /// </summary>
    internal static readonly TimeSpan LongPollWait = TimeSpan.FromSeconds(25);
    internal static readonly TimeSpan LongPollSafetyPollInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Backoff set by StepLongPollAside and by a failed capability probe; ArmLongPollWake will not
    /// arm again before it expires.
    /// </summary>
    internal static readonly TimeSpan LongPollFailureBackoff = TimeSpan.FromSeconds(30);
    /// <summary>
    /// How long a capability probe result is reused for the same server URL.
    /// </summary>
    private static readonly TimeSpan LongPollCapabilityTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// A 204 that arrives sooner than this means the relay did not hold the request open, so the
    /// cached capability is dropped and the wake steps aside.
    /// </summary>
    private static readonly TimeSpan LongPollMinimumHonouredWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// True only for a non-null, non-revoked device with the E2E-ready flag whose id matches this
    /// instance's DeviceId by ordinal comparison.
    /// </summary>
    private bool DeviceIsCurrentReady(MeDeviceDto? device)
        => device is not null
           && device.ClipboardE2eReady
           && !device.IsRevoked
           && string.Equals(device.DeviceId, DeviceId, StringComparison.Ordinal);
    /// <summary>
    /// History operations only need the clipboard session generation to match; automatic ones must
    /// pass IsAutomaticRunCurrent for the given generation.
    /// </summary>
    private bool AutomaticActionIsCurrent(
        long generation,
        bool historyOperation)
    {
        return historyOperation
            ? generation == Interlocked.Read(ref _clipboardSessionGeneration)
            : IsAutomaticRunCurrent(generation);
    }

    /// <summary>
    /// Checks custody before touching the server, so a rejected mutation needs no rollback, and
    /// rolls back only when custody is lost after the server accepted. Succeeded is true only for
    /// Committed. Example: custody true, server true, post-check false, rollback true gives
    /// RolledBack with false.
    /// </summary>
    internal static async Task<ClipboardPolicyMutationOutcome> ExecutePolicyMutationWithCustodyAsync(
        Func<bool> confirmLocalCustody,
        Func<Task<bool>> mutateServer,
        Func<bool> confirmPostMutationCustody,
        Func<Task<bool>> rollbackServer)
    {
        ArgumentNullException.ThrowIfNull(confirmLocalCustody);
        ArgumentNullException.ThrowIfNull(mutateServer);
        ArgumentNullException.ThrowIfNull(confirmPostMutationCustody);
        ArgumentNullException.ThrowIfNull(rollbackServer);

        if (!confirmLocalCustody())
            return new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.NotAttempted, false);
        if (!await mutateServer().ConfigureAwait(false))
            return new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.ServerRejected, false);
        if (confirmPostMutationCustody())
            return new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.Committed, true);

        return await rollbackServer().ConfigureAwait(false)
            ? new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.RolledBack, false)
            : new ClipboardPolicyMutationOutcome(ClipboardPolicyMutationState.RollbackFailed, false);
    }

    /// <summary>
    /// Must run inside the current clipboard operation. Returns true only when the store reports
    /// Found for this exact account and version. Failure states are reported, while plain absence
    /// returns false silently.
    /// </summary>
    private bool TryConfirmAccountKeyCustody(string accountId, int keyVersion)
    {
        RequireCurrentClipboardOperation();
        if (_keyStore is null || string.IsNullOrWhiteSpace(accountId) || keyVersion <= 0)
            return false;

        try
        {
            var stored = _keyStore.ReadAccountKey(accountId, keyVersion);
            if (stored.State == SecureStoreState.Found)
                return true;
            if (stored.IsFailure)
                ReportClipboardKeyStoreUnavailable("policy-mutation");
            return false;
        }
        catch (SecureStoreException)
        {
            ReportClipboardKeyStoreUnavailable("policy-mutation");
            return false;
        }
    }

    /// <summary>
    /// The new version must be strictly above previousVersion: with previous 3, version 4 passes
    /// and 3 is refused. An already stored key counts as success without minting.
    /// </summary>
    private bool TryPrepareFreshAccountKeyCustody(
        string accountId,
        int keyVersion,
        int previousVersion,
        Action<AccountKey>? onMinted = null)
    {
        RequireCurrentClipboardOperation();
        if (_keyStore is null
            || string.IsNullOrWhiteSpace(accountId)
            || keyVersion <= 0
            || keyVersion <= previousVersion)
            return false;

        try
        {
            var stored = _keyStore.ReadAccountKey(accountId, keyVersion);
            if (stored.State == SecureStoreState.Found)
                return true;
            // Any state other than Found or NotFound means the store cannot be trusted to answer,
            // so nothing is minted over it.
            if (stored.State != SecureStoreState.NotFound)
            {
                ReportClipboardKeyStoreUnavailable("fresh-policy-mutation");
                return false;
            }

            // Without a callback the store creates the key; with one, the key is generated here so
            // the caller receives the same key material that was stored.
            if (onMinted is null)
            {
                _keyStore.GetOrCreateAccountKey(accountId, keyVersion);
            }
            else
            {
                var minted = AccountKey.Generate();
                try
                {
                    _keyStore.StoreAccountKey(accountId, keyVersion, minted);
                    onMinted(minted);
                }
                catch (SecureStoreException e) when (e.IsSlotConflict)
                {
                }
            }

            // Success is finally decided by reading the key back, so a store that accepted the
            // write but cannot return it still yields false.
            return TryConfirmAccountKeyCustody(accountId, keyVersion);
        }
        catch (SecureStoreException)
        {
            ReportClipboardKeyStoreUnavailable("fresh-policy-mutation");
            return false;
        }
    }

    /// <summary>
    /// Posts enabled=false and returns true only when the status is success and the returned policy
    /// shows E2E disabled, which is then cached with its fetch time. The listed exceptions are
    /// logged and give false; any others propagate.
    /// </summary>
    private async Task<bool> RollBackClipboardEnableAsync(
        HttpClient client,
        string serverUrl,
        CancellationToken cancellationToken)
    {
        try
        {
            using var rollback = await GuardClipboardOperationAsync(() =>
                client.PostAsJsonAsync(
                    serverUrl + "/me/clipboard-e2e",
                    new { enabled = false },
                    cancellationToken)).ConfigureAwait(false);
            if (!rollback.IsSuccessStatusCode)
                return false;

            var policy = await GuardClipboardOperationAsync(() =>
                rollback.Content.ReadFromJsonAsync<ClipboardE2ePolicyDto>(cancellationToken)).ConfigureAwait(false);
            if (policy is null || policy.ClipboardE2eEnabled)
                return false;

            _policy = policy;
            _policyFetchedAtUtc = DateTime.UtcNow;
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException
                                       or TaskCanceledException
                                       or JsonException
                                       or NotSupportedException)
        {
            // Confirms the operation is still current before logging on its behalf.
            await RequireCurrentClipboardOperationAsync();
            DiagLog.Warn("CLIPBOARD", "clipboard E2E rollback failed: " + FormatExceptionForLog(ex));
            return false;
        }
    }

    public async Task<bool> EnableAccountClipboardE2eAsync()
    {
        // The scope is disposed when the method exits, and AdmitAsync waits for this operation to
        // be admitted before any work starts.
        using var operationScope = BeginClipboardOperation(false, null, null);
        await CurrentClipboardOperation.AdmitAsync();
        if (!E2eActive)
            return false;

        var serverUrl = ServerUrl;
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            return false;

        var session = await GuardClipboardOperationAsync(() => LoadClipboardSessionAsync());
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            return false;

        _effectiveDeviceId = await ClipboardStorageAsync(() => ResolveEffectiveDeviceId(session));
        // Uses the QA factory when set, otherwise a fresh client; either is disposed at method
        // exit.
        using var client = _httpClientFactoryForQa?.Invoke() ?? CreateClipboardHttpClient();
        ApplyClipboardHeaders(client, session.AccessToken);

        try
        {
            // The device key is published before any policy change, so a key store failure here
            // aborts with the server policy untouched.
            await CurrentClipboardOperation.RunBackgroundAsync(
                () => EnsureDeviceE2eKeyPublishedAsync(client, serverUrl));
        }
        catch (SecureStoreException)
        {
            await RequireCurrentClipboardOperationAsync();
            ReportClipboardKeyStoreUnavailable("enable-device-key");
            return false;
        }

        var currentPolicy = await GuardClipboardOperationAsync(
            () => FetchPolicyThrottledAsync(client, serverUrl, forceRefresh: true));
        if (currentPolicy is null || string.IsNullOrWhiteSpace(AccountId))
            return false;

        // Reuses the current version when E2E is already on, otherwise takes the next one, at
        // least 1. Examples: disabled at v0 gives 1, disabled at v3 gives 4, enabled at v5 stays
        // 5.
        var candidateVersion = currentPolicy.ClipboardE2eEnabled
            ? currentPolicy.KeyVersion
            : Math.Max(1, currentPolicy.KeyVersion + 1);
        // Set by the mutation callback when the server returns an accepted policy.
        ClipboardE2ePolicyDto? acceptedPolicy = null;

        var outcome = await CurrentClipboardOperation.RunBackgroundAsync(
            () => MutateAccountClipboardE2eAsync(
                client,
                serverUrl,
                currentPolicy,
                candidateVersion,
                accepted => acceptedPolicy = accepted)).ConfigureAwait(false);

        if (outcome.State == ClipboardPolicyMutationState.Committed && acceptedPolicy is not null)
        {
            _policy = acceptedPolicy;
            _policyFetchedAtUtc = DateTime.UtcNow;
        }
        else if (outcome.State == ClipboardPolicyMutationState.RollbackFailed && acceptedPolicy is not null)
        {
            _policy = acceptedPolicy with
            {
                ClipboardE2eEnabled = true,
                KeyVersion = Math.Max(acceptedPolicy.KeyVersion, candidateVersion),
            };
            _policyFetchedAtUtc = DateTime.UtcNow;
            ReportClipboardKeyStoreUnavailable("enable-rollback");
        }
        else if (outcome.State == ClipboardPolicyMutationState.RollbackFailed)
        {
            _policy = new ClipboardE2ePolicyDto(true, false, candidateVersion);
            _policyFetchedAtUtc = DateTime.UtcNow;
            ReportClipboardKeyStoreUnavailable("enable-rollback-unknown-response");
        }

        // Only a successful outcome with an accepted policy goes on to completion; every other
        // path returns false after the cache updates above.
        if (!outcome.Succeeded || acceptedPolicy is null)
            return false;

        // Completion and acknowledgement of this device's own minted envelope run only after the
        // accepted policy has been cached.
        await CurrentClipboardOperation.RunBackgroundAsync(
            () => CompleteAccountClipboardE2eEnableAsync(client, serverUrl, acceptedPolicy));
        await AcknowledgeOwnMintedEnvelopeAsync(client, serverUrl, acceptedPolicy.KeyVersion);
        _log($"Clipboard E2E enabled (key v{acceptedPolicy.KeyVersion}).");
        DiagLog.Ok("CLIPBOARD", $"enabled clipboard E2E v{acceptedPolicy.KeyVersion}");
        return true;
    }

    internal void EnableLongPollForQa()
    {
        _longPollAllowed = true;
    }

    internal bool IsLongPollWaitingForQa => Volatile.Read(ref _longPollWaiting) == 1;

    /// <summary>
    /// True only while a wait is live and has not woken, targets the same server, started within 30
    /// s, and the last regular poll is under 15 s old, so a safety poll still runs every 15 s.
    /// Example: a wait started 31 s ago is cancelled and false is returned.
    /// </summary>
    private bool ShouldLeaveLatestPollToLongPoll(string serverUrl)
    {
        if (Volatile.Read(ref _longPollWaiting) != 1 || Volatile.Read(ref _longPollWoke) != 0)
            return false;

        var now = ClipboardUtcNow;
        if (!string.Equals(_longPollServerUrl, serverUrl, StringComparison.Ordinal)
            || now - _longPollStartedUtc > LongPollWait + TimeSpan.FromSeconds(5))
        {
            CancelLongPollWake(false);
            return false;
        }

        return now - _lastLatestPollUtc < LongPollSafetyPollInterval;
    }

    /// <summary>
    /// Skipped when long-poll is not allowed, a received poll is still pending, or the backoff has
    /// not expired. The CompareExchange ensures a single wake task; RunLongPollWakeAsync's finally
    /// clears the flag.
    /// </summary>
    private void ArmLongPollWake(string serverUrl, string accessToken, long afterId, long generation)
    {
        if (!_longPollAllowed || _pendingLongPoll is not null || ClipboardUtcNow < _longPollRetryAfterUtc)
            return;
        if (Interlocked.CompareExchange(ref _longPollArmed, 1, 0) != 0)
            return;

        CancellationToken stop;
        // Read under the gate because CancelLongPollWake replaces the token source under the same
        // lock.
        lock (_longPollGate)
        {
            stop = _longPollStop.Token;
        }

        var deviceId = DeviceId;
        var folderId = ResolveClipboardFolder()?.FolderId;
        // Snapshots server, token, device, both generations, account guard and lifetime, afterId,
        // receive epoch and observation, so later checks can detect any change since arming.
        var context = new LongPollContext(
            serverUrl,
            accessToken,
            deviceId,
            generation,
            Interlocked.Read(ref _clipboardSessionGeneration),
            _auth.CaptureAccountLifecycleGuard(),
            _auth.CaptureAccountLifecycleToken(),
            afterId,
            _longPollReceiveEpoch,
            _longPollObservation);
        _longPollServerUrl = serverUrl;
        _longPollTask = LongPollTaskForQa = Task.Run(() => RunLongPollWakeAsync(context, folderId, stop));
    }

    private async Task RunLongPollWakeAsync(LongPollContext context, string? folderId, CancellationToken stop)
    {
        // Only a QA client is disposed in finally; the shared long-poll client outlives this task.
        var qaClient = _httpClientFactoryForQa?.Invoke();
        HttpResponseMessage? response = null;
        try
        {
            var http = qaClient ?? LongPollHttpClient();
            // A relay without the long-poll capability ends the task here; the regular poller
            // keeps working.
            if (!await RelayAdvertisesLongPollAsync(http, context.Server, stop).ConfigureAwait(false))
                return;

            // Admission runs on the UI thread so it reads consistent state. It is refused if
            // stopped, stale, the receive epoch moved, a sync is running, or the observation is
            // missing or changed; only then is the wait marked live.
            var admitted = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (stop.IsCancellationRequested
                    || !IsLongPollContextCurrent(context)
                    || context.ReceiveEpoch != _longPollReceiveEpoch
                    || _syncInProgress != 0
                    || context.Observation is null
                    || context.Observation != _longPollObservation)
                    return false;

                _activeLongPollContext = context;
                _longPollStartedUtc = ClipboardUtcNow;
                Volatile.Write(ref _longPollWaiting, 1);
                return true;
            });
            if (!admitted)
                return;

            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"{context.Server}/clipboard/latest?afterId={context.AfterId}&waitSeconds={(int)LongPollWait.TotalSeconds}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.Token);
            request.Headers.TryAddWithoutValidation("X-Device-Id", context.Device);
            if (!string.IsNullOrWhiteSpace(folderId))
                request.Headers.TryAddWithoutValidation("X-Folder-Id", folderId);

            // Bounded by the stop token, the account lifetime and a 35 s cap, whichever fires
            // first.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop, context.AccountLifetime);
            deadline.CancelAfter(LongPollWait + TimeSpan.FromSeconds(10));
            var clock = Stopwatch.StartNew();
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);

            // A 200 only flags the wake: the ReceivedPoll carries no response, and this one is
            // disposed in finally.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_pendingLongPoll is not null
                        || !IsLongPollContextCurrent(context)
                        || context.ReceiveEpoch != _longPollReceiveEpoch)
                        return;

                    _pendingLongPoll = new ReceivedPoll(context, null, null);
                    Volatile.Write(ref _longPollWoke, 1);
                });
            }
            else if (response.StatusCode != HttpStatusCode.NoContent)
            {
                StepLongPollAside("http-" + (int)response.StatusCode);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_pendingLongPoll is not null || !IsLongPollContextCurrent(context))
                        return;

                    _pendingLongPoll = new ReceivedPoll(context, response, null);
                    response = null;
                    Volatile.Write(ref _longPollWoke, 1);
                });
            }
            else if (clock.Elapsed < LongPollMinimumHonouredWait)
            {
                _longPollCapability = null;
                StepLongPollAside("wait-not-honoured");
            }
        }
        catch (Exception) when (stop.IsCancellationRequested || context.AccountLifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            StepLongPollAside(ex.GetType().Name);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (_pendingLongPoll is not null || !IsLongPollContextCurrent(context))
                    return;

                _pendingLongPoll = new ReceivedPoll(context, null, ex);
                Volatile.Write(ref _longPollWoke, 1);
            });
        }
        finally
        {
            response?.Dispose();
            // Clears the active context only if it is still this one, then resets waiting and
            // armed so a later ArmLongPollWake can start a new task.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (ReferenceEquals(_activeLongPollContext, context))
                    _activeLongPollContext = null;
            });
            Volatile.Write(ref _longPollWaiting, 0);
            Volatile.Write(ref _longPollArmed, 0);
            qaClient?.Dispose();
        }
    }

    /// <summary>
    /// Every snapshotted value must still match live state; any change of run generation, account,
    /// session generation, server URL or device makes the context stale.
    /// </summary>
    private bool IsLongPollContextCurrent(LongPollContext context)
    {
        return IsAutomaticRunCurrent(context.Generation)
               && context.AccountCurrent()
               && !context.AccountLifetime.IsCancellationRequested
               && context.SessionGeneration == Interlocked.Read(ref _clipboardSessionGeneration)
               && string.Equals(context.Server, ServerUrl, StringComparison.Ordinal)
               && string.Equals(context.Device, DeviceId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Sets the 30 s backoff and sends telemetry once per distinct cause for this instance: a
    /// second "http-503" adds nothing to the set, so no second notice is sent.
    /// </summary>
    private void StepLongPollAside(string cause)
    {
        _longPollRetryAfterUtc = ClipboardUtcNow + LongPollFailureBackoff;
        DiagLog.Step("CLIPBOARD", "long-poll wake fell back to polling: " + cause);

        bool firstReport;
        lock (_longPollFallbackReported)
        {
            firstReport = _longPollFallbackReported.Add(cause);
        }

        if (firstReport)
        {
            Telemetry.CaptureNotice(
                "clipboard long-poll fell back to 1 s polling (" + cause + ")",
                "launcher-clipboard",
                new[] { "clipboard-longpoll-fallback", cause });
        }
    }

    /// <summary>
    /// Reuses the cached (server, advertised, time) tuple for the same server within 10 minutes.
    /// The probe is limited to 12 s; a failed probe is not cached and sets the backoff instead.
    /// </summary>
    private async Task<bool> RelayAdvertisesLongPollAsync(HttpClient http, string serverUrl, CancellationToken stop)
    {
        var now = ClipboardUtcNow;
        if (_longPollCapability is { } cached
            && string.Equals(cached.Item1, serverUrl, StringComparison.Ordinal)
            && now - cached.Item3 < LongPollCapabilityTtl)
            return cached.Item2;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(ShortRequestTimeout);
        var version = await RelayVersion.ProbeAsync(http, serverUrl, timeout.Token).ConfigureAwait(false);
        if (version is null)
        {
            _longPollRetryAfterUtc = ClipboardUtcNow + LongPollFailureBackoff;
            return false;
        }

        var advertised = version.Advertises(ClipboardLongPollCapability);
        // Negative results are cached too, so a relay without the capability is not re-probed
        // until the TTL passes.
        _longPollCapability = (serverUrl, advertised, now);
        return advertised;
    }

    /// <summary>
    /// Created lazily once under the gate and shared by all wake tasks until CancelLongPollWake
    /// disposes it.
    /// </summary>
    private HttpClient LongPollHttpClient()
    {
        lock (_longPollGate)
        {
            return _longPollHttpClient ??= CreateClipboardHttpClient();
        }
    }

    /// <summary>
    /// Cancels and replaces the token source under the gate, so running waits stop and new arms get
    /// a fresh token. _longPollArmed is left to the task's finally. Only disposing also drops the
    /// shared client and any pending poll and its response.
    /// </summary>
    private void CancelLongPollWake(bool disposing = false)
    {
        lock (_longPollGate)
        {
            _longPollStop.Cancel();
            _longPollStop.Dispose();
            _longPollStop = new CancellationTokenSource();
            if (disposing)
            {
                _longPollHttpClient?.Dispose();
                _longPollHttpClient = null;
            }
        }

        _activeLongPollContext = null;
        Volatile.Write(ref _longPollWaiting, 0);
        Volatile.Write(ref _longPollWoke, 0);
        if (disposing)
        {
            _pendingLongPoll?.Response?.Dispose();
            _pendingLongPoll = null;
        }
    }
}
