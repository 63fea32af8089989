// Stand-in for the FastRsync package (not served here), written from the agent's calls.
using FastRsync.Patcher;

namespace FastRsync.Delta;

/// <summary>Rebuilds the new file from its basis and a delta.</summary>
public sealed class DeltaApplier
{
    /// <summary>
    /// Checks that <paramref name="basis"/> (seekable, read from its current position) is the file the
    /// delta was built against, else throws <see cref="BasisMismatchException"/> before writing anything;
    /// then writes the new file to <paramref name="output"/>. A corrupt or truncated delta throws
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public void Apply(Stream basis, BinaryDeltaReader delta, Stream output)
    {
        try
        {
            var (hash, basisLength, basisHash) = delta.ReadMetadata();
            var start = basis.Position;
            if (basis.Length - start != basisLength)
                throw new BasisMismatchException($"The basis is {basis.Length - start} bytes; the delta was built against {basisLength} bytes.");
            if (!hash.ComputeHash(basis).AsSpan().SequenceEqual(basisHash))
                throw new BasisMismatchException("The basis hash differs from the one the delta was built against.");
            var buffer = new byte[81920];
            delta.ReadCommands(
                (offset, length) =>
                {
                    if (offset < 0 || length < 0 || offset > basisLength - length)
                        throw new InvalidDataException($"Delta copies {length} bytes at {offset}, outside the {basisLength}-byte basis.");
                    basis.Position = start + offset;
                    for (var remaining = length; remaining > 0;)
                    {
                        var count = (int)Math.Min(remaining, buffer.Length);
                        basis.ReadExactly(buffer, 0, count);
                        output.Write(buffer, 0, count);
                        remaining -= count;
                    }
                },
                (data, count) => output.Write(data, 0, count));
            output.Flush();
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("The delta or its basis ended early.", ex);
        }
    }
}
