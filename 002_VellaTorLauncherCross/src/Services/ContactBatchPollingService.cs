/*
 * Runs a background loop that waits 6 seconds, then calls PollOnceAsync every 30 seconds until
 * Dispose cancels _stop. Server work is bounded by ControlStepTimeout through RunControlStepAsync,
 * and UI callbacks by UiCallbackTimeout through PublishAsync; both attach a continuation that
 * observes the fault of any task they abandon. Failures flow into Report, which turns some account
 * and relay refusals into breadcrumbs, counts transport failures once per poll, and raises at most
 * one notice per code until ClearPollEpisodes removes it. History reconciliation pages through the
 * batch store with a cursor kept across wakes. AcceptAsync and DeclineAsync act on one batch only
 * after confirming the captured session still matches the expected context and is current.
 */
using System.Net;
using System.Text.Json;
using Sentry;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class ContactBatchPollingService : IDisposable
{
    /// <summary>
    /// Dispose cancels this source and the loop stops on its token; the source is disposed only
    /// after the loop task ends.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Produces the session (client, control, context, currency checks) that each explicit action
    /// works against.
    /// </summary>
    private readonly Func<CancellationToken, Task<ContactBatchReceiveSession>> _capture;
    private readonly Func<TransferOperationContext, IReadOnlyList<ContactBatchIncoming>, Task> _offers;
    /// <summary>
    /// Invoked only through PublishAsync, so a slow UI handler cannot hold up reconciliation longer
    /// than UiCallbackTimeout.
    /// </summary>
    private readonly Func<TransferOperationContext, ReceivedContactBatchRecord, Task> _outcome;
    private readonly ReceivedTransferStore _items;
    private readonly ReceivedContactBatchStore _batches;
    internal TimeSpan ControlStepTimeout { get; set; } = TimeSpan.FromSeconds(60);
    internal TimeSpan ReceiveIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);
    internal TimeSpan AbandonedReceiveGrace { get; set; } = TimeSpan.FromSeconds(5);

    // A receive whose abort cannot make it observe cancellation is retained up to this cap and
    // then released unconditionally, with a distinct notice.
    internal TimeSpan AbandonedReceiveReleaseCap { get; set; } = TimeSpan.FromMinutes(2);
    internal const string AbandonedReceiveReleaseCapCode = "contact-batch-abandoned-receive-release-cap";

    // QA-only seam: invoked once per receive when its operation lifetime is released.
    internal Action<string>? OperationLifetimeReleasedForQa { get; set; }
    internal const string ReceiveStalledCode = "contact-batch-receive-stalled";

    internal const string UiCallbackStalledCode = "contact-batch-ui-callback-stalled";

    /// <summary>
    /// Receives every notice raised by NoteStalled and Report as message, category and codes.
    /// </summary>
    internal Action<string, string, string[]> NoticeSink { get; set; } = Telemetry.CaptureNotice;

    // Transport failures must be seen on this many distinct polls before a notice is raised.
    internal const int TransportNoticeThreshold = 3;
    private readonly Task _loop;
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    /// <summary>
    /// Keys already noticed; an entry suppresses repeat notices for that code or episode until
    /// ClearPollEpisodes removes it.
    /// </summary>
    private readonly HashSet<string> _failureEpisodes = new(StringComparer.Ordinal);

    /// <summary>
    /// Per code, the strike count and the poll number of the last counted strike, so several
    /// failures within one poll count as a single strike.
    /// </summary>
    private readonly Dictionary<string, (int Count, long Poll)> _transportStrikes = new(StringComparer.Ordinal);
    /// <summary>
    /// Per batch count of expected-busy status failures; a successful reconcile of that batch
    /// removes its entry.
    /// </summary>
    private readonly Dictionary<string, int> _busyStrikes = new(StringComparer.Ordinal);
    /// <summary>
    /// Defaults to false, so account-state refusals fall through to the normal notice path unless a
    /// caller installs a check.
    /// </summary>
    internal Func<TransferOperationContext?, string, bool> ManualPollEpisodeOpen { get; set; } = (_, _) => false;
    /// <summary>
    /// Compared with the poll stored in _transportStrikes to decide whether a failure starts a new
    /// strike.
    /// </summary>
    private long _pollNumber;
    private IReadOnlyList<ContactBatchIncoming> _snapshot = [];
    private TransferOperationContext? _snapshotContext;

    // Periodic re-reconciliation of contact batch history: one store-wide cursor, four records per
    // wake and an in-memory next-check per batch.
    private readonly Dictionary<string, DateTimeOffset> _historyNextCheck = new(StringComparer.Ordinal);
    /// <summary>
    /// Null starts paging from the beginning; the value returned by ForOwnerPage is kept so the
    /// next wake continues where this one stopped.
    /// </summary>
    private string? _historyCursor;
    internal const int HistoryBatchLimit = 4;
    /// <summary>
    /// With startLoop false no background loop runs and _loop is already complete, so Dispose's
    /// continuation runs at once.
    /// </summary>
    internal ContactBatchPollingService(
        Func<CancellationToken, Task<ContactBatchReceiveSession>> capture,
        Func<TransferOperationContext, IReadOnlyList<ContactBatchIncoming>, Task> offers,
        Func<TransferOperationContext, ReceivedContactBatchRecord, Task> outcome,
        ReceivedTransferStore? items = null,
        ReceivedContactBatchStore? batches = null,
        bool startLoop = true)
    {
        _capture = capture;
        _offers = offers;
        _outcome = outcome;
        // Missing stores are replaced by fresh instances.
        _items = items ?? new ReceivedTransferStore();
        _batches = batches ?? new ReceivedContactBatchStore();
        _loop = startLoop ? Task.Run(LoopAsync) : Task.CompletedTask;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Deferring disposal until the loop ends keeps the loop from touching a disposed token
        // source.
        _loop.ContinueWith(
            _ => _stop.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task LoopAsync()
    {
        try
        {
            // Cancellation during this first wait skips polling entirely and is absorbed by the
            // outermost catch.
            await Task.Delay(TimeSpan.FromSeconds(6), _stop.Token).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // Cancellation from _stop ends the loop; any other cancellation is ignored,
                    // 404 and 503 wait for the next tick, and everything else is reported under
                    // the poll-retry code.
                    try { await this.PollOnceAsync(_stop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
                    catch (OperationCanceledException) { }
                    catch (ManualTransferE2eHttpException ex) when (ex.Status is HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable)
                    {
                        // Poll again on the normal cadence.
                    }
                    catch (Exception ex)
                    {
                        this.Report("contact-batch-poll-retry-pending", ex);
                    }
                    // Cancellation while waiting is caught just below and breaks out; a false
                    // result also ends the loop.
                    if (!await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false)) break;
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    // Each control step is bounded by ControlStepTimeout. Abandoned control steps still
    // observe their eventual fault — no unobserved exception.
    private async Task<T> RunControlStepAsync<T>(Func<CancellationToken, Task<T>> step, CancellationToken ct)
    {
        // The linked token fires when the caller cancels or when ControlStepTimeout elapses,
        // whichever comes first.
        using var stepDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stepDeadline.CancelAfter(ControlStepTimeout);
        Task<T>? running = null;
        // WaitAsync returns control on the deadline even if the step ignores its token.
        try { running = step(stepDeadline.Token); return await running.WaitAsync(stepDeadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException timeout) when (!ct.IsCancellationRequested && stepDeadline.IsCancellationRequested)
        {
            // Reached only when the deadline fired and the caller did not cancel; the IOException
            // is then classed as a transport failure by IsTransportFailure, whereas caller
            // cancellation propagates unchanged.
            ObserveAbandoned(running);
            throw new IOException("Contact batch polling control step timed out.", timeout);
        }
    }

    /// <summary>
    /// Reads Exception only on faulted tasks, which marks the fault observed; a null task does
    /// nothing.
    /// </summary>
    private static void ObserveAbandoned(Task? task) =>
        _ = task?.ContinueWith(static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    // UI callbacks are bounded by UiCallbackTimeout. The work is observed but abandoned on timeout.
    private async Task PublishAsync(Func<Task> callback, string what)
    {
        Task? running = null;
        try
        {
            running = callback();
            // WaitAsync throws TimeoutException on expiry; a callback's own exception propagates
            // to the caller instead.
            await running.WaitAsync(UiCallbackTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            ObserveAbandoned(running);
            this.NoteStalled(UiCallbackStalledCode, "A contact batch UI update did not complete in time; polling continued without it. step=" + what);
        }
    }

    internal TimeSpan UiCallbackTimeout { get; set; } = TimeSpan.FromSeconds(30);

    private void NoteStalled(string code, string message, string? episode = null)
    {
        // The episode key defaults to the code, and a key already present returns without a
        // notice.
        lock (_failureEpisodes) { if (!_failureEpisodes.Add(episode ?? code)) return; }
        this.NoticeSink(
            message,
            "launcher-transfers",
            [code]);
    }

    /// <summary>
    /// Wraps a non-result step so it returns true and reuses the generic timeout handling.
    /// </summary>
    private async Task RunControlStepAsync(Func<CancellationToken, Task> step, CancellationToken ct) =>
        await this.RunControlStepAsync(async token => { await step(token).ConfigureAwait(false); return true; }, ct).ConfigureAwait(false);

    private async Task ReconcileHistoryAsync(ContactBatchReceiveSession session, CancellationToken ct)
    {
        // Each wake handles at most HistoryBatchLimit records, and the cursor is saved before the
        // loop so a failure midway still advances.
        var (page, next) = _batches.ForOwnerPage(session.Context, _historyCursor, HistoryBatchLimit);
        _historyCursor = next;
        foreach (var journal in page)
        {
            // Stops the whole page as soon as the session is no longer current.
            if (!await session.Current(ct).ConfigureAwait(false)) return;
            var id = journal.Manifest.BatchId;
            // Skips a batch whose next check lies in the future; batches without an entry are
            // always checked.
            if (_historyNextCheck.TryGetValue(id, out var nextCheck) && nextCheck > DateTimeOffset.UtcNow) continue;

            var result = await this.RunControlStepAsync(
                token => ContactBatchReceiver.ReconcileKnownAsync(
                    session.Client, session.Control, id, session.Context, _items, _batches, token,
                    session.Current, session.Mutate,
                    record => this.PublishAsync(() => _outcome(session.Context, record), "outcome"),
                    false), ct).ConfigureAwait(false);
            if (result.Error is null && result.Receipt is { } record)
            {
                _busyStrikes.Remove(id);
                /// <summary>
                /// Terminal when the parent status is terminal or every slot is terminal.
                /// </summary>
                var terminal = ManualContactBatchStatus.IsTerminalParent(record.Manifest.Status)
                    || record.Manifest.Slots.All(slot => ContactBatchReceiver.IsTerminal(slot.State));
                /// <summary>
                /// Terminal batches wait 5 minutes before the next check; others get the current
                /// time, so they are checked again the next time the cursor reaches them.
                /// </summary>
                _historyNextCheck[id] = DateTimeOffset.UtcNow.AddMinutes(terminal ? 5 : 0);
            }
            else this.NoteStatusFailure(id, result.Error);
        }
    }

    /// <summary>
    /// Groups the protocol, HTTP, I/O, parsing, crypto and cancellation exceptions treated as poll
    /// failures.
    /// </summary>
    private static bool IsPollFailure(Exception error) => error is
        ManualTransferE2eException or
        ManualTransferE2eHttpException or HttpRequestException or
        IOException or InvalidDataException or JsonException or System.Security.Cryptography.CryptographicException or
        OperationCanceledException;

    internal async Task ReviewAsync(
        TransferOperationContext expected,
        Func<bool> current,
        Func<Task> review,
        Action retry,
        CancellationToken ct)
    {
        try
        {
            // Cancellation and currency are rechecked after every await, since either can change
            // while the review or poll runs.
            if (ct.IsCancellationRequested || !current()) return;
            await review();
            if (ct.IsCancellationRequested || !current()) return;
            var polled = await this.PollOnceAsync(ct, expected);
            // retry runs only when the poll reports true and the caller is still current.
            if (!ct.IsCancellationRequested && current() && polled) retry();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || !current()) { }
        catch (Exception ex)
        {
            // Any other failure is logged and still retried if the caller remains current.
            Telemetry.CaptureError("Contact batch security review failed.", ex);
            if (!ct.IsCancellationRequested && current()) retry();
        }
    }

    // Explicit per-batch action: fetch only this batch's membership and receive it for this owner.
    internal async Task<ContactBatchReceiveResult> AcceptAsync(
        TransferOperationContext expected,
        string batchId,
        CancellationToken ct)
    {
        var session = await _capture(ct).ConfigureAwait(false);
        // A null session, a different context or a session that is no longer current all yield
        // account_context_changed.
        if (session is null || !session.Context.Matches(expected) || !await session.Current(ct).ConfigureAwait(false))
        {
            return new(null, "account_context_changed");
        }

        var manifest = await session.Client.GetManifestAsync(session.Control, batchId, ct).ConfigureAwait(false);
        if (!await session.Current(ct).ConfigureAwait(false))
        {
            return new(null, "account_context_changed");
        }
        // A manifest for another batch is refused rather than received under the requested id.
        if (manifest.BatchId != batchId)
        {
            return new(null, "manual_e2e_batch_membership_invalid");
        }

        // The sender label is resolved from the manifest's sender account before receiving.
        return await this.Receive(
            session,
            manifest,
            session.SenderLabel(manifest.Selection.SenderAccount),
            accept: true,
            ct).ConfigureAwait(false);
    }

    internal async Task<bool> DeclineAsync(
        TransferOperationContext expected,
        string batchId,
        CancellationToken ct)
    {
        var session = await _capture(ct).ConfigureAwait(false);
        if (session is null || !session.Context.Matches(expected) || !await session.Current(ct).ConfigureAwait(false))
        {
            return false;
        }

        // Posts to the escaped batch id's decline path; the JSON reply is discarded and any
        // failure propagates as an exception.
        await ContactBatchReceiver.RequestJsonAsync<JsonElement>(
            session.Control,
            session.Client.BaseUrl,
            HttpMethod.Post,
            "/" + Uri.EscapeDataString(batchId) + "/decline",
            null,
            ct,
            4_194_304,
            false,
            session.Client.BodyIdleTimeout).ConfigureAwait(false);
        // True means the request completed; false only covers the context checks above.
        return true;
    }

    private void ClearPollEpisodes()
    {
        // The status-retry code is not among these, so its notice and strikes survive a successful
        // poll.
        foreach (var code in new[] { "contact-batch-poll-retry-pending", "contact-batch-offer-retry-pending", UiCallbackStalledCode })
        {
            lock (_failureEpisodes) _failureEpisodes.Remove(code);
            _transportStrikes.Remove(code);
        }
    }

    /// <summary>
    /// For example, an HTTP exception with status 503 becomes "http_503" and a null error becomes
    /// "unspecified".
    /// </summary>
    internal static string DescribeCause(Exception? error) => error switch
    {
        null => "unspecified",
        ManualTransferE2eException e2e => "e2e_" + e2e.Code,
        ManualTransferE2eHttpException http => "http_" + ((int)http.Status).ToString(),
        _ => error.GetType().Name,
    };

    /// <summary>
    /// Server errors (500 and up), 408 and 429 count as transport failures, alongside HTTP, I/O and
    /// cancellation exceptions.
    /// </summary>
    internal static bool IsTransportFailure(Exception? error) =>
        error is HttpRequestException or IOException or OperationCanceledException
        || error is ManualTransferE2eHttpException http
            && ((int)http.Status >= 500 || http.Status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests);

    internal static bool IsExpectedBatchBusy(string? cause) =>
        cause is "batch_receiver_busy" or "account_context_changed";

    /// <summary>
    /// True for sign-in, local key recovery or own-device approval refusals.
    /// </summary>
    internal static bool IsAccountStateRefusal(Exception? error) =>
        error is ManualTransferE2eException e2e
        && (e2e.Code == "manual_e2e_sign_in_required"
            || ManualTransferE2eRefusal.NeedsLocalKeyRecovery(e2e.Code)
            || ManualTransferE2eRefusal.NeedsOwnDeviceApproval(e2e.Code, e2e.AccountScoped));

    internal void NoteStatusFailure(string batchId, string? error)
    {
        if (IsExpectedBatchBusy(error))
        {
            // Busy causes are tolerated twice per batch: counts 1 and 2 return, and the third
            // consecutive one falls through to Report.
            _busyStrikes[batchId] = _busyStrikes.TryGetValue(batchId, out var strikes) ? strikes + 1 : 1;
            if (_busyStrikes[batchId] < 3) return;
        }
        // The error string travels only as the cause; no exception is passed, so the transport
        // strike count does not apply.
        this.Report("contact-batch-status-retry-pending", null, true, error);
    }

    internal void Report(string code, Exception? error = null, bool transport = true, string? cause = null)
    {
        cause ??= DescribeCause(error);
        // While a manual episode is open for this refusal's fingerprint, the failure becomes a
        // breadcrumb and raises no notice.
        if (IsAccountStateRefusal(error)
            && error is ManualTransferE2eException refusal
            && this.ManualPollEpisodeOpen(_snapshotContext, ManualTransferE2eRefusal.FingerprintCode(refusal.Code)))
        {
            Telemetry.AddBreadcrumb("Contact batch poll waiting on account state; cause=" + cause, "launcher-transfers", BreadcrumbLevel.Info);
            return;
        }
        // An unsupported relay never raises a notice; only the first occurrence per code leaves a
        // breadcrumb.
        if (error is ManualTransferE2eException { Code: "manual_e2e_relay_unsupported" })
        {
            if (_failureEpisodes.Add(code))
            {
                Telemetry.AddBreadcrumb("Contact batch poll skipped: configured relay origin is not supported by the E2E layer; cause=" + cause, "launcher-transfers", BreadcrumbLevel.Info);
            }
            return;
        }
        if (transport && IsTransportFailure(error))
        {
            // With the threshold of 3, failures on polls 7, 7, 8 and 9 give counts 1, 1, 2 and 3,
            // so the notice is first raised on poll 9.
            var strike = _transportStrikes.TryGetValue(code, out var previous) ? previous : (Count: 0, Poll: -1L);
            if (strike.Poll != _pollNumber) strike = (strike.Count + 1, _pollNumber);
            _transportStrikes[code] = strike;
            if (strike.Count < TransportNoticeThreshold) return;
        }
        // Each code raises a single notice until its entry is cleared.
        if (_failureEpisodes.Add(code))
        {
            this.NoticeSink(
                "A contact batch needs retry or attention; its original identity and local files were retained. cause=" + cause,
                "launcher-transfers",
                [code, cause]);
        }
    }
}
