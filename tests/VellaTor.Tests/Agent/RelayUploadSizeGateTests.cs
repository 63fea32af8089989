/*
 * Drives the relay upload size gate through one refusal cycle: parsing a 413 body, learning the
 * relay's limit, refusing the oversized file at staging, then clearing both once a probe upload
 * succeeds.
 */
using VellaTor.Agent;
using VellaTor.Core.Transfers;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class RelayUploadSizeGateTests
{
    [Fact]
    public void RelayStatedLimit_RefusesOversizedUpload_UntilAProbeIsCarried()
    {
        var dir = Directory.CreateTempSubdirectory("size-gate").FullName;
        // A fresh relay key per run keeps the limit learned here apart from other tests, because
        // the gate is reached through static calls keyed by relay url.
        var relay = "http://127.0.0.1:1/gate-" + Guid.NewGuid().ToString("N");
        try
        {
            var file = Path.Combine(dir, "big.bin");
            File.WriteAllBytes(file, new byte[5000]);
            const string body = """{"code":"max_upload_size_exceeded","reason":"max_upload_size_exceeded","maxUploadBytes":1000,"requestedBytes":5000}""";

            // The 413 path in Program: read the refusal, then learn the relay's limit.
            Assert.True(RelayUploadSizeGate.TryReadRelaySizeRefusal(body, out var limit, out var requested));
            Assert.Equal((1000L, 5000L), (limit, requested!.Value));
            RelayTransferLimits.LearnFromRelayResponse(body, relay);

            // The trailing slash still finds the limit learned for the bare url: a 1000-byte
            // ceiling against a 5000-byte file.
            var ceiling = RelayUploadSizeGate.RequestCeiling(long.MaxValue, relay + "/");
            Assert.Equal(1000, ceiling);
            Assert.False(RelayUploadSizeGate.FitsPlaintext(5000, false, 8 << 20, false, ceiling, "big.bin", out _));
            Assert.False(RelayTransferLimits.ProbeDue(relay));

            // Records the refusal for this file at 5000 bytes against the 1000 limit, which the
            // staging check then consults.
            RelayUploadSizeRefusals.Note(file, 5000, 5000, limit);
            Assert.True(RelayUploadSizeGate.IsRefusedAtStaging(file, 5000, long.MaxValue, relay));

            // A probe re-offers the file; once the relay stores it, the learned limit is gone.
            Assert.Equal(1, RelayUploadSizeRefusals.RecheckFolder(dir, null, ceiling, probeDue: true, relay));
            Assert.True(RelayUploadSizeRefusals.NoteUploadSucceeded(dir, "big.bin", 5000, relay));
            Assert.Equal(long.MaxValue, RelayUploadSizeGate.RequestCeiling(long.MaxValue, relay));
            Assert.False(RelayUploadSizeGate.IsRefusedAtStaging(file, 5000, long.MaxValue, relay));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
