/*
 * Checks that a single upload reports cumulative bytes in rising order. Every report made while
 * the body is still being read stays below the 5 MiB size, and the full size is reported only
 * after the answer. DrainingHandler reads the body up to 1 MiB at a time, pausing 300 ms after
 * each read, then copies the reports received so far.
 */
using System.Net;
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Sync;

public class UploadProgressHoldbackTests
{
    private sealed class DrainingHandler(List<long> reports, List<long> seenBeforeAnswer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The relay reads the body slowly, so progress is reported while bytes are in flight.
            await using var body = await request.Content!.ReadAsStreamAsync(cancellationToken);
            var buffer = new byte[1024 * 1024];
            while (await body.ReadAsync(buffer, cancellationToken) > 0)
                await Task.Delay(300, cancellationToken);
            // Snapshots the reports made before any response exists, under the same lock the
            // callback takes.
            lock (reports) seenBeforeAnswer.AddRange(reports);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    [Fact]
    public async Task SingleUpload_ClaimsHeldBackBytesOnlyOnceTheRelayAnswered()
    {
        string path = Path.Combine(Path.GetTempPath(), "holdback-" + Guid.NewGuid().ToString("N"));
        const long size = 5L * 1024 * 1024;
        await File.WriteAllBytesAsync(path, new byte[size]);
        try
        {
            var reports = new List<long>();
            var seenBeforeAnswer = new List<long>();
            using var http = new HttpClient(new DrainingHandler(reports, seenBeforeAnswer));

            // The URL is never contacted, because the custom handler answers every request.
            using var response = await UploadAttemptTransport.SendSingleAsync(
                http, "http://127.0.0.1:9", path, "docs/a.bin", "op-1", null, null, CancellationToken.None,
                onCumulativeBytesSent: bytes => { lock (reports) reports.Add(bytes); });

            Assert.NotEmpty(seenBeforeAnswer);
            Assert.All(seenBeforeAnswer, bytes => Assert.True(bytes < size));
            // The last report is the full file size, claimed after the handler answered.
            Assert.Equal(size, reports[^1]);
            Assert.Equal(reports.OrderBy(b => b), reports);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
