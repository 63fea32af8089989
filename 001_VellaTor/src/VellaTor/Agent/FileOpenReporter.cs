using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Best-effort "someone opened your file" signal for shared folders.
///
/// <para>When a file in the folder is read, this tells the server so the folder owner learns the
/// file was opened. It is a <b>PRIVACY/TELEMETRY boundary</b>, not sync correctness: the only data
/// it sends is the file's folder-relative path and a timestamp — never content. NOTHING here may
/// feed sync state or block/delay a file from syncing: every report is fire-and-forget and every
/// failure is swallowed.</para>
///
/// <para>Reads are spotted through a <see cref="FileSystemWatcher"/> on the LastAccess
/// attribute — there is no polling.</para>
///
/// <para>The agent's own I/O touches many paths, which would flood this purely advisory channel.
/// Three layers keep it honest: (1) <see cref="NoteAgentWrite"/> and <see cref="NoteAgentAccess"/>
/// record files the agent itself writes or reads, and the watcher skips those; (2) a
/// last-reported-at cache drops repeat LastAccess events for the same path inside a debounce
/// window; (3) a client-side rate cap drops the excess, and server refusals pause reporting for a
/// while. Pausing reporting for a window can miss a read; that is acceptable for advisory
/// telemetry.</para>
/// </summary>
internal sealed partial class FileOpenReporter : IDisposable
{
    /// <summary>Paths the agent itself writes, with the time of that write, so a LastAccess event
    /// on them is recognised as the agent's own activity and dropped. Pruned lazily.</summary>
    private static readonly ConcurrentDictionary<string, DateTime> _agentWrittenAt =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Paths the agent recently opened for its own reads (e.g. uploading a shared file).</summary>
    private static readonly ConcurrentDictionary<string, DateTime> _agentReadAt =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Most this agent will report in one <see cref="ReportWindow"/>; the excess is dropped
    /// in-agent instead of being sent and becoming 429 responses.
    /// </summary>
    private const int MaxReportsPerWindow = 10;

    /// <summary>Rolling window the report cap is counted over.</summary>
    private static readonly TimeSpan ReportWindow = TimeSpan.FromMinutes(1);

    /// <summary>Pause after a transport failure.</summary>
    private static readonly TimeSpan TransportFailureCooldown = TimeSpan.FromMinutes(5);

    /// <summary>Pause after the server refuses the report (401/403).</summary>
    private static readonly TimeSpan AccessDeniedCooldown = TimeSpan.FromMinutes(5);

    /// <summary>Pause after any other failed status.</summary>
    private static readonly TimeSpan ServerErrorCooldown = TimeSpan.FromMinutes(5);

    /// <summary>Size above which the path caches are pruned.</summary>
    private const int PruneThreshold = 1024;

    private readonly string _folderPath;
    private readonly string _folderId;
    private readonly string _serverUrl;
    private readonly HttpClient _httpClient;
    private readonly Func<string> _accessTokenProvider;
    private readonly Action<string> _log;
    private readonly Func<string, bool>? _isExcludedFullPath;
    private FileSystemWatcher? _watcher;
    private readonly Func<string, FileSystemWatcher> _watcherFactory;

    /// <summary>Window inside which re-reports of the same path are dropped (LastAccess events
    /// fire many times during one read — report once).</summary>
    private const double DebounceSeconds = 2;

    /// <summary>An agent write this close behind an on-disk change means the agent made it: skip.</summary>
    private const double OwnWriteSuppressSeconds = 5;

    /// <summary>
    /// Window inside which a watcher event for a path the agent itself just read (e.g. while
    /// uploading it) is discarded instead of reported as an open.
    /// </summary>
    private const double AgentReadSuppressSeconds = 8;

    /// <summary>Last time each folder-relative path was reported (debounce cache).</summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastReportedAt =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Guards the rate window, the suppression deadline and the one-time log latches.</summary>
    private readonly object _rateGate = new();
    /// <summary>
    /// _suppressedUntil only ever moves forward (see SuppressFor). With both fields at MinValue,
    /// the first claim finds the window already over and opens a fresh one.
    /// </summary>
    private DateTime _suppressedUntil = DateTime.MinValue;
    private DateTime _windowStart = DateTime.MinValue;
    private int _windowCount;

