// Stand-in for the FastRsync package (not served here), written from the agent's calls.
using FastRsync.Hash;

namespace FastRsync.Core;

/// <summary>The algorithms signatures and deltas may name.</summary>
public static class SupportedAlgorithms
{
    public static class Hashing
    {
        public static IHashAlgorithm XxHash3() => new XxHash3Algorithm();

        internal static IHashAlgorithm Create(string name) => name == "XXH3"
            ? XxHash3()
            : throw new InvalidDataException($"Unsupported hash algorithm '{name}'.");
    }

    public static class Checksum
    {
        public static IRollingChecksum Adler32RollingV3() => new Adler32RollingChecksum();

        internal static IRollingChecksum Create(string name) => name == "Adler32V3"
            ? Adler32RollingV3()
            : throw new InvalidDataException($"Unsupported rolling checksum '{name}'.");
    }
}
