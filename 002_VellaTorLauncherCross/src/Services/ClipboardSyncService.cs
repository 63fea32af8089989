/*
 * Runs two-way clipboard sync between this device and a server, and sends a clipboard bundle to
 * chosen devices. A 250 ms dispatcher timer fires the tick, and Enable, Disable and the
 * peer-device count gate the automatic work. Each clipboard operation opens a scope through
 * BeginClipboardOperation. The scope counts the operation for key custody, records the server,
 * owner, device and generation counters, and puts a fence in an AsyncLocal so nested async calls
 * can check whether the operation is still current. Pausing, disabling or losing all peers bumps a
 * generation counter, so work already in flight sees itself as stale. QuiesceForCustodyAsync
 * blocks new operations and waits until the in-flight count drops to zero.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using SkiaSharp;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using VellaTor.Core.NetworkFallback;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using AvaloniaClipboard = Avalonia.Application;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private const string ContentTypeText = "text/plain";
    private const string ContentTypeImagePng = "image/png";
    private const int ImageApplyVerificationAttempts = 10;

    internal const string OperationReadLocalClipboard = "reading local clipboard";
    internal const string OperationPublishClipboard = "publishing clipboard to server";
    internal const string OperationPollLatestClipboard = "polling clipboard latest event";
    internal const string OperationReadLatestPayload = "reading clipboard latest payload";
    internal const string OperationApplyRemoteClipboard = "applying remote clipboard";
    internal const string OperationRegisterClipboardSession = "registering clipboard session";
    internal const string OperationRefreshClipboardSession = "refreshing clipboard session";

    private readonly ISettingsService _settings;
    /// <summary>
    /// May return null, so callers must handle the case where no clipboard is available.
    /// </summary>
    private readonly Func<Avalonia.Input.Platform.IClipboard?> _clipboardResolver;
    private readonly Action<string> _log;
    private readonly Action<string, string> _showToast;
    private readonly Action<string, string> _showImageRefusalToast;
    private readonly Action<string, string> _showArrivalToast;
    private readonly Action<bool?, string>? _setRelayHealth;
    private readonly AuthTokenService _auth;
    /// <summary>
    /// Not readonly, so the client can be replaced after construction. The constructor builds it
    /// and a separate maintenance client with the same factory.
    /// </summary>
    private HttpClient _httpClient;
    private HttpClient _maintenanceHttpClient;
    private CancellationTokenSource? _readyMaintenanceCancellation;
    private Task _readyMaintenanceTask = Task.CompletedTask;
    /// <summary>
    /// Unset, it yields the default token, which is never cancelled. BeginClipboardOperation
    /// captures the value so that cancelling it makes the fence report the operation as no longer
    /// current.
    /// </summary>
    private readonly AsyncLocal<CancellationToken> _maintenanceCancellation = new();
    private readonly TargetedClipboardSendService _targetedClipboardSend;
    private readonly ClipboardApplyProofStore _applyProofStore;
    /// <summary>
    /// QuiesceForCustodyAsync bumps this counter. An operation stays current only while the value
    /// it captured at start still matches.
    /// </summary>
    private long _clipboardSessionGeneration;
    /// <summary>
    /// Disable bumps this counter. Each operation captures it and passes it to the custody and
    /// source-session check.
    /// </summary>
    private long _automaticClipboardGeneration;
    /// <summary>
    /// These three fields are read and written under _custodyOperationsGate. The completion source
    /// exists while the count is above zero and is completed when the count returns to zero.
    /// </summary>
    private bool _custodyPaused;
    private int _custodyOperationCount;
    private TaskCompletionSource<bool>? _custodyIdle;
    private DateTime _nextReadyMaintenanceUtc = DateTime.MinValue;
    /// <summary>
    /// ClipboardUtcNow reads time through this delegate, so the clock can be replaced.
    /// </summary>
    internal Func<DateTime> UtcNowForQa { get; set; } = () => DateTime.UtcNow;
    /// <summary>A device's name as the devices list shows it, or null; an arrival card names its origin by it, else by its platform.</summary>
    internal Func<string, string?> OriginDeviceName { get; init; } = _ => null;
    /// <summary>
    /// Holds the fence of the innermost open operation. It flows into awaited calls, and each scope
    /// puts back the previous value when it closes.
    /// </summary>
    private readonly AsyncLocal<ClipboardOperationFence?> _clipboardOperation = new();
    private readonly object _custodyOperationsGate = new();
    private readonly object _automaticConsentGate = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Kept as ints so they can be flipped atomically. _readinessQueued is 1 while a readiness
    /// preparation is queued or running.
    /// </summary>
    private int _syncInProgress;
    private int _readinessQueued;
    private string _lastLocalClipboardHash = string.Empty;
    /// <summary>
    /// Enable, Disable, and a drop to zero peers while enabled each bump this counter.
    /// IsAutomaticRunCurrent compares a run's captured value against it.
    /// </summary>
    private long _automaticRunGeneration;
    private long _longPollReceiveEpoch;
    private ClipboardObservation? _longPollObservation;
    private string _lastAppliedRemoteHash = string.Empty;
    private LocalPublication? _lastLocalPublication;
    private long _lastClipboardEventId;
    private long _undecryptableEventId;
    private int _undecryptableEventAttempts;
    private long _undecryptableFirstSeenEventId;
    private DateTime _undecryptableFirstSeenUtc = DateTime.MinValue;
    private ClipboardPublishAttempt? _pendingLocalPublish;
    private (string Fingerprint, DateTime FirstSeenUtc)? _senderNotReadySince;
    private bool _baselineLocalClipboardOnNextRead;
    private ClipboardRevision? _baselineArmedRevision;
    private DateTime _baselineArmedAtUtc = DateTime.MinValue;
    private ClipboardSharingPolicy.PostEnableFingerprint? _postEnableBaseline;
    private long _postEnableArmingEpoch;
    private int _postEnableCaptureInFlight;
    private DateTime _postEnableCaptureRetryNotBeforeUtc = DateTime.MinValue;
    private int _postEnableCaptureFailures;
    private DateTime? _heldPublishSinceUtc;
    private string? _heldPublishSnapshotKey;
    private DateTime _nextHeldPublishPolicyRefreshUtc = DateTime.MinValue;
    private DateTime _policyRetryNotBeforeUtc = DateTime.MinValue;
    private int _consecutivePolicyReadFailures;
    internal const int PolicyFastRetryFailures = 3;
    private ClipboardRevision? _processedLocalRevision;
    private long _processedOwnRevision;
    private int _clipboardKeyStorePausedLogged;
    private const int KeyStorePausedLoggedThisSession = 1;
    private const int KeyStorePausedLoggedEarlierSession = 2;
    private long _clipboardKeyStoreLastRefusalMs;
    private readonly DiagNoticeEpisode _clipboardKeyStoreEpisode = new();
    /// <summary>
    /// Environment.TickCount64 counts milliseconds since system start and does not follow
    /// wall-clock changes.
    /// </summary>
    internal Func<long> MonotonicMsForQa { get; set; } = () => Environment.TickCount64;
    private readonly DiagNoticeEpisode _clipboardPublishEncryptionEpisode = new();
    private string _lastFailedImageSignature = string.Empty;
    private DateTime _imageConversionRetryAtUtc = DateTime.MinValue;
    private DateTime _nextClipboardTickDueUtc = DateTime.MinValue;
    private int _consecutiveAuthFailures;
    private int _unauthorizedSinceAuthSuccess;
    private string? _rejectedApiToken;
    private bool _signInNoticeLogged;
    private bool _authDeadEndSignaled;
    private bool _deviceRevokedSignaled;
    private int _consecutiveConnectivityFailures;
    private int _consecutivePollTimeouts;
    private bool _connectivityRetryScheduled;
    private readonly Action? _onAuthDeadEnd;
    private Func<HttpClient>? _httpClientFactoryForQa;
    private Func<Avalonia.Input.Platform.IClipboard, Task<string>>? _appliedClipboardTextReaderForQa;
    private bool _clipboardRouteMissingReported;
    private readonly FolderKeyStore? _keyStore;
    private bool _accountBindingEstablished;
    internal TimeSpan LatestRequestTimeoutForQa { get; set; } = ShortRequestTimeout;
    private readonly RepeatLogThrottle _syncErrorThrottle = new(
        TimeSpan.FromSeconds(7),
        TimeSpan.FromSeconds(30));
    /// <summary>
    /// -1 means the peer count is unknown and 0 means there are no peers. Only 0 pauses automatic
    /// sync, through IsPausedForZeroPeerDevices.
    /// </summary>
    private int _knownPeerDeviceCount = -1;
    internal MacAppNapGuard AppNapGuard { get; set; } = MacAppNapGuard.ForCurrentPlatform();
    private ClipboardE2ePolicyDto? _policy;
    private string? _policyReadinessFailure;
    private bool _deviceCustodyUnavailable;
    private string _publishedDeviceE2ePublicKey = string.Empty;
    private long _publishedDeviceE2eBackendGeneration = -1;
    private readonly ClipboardEnvelopeAcknowledgementCache _envelopeAcknowledgementCache = new();
    private string _serverAccountUserId = string.Empty;
    private DateTime _policyFetchedAtUtc = DateTime.MinValue;
    private long _policyRefreshedForEventId;
    private DateTime _nextDisabledE2ePreparationUtc = DateTime.MinValue;
    private DateTime _keylessSinceUtc = DateTime.MinValue;
    private DateTime _lastRekeyAttemptUtc = DateTime.MinValue;
    private int _keylessVersion;
    private DateTime _accountKeyConflictSinceUtc = DateTime.MinValue;
    private int _accountKeyConflictVersion;
    private string? _tooLargeNoticeKey;
    private DateTime _enableCandidateSinceUtc = DateTime.MinValue;
    private DateTime _lastEnableAttemptUtc = DateTime.MinValue;
    private DateTime _nextCandidatePolicyRefreshUtc = DateTime.MinValue;
    private string _effectiveDeviceId = string.Empty;
    private DateTime _sessionPersistRetryUtc = DateTime.MinValue;
    private int _consecutiveSessionPersistRefusals;
    private DateTime _ownerStampReportUtc = DateTime.MinValue;
    private int _consecutiveOwnerStampRefusals;
    private DateTime _supersededStoreReportUtc = DateTime.MinValue;
    private DateTime _lastDeviceMismatchHealUtc = DateTime.MinValue;
    internal TimeSpan IdProbeTimeoutForQa { get; set; } = TspuTransportBudget.DefaultChunkTimeout;
    private ClipboardRevision? _tooLargeRevision;
    private long _tooLargeOwnRevision;
    private bool _tooLargeReadSkipped;
    private long _originSuppressionLogAt;
    private DateTime _nextPeerReadinessEnsureUtc = DateTime.MinValue;
    private int _peerReadinessEnsuring;
    private int _peerReadinessUnresolvedPasses;
    private string _peerReadinessNotReadyKey = string.Empty;
    private long _peerReadinessResetGeneration;
    private readonly object _peerReadinessBackoffGate = new();
    private readonly StateChangeNotice _principalUnresolvedNotice = new();
    internal const int SessionPersistPermanentRefusalLimit = 3;
    private int _consecutivePermanentSessionPersistRefusals;
    private bool _sessionPersistGaveUp;
    internal const int TerminalAuthFailureThreshold = 6;
    /// <summary>
    /// The relay's image-size refusal text is split around the byte limit it reports after "(max ".
    /// </summary>
    internal const string RelayImageTooLargePrefix = "Clipboard image payload is too large (max ";
    internal const string RelayImageTooLargeSuffix = " bytes)";
    internal const string RelayTextTooLargeMessage = "Clipboard text payload is too large";
    internal static Action<string, string>? PublishRefusalReportedForQa;
    private ClipboardHistoryNoteOpener? _historyNoteOpener;
    private HttpMessageHandler? _registerTransportForQa;

    internal const string ClipboardLongPollCapability = "clipboard-longpoll-v1";
    private HttpClient? _longPollHttpClient;
    private int _longPollArmed;
    private int _longPollWaiting;
    private int _longPollWoke;
    private readonly object _longPollGate = new();
    private LongPollContext? _activeLongPollContext;
    private ReceivedPoll? _pendingLongPoll;
    private Task? _longPollTask;
    private string? _longPollServerUrl;
    /// <summary>
    /// Caches, per revision, whether the long-poll capability was supported and when that was
    /// probed.
    /// </summary>
    private (string Revision, bool Supported, DateTime ProbedAtUtc)? _longPollCapability;

    /// <summary>
    /// This is the Windows user32 function that returns a counter which changes whenever the
    /// clipboard contents change. It exists only on Windows.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Looked up on every access, so it follows the current language.
    /// </summary>
    internal static string ToastTitle => Loc.T("Main_ToastTitle_Clipboard");

    private DateTime ClipboardUtcNow => UtcNowForQa();

    internal Action? BeforeCustodyValidationForQa { get; set; }
    internal Action? BeforeSessionReadForQa { get; set; }

    internal Action? BeforeHeadersForQa { get; set; }

    /// <summary>
    /// The test hook runs just before the custody query, which lets tests change state between the
    /// two.
    /// </summary>
    private bool IsCurrentProcessCustody()
    {
        BeforeCustodyValidationForQa?.Invoke();
        return MacOwnKeyCustody.IsCurrentProcessCustody();
    }

    /// <summary>
    /// Admits a new operation and returns the scope that ends it. The account and session guards
    /// are captured before the lock. A paused service throws OperationCanceledException. Otherwise
    /// the custody count goes up, a fence is built that re-checks the captured state on every call,
    /// and the fence is installed as the current operation. Disposing the returned scope puts back
    /// the outer fence and lowers the count.
    /// </summary>
    private IDisposable BeginClipboardOperation(
        bool requireEnabled = false,
        long? expectedGeneration = null,
        Func<bool>? expectedAccountCurrent = null)
    {
        var accountCurrent = _auth.CaptureAccountLifecycleGuard();
        var accountSessionMutationGuard = _auth.CaptureAccountSessionMutationGuard();
        lock (_custodyOperationsGate)
        {
            // Throwing here happens before the count goes up, so nothing has to be undone.
            if (_custodyPaused)
                throw new OperationCanceledException("Clipboard is paused for custody transition.");
            // The first concurrent operation creates a fresh idle signal.
            // RunContinuationsAsynchronously keeps a waiting quiesce from running inline inside
            // EndCustodyOperation's lock.
            if (_custodyOperationCount++ == 0)
                _custodyIdle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // From here on the operation is already counted, so any failure while building the fence
        // must lower the count again before rethrowing.
        try
        {
            // Saving the outer fence lets nested operations unwind correctly: an inner scope's
            // disposal hands control back to its caller's fence.
            var previous = _clipboardOperation.Value;
            // A caller can pin the operation to a generation it saw earlier. The operation is then
            // stale as soon as the live counter has moved past that value.
            var generation = expectedGeneration
                             ?? Interlocked.Read(ref _clipboardSessionGeneration);
            var automaticGeneration = Interlocked.Read(ref _automaticClipboardGeneration);
            var lifetime = _auth.CaptureAccountLifecycleToken();
            var operationCancellation = _maintenanceCancellation.Value;
            // These settings are captured once. The custody and source-session check later
            // compares them with the live values, so a change of server, user or device ends the
            // operation.
            var server = ServerUrl;
            var owner = ConfiguredUserId;
            var device = SettingsDeviceId;

            // Re-evaluates every condition on each call. The && chain stops at the first false
            // value, so the custody and session check runs only after the cheaper checks pass.
            // When requireEnabled is false, turning sync off does not end the operation.
            bool IsOperationCurrent() =>
                accountCurrent() && lifetime.IsCurrent &&
                !operationCancellation.IsCancellationRequested &&
                (!requireEnabled || IsEnabled) &&
                (expectedAccountCurrent is null || expectedAccountCurrent()) &&
                generation == Interlocked.Read(ref _clipboardSessionGeneration) &&
                CurrentProcessCustodyAndSourceSession(
                    server,
                    owner,
                    device,
                    generation,
                    requireEnabled,
                    out _,
                    expectedAccountCurrent,
                    automaticGeneration);

            // The first delegate throws when the operation is stale and the second returns a bool.
            // requiresAdmission means callers await AdmitAsync before guarded work, as the
            // targeted publish does.
            var fence = new ClipboardOperationFence(
                () =>
                {
                    if (IsOperationCurrent())
                        return;
                    throw new OperationCanceledException("Clipboard operation is no longer current.");
                },
                IsOperationCurrent,
                MacOwnKeyCustody.AcquireCurrentProcessReadLease,
                requiresAdmission: true,
                accountSessionMutationGuard);
            _clipboardOperation.Value = fence;
            return new ClipboardOperationScope(() =>
            {
                _clipboardOperation.Value = previous;
                EndCustodyOperation();
            });
        }
        catch
        {
            EndCustodyOperation();
            throw;
        }
    }

    /// <summary>
    /// Re-installs an existing fence, for example inside a callback, and counts it again for
    /// custody. A paused service returns null here instead of throwing. Currentness is not checked
    /// here; callers ask the fence themselves.
    /// </summary>
    private ClipboardOperationScope? ReenterOperation(ClipboardOperationFence fence)
    {
        lock (_custodyOperationsGate)
        {
            if (_custodyPaused) return null;
            if (_custodyOperationCount++ == 0)
                _custodyIdle = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
        }
        var previous = _clipboardOperation.Value;
        _clipboardOperation.Value = fence;
        return new ClipboardOperationScope(() =>
        {
            _clipboardOperation.Value = previous;
            EndCustodyOperation();
        });
    }

    /// <summary>
    /// A paused service yields false. Otherwise the fence decides. The scope stays open until the
    /// await finishes, so custody cannot go idle during the check.
    /// </summary>
    private async Task<bool> IsReenteredOperationCurrentAsync(ClipboardOperationFence fence)
    {
        using var scope = ReenterOperation(fence);
        return scope is not null && await fence.IsCurrentAsync();
    }

    private bool IsReenteredOperationCurrent(ClipboardOperationFence fence)
    {
        using var scope = ReenterOperation(fence);
        return scope is not null && fence.IsCurrent;
    }

    /// <summary>
    /// Completing the idle signal releases a QuiesceForCustodyAsync waiting on the in-flight
    /// operations.
    /// </summary>
    private void EndCustodyOperation()
    {
        lock (_custodyOperationsGate)
            if (--_custodyOperationCount == 0)
                _custodyIdle?.TrySetResult(true);
    }

    /// <summary>
    /// Stops automatic ticks and ordinary operations, cancels any future
    /// server delivery wait, then waits for every already-started operation
    /// bounded by the caller. A false result is opaque: the caller must not
    /// mutate key custody because an unknown side effect may already exist.
    /// </summary>
    public async Task<bool> QuiesceForCustodyAsync(CancellationToken cancellationToken)
    {
        // Setting the pause flag and bumping the generation happen under the same lock as
        // admission. No new operation can start after this point, and every open one now fails its
        // generation check. The idle task is captured in that same lock.
        Task idle;
        lock (_custodyOperationsGate)
        {
            _custodyPaused = true;
            Interlocked.Increment(ref _clipboardSessionGeneration);
            idle = _custodyOperationCount == 0 ? Task.CompletedTask : _custodyIdle!.Task;
        }
        // DispatcherTimer belongs to the UI thread, so Stop is marshalled there when the call
        // comes from elsewhere.
        if (Dispatcher.UIThread.CheckAccess()) _timer.Stop();
        else await Dispatcher.UIThread.InvokeAsync(_timer.Stop);
        Disable();
        // If the wait is cancelled, the pause stays in place and the method reports false, leaving
        // the custody state unknown to the caller.
        try { await idle.WaitAsync(cancellationToken); return true; }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// The helpers below need an open scope from BeginClipboardOperation or ReenterOperation.
    /// Without one they throw OperationCanceledException.
    /// </summary>
    private ClipboardOperationFence CurrentClipboardOperation =>
        _clipboardOperation.Value ??
        throw new OperationCanceledException("Clipboard operation scope is unavailable.");

    private void RequireCurrentClipboardOperation() => CurrentClipboardOperation.Check();
    private Task RequireCurrentClipboardOperationAsync() => CurrentClipboardOperation.CheckAsync();
    private Task<T> GuardClipboardOperationAsync<T>(Func<Task<T>> operation) =>
        CurrentClipboardOperation.RunAsync(operation);
    private Task GuardClipboardOperationAsync(Func<Task> operation) =>
        CurrentClipboardOperation.RunAsync(operation);
    private Action NativeClipboardGuard(Action validation, Action? memoryValidation = null) =>
        CurrentClipboardOperation.NativeWriteGuard(validation, memoryValidation);
    private Task<T> ClipboardStorageAsync<T>(Func<T> read) =>
        CurrentClipboardOperation.RunStorageReadAsync(read);
    /// <summary>
    /// Turning sync off, or any Enable, Disable or zero-peer transition since the run captured its
    /// generation, makes the run stale.
    /// </summary>
    private bool IsAutomaticRunCurrent(long generation) =>
        IsEnabled && generation == Volatile.Read(ref _automaticRunGeneration);
    private CancellationTokenSource? _longPollStop = new();
    private DateTime _lastLatestPollUtc = DateTime.MinValue;
    private DateTime _lastClipboardHintAtUtc = DateTime.MinValue;
    private DateTime _clipboardBackoffUntil = DateTime.MinValue;
    /// <summary>
    /// Uses ordinal comparison so that keys differing only in case count as separate entries.
    /// </summary>
    private readonly HashSet<string> _longPollFallbackReported =
        new(StringComparer.Ordinal);
    private bool _longPollAllowed = true;
    private DateTime _longPollRetryAfterUtc = DateTime.MinValue;
    private DateTime _longPollStartedUtc = DateTime.MinValue;
    internal Task LongPollTaskForQa { get; private set; } = Task.CompletedTask;

    private void CancelLongPollRequest()
    {
        // Close the live ordinary long-poll request.
        CancelLongPollWake(false);
    }

    internal Action? LocalCaptureStartedForQa { get; set; }

    internal void SetAppliedClipboardTextReaderForQa(
        Func<Avalonia.Input.Platform.IClipboard, Task<string>> reader) =>
        _appliedClipboardTextReaderForQa = reader;
    public bool IsEnabled { get; private set; }
    /// <summary>
    /// An unknown count (-1) does not pause sync.
    /// </summary>
    internal bool IsPausedForZeroPeerDevices => Volatile.Read(ref _knownPeerDeviceCount) == 0;
    public event EventHandler? StateChanged;

    private readonly string _platformName = LauncherHelpers.GetPlatformName();
    private readonly string _platformToken = LauncherHelpers.GetPlatformToken();

    /// <summary>
    /// Builds the services and the two HTTP clients, chooses a key store, and starts the 250 ms
    /// timer straight away. The timer therefore ticks even before Enable is called.
    /// </summary>
    internal ClipboardSyncService(
        ISettingsService settings,
        AuthTokenService auth,
        Func<Avalonia.Input.Platform.IClipboard?> clipboardResolver,
        Action<string> log,
        Action<string, string> showToast,
        Action<bool?, string>? setRelayHealth = null,
        Action? onAuthDeadEnd = null,
        FolderKeyStore? keyStore = null,
        Action<string, string>? showArrivalToast = null,
        ClipboardApplyProofStore? applyProofStore = null,
        Action<NotificationCategory, string, string, Func<bool>>? showScopedToast = null)
    {
        _settings = settings;
        _clipboardResolver = clipboardResolver;
        _log = log;
        _auth = auth;
        // When a scoped toast sink is given, it receives the Clipboard category and IsEnabled as
        // its predicate. Otherwise the plain toast action is used.
        _showToast = (title, message) =>
        {
            if (showScopedToast is not null)
                showScopedToast(NotificationCategory.Clipboard, title, message, () => IsEnabled);
            else
                showToast(title, message);
        };
        // Same routing as the general toast, but under the image-refusal category.
        _showImageRefusalToast = (title, message) =>
        {
            if (showScopedToast is not null)
                showScopedToast(NotificationCategory.ClipboardImageRefusal, title, message, () => IsEnabled);
            else
                showToast(title, message);
        };
        // Arrival cards fall back to the plain toast when no dedicated sink is given.
        _showArrivalToast = showArrivalToast ?? showToast;
        _setRelayHealth = setRelayHealth;
        _onAuthDeadEnd = onAuthDeadEnd;
        _httpClient = CreateClipboardHttpClient();
        _maintenanceHttpClient = CreateClipboardHttpClient();
        // The default send delegate fails every targeted send with "publish_scope_required".
        _targetedClipboardSend = new TargetedClipboardSendService((_, _) =>
            Task.FromResult(TargetedClipboardPublishResult.Failure("publish_scope_required", false)));
        _applyProofStore = applyProofStore ?? new ClipboardApplyProofStore();
        // An injected store wins. Otherwise a store is created only when the runtime option turns
        // E2E on. If creation throws, the error is logged and _keyStore stays null.
        if (keyStore is not null)
        {
            _keyStore = keyStore;
        }
        else if (LauncherRuntimeOptions.ClipboardE2eEnabled)
        {
            try
            {
                _keyStore = FolderKeyStore.Create();
            }
            catch (Exception ex)
            {
                _log("Clipboard E2E disabled: secure store unavailable (" + FormatExceptionForLog(ex) + ").");
            }
        }
        // The returned task is discarded. TickAsync has to handle its own exceptions and any
        // overlap between ticks.
        _timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => _ = TickAsync();
        _timer.Start();
    }

    /// <summary>
    /// Runs one readiness preparation at a time. A call made while one is queued returns false at
    /// once and does not wait. The account guard and generation are captured before queuing, so the
    /// work stays tied to the state at the moment of the call.
    /// </summary>
    internal Task<bool> PrepareE2eReadinessAsync(bool force = false)
    {
        var accountCurrent = _auth.CaptureAccountLifecycleGuard();
        var generation = Interlocked.Read(ref _clipboardSessionGeneration);
        if (Interlocked.CompareExchange(ref _readinessQueued, 1, 0) != 0)
            return Task.FromResult(false);
        return Task.Run(async () =>
        {
            try
            {
                var prepared = await PrepareClipboardE2eReadinessAsync(force, generation, accountCurrent);
                // The next preparation is scheduled only if the account and session generation did
                // not change while the preparation ran.
                if (prepared && accountCurrent() &&
                    generation == Interlocked.Read(ref _clipboardSessionGeneration))
                    _nextDisabledE2ePreparationUtc = DateTime.UtcNow + ReadyDisabledE2ePreparationInterval;
                return prepared;
            }
            finally
            {
                // Runs even when preparation throws, so later calls are not locked out for good.
                Interlocked.Exchange(ref _readinessQueued, 0);
            }
        });
    }

    /// <summary>
    /// The pause flag is checked once before the lock and again inside it, so a quiesce that races
    /// with Enable still wins. A second Enable does nothing. Bumping the run generation makes runs
    /// from any earlier enabled period stale. Counters, the registration stop, the policy retry and
    /// the held publish are reset, and the post-enable baseline is armed. The log entry and event
    /// are raised outside the lock.
    /// </summary>
    public void Enable()
    {
        if (Volatile.Read(ref _custodyPaused)) return;
        lock (_automaticConsentGate)
        {
            if (Volatile.Read(ref _custodyPaused)) return;
            if (IsEnabled)
                return;
            Interlocked.Increment(ref _automaticRunGeneration);
            IsEnabled = true;
            _consecutivePermanentSessionPersistRefusals = 0;
            _consecutiveSessionPersistRefusals = 0;
            _sessionPersistRetryUtc = DateTime.MinValue;
            SetRegistrationStopped(false);
            ArmPostEnableBaseline();
            _policyRetryNotBeforeUtc = DateTime.MinValue;
            _consecutivePolicyReadFailures = 0;
            ClearHeldPublish();
            AppNapGuard.SetHeld(true);
        }
        _log("Clipboard sync enabled.");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Has no effect when sync is already off. Both generation counters are bumped, so automatic
    /// runs and operations tied to the automatic generation become stale. Ready maintenance is
    /// cancelled and any pending or held publish is dropped. The long-poll wake is cancelled
    /// outside the lock.
    /// </summary>
    public void Disable()
    {
        lock (_automaticConsentGate)
        {
            if (!IsEnabled)
                return;
            Interlocked.Increment(ref _automaticRunGeneration);
            IsEnabled = false;
            _readyMaintenanceCancellation?.Cancel();
            Interlocked.Increment(ref _automaticClipboardGeneration);
            _pendingLocalPublish = null;
            _senderNotReadySince = null;
            ClearHeldPublish();
            AppNapGuard.SetHeld(false);
        }
        CancelLongPollWake(false);
        _log("Clipboard sync disabled.");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetKnownPeerDeviceCount(int? peerDeviceCount)
    {
        // Null becomes -1 and negative counts clamp to 0. For example, -3 becomes 0, 4 stays 4,
        // and null becomes -1.
        var normalized = peerDeviceCount is null ? -1 : Math.Max(0, peerDeviceCount.Value);
        var previous = Interlocked.Exchange(ref _knownPeerDeviceCount, normalized);
        // Repeating the same count does nothing, so the transitions below run once per change.
        if (normalized == previous)
            return;
        // Losing every peer stops the current automatic run, drops queued publishes, re-arms the
        // baseline, clears retry backoff and ends the long-poll wait.
        if (normalized == 0)
        {
            lock (_automaticConsentGate)
            {
                if (IsEnabled)
                    Interlocked.Increment(ref _automaticRunGeneration);
                _pendingLocalPublish = null;
                _senderNotReadySince = null;
                ClearHeldPublish();
                ArmPostEnableBaseline();
            }
            _consecutiveConnectivityFailures = 0;
            _consecutivePollTimeouts = 0;
            _clipboardBackoffUntil = DateTime.MinValue;
            CancelLongPollWake(false);
        }
        else if (previous == 0 && normalized > 0)
        {
            lock (_automaticConsentGate)
                ArmPostEnableBaseline();
            _nextClipboardTickDueUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Wraps the multi-device send. The returned map is keyed by the deduplicated target ids, so
    /// the lookup uses the id that was passed in.
    /// </summary>
    internal async Task<TargetedClipboardPublishResult> PublishSnapshotToDeviceAsync(
        ClipboardBundle bundle, string targetDeviceId, string clientEventId,
        CancellationToken cancellationToken, string? noteText = null)
    {
        var results = await PublishSnapshotToDevicesAsync(
            bundle, new[] { targetDeviceId }, clientEventId, cancellationToken, noteText);
        return results[targetDeviceId];
    }

    /// <summary>
    /// Ending sends go through RunEndingOperationAsync, keyed by the client event id.
    /// </summary>
    internal Task<IReadOnlyDictionary<string, TargetedClipboardPublishResult>>
        PublishSnapshotToDevicesAsync(
            ClipboardBundle bundle, IReadOnlyList<string> targetDeviceIds,
            string clientEventId, CancellationToken cancellationToken, string? noteText = null,
            bool endsOperation = false)
    {
        if (!endsOperation)
            return PublishSnapshotToDevicesCoreAsync(
                bundle, targetDeviceIds, clientEventId, cancellationToken, noteText,
                endsOperation: false);

        return _targetedClipboardSend.RunEndingOperationAsync(
            clientEventId,
            () => PublishSnapshotToDevicesCoreAsync(
                bundle, targetDeviceIds, clientEventId, cancellationToken, noteText,
                endsOperation: true));
    }

    /// <summary>
    /// Sends a bundle to several devices as one client event. It admits a scope that requires sync
    /// to be enabled, ensures backend readiness, and lets the targeted-send service sort the
    /// targets into account failures, earlier successes and missing notes. It encrypts only for the
    /// rest and then gives each target exactly one result.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, TargetedClipboardPublishResult>>
        PublishSnapshotToDevicesCoreAsync(
            ClipboardBundle bundle, IReadOnlyList<string> targetDeviceIds,
            string clientEventId, CancellationToken cancellationToken, string? noteText,
            bool endsOperation)
    {
        using var operation = BeginClipboardOperation(requireEnabled: true);
        // Admitted like every other clipboard operation before its guarded storage work runs.
        await CurrentClipboardOperation.AdmitAsync();
        // Captured after admission. The per-target isCurrent check compares later state against
        // this baseline.
        var publicationBaseline = Interlocked.Read(ref _clipboardSessionGeneration);
        // Notes are normalised against the target list, giving a map from target to wire note.
        var normalizedNote = TargetedClipboardNoteText.NormalizeNullableWireNote(noteText, targetDeviceIds);
        // Duplicate ids collapse under ordinal comparison, and a null list becomes empty.
        var normalizedTargets = new HashSet<string>(
            targetDeviceIds ?? Array.Empty<string>(), StringComparer.Ordinal);
        Dictionary<string, TargetedClipboardPublishResult>? results = null;
        try
        {
            await _targetedClipboardSend.EstablishBackendSendReadinessAsync(
                () => ClipboardStorageAsync(EstablishBackendSendReadiness));
            await RequireCurrentClipboardOperationAsync();
            var start = await _targetedClipboardSend.BeginPrepareAsync(
                clientEventId, normalizedTargets, normalizedNote, publicationBaseline,
                bundle, cancellationToken);
            // If preparation reports an earlier publication for this event, that result is
            // returned without sending again.
            if (start.AlreadyPublished is not null) return start.AlreadyPublished;
            var accountFailure = start.AccountFailures;
            var successes = start.Successes;
            var missingNotes = start.MissingNotes;
            // A target is sent to only if it has no account failure, no earlier success and a note
            // that is available.
            var eligible = normalizedTargets.Where(
                target => !accountFailure.ContainsKey(target) &&
                          !successes.ContainsKey(target) &&
                          !missingNotes.Contains(target)).ToArray();
            if (eligible.Length > 0)
            {
                // The send stops for a target once the event's cancellation is committed or the
                // background operation stops being current. Notes are limited to the eligible
                // targets.
                var (failures, flushedSuccesses) = await PublishEncryptedToDevicesAsync(
                    bundle, eligible, clientEventId, cancellationToken, successes,
                    isCurrent: () => !_targetedClipboardSend.IsCommittedCancellationRequested(clientEventId)
                                     && IsStableBackgroundOperationCurrent(publicationBaseline),
                    targetNotes: successes.Count == eligible.Length
                        ? eligible
                            .Where(normalizedNote.ContainsKey)
                            .ToDictionary(target => target, target => normalizedNote[target], StringComparer.Ordinal)
                        : normalizedNote.Where(pair => eligible.Contains(pair.Key))
                            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal));
                successes = flushedSuccesses;
                foreach (var failure in failures) _targetedClipboardSend.NoteFailure(failure.Key, failure.Value);
                // A failed target that had a note is moved to missing notes, so it ends as a
                // retryable clipboard_note_unavailable rather than a generic failure.
                foreach (var target in failures.Keys.Intersect(normalizedNote.Keys))
                    missingNotes.Add(target);
            }
            // For a non-ending send, a committed cancellation decides the outcome through
            // CompleteCommittedCancellation.
            if (!endsOperation && _targetedClipboardSend.IsCommittedCancellationRequested(clientEventId))
                return _targetedClipboardSend.CompleteCommittedCancellation(normalizedTargets, accountFailure,
                    successes, missingNotes, false);
            // Results are chosen in this order: account failure, then success, then missing note,
            // otherwise clipboard_publish_failed. For example, a target with no account failure
            // and no success whose note was lost gets a retryable clipboard_note_unavailable.
            results = new Dictionary<string, TargetedClipboardPublishResult>(StringComparer.Ordinal);
            foreach (var target in normalizedTargets)
                results[target] = accountFailure.TryGetValue(target, out var accountResult)
                    ? accountResult
                    : successes.TryGetValue(target, out var targetSuccess)
                        ? targetSuccess
                        : missingNotes.Contains(target)
                            ? TargetedClipboardPublishResult.Failure("clipboard_note_unavailable", retryableMissingRecipient: true)
                            : TargetedClipboardPublishResult.Failure("clipboard_publish_failed");
            _targetedClipboardSend.Complete(clientEventId, results);
            return results;
        }
        finally
        {
            if (endsOperation)
            {
                // A fresh scope is opened for the completion, with the account check forced to
                // pass. It still requires sync to be enabled. A paused service opens no scope, and
                // the completion still runs.
                IDisposable? completionScope;
                try { completionScope = BeginClipboardOperation(requireEnabled: true, expectedAccountCurrent: () => true); }
                catch (OperationCanceledException) { completionScope = null; }
                using var completion = completionScope;
                // Whenever the body left without building results, whether by an exception or an
                // early return, every normalised target is completed as clipboard_publish_failed.
                if (results is null)
                {
                    var failures = normalizedTargets.ToDictionary(
                        target => target,
                        _ => TargetedClipboardPublishResult.Failure("clipboard_publish_failed"),
                        StringComparer.Ordinal);
                    _targetedClipboardSend.Complete(clientEventId, failures);
                }
            }
        }
    }
}