    /// <summary>One log line per outage kind until a report succeeds again.</summary>
    private bool _transportOutageLogged;
    private bool _accessDeniedLogged;
    private bool _serverErrorLogged;

    /// <summary>
    /// Event types that tell the folder owner whether file-open reporting is on or off.
    /// </summary>
    internal const string ReportingOffType = "reporting_off";
    internal const string ReportingOnType = "reporting_on";

    /// <summary>Guards the reporting-state publishing fields.</summary>
    private readonly object _reportingStateGate = new();

    /// <summary>Reporting state last shared with the folder owner — ON, OFF, or null until the
    /// first settled publish.</summary>
    private bool? _publishedReportingEnabled;
    /// <summary>
    /// Set while a reporting-state publish runs, so at most one is sent at a time. A state change
    /// meanwhile is picked up by the republish after it settles.
    /// </summary>
    private bool _reportingStateInFlight;
    private bool _reportingStateStarted;
    /// <summary>
    /// Terminal: once StopReportingStateSync sets it, no publish starts and no retry is scheduled.
    /// </summary>
    private bool _reportingStateStopped;

    /// <summary>Retries an announce that did NOT settle (transient failure, server error) so the
    /// owner still learns the state. The delay doubles, capped, between attempts.</summary>
    private System.Threading.Timer? _reportingStateRetryTimer;
    /// <summary>
    /// Doubles after each unsettled attempt and goes back to the minimum after a settled one: 1, 2,
    /// 4, 8 and 16 minutes, then 30 minutes for every later retry.
    /// </summary>
    private TimeSpan _reportingStateRetryDelay = ReportingStateRetryMin;

    private static readonly TimeSpan ReportingStateRetryMin = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ReportingStateRetryMax = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Window over which watcher event-delivery errors are counted. Bursts that span windows reset,
    /// so transient hiccups never accumulate.
    /// </summary>
    private static readonly TimeSpan WatcherErrorWindow = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Errors tolerated inside one <see cref="WatcherErrorWindow"/> before the watcher trips.
    /// </summary>
    private const int WatcherErrorBudget = 5;

    /// <summary>
    /// Trips allowed within one run before the watcher is disabled permanently:
    /// trip 1 → cooldown + re-arm, trip 2 → cooldown + re-arm, trip 3 → off for the session.
    /// </summary>
    private const int MaxWatcherTrips = 3;

    /// <summary>
    /// Errors since the watcher was last re-armed that trip it even when no single window
    /// exceeds <see cref="WatcherErrorBudget"/>.
    /// </summary>
    private const int SustainedWatcherErrorBudget = 60;

    /// <summary>Wait before a tripped watcher is re-armed.</summary>
    private static readonly TimeSpan WatcherRestartCooldown = TimeSpan.FromMinutes(15);

    /// <summary>Guards the watcher and its error policy state.</summary>
    private readonly object _watcherGate = new();

    /// <summary>Start of the current throttling window (per-window error count resets on roll).</summary>
    private DateTime _watcherErrorWindowStart = DateTime.MinValue;
    /// <summary>
    /// Per-window count. _watcherErrorsSinceArm below keeps counting across windows.
    /// </summary>
    private int _watcherErrorCount;

    /// <summary>
    /// Errors since the watcher was last re-armed, NOT per time window. Reset only by a re-arm
    /// (RearmWatcher).
    /// </summary>
    private int _watcherErrorsSinceArm;

    /// <summary>True once the one-time "degraded" notice has been logged for this folder.</summary>
    private bool _watcherErrorLogged;

    /// <summary>Watcher trips so far in this run.</summary>
    private int _watcherTripCount;

    /// <summary>Permanent-off flag: once set, the watcher is never restarted.</summary>
    private bool _watcherPermanentlyOff;

    /// <summary>
    /// True while the watcher is being shut down after a burst and until it is re-armed — further
    /// error events while set are ignored so a still-flowing burst cannot spawn parallel teardowns.
    /// </summary>
    private bool _watcherStopping;

