/*
 * Polls an owner's JSON-lines signal inbox on a background task and hands signals to a handler in
 * ascending sequence order, and separately appends accepted signals, AES-GCM sealed, to a
 * companion attested file. The watcher keeps a cursor: it starts at the larger of the request's
 * initial sequence and the stored checkpoint, moves past each signal the handler accepts, and is
 * written back to a checkpoint file under the state directory. Each pass first checks the end
 * conditions, then rereads the whole inbox. The publisher derives its key on a background task,
 * and every append waits for that task before writing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// Follows the owner's session-signal inbox (JSON lines, one signal each) from a consumer
/// checkpoint and hands each new signal for this folder to the handler; a handled signal advances
/// the checkpoint. The watch ends when the stop file appears, the owner process is gone or
/// replaced, or the hard limit date passes.
/// </summary>
internal sealed class OwnerSessionSignalWatcher : IDisposable
{
    /// <summary>
    /// Wait between passes; the wait is also where a stop request is noticed.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The watch loop starts inside Watch and reads these properties from its background task, so
    /// set them before calling Watch.
    /// </summary>
    internal sealed class Request(int ownerPid, DateTimeOffset? ownerProcessCreatedAtUtc, string channelId)
    {
        public int OwnerPid { get; } = ownerPid;
        public DateTimeOffset? OwnerProcessCreatedAtUtc { get; } = ownerProcessCreatedAtUtc;
        public string ChannelId { get; } = channelId;
        public string? BlockedFolderId { get; set; }
        public string? SignalInbox { get; set; }
        public string? StopPath { get; set; }
        public DateTimeOffset? HardLimitDate { get; set; }
        public string? StateDirectory { get; set; }
        public string? ConsumerCheckpointName { get; set; }
        /// <summary>
        /// Lower bound for the cursor: with InitialSequence 5 and a checkpoint of 3 the cursor
        /// starts at 5, so signals 1 to 5 are skipped.
        /// </summary>
        public long InitialSequence { get; set; }
    }

    /// <summary>A grant signal that carries the context it was issued in before remote access started.</summary>
    internal sealed class PreRemoteAccessSignal : OwnerSessionSignal
    {
        /// <summary>
        /// Cloned from the parsed line so it stays valid after that line's JsonDocument is
        /// disposed.
        /// </summary>
        public JsonElement Context { get; init; }
    }

    private readonly Request _request;
    private readonly Func<OwnerSessionSignal, Task<bool>> _handle;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    private OwnerSessionSignalWatcher(Request request, Func<OwnerSessionSignal, Task<bool>> handle)
    {
        _request = request;
        _handle = handle;
        _loop = Task.Run(RunAsync);
    }

    public static OwnerSessionSignalWatcher Watch(Request request, Func<OwnerSessionSignal, Task<bool>> handle) => new(request, handle);

    public Task Completion => _loop;

    /// <summary>
    /// Null without a state directory, and then no checkpoint is read or written. The first 12 hex
    /// characters of a hash of channel and inbox keep watchers that share a directory and consumer
    /// name in separate files.
    /// </summary>
    private string? CheckpointPath => _request.StateDirectory is null ? null
        : Path.Combine(_request.StateDirectory, "checkpoint-" + (_request.ConsumerCheckpointName ?? "default") + "-"
            + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(_request.ChannelId + "\n" + _request.SignalInbox)))[..12]);

    private async Task RunAsync()
    {
        var cursor = Math.Max(_request.InitialSequence, ReadCheckpoint());
        try
        {
            while (!_stop.IsCancellationRequested && !ShouldEnd())
            {
                // OrderBy reads and filters the whole inbox before the first handler call, so
                // cursor changes inside this loop do not change this pass's set.
                foreach (var signal in ReadSignals().Where(s => s.Sequence > cursor).OrderBy(s => s.Sequence))
                {
                    // A refused signal stops the pass without advancing, so the same signal is
                    // offered again on the next pass.
                    if (!await _handle(signal)) break;
                    cursor = signal.Sequence;
                    // Written after each handled signal, so a restart resumes right after the last
                    // one handled.
                    WriteCheckpoint(cursor);
                }
                // Cancelling _stop ends this delay with an OperationCanceledException, which the
                // catch below absorbs.
                await Task.Delay(PollInterval, _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
    }

    private bool ShouldEnd()
    {
        if (_request.StopPath is { } stop && File.Exists(stop)) return true;
        if (_request.HardLimitDate is { } limit && DateTimeOffset.UtcNow >= limit) return true;
        try
        {
            using var owner = Process.GetProcessById(_request.OwnerPid);
            // A start time more than 2 seconds away from the recorded one means the pid now
            // belongs to another process: a 5 second difference ends the watch.
            return owner.HasExited || (_request.OwnerProcessCreatedAtUtc is { } created
                && Math.Abs((new DateTimeOffset(owner.StartTime.ToUniversalTime()) - created).TotalSeconds) > 2);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A pid with no running process, or one that cannot be inspected, ends the watch as
            // well.
            return true;
        }
    }

    private IEnumerable<OwnerSessionSignal> ReadSignals()
    {
        // A missing inbox, or an IOException while reading it, gives an empty pass rather than an
        // error.
        if (_request.SignalInbox is not { } inbox || !File.Exists(inbox)) yield break;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(inbox);
        }
        catch (IOException)
        {
            yield break;
        }
        foreach (var line in lines)
        {
            OwnerSessionSignal? signal = null;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                string? Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                // A missing or non-integer sequence becomes 0, and the filter below then drops the
                // line.
                var sequence = root.TryGetProperty("sequence", out var s) && s.TryGetInt64(out var n) ? n : 0;
                // A string body is unwrapped; any other JSON value is kept as its raw text; no
                // body gives an empty string.
                var body = root.TryGetProperty("body", out var b) ? (b.ValueKind == JsonValueKind.String ? b.GetString() ?? "" : b.GetRawText()) : "";
                // A context property makes the line a PreRemoteAccessSignal.
                signal = root.TryGetProperty("context", out var context)
                    ? new PreRemoteAccessSignal { Context = context.Clone(), Sequence = sequence, Kind = Text("kind") ?? "", Value = Text("value"), FolderId = Text("folderId"), Body = body, RelayTrustedRemoteAddress = Text("relayTrustedRemoteAddress"), TrustedRemoteAddress = Text("trustedRemoteAddress") }
                    : new OwnerSessionSignal { Sequence = sequence, Kind = Text("kind") ?? "", Value = Text("value"), FolderId = Text("folderId"), Body = body, RelayTrustedRemoteAddress = Text("relayTrustedRemoteAddress"), TrustedRemoteAddress = Text("trustedRemoteAddress") };
            }
            catch (JsonException)
            {
            }
            // A malformed line leaves signal null and is skipped. Folder filter: passes when the
            // signal names no folder, the request sets no BlockedFolderId, or the two match
            // exactly.
            if (signal is { Sequence: > 0 } && (signal.FolderId is null || _request.BlockedFolderId is null || signal.FolderId == _request.BlockedFolderId))
                yield return signal;
        }
    }

    private long ReadCheckpoint()
    {
        try
        {
            // NumberStyles.None takes digits only, so a signed, empty or unreadable checkpoint
            // counts as 0 and InitialSequence decides.
            return CheckpointPath is { } path && File.Exists(path) && long.TryParse(File.ReadAllText(path).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    private void WriteCheckpoint(long sequence)
    {
        if (CheckpointPath is not { } path) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, sequence.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Awaiting the loop makes any exception it ended with, such as one from the handler, surface
    /// here.
    /// </summary>
    public async Task StopAsync()
    {
        await _stop.CancelAsync();
        await _loop;
    }

    public void Dispose() => _stop.Dispose();
}

/// <summary>
/// Appends grants the agent accepted to the owner's side of the signal inbox
/// (<c>&lt;inbox&gt;.owner-attested</c>), sealed with AES-GCM under a key derived from this
/// installation's mask key and the channel, and only while the owner context still allows writes.
/// An append counts as confirmed once it is flushed and reads back intact.
/// </summary>
internal sealed class EncryptedOwnerSessionSignalPublisher
{
    private readonly string _attestedPath;
    private readonly string _stateDirectory;
    private readonly string _channelId;
    private readonly Func<bool> _writeAuthorized;
    private readonly SemaphoreSlim _appends = new(1, 1);
    /// <summary>
    /// Set by Stage; AppendAndWaitAsync awaits StagedTask before using it.
    /// </summary>
    private byte[]? _key;

    public EncryptedOwnerSessionSignalPublisher(string signalInbox, string stateDirectory, string channelId, Func<bool> writeAuthorized)
    {
        _attestedPath = signalInbox + ".owner-attested";
        _stateDirectory = stateDirectory;
        _channelId = channelId;
        _writeAuthorized = writeAuthorized;
        // Any failure in Stage, such as an unavailable installation key, faults this task and
        // resurfaces from every later append.
        StagedTask = Task.Run(Stage);
    }

    /// <summary>Completes once the key is derived and the attested file's directory exists.</summary>
    public Task StagedTask { get; }

    private void Stage()
    {
        Directory.CreateDirectory(_stateDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_attestedPath))!);
        if (!Agent.TryCreateServerEnvelopeMasker(out _)) throw new IOException("The installation key for owner signals is unavailable.");
        var maskKey = File.ReadAllBytes(Path.Combine(CoreProductConstants.LocalData.StateRoot, Agent.EnvelopeMaskKeyFileName));
        // The channel id goes into the HKDF info, so one mask key yields a separate 32-byte key
        // per channel.
        _key = HKDF.DeriveKey(HashAlgorithmName.SHA256, maskKey, 32, info: Encoding.UTF8.GetBytes("owner-session-signal\n" + _channelId));
    }

    public async Task<bool> AppendAndWaitAsync(OwnerSessionSignal signal, CancellationToken cancellationToken)
    {
        await StagedTask;
        // Checked after staging and before encrypting; false means nothing was written.
        if (!_writeAuthorized()) return false;
        // Only sequence, kind, value, body and the attest time are sealed; folder id and remote
        // addresses are not written.
        var plain = JsonSerializer.SerializeToUtf8Bytes(new { signal.Sequence, signal.Kind, signal.Value, signal.Body, attestedAtUtc = DateTimeOffset.UtcNow });
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(_key!, tag.Length)) aes.Encrypt(nonce, plain, cipher, tag);
        // Line layout: base64 of the 12-byte nonce, the 16-byte tag, then the ciphertext, which is
        // as long as the plaintext.
        var line = Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
        // Serializes appends within this instance so lines from concurrent calls are not
        // interleaved.
        await _appends.WaitAsync(cancellationToken);
        try
        {
            await using (var stream = new FileStream(_attestedPath, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), cancellationToken);
                // Flush(true) also flushes to disk before the read-back.
                stream.Flush(true);
            }
            // Confirmed only when the exact line is found in the reread file; a fresh random nonce
            // makes each appended line differ.
            return (await File.ReadAllLinesAsync(_attestedPath, cancellationToken)).Contains(line);
        }
        finally
        {
            _appends.Release();
        }
    }
}
