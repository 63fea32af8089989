using System.Security.Cryptography;

namespace VellaTor.Core.Sync;

/// <summary>
/// The scan's cheap identity of a file: size and last-write ticks, plus a content sample (a hash of
/// the file's head, middle and tail blocks and its length) that catches edits which keep size
/// and mtime. Only a stored hash proves content; these rules decide when one may be trusted.
/// </summary>
public static class ScanFingerprint
{
    /// <summary>Bytes read from each of the head, middle and tail of a file.</summary>
    public const int SampleBlockBytes = 4096;

    /// <summary>True when both stored stat values are present and equal the current ones.</summary>
    public static bool CheapMatch(long? storedSizeBytes, long? storedLastWriteTicks, long sizeBytes, long lastWriteTicks) =>
        storedSizeBytes == sizeBytes && storedLastWriteTicks == lastWriteTicks;

    /// <summary>
    /// The file counts as unchanged only when the stat matches AND both samples exist and agree;
    /// a row without a sample (older rows) or a file that could not be sampled needs a hash.
    /// </summary>
    public static bool Unchanged(long? storedSizeBytes, long? storedLastWriteTicks, string? storedSample,
        long sizeBytes, long lastWriteTicks, string? sample) =>
        CheapMatch(storedSizeBytes, storedLastWriteTicks, sizeBytes, lastWriteTicks)
        && storedSample is not null && sample is not null
        && string.Equals(storedSample, sample, StringComparison.Ordinal);

    /// <summary>The sample of the file, or null when it cannot be read or its length changed.</summary>
    public static string? TryComputeSample(string path, long expectedLength)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.RandomAccess);
            return stream.Length != expectedLength ? null : Compute(stream, expectedLength);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>As <see cref="TryComputeSample"/>, giving up (null) when the read outlasts <paramref name="timeout"/>.</summary>
    public static async Task<string?> TryComputeSampleAsync(string path, long expectedLength, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1,
                FileOptions.Asynchronous | FileOptions.RandomAccess);
            if (stream.Length != expectedLength) return null;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[SampleBlockBytes];
            foreach (long offset in Offsets(expectedLength))
            {
                stream.Position = offset;
                int read = await stream.ReadAtLeastAsync(buffer, (int)Math.Min(SampleBlockBytes, expectedLength - offset), false, timeoutSource.Token);
                hash.AppendData(buffer, 0, read);
            }
            return Finish(hash, expectedLength);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string Compute(Stream stream, long length)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[SampleBlockBytes];
        foreach (long offset in Offsets(length))
        {
            stream.Position = offset;
            int read = stream.ReadAtLeast(buffer, (int)Math.Min(SampleBlockBytes, length - offset), false);
            hash.AppendData(buffer, 0, read);
        }
        return Finish(hash, length);
    }

    // Head, middle and tail blocks; a small file is read once, whole.
    private static IEnumerable<long> Offsets(long length)
    {
        if (length <= 3L * SampleBlockBytes)
        {
            if (length > 0) yield return 0;
            for (long offset = SampleBlockBytes; offset < length; offset += SampleBlockBytes) yield return offset;
            yield break;
        }
        yield return 0;
        yield return (length / 2) - (SampleBlockBytes / 2);
        yield return length - SampleBlockBytes;
    }

    private static string Finish(IncrementalHash hash, long length)
    {
        hash.AppendData(BitConverter.GetBytes(length));
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}

/// <summary>A file the rename correlator looks at: its path, its content hash (if known) and size.</summary>
public sealed record ScanFileFingerprint(string RelativePath, string? ContentHash, long SizeBytes);

/// <summary>A vanished path and the new path that holds the same content.</summary>
public sealed record ScanRenameMatch(string OldRelativePath, string NewRelativePath, string ContentHash);

/// <summary>Pairs vanished files with new files of the same content into inferred renames.</summary>
public static class RenameScanCorrelator
{
    /// <summary>
    /// A rename is inferred only where one vanished file and one new file share hash and size;
    /// when either side has several of that content the pairing is ambiguous and none is made.
    /// </summary>
    public static IReadOnlyList<ScanRenameMatch> Correlate(IEnumerable<ScanFileFingerprint> vanished, IEnumerable<ScanFileFingerprint> candidates)
    {
        static (string, long)? KeyOf(ScanFileFingerprint f) =>
            string.IsNullOrWhiteSpace(f.ContentHash) ? null : (f.ContentHash.ToLowerInvariant(), f.SizeBytes);

        var newByKey = candidates.Where(f => KeyOf(f) is not null).GroupBy(f => KeyOf(f)!.Value).ToDictionary(g => g.Key, g => g.ToList());
        var matches = new List<ScanRenameMatch>();
        foreach (var group in vanished.Where(f => KeyOf(f) is not null).GroupBy(f => KeyOf(f)!.Value))
        {
            if (group.Count() != 1 || !newByKey.TryGetValue(group.Key, out var added) || added.Count != 1) continue;
            var old = group.Single();
            if (string.Equals(old.RelativePath, added[0].RelativePath, StringComparison.Ordinal)) continue;
            matches.Add(new ScanRenameMatch(old.RelativePath, added[0].RelativePath, old.ContentHash!));
        }
        return matches;
    }
}
