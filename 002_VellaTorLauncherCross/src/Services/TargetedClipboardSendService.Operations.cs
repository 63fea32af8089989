using System.Security.Cryptography;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The wire body of one targeted clipboard publish (POST /clipboard/targeted).</summary>
internal sealed record TargetedClipboardPublishBody(
    string? Text,
    string ContentType,
    string? PayloadBase64,
    string OriginPlatform,
    string OriginDeviceId,
    bool Encrypted,
    string ClientEventId,
    int KeyVersion,
    IReadOnlyList<string> RecipientDeviceIds,
    ClipboardRecentNoteDto? Note);

/// <summary>What an earlier call of the same send operation already settled, read before publishing again.</summary>
internal sealed record TargetedClipboardPrepareStart(
    IReadOnlyDictionary<string, TargetedClipboardPublishResult>? AlreadyPublished,
    Dictionary<string, TargetedClipboardPublishResult> AccountFailures,
    Dictionary<string, TargetedClipboardPublishResult> Successes,
    HashSet<string> MissingNotes);

/// <summary>
/// Bookkeeping of send operations, keyed by client event id: one operation may take several
/// calls (a retry, then the ending call), and what one call settled is not sent again.
/// </summary>
internal sealed partial class TargetedClipboardSendService
{
    private sealed class Operation
    {
        public string BundleSha256 = string.Empty;
        public long Baseline;
        public readonly Dictionary<string, TargetedClipboardPublishResult> Successes = new(StringComparer.Ordinal);
        public readonly Dictionary<string, TargetedClipboardPublishResult> Failures = new(StringComparer.Ordinal);
        public readonly HashSet<string> MissingNotes = new(StringComparer.Ordinal);
        public IReadOnlyDictionary<string, TargetedClipboardPublishResult>? Completed;
        public volatile bool CancellationCommitted;
        public CancellationTokenRegistration Cancellation;
    }

    private const int MaxCompletedOperations = 32;
    private readonly object _gate = new();
    private readonly Dictionary<string, Operation> _operations = new(StringComparer.Ordinal);
    private Task? _backendReadiness;

    /// <summary>
    /// Readiness is established once; a failed or refused attempt is forgotten so the next send
    /// tries again. A refusal does not stop this send: its key read names the precise failure.
    /// </summary>
    internal async Task EstablishBackendSendReadinessAsync(Func<Task<bool>> establish)
    {
        Task<bool> attempt;
        lock (_gate)
        {
            if (_backendReadiness is { IsCompletedSuccessfully: true })
                return;
            attempt = establish();
            _backendReadiness = attempt;
        }
        bool ready;
        try { ready = await attempt; }
        catch { lock (_gate) if (ReferenceEquals(_backendReadiness, attempt)) _backendReadiness = null; throw; }
        if (!ready)
            lock (_gate) if (ReferenceEquals(_backendReadiness, attempt)) _backendReadiness = null;
    }

