/*
 * Runs own-device batches end to end against the relay started by StandInRelay, with two devices
 * signed in to one account. A single-item planned snapshot is retargeted to the other device and
 * goes through the following order: eligibility, preparation by BatchPayloadProvider, creation,
 * upload and commit. CreateAsync supplies the RemoteBatchId that the later calls need. The first
 * test checks the relay's lookup of the committed batch. The second reads the item on the
 * receiving device through its E2E handler and compares the plain bytes, size and SHA-256 hash.
 */
using RelayServer;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using Xunit;
using static VellaTor.Tests.Launcher.Transfers.ContactBatchTransferClientTests;

namespace VellaTor.Tests.Launcher.Transfers;

/// <summary>Own-device batch preparation against the in-process relay stand-in.</summary>
public sealed class BatchPayloadProviderTests
{
    [Fact]
    public async Task An_own_device_batch_prepared_for_the_other_device_is_admitted_uploaded_and_committed()
    {
        await using var relay = await StandInRelay.StartAsync("own-batch");
        var (work, url, state) = relay;
        // The same key is registered at sign-in and handed to OwnClient, so the key the relay
        // knows matches the one the E2E client reads.
        using var laptopKey = DeviceKeyPair.Generate();
        var laptop = await SignInAsync(url, state, "ana@example.test", "ana-laptop", laptopKey);
        // The desktop signs in with a throwaway key; this test never reads on that device.
        var desktop = await SignInAsync(url, state, "ana@example.test", "ana-desktop");
        using var http = new HttpClient();
        var control = Control(http, laptop);
        var own = OwnClient(url, laptop, Path.Combine(work, "laptop"), laptopKey);
        var path = Path.Combine(work, "notes.txt");
        await File.WriteAllTextAsync(path, "hello desktop");
        var info = new FileInfo(path);
        // Operation gives a contact-route snapshot; this with-expression switches it to the
        // own-device route, addresses the desktop device and plans one item from the real file,
        // using its length and last-write ticks.
        var planned = Operation(laptop, desktop.DeviceId) with
        {
            RouteKind = "own-device",
            Destination = new BatchSendDestination("device", desktop.DeviceId, "Desktop"),
            Items = [new BatchSendItem(0, "t-own-0", "notes.txt", info.Length, null, path, info.LastWriteTimeUtc.Ticks, null, null, null,
                null, null, null, null, "planned", "planned", "none", null)],
        };
        // Progress or log output from the client is discarded.
        var client = new OwnBatchTransferClient(url, control, _ => { });
        // The limits reported by the relay feed straight into preparation.
        var limits = await client.CheckEligibilityAsync(planned, CancellationToken.None);

        // The snapshot callback returns each snapshot unchanged, so nothing is persisted between
        // phases.
        var operation = await new BatchPayloadProvider(own, control).PrepareAsync(planned, null, limits, snapshot => snapshot, CancellationToken.None);
        // Upload, commit and lookup all need RemoteBatchId, so it is set on the operation before
        // they run.
        operation = operation with { RemoteBatchId = await client.CreateAsync(operation, CancellationToken.None) };
        Assert.NotNull(await client.UploadAsync(operation, operation.Items[0], null, CancellationToken.None));
        await client.CommitAsync(operation, CancellationToken.None);

        var lookup = await client.LookupAsync(operation, CancellationToken.None);
        // One slot, with the batch committed and its only slot offered to the receiving device.
        Assert.Equal(("committed", "offered"), (lookup!.Status, Assert.Single(lookup.Slots).State));
    }

    [Fact]
    public async Task The_receiving_device_reads_an_own_device_item_as_its_plain_bytes_through_the_encrypted_client()
    {
        await using var relay = await StandInRelay.StartAsync("own-batch-receive");
        var (work, url, state) = relay;
        using var laptopKey = DeviceKeyPair.Generate();
        // The desktop needs its own key pair here because it decrypts what the laptop sent.
        using var desktopKey = DeviceKeyPair.Generate();
        var laptop = await SignInAsync(url, state, "ana@example.test", "ana-laptop", laptopKey);
        var desktop = await SignInAsync(url, state, "ana@example.test", "ana-desktop", desktopKey);
        using var http = new HttpClient();
        var control = Control(http, laptop);
        var path = Path.Combine(work, "photo.bin");
        // 300,000 bytes of a repeating non-constant pattern, so a misplaced or altered byte fails
        // the comparison.
        var bytes = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
        await File.WriteAllBytesAsync(path, bytes);
        var info = new FileInfo(path);
        var planned = Operation(laptop, desktop.DeviceId) with
        {
            RouteKind = "own-device",
            Destination = new BatchSendDestination("device", desktop.DeviceId, "Desktop"),
            Items = [new BatchSendItem(0, "t-own-0", "photo.bin", info.Length, null, path, info.LastWriteTimeUtc.Ticks, null, null, null,
                null, null, null, null, "planned", "planned", "none", null)],
        };
        var client = new OwnBatchTransferClient(url, control, _ => { });
        var limits = await client.CheckEligibilityAsync(planned, CancellationToken.None);
        var operation = await new BatchPayloadProvider(OwnClient(url, laptop, Path.Combine(work, "laptop"), laptopKey), control)
            .PrepareAsync(planned, null, limits, snapshot => snapshot, CancellationToken.None);
        operation = operation with { RemoteBatchId = await client.CreateAsync(operation, CancellationToken.None) };
        await client.UploadAsync(operation, operation.Items[0], null, CancellationToken.None);
        await client.CommitAsync(operation, CancellationToken.None);

        // The desktop's receive path: the inbox and the content through its encrypted manual-transfer client.
        var desktopE2e = OwnClient(url, desktop, Path.Combine(work, "desktop"), desktopKey);
        // The token argument is ignored; every client wraps an HttpClientHandler in a
        // ManualTransferE2eHttpHandler bound to the desktop's E2E client.
        HttpClient Encrypted(string token) => new(new ManualTransferE2eHttpHandler(desktopE2e) { InnerHandler = new HttpClientHandler() });
        var inbox = await ManualTransferReceiver.FetchIncomingAsync(url, desktop.DeviceId, () => Task.FromResult<string?>(desktop.AccessToken),
            Encrypted, CancellationToken.None);
        // Inbox JSON is matched to ManualTransferDto case-insensitively, and exactly one row must
        // arrive.
        var row = Assert.Single(System.Text.Json.JsonSerializer.Deserialize<List<ManualTransferDto>>(inbox.Json!,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
        var received = new MemoryStream();
        // The body callback copies the received content into memory for the byte comparison.
        var download = await ManualTransferReceiver.DownloadAsync(url, row.Id, () => Task.FromResult<string?>(desktop.AccessToken),
            Encrypted, (body, ct) => body.CopyToAsync(received, ct), CancellationToken.None);

        Assert.True(download.Ok);
        Assert.Equal(bytes, received.ToArray());
        // Convert.ToHexString yields uppercase, so the row's hash is uppercased before its size
        // and hash are compared as a tuple.
        Assert.Equal((bytes.LongLength, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))),
            (row.SizeBytes, row.ContentHash!.ToUpperInvariant()));
    }
}
