using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using RelayServer;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using Xunit;

namespace VellaTor.Tests.Relay;

/// <summary>The launcher's own-device batch client sending a file through the relay stand-in to another device.</summary>
public sealed class ManualBatchTransferTests
{
    [Fact]
    public async Task Own_batch_client_sends_a_file_the_other_device_downloads_byte_for_byte()
    {
        var relay = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Directory.CreateTempSubdirectory("relay-test").FullName]);
        await relay.StartAsync();
        await using var _ = relay;
        var url = relay.Urls.First();
        using var laptop = await SignedInAsync(url, "laptop");
        using var desk = await SignedInAsync(url, "desk");

        var content = RandomNumberGenerator.GetBytes(200_000);
        var path = Path.Combine(Directory.CreateTempSubdirectory("batch-send").FullName, "report.bin");
        await File.WriteAllBytesAsync(path, content);
        var hash = ManualTransferE2eProtocol.Hex(SHA256.HashData(content));
        var admission = new ManualTransferAdmission(new ManualTransferAdmissionContext("batch-1", 0, 1, "tx-1", "report.bin",
            null, null, null, null, null, null, DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()), content.Length, hash);
        var envelope = JsonSerializer.SerializeToElement(new ManualTransferKeyEnvelope(admission), ManualTransferE2eProtocol.Json);
        var createBody = JsonSerializer.SerializeToElement(new
        {
            batch_identity = "batch-1", recipient_identity = "desk", item_count = 1,
            items = new[] { new { index = 0, file = "report.bin", wire_length = content.Length, digest = hash, admission, envelope_digest = admission.Digest() } },
        }, ManualTransferE2eProtocol.Json);
        var item = new BatchSendItem(0, "tx-1", "report.bin", content.Length, null, path, 0, hash, admission.Digest(), path, envelope,
            hash, content.Length, null, "Prepared", "Planned", "Pending", null);
        var operation = new BatchSendOperationSnapshot(1, 0, "op-1", "batch-1", "own-device", 1,
            new BatchSendOwner(url, "owner", "owner", "laptop"), new BatchSendDestination("ownDevice", "desk", "Desk"), 0, 0,
            DateTimeOffset.UtcNow, [item], content.Length, null, false, "Prepared", CreateBody: createBody);

        var client = new OwnBatchTransferClient(url, new ManualTransferControl((request, ct) => laptop.SendAsync(request(), ct)), _ => { });
        var limits = await client.CheckEligibilityAsync(operation, CancellationToken.None);
        Assert.True(limits.MaxItems >= 1);
        operation = operation with { RemoteBatchId = await client.CreateAsync(operation, CancellationToken.None) };
        Assert.NotNull(await client.UploadAsync(operation, item, null, CancellationToken.None));
        await client.CommitAsync(operation, CancellationToken.None);

        using var incoming = JsonDocument.Parse(await desk.GetStringAsync(url + "/manual-transfer-batches/incoming"));
        var offered = Assert.Single(incoming.RootElement.GetProperty("batches").EnumerateArray());
        Assert.Equal(operation.RemoteBatchId, offered.GetProperty("batchId").GetString());
        var received = await desk.GetByteArrayAsync($"{url}/manual-transfer-batches/{operation.RemoteBatchId}/items/0/content");
        Assert.Equal(content, received);
        (await desk.PostAsync($"{url}/manual-transfer-batches/{operation.RemoteBatchId}/items/0/ack", null)).EnsureSuccessStatusCode();

        var lookup = await client.LookupAsync(operation, CancellationToken.None);
        Assert.Equal("delivered", Assert.Single(lookup!.Slots).State);
    }

    private static async Task<HttpClient> SignedInAsync(string url, string deviceId)
    {
        var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(url + "/devices/register", new { deviceId, userId = "owner", deviceName = deviceId });
        response.EnsureSuccessStatusCode();
        var token = (await response.Content.ReadFromJsonAsync<Registration>())!.AccessToken;
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        http.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        return http;
    }

    private sealed record Registration(string AccessToken);
}