    /// <summary>
    /// Opens (or rejoins) the operation. A completed operation hands back its results; a new
    /// session generation drops the account failures an earlier session saw. The same event id
    /// may not carry other content.
    /// </summary>
    internal Task<TargetedClipboardPrepareStart> BeginPrepareAsync(
        string clientEventId,
        IReadOnlySet<string> targets,
        IReadOnlyDictionary<string, string> notes,
        long publicationBaseline,
        ClipboardBundle bundle,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (!_operations.TryGetValue(clientEventId, out var operation))
                _operations[clientEventId] = operation = new Operation { BundleSha256 = bundle.BundleSha256, Baseline = publicationBaseline };
            else if (!string.Equals(operation.BundleSha256, bundle.BundleSha256, StringComparison.Ordinal))
                throw new InvalidOperationException("This send operation already carries other clipboard content.");
            // Once preparation began, a cancelled caller no longer aborts the publish mid-way: the
            // cancellation is committed and the call settles as cancelled.
            operation.Cancellation.Dispose();
            operation.Cancellation = cancellationToken.Register(() => operation.CancellationCommitted = true);
            if (operation.Completed is { } completed && targets.All(completed.ContainsKey))
                return Task.FromResult(new TargetedClipboardPrepareStart(
                    targets.ToDictionary(target => target, target => completed[target], StringComparer.Ordinal), new(), new(), new()));
            if (operation.Baseline != publicationBaseline)
            {
                operation.Failures.Clear();
                operation.Baseline = publicationBaseline;
            }
            // Only failures no retry can mend (see TargetedClipboardFailurePolicy) hold a target back.
            var accountFailures = operation.Failures
                .Where(pair => targets.Contains(pair.Key) && !TargetedClipboardFailurePolicy.AllowsRetry(pair.Value.FailureReason, false))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            var successes = operation.Successes.Where(pair => targets.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            // A target that missed its note recipient earlier stays out while the note is still asked for.
            var missing = operation.MissingNotes.Where(target => targets.Contains(target) && notes.ContainsKey(target))
                .ToHashSet(StringComparer.Ordinal);
            return Task.FromResult(new TargetedClipboardPrepareStart(null, accountFailures, successes, missing));
        }
    }

    /// <summary>Logs which target failed and why; the call's results record the failure itself (Complete).</summary>
    internal void NoteFailure(string target, TargetedClipboardPublishResult failure) =>
        DiagLog.Step("SEND", $"clipboard target {target} not reached: reason={failure.FailureReason ?? "unknown"}");

    internal bool IsCommittedCancellationRequested(string clientEventId)
    {
        lock (_gate)
            return _operations.TryGetValue(clientEventId, out var operation) && operation.CancellationCommitted;
    }

    /// <summary>
    /// Settles a cancelled call: settled targets keep their results, the rest read as cancelled.
    /// An ending call also forgets the operation.
    /// </summary>
    internal IReadOnlyDictionary<string, TargetedClipboardPublishResult> CompleteCommittedCancellation(
        IReadOnlySet<string> targets,
        IReadOnlyDictionary<string, TargetedClipboardPublishResult> accountFailures,
        IReadOnlyDictionary<string, TargetedClipboardPublishResult> successes,
        IReadOnlySet<string> missingNotes,
        bool endsOperation)
    {
        var results = new Dictionary<string, TargetedClipboardPublishResult>(StringComparer.Ordinal);
        foreach (var target in targets)
            results[target] = accountFailures.TryGetValue(target, out var failure) ? failure
                : successes.TryGetValue(target, out var success) ? success
                : missingNotes.Contains(target) ? TargetedClipboardPublishResult.Failure("clipboard_note_unavailable", retryableMissingRecipient: true)
                : TargetedClipboardPublishResult.Failure("clipboard_send_cancelled", expected: true);
        if (endsOperation)
            lock (_gate)
                foreach (var pair in _operations.Where(pair => pair.Value.CancellationCommitted).ToArray())
                    Forget(pair.Key);
        return results;
    }

    /// <summary>
    /// Records a call's results: successes and missing notes carry over to the next call of the
    /// operation. An operation already closed (every target reached) keeps nothing.
    /// </summary>
    internal void Complete(string clientEventId, IReadOnlyDictionary<string, TargetedClipboardPublishResult> results)
    {
        lock (_gate)
        {
            if (!_operations.TryGetValue(clientEventId, out var operation))
                return;
            foreach (var (target, result) in results)
            {
                if (result.Succeeded) { operation.Successes[target] = result; operation.Failures.Remove(target); }
                else if (result.RetryableMissingRecipient) operation.MissingNotes.Add(target);
                else operation.Failures[target] = result;
            }
            if (results.Values.All(result => result.Succeeded))
            {
                operation.Completed = new Dictionary<string, TargetedClipboardPublishResult>(operation.Successes, StringComparer.Ordinal);
                // Completed operations are kept to answer a repeat; only the newest few are.
                foreach (var stale in _operations.Where(pair => pair.Value.Completed is not null && pair.Key != clientEventId)
                             .Select(pair => pair.Key).SkipLast(MaxCompletedOperations).ToArray())
                    Forget(stale);
            }
        }
    }

