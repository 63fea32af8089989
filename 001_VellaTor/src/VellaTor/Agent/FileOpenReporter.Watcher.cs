using System.Collections.Concurrent;
using System.IO;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>FileOpenReporter watcher lifecycle: arm/stop the FileSystemWatcher, the refused-start
/// and inotify-limit policy, scan-pause/resume, and dispose.</summary>
internal sealed partial class FileOpenReporter
{
    /// <summary>Begin watching.</summary>
    public void Start()
    {
        // Report the reporting state to the folder owner (and re-announce on consent changes).
        // Best-effort and retried.
        StartReportingStateSync();

        // refused holds the watcher being armed. published records whether it was stored in
        // _watcher, which tells HandleRefusedStart whether to unpublish it.
        System.IO.FileSystemWatcher? refused = null;
        var published = false;
        try
        {
            lock (_watcherGate)
            {
                // The state is checked under the gate and the watcher is built outside it, since
                // the factory and setters may touch the file system. It is checked again before
                // publishing.
                if (_disposed || _watcherPermanentlyOff || _watcher is not null)
                {
                    return;
                }
            }

            refused = _watcherFactory(_folderPath);

            refused.IncludeSubdirectories = true;
            refused.NotifyFilter = NotifyFilters.LastAccess;
            // A bigger buffer soaks up bursts of access events on a busy folder.
            refused.InternalBufferSize = 64 * 1024;
            // Handlers are attached before the watcher is enabled so no event or error is missed.
            refused.Changed += OnChanged;
            refused.Error += OnWatcherError;
            lock (_watcherGate)
            {
                if (_disposed || _watcherPermanentlyOff)
                {
                    // Disposed (or disabled) across the arm: tear the fresh watcher down — nobody
                    // else can reach it, and leaving it armed would outlive its parent.
                    try { refused.Dispose(); } catch { /* already disposed / still arming */ }
                    return;
                }

                // Published BEFORE EnableRaisingEvents: an Error raised synchronously inside the
                // enable call must find the watcher already published. A refused enable unpublishes
                // it again in HandleRefusedStart.
                _watcher = refused;
                published = true;
            }

            // While an agent scan is paused the watcher stays registered but disabled;
            // ResumeAfterAgentScan() enables it.
            lock (_watcherGate)
            {
                // This is a second gate section: Dispose or StopWatcher may have replaced _watcher
                // since it was published. Only the instance published above is enabled.
                if (_agentScanPauseCount == 0 && ReferenceEquals(_watcher, refused))
                {
                    var refusal = EnableUnderGate(refused);
                    if (refusal is not null)
                    {
                        throw refusal;
                    }

                    // A successful enable ends the consecutive-refusal streak.
                    _refusedStartCount = 0;
                }
            }
        }
        catch (Exception ex)
        {
            // Covers a throwing factory (refused is null), a failure before publishing (published
            // false) and a refused enable.
            HandleRefusedStart(ex, refused, published);
        }
    }

    /// <summary>
    /// Arms the watcher (enable) and returns the enable's refusal EXCEPTION instead of letting it
    /// escape: enabling on a folder that is already over the inotify limit can raise the Error
    /// event synchronously on this same thread. The arming section is registered as
    /// _armingThreadId, so an OnWatcherError on this very thread is recorded as the refusal here
    /// rather than going through the burst policy.
    /// </summary>
    private Exception? EnableUnderGate(System.IO.FileSystemWatcher watcher)
    {
        // Both callers hold _watcherGate. Monitor locks are reentrant, so an Error raised
        // synchronously on this thread still enters OnWatcherError's lock and is recognised by
        // this id. An Error on another thread waits for the gate.
        _armingThreadId = Environment.CurrentManagedThreadId;
        _armingRefusal = null;
        try
        {
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            _armingRefusal ??= ex; // a synchronous Error carrying the real cause wins if one fired
        }
        finally
        {
            // Cleared even when the enable throws, so later Errors on this thread count as runtime
            // errors.
            _armingThreadId = 0;
        }
        var refusal = _armingRefusal;
        _armingRefusal = null;
        return refusal;
    }