    /// <summary>
    /// Active agent-scan pauses (see <see cref="PauseForAgentScan"/>). The agent's own walks touch
    /// the access times of the paths they read; while a scan runs the watcher is disabled, and
    /// events already queued are discarded by TryClaimReportSlotFor.
    /// </summary>
    private int _agentScanPauseCount;

    /// <summary>Fires after the watcher-restart cooldown to try again.</summary>
    private System.Threading.Timer? _watcherRearmTimer;

    /// <summary>Set once Dispose has run: Start() must not arm a watcher after teardown.</summary>
    private bool _disposed;

    /// <summary>
    /// Managed thread currently inside the synchronous watcher-arming section
    /// (<see cref="EnableUnderGate"/>): an Error raised synchronously inside the enable call arrives
    /// on that same thread. 0 when no arming section is active.
    /// </summary>
    private int _armingThreadId;

    /// <summary>
    /// An Error delivered on the arming thread is recorded here instead of going through the burst
    /// policy; <see cref="EnableUnderGate"/> consumes it after the enable call returns.
    /// </summary>
    private Exception? _armingRefusal;

    /// <summary>
    /// Consecutive refused watcher starts; the third disables the watcher for the session.
    /// </summary>
    private int _refusedStartCount;

    /// <summary>
    /// Nothing runs here; Start arms the watcher and begins publishing the reporting state.
    /// </summary>
    public FileOpenReporter(
        string folderPath,
        string folderId,
        string serverUrl,
        HttpClient httpClient,
        Func<string> accessTokenProvider,
        Action<string> log,
        Func<string, bool>? isExcludedFullPath = null,
        Func<string, FileSystemWatcher>? watcherFactory = null)
    {
        _folderPath = folderPath;
        _folderId = folderId;
        // Request URLs are built as serverUrl + "/folders/...". Without the trim, a trailing slash
        // would give a double slash.
        _serverUrl = serverUrl.TrimEnd('/');
        _httpClient = httpClient;
        _accessTokenProvider = accessTokenProvider;
        _log = log;
        _isExcludedFullPath = isExcludedFullPath;
        _watcherFactory = watcherFactory ?? (path => new FileSystemWatcher(path));
    }

