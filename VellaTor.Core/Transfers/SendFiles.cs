namespace VellaTor.Core.Transfers;

/// <summary>One file of a send as the recipient will get it: source path, name, length and content hash.</summary>
public sealed record SendFileIdentity(string SourcePath, string FileName, long Length, string? Hash);

/// <summary>The exact content a manual upload must carry: length plus SHA-256 (lower-case hex).</summary>
public sealed record ManualTransferUploadContentFingerprint(long Length, string Sha256)
{
    public bool Matches(long length, string? sha256)
        => length == Length && string.Equals(sha256, Sha256, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A file is over the encrypted transfer limit (<see cref="Limit"/> 0: no limit was named).</summary>
public sealed class ManualTransferE2eFileTooLargeException(long length, long limit)
    : ManualTransferE2eException("manual_e2e_file_too_large")
{
    public long Length { get; } = length;

    public long Limit { get; } = limit;
}
