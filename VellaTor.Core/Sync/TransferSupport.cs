using System.Security.Cryptography;

namespace VellaTor.Core.Sync;

/// <summary>How a download attempt asks for its bytes.</summary>
public enum DownloadTransportAttemptKind
{
    /// <summary>The whole object in one response.</summary>
    Full,
    /// <summary>A byte range (a chunk of a parallel download, or a resume).</summary>
    Range,
}

/// <summary>
/// The running SHA-256 of the bytes a partial download already holds, so a resumed attempt
/// continues the hash instead of trusting (or re-reading) what is on disk.
/// </summary>
public sealed class IntegrityCheckpointHash : IDisposable
{
    private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

    public long ByteCount { get; private set; }

    public static IntegrityCheckpointHash Empty() => new();

    public void Append(ReadOnlySpan<byte> bytes)
    {
        _hash.AppendData(bytes);
        ByteCount += bytes.Length;
    }

    /// <summary>The hash of everything appended so far (the checkpoint itself stays usable).</summary>
    public string CurrentHex() => Convert.ToHexStringLower(_hash.GetCurrentHash());

    public void Dispose() => _hash.Dispose();
}

public static class StreamingPayloadVerifier
{
    /// <summary>A checkpoint over the first <paramref name="byteCount"/> bytes of a part file; fewer bytes on disk is an <see cref="EndOfStreamException"/>.</summary>
    public static async Task<IntegrityCheckpointHash> CheckpointAsync(string partPath, long byteCount, CancellationToken cancellationToken)
    {
        var checkpoint = IntegrityCheckpointHash.Empty();
        try
        {
            await using var stream = new FileStream(partPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var buffer = new byte[81920];
            long remaining = byteCount;
            while (remaining > 0)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken);
                if (read == 0) throw new EndOfStreamException($"The part file holds fewer than {byteCount} bytes.");
                checkpoint.Append(buffer.AsSpan(0, read));
                remaining -= read;
            }
            return checkpoint;
        }
        catch
        {
            checkpoint.Dispose();
            throw;
        }
    }
}

/// <summary>Whether queued uploads may go to the relay now.</summary>
public enum UploadCapacityState
{
    Available,
    /// <summary>The account or relay has no room; uploads wait.</summary>
    Blocked,
}

/// <summary>Source paths an upload observation keeps retained (their validated snapshots are not dropped).</summary>
public sealed class UploadSourceRetention
{
    private readonly HashSet<string> _paths = new(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    public void Retain(string sourcePath)
    {
        lock (_paths) _paths.Add(Path.GetFullPath(sourcePath));
    }

    public bool IsRetained(string sourcePath)
    {
        lock (_paths) return _paths.Contains(Path.GetFullPath(sourcePath));
    }
}

/// <summary>
/// Where the device-wide upload reservation ledger lives: <c>VELLATOR_UPLOAD_LEDGER_DIR</c> when it
/// names an absolute directory, else the product's local application data.
/// </summary>
public static class UploadLedgerLocation
{
    public const string OverrideVariable = "VELLATOR_UPLOAD_LEDGER_DIR";
    public const string DirectoryName = "upload-ledger";

    /// <summary>The override as a normalised absolute path, or null when absent or not absolute.</summary>
    public static string? ValidOverride(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value.Trim())) return null;
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value.Trim()));
    }

    public static string DefaultRoot() =>
        VellaTor.Core.Paths.ProductAppDataPaths.ResolveProductDataPath(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));

    public static string Directory() =>
        Path.Combine(ValidOverride(Environment.GetEnvironmentVariable(OverrideVariable)) ?? DefaultRoot(), DirectoryName);
}
