namespace VellaTor.Agent;

/// <summary>An inbound path that cannot be mutated safely inside the
/// synchronized folder.</summary>
internal sealed class UnsafeInboundMutationPathException : IOException
{
    /// <summary>
    /// All three types derive from IOException, so generic IOException handlers also catch them.
    /// </summary>
    public UnsafeInboundMutationPathException(string relativePath, Exception? inner = null)
        : base($"The inbound path cannot be mutated safely inside the synchronized folder: {relativePath}", inner)
    {
    }
}

/// <summary>An ordinary I/O failure while writing an inbound path, as
/// opposed to a path-safety violation.</summary>
internal sealed class InboundMutationIOException : IOException
{
    /// <summary>
    /// Kept separately so callers can read the reason without parsing Message.
    /// </summary>
    public string Cause { get; }

    public InboundMutationIOException(string relativePath, string cause, Exception? inner = null)
        : base($"The inbound path could not be written because of an ordinary I/O failure ({cause}), not a path-safety violation: {relativePath}", inner)
    {
        Cause = cause;
    }
}

/// <summary>An inbound file another process holds locked for now.</summary>
internal sealed class InboundFileLockedException : IOException
{
    /// <summary>
    /// The inner exception is required here, unlike in the other two types.
    /// </summary>
    public InboundFileLockedException(string relativePath, Exception inner)
        : base($"The inbound file is temporarily locked by another process: {relativePath}", inner)
    {
    }
}
