using System.Security.Cryptography;

namespace VellaTor.Core.Sync;

/// <summary>
/// The scan's cheap identity of a file: size and last-write ticks, plus, for small files, a
/// content sample (a SHA-256 of the whole content) that catches edits which keep size and
/// mtime. Files above <see cref="MaxSampleBytes"/> are too large to sample: only a full hash in
/// a verification pass confirms them.
/// </summary>
public static class ScanFingerprint
{
    public const long MaxSampleBytes = 128 * 1024;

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

    /// <summary>The sample, or null when the file is too large, unreadable, or no longer <paramref name="expectedLength"/> bytes.</summary>
    public static string? TryComputeSample(string path, long expectedLength)
    {
        if (expectedLength < 0 || expectedLength > MaxSampleBytes) return null;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buffer = new byte[expectedLength + 1];
            int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return read != expectedLength ? null : Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0, read)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>As <see cref="TryComputeSample"/>, giving up (null) when the read outlasts <paramref name="timeout"/>.</summary>
    public static async Task<string?> TryComputeSampleAsync(string path, long expectedLength, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (expectedLength < 0 || expectedLength > MaxSampleBytes) return null;
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.Asynchronous);
            var buffer = new byte[expectedLength + 1];
            int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, timeoutSource.Token);
            return read != expectedLength ? null : Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0, read)));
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