    /// <summary>
    /// Turns a refused watcher start into one observable outcome instead of an unbounded re-arm
    /// spiral: an inotify-limit refusal, or the third consecutive refusal, disables the watcher for
    /// the session; any other refusal stops it and re-arms after the cooldown.
    /// </summary>
    private void HandleRefusedStart(Exception ex, System.IO.FileSystemWatcher? refused, bool published)
    {
        bool permanent;
        int refusedCount;
        bool inotifyLimit;
        lock (_watcherGate)
        {
            // If the watcher was published but is no longer current, someone else owns its
            // teardown and this refusal is not counted.
            var refusedWasOurs = refused is not null && published;
            if (refusedWasOurs)
            {
                if (!ReferenceEquals(_watcher, refused))
                {
                    // The watcher changed under us (parent disposal is the legitimate way):
                    // never tear down someone else's state.
                    return;
                }

                _watcher = null;
            }

            _refusedStartCount++;
            refusedCount = _refusedStartCount;
            // Refusals one and two stop the watcher and re-arm after 15 minutes. The third, or any
            // inotify-limit refusal, turns it off for the session.
            permanent = refusedCount >= MaxWatcherTrips || SyncWatcherErrorThrottle.IsInotifyLimit(ex);
        }

        if (refused is not null)
        {
            // Outside the gate: disable + detach + dispose are synchronous syscalls.
            try { refused.EnableRaisingEvents = false; } catch { /* already disposed */ }
            refused.Changed -= OnChanged;
            refused.Error -= OnWatcherError;
            try { refused.Dispose(); } catch { /* already disposed */ }
        }

        inotifyLimit = SyncWatcherErrorThrottle.IsInotifyLimit(ex);
        _log(inotifyLimit
            ? $"[sync][telemetry] open-report watcher not started: inotify watch limit reached ({ex.GetType().Name}); file-open reporting is off for this folder so sync keeps its watches (sync is unaffected)"
            : permanent
                ? $"[sync][telemetry] open-report watcher could not start {refusedCount} times; file-open reporting is off for this folder (sync is unaffected): {ex.GetType().Name}"
                : $"[sync][telemetry] open-report watcher could not start (best-effort; sync is unaffected): {ex.GetType().Name}");
        if (refusedCount == 1)
        {
            // Once per streak: the first refusal is the failure; repeats only feed the count.
            Telemetry.CaptureNotice(
                inotifyLimit
                    ? $"file-open watcher not started: inotify watch limit reached ({ex.GetType().Name}: {ex.Message}) — file-open reporting is off for this folder, sync is unaffected"
                    : $"file-open watcher could not start ({ex.GetType().Name}) — file-open reporting is off for this folder, sync is unaffected",
                "agent.watcher",
                new[] { inotifyLimit ? "file-open-watcher-inotify-limit" : "file-open-watcher-start-failed" });
        }

        // The refused instance is already disposed; StopWatcher is called to set the permanent
        // flag or schedule the 15-minute re-arm.
        StopWatcher(permanent);
    }

    /// <summary>
    /// Parks the open-report watcher for the duration of an agent scan, so the agent's own reads
    /// are not reported. Calls nest; the last <see cref="ResumeAfterAgentScan"/> re-enables it.
    /// </summary>
    public void PauseForAgentScan()
    {
        lock (_watcherGate)
        {
            _agentScanPauseCount += 1;
            // Only the first of nested pauses disables the watcher; later ones just add to the
            // count.
            if (_agentScanPauseCount == 1 && _watcher is not null)
            {
                try
                {
                    _watcher.EnableRaisingEvents = false;
                }
                catch
                {
                    // The watcher may be mid-teardown; the pause count still gates reports.
                }
            }
        }
    }

