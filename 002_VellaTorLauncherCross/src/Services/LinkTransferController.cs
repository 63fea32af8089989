/*
 * Uploads files to a relay's chunked share-link API and revokes links, recording each upload in
 * the LauncherApp outbox. An upload hashes the file, creates the link with an operation id made
 * from the code and that hash, sends only the chunks the relay does not list as uploaded, then
 * completes it. Its outbox status moves from Uploading to Sent, Cancelled or Failed. While it
 * runs, each upload is tracked by transfer id with its own cancellation source, so a single
 * transfer or a whole batch can be stopped.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

// Wire (relay base + path): POST share-links {operationId, route, originalFileName, sizeBytes, contentHash,
// hasPrivacySecret, noteText?} -> {id, chunkSizeBytes, totalChunks, uploadedChunkIndexes}; PUT share-links/{id}/chunks/{n}
// (raw bytes); POST share-links/{id}/complete -> {expiresAtUtc, url}; POST share-links/{id}/revoke -> {id, revokedAtUtc, url}.

/// <summary>What an upload to a link left on the relay.</summary>
internal sealed record LinkUploadResult(string RelayCode, long ExpiresAtUnixSeconds, string ReceiverVerificationHash, string ReceiverUrl);

/// <summary>
/// Uploads files to relay links (the relay's resumable share-link upload) and revokes links. Every
/// upload is an outbox entry of the app state and can be cancelled by its transfer or batch id.
/// </summary>
internal sealed class LinkTransferController(LauncherApp app, Func<CancellationToken, Task<HttpClient>> openRelay)
{
    /// <summary>
    /// BatchId lets CancelOutgoingBatch pick out every running upload of one batch. Cancellation is
    /// the linked source created by that upload.
    /// </summary>
    private sealed record Running(string BatchId, CancellationTokenSource Cancellation);

    /// <summary>
    /// A one-slot semaphore: RunSynchronously lets only one work item run at a time.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Keyed by transfer id. An entry exists only from the start of an upload until its finally
    /// block.
    /// </summary>
    private readonly ConcurrentDictionary<string, Running> _running = new();

    public event EventHandler? StateChanged;
    public event EventHandler? PairedDevicesChanged;
    public event EventHandler? PendingDevicesChanged;
    public event EventHandler? IncomingChangesChanged;
    /// <summary>
    /// Raised only for uploads with showProgress, and always paired: the finally block raises
    /// OutgoingBatchFinished.
    /// </summary>
    public event Action? OutgoingBatchStarting;
    public event Action? OutgoingBatchFinished;

    // Hooks the window answers: (offered item, display name), (security code), (sender model).
    public Func<string?, string, Task<bool>>? ConfirmContactBlock { get; set; }
    public Func<string, CancellationToken, Task<bool>>? ConfirmWaitingForApprovalIfNearby { get; set; }
    public Func<string, Task<bool>>? ConfirmIncomingSenderModel { get; set; }
    public Func<string, Task<bool>>? ConfirmOutgoingSenderModel { get; set; }

    /// <summary>Runs work off the UI thread, one piece at a time.</summary>
    public async Task<T> RunSynchronously<T>(Func<T> work)
    {
        // The wait takes no cancellation token, so a long work item holds up every later caller.
        await _serial.WaitAsync();
        try
        {
            return await Task.Run(work);
        }
        finally
        {
            // Released even when the work throws, so the exception reaches the caller without
            // blocking the queue.
            _serial.Release();
        }
    }

    /// <summary>
    /// Uploads one file to the link named by code, resuming an earlier attempt of the same content.
    /// A replacing upload drops the code's earlier outbox entries once it lands.
    /// </summary>
    public async Task<LinkUploadResult> UploadPrivateToLinkAsync(
        string path,
        string code,
        string receiverVerificationHash,
        string password,
        bool replaceMailbox,
        string batchId,
        bool showProgress,
        string progressPhase,
        CancellationToken cancellationToken,
        string? noteText = null)
    {
        // Each call gets a fresh id, so a retry of the same file becomes a new outbox entry.
        var transferId = Guid.NewGuid().ToString("N");
        // Cancels when the caller's token fires or when CancelOutgoing* cancels it. It is disposed
        // when the method returns, which is why those cancel calls catch ObjectDisposedException.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _running[transferId] = new Running(batchId, cancellation);
        var relayUrl = app.StateRelayUrl;
        // IsP2pCarrier compares the persisted P2P relay URL, with its trailing slash removed,
        // against the current relay without regard to case.
        app.RecordOutbox(new OutboxItem
        {
            RelayCode = code,
            TransferId = transferId,
            BatchId = batchId,
            FileName = Path.GetFileName(path),
            Status = "Uploading",
            RelayUrl = relayUrl,
            IsP2pCarrier = string.Equals(app.ReadState().P2pRelayUrl.TrimEnd('/'), relayUrl, StringComparison.OrdinalIgnoreCase),
        });
        if (showProgress)
        {
            OutgoingBatchStarting?.Invoke();
            app.SetStatus(progressPhase);
        }
        try
        {
            var token = cancellation.Token;
            var size = new FileInfo(path).Length;
            string hash;
            await using (var file = File.OpenRead(path))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file, token));
            using var http = await openRelay(token);
            var created = await ReadAsync(await http.PostAsJsonAsync("share-links", new
            {
                operationId = code + ":" + hash,
                route = "chunked",
                originalFileName = Path.GetFileName(path),
                sizeBytes = size,
                contentHash = hash,
                hasPrivacySecret = !string.IsNullOrEmpty(password),
                noteText = string.IsNullOrWhiteSpace(noteText) ? null : noteText,
            }, token), token);
            var id = created.GetProperty("id").GetString()!;
            var chunkSize = created.GetProperty("chunkSizeBytes").GetInt64();
            var total = created.GetProperty("totalChunks").GetInt32();
            // These are chunk indexes the relay already holds for this operation; the loop skips
            // them.
            var done = created.GetProperty("uploadedChunkIndexes").EnumerateArray().Select(i => i.GetInt32()).ToHashSet();
            var buffer = new byte[chunkSize];
            await using (var file = File.OpenRead(path))
            {
                for (var index = 0; index < total; index++)
                {
                    token.ThrowIfCancellationRequested();
                    if (done.Contains(index)) continue;
                    // Example: with size 10,000,000 and chunkSize 4,000,000, total is 3. Chunk 2
                    // starts at 8,000,000 and reads min(4,000,000, 2,000,000) = 2,000,000 bytes.
                    // throwOnEndOfStream fails the upload if the file turns out to be shorter.
                    file.Position = index * chunkSize;
                    var length = await file.ReadAtLeastAsync(buffer, (int)Math.Min(chunkSize, size - file.Position), throwOnEndOfStream: true, token);
                    using var content = new ByteArrayContent(buffer, 0, length);
                    // ReadAsync throws on a non-success status, so a rejected chunk ends in the
                    // general catch and the entry reads Failed.
                    await ReadAsync(await http.PutAsync($"share-links/{Uri.EscapeDataString(id)}/chunks/{index}", content, token), token);
                }
            }
            // expiresAtUtc is required, while a missing url yields an empty string.
            var completed = await ReadAsync(await http.PostAsync($"share-links/{Uri.EscapeDataString(id)}/complete", null, token), token);
            var expires = completed.GetProperty("expiresAtUtc").GetDateTimeOffset();
            var url = completed.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            app.SetOutboxStatus(transferId, "Sent");
            if (replaceMailbox)
                app.RemoveOutbox(o => string.Equals(o.RelayCode, code, StringComparison.OrdinalIgnoreCase) && o.TransferId != transferId && o.Status != "Uploading");
            StateChanged?.Invoke(this, EventArgs.Empty);
            // The RelayCode returned is the relay-assigned id, not the code passed in.
            return new LinkUploadResult(
                id,
                expires.ToUnixTimeSeconds(),
                string.IsNullOrWhiteSpace(receiverVerificationHash) ? hash : receiverVerificationHash,
                url);
        }
        catch (OperationCanceledException)
        {
            // This catch comes before the general one, so cancellation reads Cancelled rather than
            // Failed. HttpClient timeouts also surface as OperationCanceledException.
            app.SetOutboxStatus(transferId, "Cancelled");
            throw;
        }
        catch (Exception ex)
        {
            AppPaths.LogEvent("Link upload failed", ex);
            app.SetOutboxStatus(transferId, "Failed");
            throw;
        }
        finally
        {
            // Runs whatever the outcome, so the cancel methods never see a finished upload.
            _running.TryRemove(transferId, out _);
            if (showProgress) OutgoingBatchFinished?.Invoke();
        }
    }

    /// <summary>Stops every upload of the batch.</summary>
    public void CancelOutgoingBatch(string batchId)
    {
        foreach (var running in _running.Values.Where(r => r.BatchId == batchId))
        {
            try { running.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Stops a running upload or withdraws a queued one; false when the transfer was neither.</summary>
    public async Task<bool> CancelOutgoingTransfer(string transferId)
    {
        if (_running.TryGetValue(transferId, out var running))
        {
            // Returns true as soon as cancellation is requested. The entry turns Cancelled only
            // when the upload observes the token.
            try { running.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
            return true;
        }
        // The persisted state chooses the relay filter, but the items come from the live state.
        var queued = (await app.ListOutboxItemsAsync(app.ReadState()))
            .Any(o => o.TransferId == transferId && o.Status == "Queued");
        if (queued)
        {
            // Only Queued entries are withdrawn. Sent, Failed or unknown ids return false.
            app.SetOutboxStatus(transferId, "Cancelled");
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        return queued;
    }

    /// <summary>Revokes the link on the relay and returns the URL receivers used; null when the relay refused.</summary>
    public async Task<string?> RevokeShareLinkAsync(string code, CancellationToken cancellationToken = default)
    {
        using var http = await openRelay(cancellationToken);
        using var response = await http.PostAsync($"share-links/{Uri.EscapeDataString(code)}/revoke", null, cancellationToken);
        // A refusal returns null without raising StateChanged, while network errors still throw.
        if (!response.IsSuccessStatusCode)
        {
            AppPaths.LogEvent($"Link revoke refused: {(int)response.StatusCode}");
            return null;
        }
        var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        StateChanged?.Invoke(this, EventArgs.Empty);
        // Also null when the body carries no url.
        return body.TryGetProperty("url", out var url) ? url.GetString() : null;
    }

    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        using (response)
        {
            // The using block disposes the response on both paths, and a failing status throws
            // carrying its status code.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Relay answered {(int)response.StatusCode}", null, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        }
    }
}
