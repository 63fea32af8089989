/*
 * Checks how DownloadTransportContract plans a successful response, copies a response body into
 * staging, and works out a wire-size limit from a payload's leading bytes. One case resumes a
 * range onto staged bytes, one rejects a body that is too long, and one compares encrypted and
 * plain limits.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class DownloadTransportContractTests
{
    [Fact]
    public async Task ResumedRange_AppendsAfterStagedBytes_AndOversizedBodyIsPoisonThatClearsStaging()
    {
        // This is a 206 for bytes 4 to 9 of a 10-byte body, with 4 bytes already staged, so the
        // six response bytes must follow them.
        var plan = DownloadTransportContract.PlanSuccessfulResponse(
            HttpStatusCode.PartialContent, new ContentRangeHeaderValue(4, 9, 10), 6, 4);
        Assert.Equal(new DownloadResponsePlan(true, 4, 10, 6), plan);

        using var staging = new MemoryStream();
        staging.Write("abcd"u8);
        await DownloadTransportContract.CopyResponseBodyAsync(
            "resume", new ByteArrayContent("efghij"u8.ToArray()), staging, 10, plan.StagedOffset,
            plan.ResponseWireLength, plan.TotalWireLength, null, CancellationToken.None);
        // The six bytes "efghij" land after the staged "abcd", giving all ten bytes.
        Assert.Equal("abcdefghij"u8.ToArray(), staging.ToArray());

        // A body longer than its logical size breaks the wire ceiling: poison, nothing kept to resume.
        using var fresh = new MemoryStream();
        // Twelve bytes against a logical size of 10, with no range or total given, go over the
        // limit, and the staging stream is left empty.
        var poison = await Assert.ThrowsAsync<DownloadPoisonException>(() => DownloadTransportContract.CopyResponseBodyAsync(
            "oversized", new ByteArrayContent(new byte[12]), fresh, 10, 0, null, null, null, CancellationToken.None));
        Assert.Equal("wire-size-limit", poison.Reason);
        Assert.Equal(0, fresh.Length);
    }

    [Fact]
    public void EncryptedHeader_WireLimitCountsEveryFrameOverhead()
    {
        // The ten-byte header is the TBE1 tag, two bytes set to 1, and a little-endian frame size
        // of 64 written at offset 6.
        var header = new byte[10];
        "TBE1"u8.CopyTo(header);
        header[4] = 1;
        header[5] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(6), 64);

        // 100 logical bytes in 64-byte frames: 2 frames, 10 + 100 + 2 x 33.
        Assert.Equal(new DownloadWireLimit(176, true), DownloadTransportContract.CalculateWireLimit(100, header));
        // Bytes without that header get a limit equal to the logical size and a false flag.
        Assert.Equal(new DownloadWireLimit(100, false), DownloadTransportContract.CalculateWireLimit(100, "plain-text"u8));
    }
}