    /// <summary>
    /// Resumes the watcher after the LAST active agent scan — unless the watcher was torn
    /// down (turned off / permanently off) while the scan ran.
    /// </summary>
    public void ResumeAfterAgentScan()
    {
        Exception? refused = null;
        System.IO.FileSystemWatcher? refusedWatcher = null;
        lock (_watcherGate)
        {
            // An unmatched resume is ignored so the count never goes negative.
            if (_agentScanPauseCount == 0)
            {
                return;
            }

            _agentScanPauseCount--;
            // Re-arming takes the same arming detour as Start: a refusal is deferred inside
            // EnableUnderGate and accounted for in HandleRefusedStart, exactly like a refused start.
            if (_agentScanPauseCount == 0 && !_disposed && !_watcherPermanentlyOff && _watcher is not null)
            {
                refusedWatcher = _watcher;
                refused = EnableUnderGate(_watcher);
                if (refused is null)
                {
                    refusedWatcher = null;
                }
            }
        }

        // Handled outside the gate because HandleRefusedStart takes the gate itself, then disposes
        // and logs.
        if (refused is not null)
        {
            HandleRefusedStart(refused, refusedWatcher, published: true);
        }
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        try
        {
            var ex = e.GetException();
            var exName = ex?.GetType().Name ?? "unknown";
            bool firstLog;
            bool trip;
            bool limit;
            int trips;

            lock (_watcherGate)
            {
                // An Error on the arming thread IS an enable refusal racing its own synchronous
                // delivery (see _armingRefusal): consume it as the recorded refusal, never as a
                // runtime watcher error.
                if (_armingThreadId != 0 && _armingThreadId == Environment.CurrentManagedThreadId)
                {
                    _armingRefusal ??= ex ?? new IOException("file-open watch registration refused");
                    return;
                }

                // _watcherStopping stays set from a trip until RearmWatcher clears it, so errors
                // still queued from the burst are ignored.
                if (_watcherStopping || _watcherPermanentlyOff || _disposed)
                {
                    return; // burst already handled / shutting down
                }

                var now = DateTime.UtcNow;
                // The window is fixed and restarted by the first error after a minute has passed.
                // Five errors within it trip the watcher. 60 errors since the last re-arm also
                // trip it, however thinly spread.
                if (now - _watcherErrorWindowStart > WatcherErrorWindow)
                {
                    _watcherErrorWindowStart = now;
                    _watcherErrorCount = 0;
                }

                _watcherErrorCount++;
                _watcherErrorsSinceArm++;

                limit = SyncWatcherErrorThrottle.IsInotifyLimit(ex);
                firstLog = !_watcherErrorLogged;
                if (firstLog)
                {
                    _watcherErrorLogged = true;
                }

                trip = limit
                       || _watcherErrorCount >= WatcherErrorBudget
                       || _watcherErrorsSinceArm >= SustainedWatcherErrorBudget;
                if (trip)
                {
                    // Claim this burst while still holding the gate: only one error handler may
                    // drive the teardown; the rest see _watcherStopping and stand down.
                    _watcherErrorCount = 0;
                    _watcherErrorWindowStart = now;
                    _watcherTripCount++;
                    _watcherStopping = true;
                }

                // The inotify limit is terminal: re-arming would hit the same limit.
                trips = limit ? MaxWatcherTrips : _watcherTripCount;
            }

            // The degraded notice is logged once per arm (RearmWatcher reopens it). It is never
            // logged for an inotify limit, which has its own message.
            if (firstLog && !limit)
            {
                _log($"[sync][telemetry] open-report watcher degraded by an event burst ({exName}); last-access reporting may be incomplete (sync is unaffected)");
            }

            if (!trip)
            {
                return;
            }

            var permanent = trips >= MaxWatcherTrips;
            if (limit)
            {
                _log($"[sync][telemetry] open-report watcher stopped: inotify watch limit reached ({exName}); file-open reporting is off for this folder so sync keeps its watches (sync is unaffected)");
                Telemetry.CaptureNotice(
                    $"file-open watcher stopped: inotify watch limit reached ({exName}: {ex?.Message}) — file-open reporting is off for this folder, sync is unaffected",
                    "agent.watcher",
                    new[] { "file-open-watcher-inotify-limit" });
                // Teardown runs off the watcher's callback thread, since it disposes this same
                // watcher.
                _ = Task.Run(() => StopWatcher(permanent: true));
                return;
            }

            _log(permanent
                ? $"[sync][telemetry] open-report watcher stopped permanently after {trips} bursts ({exName}); file-open reporting is off for this folder (sync is unaffected)"
                : $"[sync][telemetry] open-report watcher stopped after an event burst ({exName}); retrying in {WatcherRestartCooldown.TotalMinutes:0} min (sync is unaffected)");
            Telemetry.CaptureNotice(
                permanent
                    ? $"file-open watcher disabled for the rest of the session after {trips} error bursts ({exName}) — the folder is too busy to watch; file-open reporting is off, sync is unaffected"
                    : $"file-open watcher error burst ({exName}) — watch stopped to avoid a re-walk livelock, retrying after a cooldown",
                "agent.watcher",
                new[] { permanent ? "file-open-watcher-disabled" : "file-open-watcher-error-burst" });
            _ = Task.Run(() => StopWatcher(permanent));
        }
        catch
        {
            // never let watcher policy throw
        }
    }