    /// <summary>Records a folder-relative path the agent is about to write.</summary>
    public void NoteLocalWrite(string relativePath)
    {
        // Callers pass '/'-separated paths. They are converted to the platform separator before
        // combining so the normalized key matches the full path the watcher reports.
        NoteAgentWrite(Path.Combine(_folderPath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>Records a full path the agent itself creates or overwrites.</summary>
    public static void NoteAgentWrite(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
        {
            return;
        }

        // A failure to record is swallowed so it never throws into the agent's write path.
        // Returning also skips pruning.
        try
        {
            _agentWrittenAt[NormalizeFull(fullPath)] = DateTime.UtcNow;
        }
        catch
        {
            return;
        }

        // Pruning runs only above 1024 entries and drops entries older than 5 s. If every entry is
        // recent, the map stays above the threshold and the next write scans it again.
        if (_agentWrittenAt.Count > PruneThreshold)
        {
            PruneOlderThan(_agentWrittenAt, OwnWriteSuppressSeconds);
        }
    }

    /// <summary>Records a full path the agent itself reads.</summary>
    public static void NoteAgentAccess(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
        {
            return;
        }

        try
        {
            _agentReadAt[NormalizeFull(fullPath)] = DateTime.UtcNow;
            if (_agentReadAt.Count > PruneThreshold)
            {
                PruneOlderThan(_agentReadAt, AgentReadSuppressSeconds);
            }
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Watcher paths and recorded paths both pass through here so their keys compare equal. If
    /// GetFullPath throws, the raw string is used, which may not match an equivalent path written
    /// another way.
    /// </summary>
    private static string NormalizeFull(string p)
    {
        try
        {
            return Path.GetFullPath(p);
        }
        catch
        {
            return p;
        }
    }

    /// <summary>
    /// ConcurrentDictionary allows removal during enumeration. Entries added concurrently may or
    /// may not be seen; a later prune catches them.
    /// </summary>
    private static void PruneOlderThan(ConcurrentDictionary<string, DateTime> map, double windowSeconds)
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-windowSeconds);
        foreach (var entry in map)
        {
            if (entry.Value < cutoff)
            {
                map.TryRemove(entry.Key, out _);
            }
        }
    }

    internal Task HandleChangedForTestAsync(string fullPath)
    {
        return HandleChangedAsync(fullPath);
    }

    internal void RaiseChangedForTest(string fullPath)
    {
        OnChanged(this, new FileSystemEventArgs(
            WatcherChangeTypes.Changed,
            Path.GetDirectoryName(fullPath) ?? _folderPath,
            Path.GetFileName(fullPath)));
    }

    internal void ClearSuppressionForTest()
    {
        lock (_rateGate)
        {
            _suppressedUntil = DateTime.MinValue;
            _windowStart = DateTime.MinValue;
            _windowCount = 0;
        }
    }

    /// <summary>
    /// Runs on the watcher's callback thread. Filtering happens inline and the HTTP send goes to
    /// the thread pool, so the callback returns quickly and nothing throws back into the watcher.
    /// </summary>
    private void OnChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            if (!TryClaimReportSlotFor(e.FullPath, out var rel, out var consentGeneration))
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await ReportOpenAsync(rel, consentGeneration);
                }
                catch
                {
                    // fire-and-forget
                }
            });
        }
        catch
        {
            // never let a watcher callback throw
        }
    }

    /// <summary>
    /// Decides whether an access event on <paramref name="fullPath"/> is reported: drops events
    /// during agent scans, service paths, directory markers, excluded paths, the agent's own reads
    /// and writes, debounced repeats, directories and paths gone, then claims a rate-limited report slot.
    /// </summary>
    private bool TryClaimReportSlotFor(string fullPath, out string rel, out long consentGeneration)
    {
        rel = string.Empty;
        consentGeneration = 0;

        // Checked first, under the watcher gate, so events queued before PauseForAgentScan
        // disabled the watcher are still dropped.
        lock (_watcherGate)
        {
            if (_agentScanPauseCount > 0)
            {
                return false;
            }
        }

        // '/' separators make the debounce key and the path sent to the server the same on every
        // platform.
        var relative = Path.GetRelativePath(_folderPath, fullPath).Replace('\\', '/');
        if (IsServicePath(relative))
        {
            return false;
        }

        if (IsDirectoryMarker(relative))
        {
            return false;
        }

        if (_isExcludedFullPath is not null && _isExcludedFullPath(fullPath))
        {
            return false;
        }

        // An agent read in the last 8 s, or an agent write in the last 5 s (next check), marks the
        // event as the agent's own activity.
        if (_agentReadAt.TryGetValue(NormalizeFull(fullPath), out var readAt)
            && (DateTime.UtcNow - readAt).TotalSeconds < AgentReadSuppressSeconds)
        {
            return false;
        }

        if (_agentWrittenAt.TryGetValue(NormalizeFull(fullPath), out var writtenAt)
            && (DateTime.UtcNow - writtenAt).TotalSeconds < OwnWriteSuppressSeconds)
        {
            return false;
        }

        // Where the watcher shares one change stream with the sync watcher (Linux), a write raises
        // this event too: a file written in the last seconds was saved, not opened.
        if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(fullPath)).TotalSeconds < OwnWriteSuppressSeconds)
        {
            return false;
        }

        var now = DateTime.UtcNow;
        if (_lastReportedAt.TryGetValue(relative, out var lastReported)
            && (now - lastReported).TotalSeconds < DebounceSeconds)
        {
            return false;
        }

        // This filesystem query comes after the in-memory checks, so most dropped events never
        // touch the disk. A directory, or a path deleted or moved away since (a folder listed and
        // removed), was not opened.
        if (!File.Exists(fullPath))
        {
            return false;
        }

        // Claiming a slot is the last step, so only events that passed every filter count against
        // the rate cap.
        if (!TryAcquireReportSlot(out consentGeneration))
        {
            return false;
        }

        // The debounce stamp is set only after a slot was claimed. An event dropped by the cap or
        // by consent does not start a 2 s quiet period.
        _lastReportedAt[relative] = now;
        if (_lastReportedAt.Count > PruneThreshold)
        {
            PruneOlderThan(_lastReportedAt, DebounceSeconds);
        }

        rel = relative;
        return true;
    }

    private async Task HandleChangedAsync(string fullPath)
    {
        if (!TryClaimReportSlotFor(fullPath, out var rel, out var consentGeneration))
        {
            return;
        }

        await ReportOpenAsync(rel, consentGeneration);
    }

    /// <summary>
    /// Two-phase claim. A cheap check runs before the consent lookup, which happens outside
    /// _rateGate. The check repeats under the lock because another thread may have taken the last
    /// slot or a pause may have begun. The generation returned must still match at dispatch.
    /// </summary>
    private bool TryAcquireReportSlot(out long consentGeneration)
    {
        consentGeneration = 0;
        if (!HasReportSlot(DateTime.UtcNow))
        {
            return false;
        }

        var consent = AdmissionConsent();
        if (!consent.Enabled)
        {
            return false;
        }

        lock (_rateGate)
        {
            var now = DateTime.UtcNow;
            if (!HasReportSlot(now))
            {
                return false;
            }

            // The window is fixed and opened by the first claim after the previous one ended, not
            // sliding. With a cap of 10, claims 1–10 succeed and the 11th is dropped until 60 s
            // after the window start.
            if (now - _windowStart >= ReportWindow)
            {
                _windowStart = now;
                _windowCount = 0;
            }

            _windowCount++;
            consentGeneration = consent.Generation;
            return true;
        }
    }

    private bool HasReportSlot(DateTime now)
    {
        lock (_rateGate)
        {
            if (now < _suppressedUntil)
            {
                return false;
            }

            // True when the window has ended (the next claim resets it) or fewer than 10 claims
            // fall in the current one.
            return now - _windowStart >= ReportWindow || _windowCount < MaxReportsPerWindow;
        }
    }

    /// <summary>
    /// Each latch lets one log line through per outage kind; NoteReportSucceeded reopens all three.
    /// </summary>
    private bool TryLatchTransportOutage()
    {
        lock (_rateGate)
        {
            if (_transportOutageLogged)
            {
                return false;
            }

            _transportOutageLogged = true;
            return true;
        }
    }

    private bool TryLatchAccessDenied()
    {
        lock (_rateGate)
        {
            if (_accessDeniedLogged)
            {
                return false;
            }

            _accessDeniedLogged = true;
            return true;
        }
    }

    private bool TryLatchServerError()
    {
        lock (_rateGate)
        {
            if (_serverErrorLogged)
            {
                return false;
            }

            _serverErrorLogged = true;
            return true;
        }
    }

    private void NoteReportSucceeded()
    {
        lock (_rateGate)
        {
            _transportOutageLogged = false;
            _accessDeniedLogged = false;
            _serverErrorLogged = false;
        }
    }

    /// <summary>
    /// Only extends the pause. A shorter Retry-After arriving during a 5-minute cooldown does not
    /// cut it short.
    /// </summary>
    private void SuppressFor(TimeSpan duration)
    {
        lock (_rateGate)
        {
            var until = DateTime.UtcNow + duration;
            if (until > _suppressedUntil)
            {
                _suppressedUntil = until;
            }
        }
    }

    private static async Task<int> ReadRetryAfterSecondsAsync(HttpResponseMessage response)
    {
        // A positive delta header wins and is rounded up, so 1.2 s gives 2 s. The body is read
        // only when no such header is present.
        var delta = response.Headers.RetryAfter?.Delta;
        if (delta.HasValue && delta.Value > TimeSpan.Zero)
        {
            return (int)Math.Ceiling(delta.Value.TotalSeconds);
        }

        string body;
        try
        {
            body = await response.Content.ReadAsStringAsync();
        }
        catch
        {
            body = string.Empty;
        }

        return RateLimitBackoff.ParseRetryAfterSeconds(body, 30);
    }

    /// <summary>The agent's diagnostics consent, forced off when the operator disabled telemetry.</summary>
    private static DiagnosticsConsentSnapshot AdmissionConsent()
    {
        // The operator switch overrides whatever consent the handoff reports.
        var consent = DiagnosticsConsentHandoff.GetAdmissionAgentConsent();
        if (!Telemetry.IsOperatorDisabled())
        {
            return consent;
        }

        var disabled = consent;
        disabled.Enabled = false;
        return disabled;
    }

    /// <summary>A dispatch permit for the consent generation the report was admitted under, or null.</summary>
    private static IDisposable? TryAcquireDispatchPermit(long consentGeneration)
    {
        // The permit counts only if consent is still in the generation the report was admitted
        // under. A consent change in between drops the report, and a mismatched permit is disposed
        // here.
        if (Telemetry.IsOperatorDisabled())
        {
            return null;
        }

        var permit = DiagnosticsConsentHandoff.TryAcquireAgentDispatch();
        if (permit.Allowed && permit.Generation == consentGeneration)
        {
            return permit;
        }

        permit.Dispose();
        return null;
    }

    /// <summary>
    /// Sends one open event carrying only the folder-relative path and a timestamp. Every outcome
    /// is absorbed here; failures set a pause instead of throwing.
    /// </summary>
    private async Task ReportOpenAsync(string relativePath, long consentGeneration)
    {
        try
        {
            // The token provider is asked on every report, not once at construction.
            var token = _accessTokenProvider();
            var url = $"{_serverUrl}/folders/{_folderId}/file-events";
            var body = new { path = relativePath, type = "opened", occurredAt = DateTime.UtcNow.ToString("O") };
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The same generation-checked permit acquisition travels with the request under
            // AgentReplayPermit.Key.
            request.Options.Set(AgentReplayPermit.Key, () => TryAcquireDispatchPermit(consentGeneration));

            Task<HttpResponseMessage> send;
            // The permit covers only starting the send and is disposed as soon as SendAsync
            // returns its task, before the response is awaited. Without a permit nothing is sent
            // and no pause is set.
            using (var permit = TryAcquireDispatchPermit(consentGeneration))
            {
                if (permit is null)
                {
                    return;
                }

                // Only the status is needed, so headers suffice. The body is read only for a 429
                // without a usable delta.
                send = _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }

            using var response = await send;
            if (response.IsSuccessStatusCode)
            {
                NoteReportSucceeded();
                _log("[sync][telemetry] reported open");
                return;
            }

            // 401/403 pause reporting for 5 minutes, logged once per outage.
            if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
            {
                SuppressFor(AccessDeniedCooldown);
                if (TryLatchAccessDenied())
                {
                    _log($"[sync][telemetry] file-open telemetry paused {(int)AccessDeniedCooldown.TotalSeconds}s — "
                         + "server not accepting file-events for this folder yet "
                         + $"(pending share awaiting acceptance / credential rotating); status {(int)response.StatusCode}");
                }

                return;
            }

            // A 429 pauses for the time the server asks for and does not touch the log latches.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var retryAfterSeconds = await ReadRetryAfterSecondsAsync(response);
                SuppressFor(TimeSpan.FromSeconds(retryAfterSeconds));
                _log($"[sync][telemetry] open-report rate-limited (HTTP 429); pausing file-open telemetry for {retryAfterSeconds}s (best-effort)");
                return;
            }

            // Any other non-success status pauses for 5 minutes, logged once per outage.
            SuppressFor(ServerErrorCooldown);
            if (TryLatchServerError())
            {
                _log($"[sync][telemetry] open-report failed (best-effort): HTTP {(int)response.StatusCode}; "
                     + $"pausing file-open telemetry for {(int)ServerErrorCooldown.TotalSeconds}s");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // Reached only for failures other than cancellation and disposal. Those return
            // silently with no pause, and HttpClient timeouts surface as cancellation.
            SuppressFor(TransportFailureCooldown);
            if (TryLatchTransportOutage())
            {
                _log("[sync][telemetry] open-report transport failure (best-effort); "
                     + $"pausing file-open telemetry for {(int)TransportFailureCooldown.TotalSeconds}s: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Starts sharing the reporting state with the folder owner and follows consent changes.</summary>
    private void StartReportingStateSync()
    {
        // Idempotent, and a no-op once stopped; the consent subscription is made outside the lock.
        lock (_reportingStateGate)
        {
            if (_reportingStateStarted || _reportingStateStopped)
            {
                return;
            }

            _reportingStateStarted = true;
        }

        DiagnosticsConsentHandoff.AgentConsentChanged += OnAgentConsentChanged;
        _ = RequestReportingStatePublish();
    }

    private void OnAgentConsentChanged(DiagnosticsConsentSnapshot snapshot)
    {
        _ = RequestReportingStatePublish();
    }

    internal Task PublishReportingStateForTestAsync()
    {
        return RequestReportingStatePublish();
    }

    /// <summary>Publishes the current reporting state unless it is already published or in flight.</summary>
    private Task RequestReportingStatePublish()
    {
        var consent = AdmissionConsent();
        // Nothing is announced until consent is definitive; a consent-change event or the retry
        // timer triggers the next attempt.
        if (!consent.IsDefinitive)
        {
            return Task.CompletedTask;
        }

        var enabled = consent.Enabled;
        lock (_reportingStateGate)
        {
            // Skips when stopped, when a publish is already in flight, or when this exact state
            // has already settled with the server.
            if (_reportingStateStopped || _reportingStateInFlight || _publishedReportingEnabled == enabled)
            {
                return Task.CompletedTask;
            }

            _reportingStateInFlight = true;
        }

        return Task.Run(() => PublishReportingStateAsync(enabled));
    }

    /// <summary>
    /// Sent without a dispatch permit or the rate cap: the message is the reporting state itself,
    /// including off.
    /// </summary>
    private async Task PublishReportingStateAsync(bool enabled)
    {
        var settled = false;
        try
        {
            var body = new { type = enabled ? ReportingOnType : ReportingOffType, occurredAt = DateTime.UtcNow.ToString("O") };
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/folders/{_folderId}/file-events")
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenProvider());
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

            // A 400 is a definitive answer too: retrying the same row would not change it.
            settled = response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.BadRequest;
            if (response.IsSuccessStatusCode)
            {
                _log($"[sync][telemetry] file-open reporting {(enabled ? "on" : "off")} shared with the folder owner");
            }
        }
        catch
        {
            // retried below
        }

        // A settled publish records the state and resets the backoff. A failed one schedules one
        // retry at the current delay, then doubles the delay.
        var republish = false;
        lock (_reportingStateGate)
        {
            _reportingStateInFlight = false;
            if (settled)
            {
                _publishedReportingEnabled = enabled;
                _reportingStateRetryDelay = ReportingStateRetryMin;
                republish = true;
            }
            else if (!_reportingStateStopped)
            {
                // Replaces any pending retry so at most one is scheduled.
                _reportingStateRetryTimer?.Dispose();
                _reportingStateRetryTimer = new System.Threading.Timer(
                    state => { _ = RequestReportingStatePublish(); },
                    null,
                    _reportingStateRetryDelay,
                    Timeout.InfiniteTimeSpan);
                var next = TimeSpan.FromTicks(_reportingStateRetryDelay.Ticks * 2);
                _reportingStateRetryDelay = next > ReportingStateRetryMax ? ReportingStateRetryMax : next;
            }
        }

        if (republish)
        {
            // Consent may have changed while this publish was in flight.
            await RequestReportingStatePublish();
        }
    }

    /// <summary>
    /// Stopped is set under the gate first, so a publish finishing concurrently schedules no new
    /// retry. The timer is disposed outside the lock.
    /// </summary>
    private void StopReportingStateSync()
    {
        System.Threading.Timer? retry;
        lock (_reportingStateGate)
        {
            _reportingStateStopped = true;
            retry = _reportingStateRetryTimer;
            _reportingStateRetryTimer = null;
        }

        DiagnosticsConsentHandoff.AgentConsentChanged -= OnAgentConsentChanged;
        retry?.Dispose();
    }

    private static bool IsServicePath(string rel)
    {
        return SyncPathSafety.IsServiceRelativePath(rel);
    }

    private static bool IsDirectoryMarker(string rel)
    {
        return DirectoryMarkerPolicy.IsMarkerPath(rel);
    }
}
