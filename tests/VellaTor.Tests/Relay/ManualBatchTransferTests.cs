/*
 * Sends two random files between two devices of one account through the in-process relay, using
 * DesktopBatchSendCoordinator and OwnBatchTransferClient. The test then acts as the receiving
 * device over plain HTTP: it lists the incoming batch, downloads and acknowledges each item, and
 * resumes the operation. The operation must settle as Delivered with its staged copies gone.
 * StagedCopyPayload implements IBatchPayloadProvider by copying each source unencrypted into a
 * staged folder and building the admission envelopes and create body. SignedInAsync registers a
 * device and returns an HttpClient carrying its token and device header.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using Xunit;

namespace VellaTor.Tests.Relay;

/// <summary>The launcher's batch send coordinator and own-device client sending files through the relay stand-in to another device.</summary>
public sealed class ManualBatchTransferTests
{
    [Fact]
    public async Task Batch_send_reaches_the_other_device_byte_for_byte_and_settles_delivered()
    {
        await using var relay = await StandInRelay.StartAsync("relay-test");
        var url = relay.Url;
        using var laptop = await SignedInAsync(url, "laptop");
        using var desk = await SignedInAsync(url, "desk");
        var work = Directory.CreateTempSubdirectory("batch-send").FullName;
        // Sizes of 150000 and 1000 bytes give one larger item and one small one. Random bytes make
        // the byte-for-byte comparison meaningful.
        var contents = new[] { RandomNumberGenerator.GetBytes(150_000), RandomNumberGenerator.GetBytes(1_000) };
        var files = new List<SendFileDraftItem>();
        for (var i = 0; i < contents.Length; i++)
        {
            var path = Path.Combine(work, $"file{i}.bin");
            await File.WriteAllBytesAsync(path, contents[i]);
            // SourceStamp takes the file's last write time in ticks, right after it was written.
            files.Add(new SendFileDraftItem { SourcePath = path, FileName = $"file{i}.bin", SizeBytes = contents[i].Length, SourceStamp = File.GetLastWriteTimeUtc(path).Ticks });
        }

        // Every request the client builds is sent through the laptop's authenticated HttpClient.
        var client = new OwnBatchTransferClient(url, new ManualTransferControl((request, ct) => laptop.SendAsync(request(), ct)), _ => { });
        var payload = new StagedCopyPayload(Path.Combine(work, "staged"));
        var owner = new BatchSendOwner(url, "owner", "owner", "laptop");
        // The runtime factory always returns the same client and payload provider, together with
        // the check passed in. The other two delegates, admission included, accept everything.
        using var coordinator = new DesktopBatchSendCoordinator(new BatchSendJournalStore(Path.Combine(work, "journal")),
            (_, _, check) => Task.FromResult(new BatchSendRuntime(client, payload, check, new MemoryStream())), (_, _) => true, admission: _ => true);

        // Submit returns with the phase WaitingForDevice before the desk has read anything.
        var sent = await coordinator.SubmitAsync(owner, 1, 1, files, new BatchSendDestination("ownDevice", "desk", "Desk"), null);
        Assert.Equal("WaitingForDevice", sent.Phase);

        // The desk lists its incoming batches. Exactly one is expected, carrying the coordinator's
        // remote batch id.
        using var incoming = JsonDocument.Parse(await desk.GetStringAsync(url + "/manual-transfer-batches/incoming"));
        var batch = Assert.Single(incoming.RootElement.GetProperty("batches").EnumerateArray());
        Assert.Equal(sent.RemoteBatchId, batch.GetProperty("batchId").GetString());
        for (var i = 0; i < contents.Length; i++)
        {
            // Each item's content is fetched by index and must equal its source bytes. It is then
            // acknowledged, and a failed ack throws through EnsureSuccessStatusCode.
            Assert.Equal(contents[i], await desk.GetByteArrayAsync($"{url}/manual-transfer-batches/{sent.RemoteBatchId}/items/{i}/content"));
            (await desk.PostAsync($"{url}/manual-transfer-batches/{sent.RemoteBatchId}/items/{i}/ack", null)).EnsureSuccessStatusCode();
        }

        // With every item acknowledged, resuming settles the operation as Delivered. Cleanup must
        // empty the staged folder, and ReleaseAsync is this provider's only code that deletes
        // there.
        var settled = await coordinator.ResumeAsync(owner, sent.OperationId, 1);
        Assert.Equal("Delivered", settled.Phase);
        Assert.True(settled.CleanupCompleted);
        Assert.Empty(Directory.EnumerateFiles(payload.Root));
    }

    /// <summary>Prepares each source as a staged wire copy (no encryption) with the admission and create body the relay checks.</summary>
    private sealed class StagedCopyPayload(string root) : IBatchPayloadProvider
    {
        /// <summary>
        /// Created on construction, so the folder exists before the first copy into it.
        /// </summary>
        public string Root { get; } = Directory.CreateDirectory(root).FullName;

        public async Task<BatchSendOperationSnapshot> PrepareAsync(BatchSendOperationSnapshot operation, string? note, BatchSendLimits limits,
            Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> checkpoint, CancellationToken ct)
        {
            var items = new List<BatchSendItem>();
            foreach (var item in operation.Items)
            {
                // Each staged copy is named by the item's client transfer id, which ReleaseAsync
                // uses again to delete it.
                var staged = Path.Combine(Root, item.ClientTransferId);
                File.Copy(item.SourcePath, staged);
                // The SHA-256 of the staged bytes serves as logical hash, wire hash and digest,
                // because the wire bytes equal the source.
                var hash = ManualTransferE2eProtocol.Hex(SHA256.HashData(await File.ReadAllBytesAsync(staged, ct)));
                // The admission names the batch, the item's index and the item count, its transfer
                // id and file name. It leaves the optional fields null and expires one hour from
                // now, in Unix seconds.
                var admission = new ManualTransferAdmission(new ManualTransferAdmissionContext(operation.ClientBatchId, item.Index, operation.Items.Count,
                    item.ClientTransferId, item.LogicalFileName, null, null, null, null, null, null, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()),
                    item.LogicalLength, hash);
                // Wire length equals logical length because nothing is encrypted. The envelope
                // wraps the admission, whose digest is stored in EnvelopeDigest.
                items.Add(item with
                {
                    LogicalHash = hash, EnvelopeDigest = admission.Digest(), PreparedPayloadRef = staged, WireHash = hash, WireLength = item.LogicalLength,
                    Envelope = JsonSerializer.SerializeToElement(new ManualTransferKeyEnvelope(admission), ManualTransferE2eProtocol.Json), PayloadState = "prepared",
                });
            }
            // For each item the create body lists index, file name, wire length, digest and
            // envelope digest, serialized with the protocol's JSON options.
            var body = JsonSerializer.SerializeToElement(new
            {
                batch_identity = operation.ClientBatchId, recipient_identity = operation.Destination.Id, item_count = items.Count,
                items = items.Select(item => new { index = item.Index, file = item.LogicalFileName, wire_length = item.WireLength, digest = item.WireHash, envelope_digest = item.EnvelopeDigest }),
            }, ManualTransferE2eProtocol.Json);
            // The fingerprint joins the logical hashes with commas, so two items give hashA,hashB.
            // The snapshot passes through checkpoint before it is returned.
            return checkpoint(operation with { Items = items, Phase = "Prepared", Fingerprint = string.Join(",", items.Select(item => item.LogicalHash)), CreateBody = body });
        }

        /// <summary>
        /// Returning false means expiry never makes an operation releasable for this provider.
        /// </summary>
        public bool CanReleaseExpired(BatchSendOperationSnapshot operation, DateTimeOffset now) => false;

        public Task ReleaseAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
        {
            // Deletes each staged copy by transfer id; File.Delete does not throw when the file is
            // already gone.
            foreach (var item in operation.Items) File.Delete(Path.Combine(Root, item.ClientTransferId));
            return Task.CompletedTask;
        }

        public Task SweepExpiredAsync(CancellationToken ct) => Task.CompletedTask;
    }

    private static async Task<HttpClient> SignedInAsync(string url, string deviceId)
    {
        var http = new HttpClient();
        // Both laptop and desk register under user owner, so they belong to one account.
        using var response = await http.PostAsJsonAsync(url + "/devices/register", new { deviceId, userId = "owner", deviceName = deviceId });
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<Registration>())!.AccessToken;
        // Every later request from this client carries the bearer token and an X-Device-Id header
        // naming the device.
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        http.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        return http;
    }

    /// <summary>
    /// Only the access token is read from the registration response.
    /// </summary>
    private sealed record Registration(string AccessToken);
}
