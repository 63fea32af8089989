namespace VellaTor.Agent;

/// <summary>A download failed in transport (status, range or body); a later attempt may
/// succeed.</summary>
internal sealed class DownloadTransportException : IOException
{
    public DownloadTransportException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// A download whose payload can never be applied as served (wrong size, framing or hash).
/// Retrying repeats the failure, so callers stop instead of resuming.
/// </summary>
internal sealed class DownloadPoisonException : IOException
{
    public DownloadPoisonException(string reason, string message, Exception? inner = null)
        : base(message, inner)
    {
        Reason = reason;
    }

    /// <summary>A short machine-readable cause such as "wire-size-limit".</summary>
    public string Reason { get; }
}

/// <summary>The local file changed while a download was replacing it; the download
/// stands back so the local edit is not lost.</summary>
internal sealed class LocalFileChangedDuringDownloadException : IOException
{
    public LocalFileChangedDuringDownloadException(string relativePath)
        : base($"The local file changed while the download was being applied: {relativePath}")
    {
        RelativePath = relativePath;
    }

    public string RelativePath { get; }
}

/// <summary>An inbound payload carries an account session and may not be written into a
/// protected profile location.</summary>
internal sealed class ProtectedProfilePayloadException : IOException
{
    public ProtectedProfilePayloadException()
        : base("The inbound payload is an account session and cannot be written to a protected profile location.")
    {
    }
}

/// <summary>The synced folder was removed while the agent held its state database.</summary>
internal sealed class SyncRootRemovedException : IOException
{
    public SyncRootRemovedException(string syncRoot)
        : base($"The synced folder was removed: {syncRoot}")
    {
        SyncRoot = syncRoot;
    }

    public string SyncRoot { get; }
}
