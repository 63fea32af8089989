// Stand-in for the FastRsync package (not served here), written from the agent's calls.
using System.Buffers.Binary;
using System.IO.Hashing;

namespace FastRsync.Hash;

/// <summary>Strong hash of a block or of a whole file; its name is recorded in signatures and deltas.</summary>
public interface IHashAlgorithm
{
    string Name { get; }
    byte[] ComputeHash(ReadOnlySpan<byte> data);
    byte[] ComputeHash(Stream stream);
}

/// <summary>Weak checksum of a block that rolls one byte along in constant time.</summary>
public interface IRollingChecksum
{
    string Name { get; }
    uint Calculate(ReadOnlySpan<byte> block);
    /// <summary>Checksum of the window moved one byte on: <paramref name="remove"/> leaves, <paramref name="add"/> enters.</summary>
    uint Rotate(uint checksum, byte remove, byte add, int windowLength);
}

internal sealed class XxHash3Algorithm : IHashAlgorithm
{
    public string Name => "XXH3";
    public byte[] ComputeHash(ReadOnlySpan<byte> data) => XxHash3.Hash(data);
    public byte[] ComputeHash(Stream stream)
    {
        var hash = new XxHash3();
        hash.Append(stream);
        return hash.GetCurrentHash();
    }
}

/// <summary>Adler-32 over the window (a = 1 + Σx, b = Σa, both mod 65521), packed as b &lt;&lt; 16 | a.</summary>
internal sealed class Adler32RollingChecksum : IRollingChecksum
{
    private const uint Modulus = 65521;
    public string Name => "Adler32V3";

    public uint Calculate(ReadOnlySpan<byte> block)
    {
        ulong a = 1, b = 0;
        foreach (var x in block) { a += x; b += a; if (b >= 1UL << 62) { a %= Modulus; b %= Modulus; } }
        return (uint)(b % Modulus) << 16 | (uint)(a % Modulus);
    }

    public uint Rotate(uint checksum, byte remove, byte add, int windowLength)
    {
        long a = checksum & 0xFFFF, b = checksum >> 16;
        a = ((a - remove + add) % Modulus + Modulus) % Modulus;
        b = ((b - (long)windowLength * remove % Modulus + a - 1) % Modulus + Modulus) % Modulus;
        return (uint)b << 16 | (uint)a;
    }
}