    /// <summary>The operation is over: nothing of it is kept.</summary>
    internal void CompleteOperation(string clientEventId)
    {
        lock (_gate)
            Forget(clientEventId);
    }

    private void Forget(string clientEventId)
    {
        if (_operations.Remove(clientEventId, out var operation))
            operation.Cancellation.Dispose();
    }

    /// <summary>Runs the call that ends the operation, then forgets the operation whatever the call did.</summary>
    internal async Task<IReadOnlyDictionary<string, TargetedClipboardPublishResult>> RunEndingOperationAsync(
        string clientEventId,
        Func<Task<IReadOnlyDictionary<string, TargetedClipboardPublishResult>>> run)
    {
        try
        {
            return await run();
        }
        finally
        {
            CompleteOperation(clientEventId);
        }
    }

    /// <summary>
    /// Seals the bundle (and the note) with the account key for the command's recipients and hands
    /// the body to <paramref name="publish"/>. A rich bundle travels as its marked encoding.
    /// </summary>
    internal async Task<TargetedClipboardPublishResult> SendAsync(
        TargetedClipboardSendCommand command,
        CancellationToken cancellationToken,
        Func<TargetedClipboardPublishBody, CancellationToken, Task<TargetedClipboardPublishResult>>? publish = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Without a publish route the service's own send delegate answers.
        if (publish is null)
            return await _send(command, cancellationToken);
        var recipients = command.RecipientDeviceIds;
        if (recipients.Any(target => !command.EligibleDeviceIds.Contains(target)))
            return TargetedClipboardPublishResult.Failure("target_device_not_found", true);
        var note = TransferNoteText.Validate(command.NoteText);
        if (!note.CanSubmit)
            return TargetedClipboardPublishResult.Failure("note_too_long", true);
        var bundle = command.Bundle;
        var eventId = bundle.IsRich ? MarkRichIntent(command.ClientEventId) : command.ClientEventId;
        TargetedClipboardPublishBody body;
        try
        {
            // The same shape as an automatic publish: the main seal carries the plain text (or the
            // image); a rich bundle rides in the payload as its own seal of the marked encoding.
            var sealedClip = bundle.IsImage
                ? ClipboardE2e.Seal("image/png", null, Convert.ToBase64String(bundle.ImagePng!), command.AccountKey, command.KeyVersion,
                    command.AccountId, eventId, command.OriginPlatform, command.OriginDeviceId, "account-clipboard-sync-v1")
                : ClipboardE2e.Seal("text/plain", bundle.PlainText, null, command.AccountKey,
                    command.KeyVersion, command.AccountId, eventId, command.OriginPlatform, command.OriginDeviceId, "account-clipboard-sync-v1");
            var payload = bundle.IsRich
                ? ClipboardE2e.Seal("text/plain", EncodeRichBundle(bundle), null, command.AccountKey, command.KeyVersion,
                    command.AccountId, eventId, command.OriginPlatform, command.OriginDeviceId, "account-clipboard-rich-v1").Text
                : sealedClip.PayloadBase64;
            var sealedNote = note.Text is null
                ? null
                : new ClipboardRecentNoteDto(
                    ClipboardE2e.SealNote(note.Text, command.AccountKey, command.KeyVersion, command.AccountId, eventId,
                        command.OriginPlatform, command.OriginDeviceId),
                    eventId, command.KeyVersion);
            body = new TargetedClipboardPublishBody(sealedClip.Text, sealedClip.ContentType, payload,
                command.OriginPlatform, command.OriginDeviceId, true, sealedClip.ClientEventId, sealedClip.KeyVersion, recipients, sealedNote);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException or ClipboardBundleTooLargeException)
        {
            return TargetedClipboardPublishResult.Failure("clipboard_seal_failed");
        }
        return await publish(body, cancellationToken);
    }
}
