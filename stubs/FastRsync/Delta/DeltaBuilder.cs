// Stand-in for the FastRsync package (not served here), written from the agent's calls.
using FastRsync.Signature;

namespace FastRsync.Delta;

/// <summary>
/// Builds the delta that turns the signature's basis into a new file: a window slides over the new
/// file one byte at a time; where its rolling checksum and strong hash match a basis block a copy
/// command is written, and the bytes between matches become data commands.
/// </summary>
public sealed class DeltaBuilder
{
    public void BuildDelta(Stream newFile, SignatureReader signatureReader, IDeltaWriter deltaWriter, CancellationToken cancellationToken)
    {
        var signature = signatureReader.ReadSignature();
        var blocks = signature.Blocks.GroupBy(b => b.Checksum).ToDictionary(g => g.Key, g => g.ToArray());
        var blockSize = signature.BlockSize;
        deltaWriter.WriteMetadata(signature.Hash, signature.BasisLength, signature.BasisHash);

        var buffer = new byte[Math.Max(blockSize * 4, 1 << 20)];
        int length = 0, position = 0, literalStart = 0;
        var endOfFile = false;
        var haveChecksum = false;
        uint checksum = 0;
        while (true)
        {
            if (length - position < blockSize && !endOfFile)
            {
                // Move the unread tail to the front and refill; pending literal bytes go out first.
                cancellationToken.ThrowIfCancellationRequested();
                if (position > literalStart) deltaWriter.WriteDataCommand(buffer, literalStart, position - literalStart);
                Buffer.BlockCopy(buffer, position, buffer, 0, length - position);
                length -= position;
                position = literalStart = 0;
                var read = newFile.ReadAtLeast(buffer.AsSpan(length), buffer.Length - length, throwOnEndOfStream: false);
                endOfFile = read < buffer.Length - length;
                length += read;
            }
            var window = Math.Min(blockSize, length - position);
            if (window == 0) break;
            if (!haveChecksum || window < blockSize)
            {
                checksum = signature.Rolling.Calculate(buffer.AsSpan(position, window));
                haveChecksum = true;
            }
            if (blocks.TryGetValue(checksum, out var candidates))
            {
                var hash = signature.Hash.ComputeHash(buffer.AsSpan(position, window));
                var match = candidates.FirstOrDefault(b => b.Length == window && b.Hash.AsSpan().SequenceEqual(hash));
                if (match is not null)
                {
                    if (position > literalStart) deltaWriter.WriteDataCommand(buffer, literalStart, position - literalStart);
                    deltaWriter.WriteCopyCommand(match.Offset, window);
                    position += window;
                    literalStart = position;
                    haveChecksum = false;
                    continue;
                }
            }
            if (window == blockSize && position + blockSize < length)
                checksum = signature.Rolling.Rotate(checksum, buffer[position], buffer[position + blockSize], blockSize);
            else
                haveChecksum = false;
            position++;
        }
        if (position > literalStart) deltaWriter.WriteDataCommand(buffer, literalStart, position - literalStart);
        deltaWriter.Finish();
    }
}