    private void StopWatcher(bool permanent)
    {
        try
        {
            System.IO.FileSystemWatcher? watcher;
            lock (_watcherGate)
            {
                // Swapped out under the gate and shut down outside it, so the gate is never held
                // during disposal.
                watcher = _watcher;
                _watcher = null;
                if (permanent)
                {
                    _watcherPermanentlyOff = true;
                }
            }

            if (watcher is not null)
            {
                try { watcher.EnableRaisingEvents = false; } catch { /* already disposed */ }
                watcher.Changed -= OnChanged;
                watcher.Error -= OnWatcherError;
                try { watcher.Dispose(); } catch { /* already disposed */ }
            }

            lock (_watcherGate)
            {
                // No re-arm after a permanent stop or after Dispose.
                if (permanent || _disposed)
                {
                    return;
                }

                // One re-arm after the cooldown; a pending one is replaced.
                _watcherRearmTimer?.Dispose();
                _watcherRearmTimer = new System.Threading.Timer(_ => RearmWatcher(), null, WatcherRestartCooldown, Timeout.InfiniteTimeSpan);
            }
        }
        catch
        {
            // best-effort: on any failure the watcher simply stays off.
        }
    }

    private void RearmWatcher()
    {
        try
        {
            lock (_watcherGate)
            {
                if (_disposed || _watcherPermanentlyOff || _watcher is not null)
                {
                    return;
                }

                // Per-arm counters and the degraded-log latch start fresh. _watcherTripCount does
                // not, so the third trip in a session is permanent however far apart the trips
                // are.
                _watcherErrorCount = 0;
                _watcherErrorsSinceArm = 0;
                _watcherErrorLogged = false;
                _watcherErrorWindowStart = DateTime.MinValue;
                _watcherStopping = false;
            }

            // Start also calls StartReportingStateSync, which does nothing once started.
            _log("[sync][telemetry] open-report watcher re-arming after cooldown");
            Start(); // StopWatcher disposed the previous watcher; Start arms a fresh one
        }
        catch
        {
            // best-effort retry; the disabled flag remains authoritative if Start refuses.
        }
    }

    /// <summary>Test hook: raise a watcher Error event without a real watcher failure.</summary>
    internal void RaiseWatcherErrorForTest(Exception ex)
    {
        OnWatcherError(this, new ErrorEventArgs(ex));
    }

    /// <summary>Test hook: end the current error window early.</summary>
    internal void ExpireWatcherErrorWindowForTest()
    {
        lock (_watcherGate)
        {
            _watcherErrorWindowStart = DateTime.MinValue;
        }
    }

    /// <summary>Test hook: has the watcher been disabled permanently?</summary>
    internal bool IsWatcherPermanentlyOffForTest
    {
        get
        {
            lock (_watcherGate)
            {
                return _watcherPermanentlyOff;
            }
        }
    }

    /// <summary>
    /// Test hook: run the same re-arm attempt the cooldown timer uses, without waiting a
    /// wall-clock cooldown.
    /// </summary>
    internal void RearmWatcherForTest()
    {
        RearmWatcher();
    }

    /// <summary>Test hook: is the watcher currently armed (not stopped/disposed)?</summary>
    internal bool IsWatcherArmedForTest
    {
        get
        {
            lock (_watcherGate)
            {
                return _watcher is not null;
            }
        }
    }

    /// <summary> Dispose the reporter; safe after mid-operation exceptions. </summary>
    public void Dispose()
    {
        try
        {
            System.IO.FileSystemWatcher? watcher;
            System.Threading.Timer? rearm;
            lock (_watcherGate)
            {
                // _disposed is set under the same gate Start re-checks before publishing. Either
                // Start sees it and disposes its fresh watcher, or Start published first and the
                // watcher is taken here.
                _disposed = true;
                watcher = _watcher;
                _watcher = null;
                rearm = _watcherRearmTimer;
                _watcherRearmTimer = null;
            }

            rearm?.Dispose(); // cancels a pending re-arm so Start's disposed guard is the final word either way
            // Also stops state publishing and disposes its retry timer.
            StopReportingStateSync();

            if (watcher is not null)
            {
                watcher.EnableRaisingEvents = false;
                watcher.Changed -= OnChanged;
                watcher.Error -= OnWatcherError;
                watcher.Dispose();
            }
        }
        catch
        {
            // best-effort: never thrown back to the caller.
        }
    }
}
