using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Wire sizes of batch items (TBE1 framing) and the create body ceiling.</summary>
internal static class ManualTransferBatchLimits
{
    /// <summary>The 4 MiB ceiling of a contact batch create body.</summary>
    internal const int MaxCreateBytes = 4_194_304;

    internal static long WireLength(long logicalLength) =>
        PayloadCipher.CiphertextLength(logicalLength, PayloadCipher.DefaultFrameSize);

    /// <summary>Refuses an item whose wire form would exceed the per-item limit.</summary>
    internal static void ValidateWire(long logicalLength, long maxItemWireBytes)
    {
        if (logicalLength < 0 || WireLength(logicalLength) > maxItemWireBytes)
            throw new ManualTransferE2eException("batch_limit_exceeded");
    }

    /// <summary>The create body's bytes; a body over the ceiling is refused.</summary>
    internal static byte[] SerializeCreate(ManualContactBatchCreate create)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(create, ManualContactBatchProtocol.Json);
        return bytes.Length <= MaxCreateBytes ? bytes : throw new InvalidDataException("Create metadata limit exceeded.");
    }
}
