namespace VellaTor.Core.Transfers;

/// <summary>Whether received bytes are what the relay announced; Kind names the failed check.</summary>
public sealed record ReceivedTransferVerdict(bool IsValid, string Kind, string Reason)
{
    public static ReceivedTransferVerdict Valid { get; } = new(true, "ok", "size and SHA-256 match");
}

/// <summary>
/// Checks a received file against the announced size and SHA-256 (hex, either case) before it is
/// kept and acked. Without an announced hash nothing can be verified, so the file is refused.
/// </summary>
public static class ReceivedTransferValidator
{
    public static ReceivedTransferVerdict Validate(long actualSize, string actualSha256, long announcedSize, string? announcedSha256)
    {
        if (actualSize != announcedSize)
            return new(false, "size-mismatch", $"size {actualSize} != announced {announcedSize}");
        if (string.IsNullOrWhiteSpace(announcedSha256))
            return new(false, "hash-missing", "the relay announced no SHA-256");
        return string.Equals(actualSha256?.Trim(), announcedSha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? ReceivedTransferVerdict.Valid
            : new(false, "hash-mismatch", "SHA-256 differs from the announced one");
    }
}
